/*
 * Prepares a waveform for an AXIe AWG and downloads it as a file. The source waveform is resampled
 * by the model's oversampling ratio, optionally spectrum-mirrored by conjugating every IQ sample,
 * given the source's name and feature, then sent through a FileDownloader. The playback model
 * supplies both the ratio and the mirror flag. After the download, the waveform's RMS is written
 * back to the model's RMS table and to the source waveform.
 */
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Playback
{
    public class AxieAwgAndPsgDownloader : IQDownloader
    {
        private AxieAwgAndPsgPlaybackModel playbackModel;

        public AxieAwgAndPsgDownloader(ExportServiceBase exportService, AxieAwgAndPsgPlaybackModel playbackModel)
            : base(exportService)
        {
            this.playbackModel = playbackModel;
            // The mirror flag is read once here, at construction, not when Run executes.
            this.MirrorSpectrumEnabled = playbackModel.MirrorSpectrumEnabled;
        }

        public override void Run(Connection connection = null)
        {
            var axieAwg = connection.Get<AxieAwg>();

            var oversampledWaveform = OversampleWaveform(Waveform, playbackModel.AxieAwgModel.OversamplingRatio);
            // Odd lengths are rejected before any mirroring or download; for example, 1001 samples
            // after resampling throws.
            if (oversampledWaveform.Length%2 != 0)
            {
                throw new System.InvalidOperationException("The oversampled waveform length should be even for AXIe AWG.");
            }

            var mirroredWaveform = oversampledWaveform;

            if (MirrorSpectrumEnabled)
            {
                // At ratio 1, a separate waveform with a zeroed IQ array and the same markers and
                // header is built, and the conjugates are written there. At other ratios they
                // overwrite the oversampled waveform's own array.
                if (playbackModel.AxieAwgModel.OversamplingRatio == 1)
                {
                    mirroredWaveform = new SmallWaveform64(new Complex[oversampledWaveform.Length], oversampledWaveform.MarkerArray());
                    mirroredWaveform.CopyHeaderFrom(oversampledWaveform);
                    mirroredWaveform.SampleRate = oversampledWaveform.SampleRate;
                    mirroredWaveform.Feature = oversampledWaveform.Feature;
                }

                var OriginalIQArray = oversampledWaveform.IQArray();
                var mirroredIQArray = mirroredWaveform.IQArray();
                for (int i = 0; i < OriginalIQArray.Length; i++)
                {
                    // Conjugation negates Q, which flips the spectrum about zero frequency.
                    mirroredIQArray[i] = OriginalIQArray[i].Conjugate;
                }
            }

            mirroredWaveform.Feature = Waveform.Feature;
            mirroredWaveform.UpdateExportService(ExportService);
            mirroredWaveform.WaveformName = Waveform.WaveformName;

            var downloader = new FileDownloader();
            var downloadItem = mirroredWaveform.CreateDownloadItem(axieAwg);
            downloadItem.SelectedAfterDownload = SelectedAfterDownload;
            downloader.Download(axieAwg, downloadItem);
            // The table is keyed by waveform name, so a later download with the same name replaces
            // the earlier RMS.
            playbackModel.RmsDict[mirroredWaveform.WaveformName] = mirroredWaveform.Rms;
            Waveform.Rms = mirroredWaveform.Rms;
        }

        private static SmallWaveform64 OversampleWaveform(SmallWaveform64 input, int osr)
        {
            var resampler = new Resampler(osr,-1);
            resampler.Input = input;
            resampler.Run();
            return resampler.Output;
        }
    }
}
