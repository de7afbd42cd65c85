/*
 * Sends an IQ waveform to a signal generator. It picks the generator from the connection, or the
 * one at Index when multiple sources are enabled. It then downloads the waveform through a
 * FileDownloader. When the waveform is to be selected after download, it checks that the
 * generator's actual sample clock matches the waveform's sample rate.
 */
using SignalStudio;
using System;

namespace SignalStudio.Hardware.Playback
{
    public class SGDownloader : IQDownloader
    {
        /// <summary>
        /// The mirror-spectrum flag is stored here, but Run rejects it.
        /// </summary>
        public SGDownloader(ExportServiceBase exportService, bool mirrorSpectrumEnabled = false) : base(exportService)
        {
            MirrorSpectrumEnabled = mirrorSpectrumEnabled;
        }
        
        public override void Run(Connection connection = null)
        {
            SignalGenerator signalGenerator = connection.SG;

            // With multiple sources, Index chooses the entry in SGArray and replaces the single
            // SG.
            if(connection.MultipleSourcesEnabled())
            {
                signalGenerator = connection.SGArray[Index];
            }

            // Fails before any export or download work when mirroring is requested.
            if (MirrorSpectrumEnabled) { throw new NotSupportedException("Mirror spectrum is not supported."); }
            // The waveform is given this downloader's export service before it builds the download
            // item for the chosen generator.
            Waveform.UpdateExportService(ExportService);
            FileDownloader downloader = new FileDownloader();
            DownloadItem item = Waveform.CreateDownloadItem(signalGenerator);
            item.SelectedAfterDownload = SelectedAfterDownload;
            downloader.Download(signalGenerator, item);
            // The sample-clock check only runs when the waveform is selected after download.
            // Example: a waveform at 200 MHz on a generator whose clock is limited to 150 MHz
            // gives unequal rates, and the exception reports both values.
            if (SelectedAfterDownload)
            {
                double rate = signalGenerator.SampleClock;
                if (Waveform.SampleRate != rate)
                {
                    string text = $"The signal generator sample clock is clipped to {rate.To<SampleClock>(-1)}. Please use a signal generator that can support {Waveform.SampleRate.To<SampleClock>(-1)} sample clock.";
                    throw new InvalidOperationException(text);
                }
            }
        }
    }
}
