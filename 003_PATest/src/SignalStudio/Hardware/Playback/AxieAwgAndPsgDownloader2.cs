/*
 * Prepares a waveform for an AXIe AWG download. It resamples by the model's oversampling ratio,
 * requires an even result, and pads the length to a multiple of 48 that is at least 240. Optional
 * spectrum mirroring then conjugates every IQ sample. The result takes the source's name and
 * feature and is sent through a FileDownloader. Its RMS is then stored in the model's RMS table
 * and on the source waveform.
 */
using System;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Playback
{
    public class AxieAwgAndPsgDownloader2 : IQDownloader
    {
        /// <summary>
        /// Padded lengths are multiples of this value, with a floor of five times it, which is 240
        /// samples.
        /// </summary>
        private const int Granularity = 48;

        private AxieAwgAndPsgPlaybackModel playbackModel;

        public AxieAwgAndPsgDownloader2(ExportServiceBase exportService, AxieAwgAndPsgPlaybackModel playbackModel)
            : base(exportService)
        {
            this.playbackModel = playbackModel;
            this.MirrorSpectrumEnabled = playbackModel.MirrorSpectrumEnabled;
        }

        public override void Run(Connection connection = null)
        {
            var axieAwg = connection.Get<AxieAwg>();

            var oversampledWaveform = OversampleWaveform(Waveform, playbackModel.AxieAwgModel.OversamplingRatio);
            if (oversampledWaveform.Length % 2 != 0)
            {
                throw new System.InvalidOperationException("The oversampled waveform length should be even for AXIe AWG.");
            }

            // Padding comes before mirroring, so the conjugated waveform has the padded length
            // too.
            var paddedWaveform = PaddingWaveform(oversampledWaveform);
            var mirroredWaveform = paddedWaveform;

            if (MirrorSpectrumEnabled)
            {
                // At ratio 1 the conjugates go into a newly built waveform with copied markers and
                // header. Otherwise they overwrite the padded waveform's array in place.
                if (playbackModel.AxieAwgModel.OversamplingRatio == 1)
                {
                    mirroredWaveform = new SmallWaveform64(new Complex[paddedWaveform.Length], paddedWaveform.MarkerArray());
                    mirroredWaveform.CopyHeaderFrom(paddedWaveform);
                    mirroredWaveform.SampleRate = paddedWaveform.SampleRate;
                    mirroredWaveform.Feature = paddedWaveform.Feature;
                }

                var OriginalIQArray = paddedWaveform.IQArray();
                var mirroredIQArray = mirroredWaveform.IQArray();
                for (int i = 0; i < OriginalIQArray.Length; i++)
                {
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
            // The table is keyed by waveform name, so a repeated name replaces the earlier RMS.
            playbackModel.RmsDict[mirroredWaveform.WaveformName] = mirroredWaveform.Rms;
            Waveform.Rms = mirroredWaveform.Rms;
        }

        private static SmallWaveform64 OversampleWaveform(SmallWaveform64 input, int osr)
        {
            var resampler = new Resampler(osr, -1);
            resampler.Input = input;
            resampler.Run();
            return resampler.Output;
        }

        /// <summary>
        /// Extends the waveform by repeating its final IQ sample and marker byte until the length
        /// meets GranularityCheck. For example, 1000 samples become 1008, and the last 8 samples
        /// copy sample 999.
        /// </summary>
        private static SmallWaveform64 PaddingWaveform(SmallWaveform64 input)
        {
            var iqArray = input.IQArray();
            var marketArray = input.MarkerArray();

            long sampleCount = iqArray.Length;
            GranularityCheck(ref sampleCount, Granularity);

            Complex[] newIQArray = new Complex[sampleCount];
            byte[] newMarkerArray = new byte[sampleCount];

            // When no padding is needed, the input arrays are passed on in place of the freshly
            // allocated ones.
            if (sampleCount == iqArray.Length)
            {
                newIQArray = iqArray;
                newMarkerArray = marketArray;
            }
            else
            {
                for (int i = 0; i < iqArray.Length; i++)
                {
                    newIQArray[i] = iqArray[i];
                    newMarkerArray[i] = marketArray[i];
                }

                for (int i = iqArray.Length; i < sampleCount; i++)
                {
                    newIQArray[i] = iqArray[iqArray.Length-1];
                    newMarkerArray[i] = marketArray[iqArray.Length - 1];
                }
            }
            // Header, sample rate and feature are carried over so that the padded waveform
            // describes the same signal.
            var newWaveform = new SmallWaveform64(newIQArray, newMarkerArray);
            newWaveform.CopyHeaderFrom(input);
            newWaveform.SampleRate = input.SampleRate;
            newWaveform.Feature = input.Feature;

            return newWaveform;
        }

        /// <summary>
        /// Rounds sampleCount up in place. Below 5 × granularity it becomes that floor, so 100
        /// becomes 240. Otherwise it rises to the next multiple: 1000 is 20×48 remainder 40, so it
        /// becomes 21×48 = 1008. Exact multiples such as 960 stay unchanged.
        /// </summary>
        private static void GranularityCheck(ref long sampleCount, long granularity)
        {
            if (sampleCount < 5 * granularity)
            {
                sampleCount = 5 * granularity;
                return;
            }

            long residual;
            var quotient = Math.DivRem(sampleCount, granularity,out residual);
            if (residual != 0)
            {
                sampleCount = (quotient + 1)*granularity;
            }
        }
    }
}
