/*
 * Wraps another IQDownloader so a waveform can pass through the calibration correction filter
 * before it is downloaded. Run either builds a corrected copy with CalibrationEngine or forwards
 * the original waveform. It then copies the selection flag and hands off to the wrapped
 * downloader, which does the actual download.
 */
using System;
using SignalStudio.Hardware.Playback;
using SignalStudio.Hardware.Calibration.Engine;
using SignalStudio;

namespace SignalStudio.Hardware.Calibration
{
    /// <summary>
    /// Represents a calibration downloader.
    /// </summary>
    public class CalibrationDownloader : IQDownloader
    {
        private IQDownloader IQDownloader { get; set; }
        private CalibrationModel CalibrationModel { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationDownloader"/> class.
        /// </summary>
        /// <param name="iqDownloader">The IQ downloader.</param>
        /// <param name="calibrationModel">The calibration model.</param>
        public CalibrationDownloader(IQDownloader iqDownloader, CalibrationModel calibrationModel)
            : base(null)
        {
            // The wrapped downloader receives the waveform. This wrapper's own base is given a
            // null export service.
            IQDownloader = iqDownloader;
            this.CalibrationModel = calibrationModel;
        }

        /// <summary>
        /// Downloads the specified waveform.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void Run(Connection connection = null)
        {
            if (this.CalibrationModel.CorrectionFilterEnabled)
            {
                // A new engine is built on each run. It gets the model's sample rate as both
                // rates, so its oversample ratio is exactly 1 and the waveform length is
                // unchanged.
                var calibrationEngine = new CalibrationEngine(true, this.CalibrationModel.FileName, this.CalibrationModel.SampleRate, this.CalibrationModel.SampleRate);

                try
                {
                    calibrationEngine.Run(this.Waveform.IQArray(), this.Waveform.MarkerArray());
                }
                catch (Exception ex)
                {
                    // Any engine failure surfaces as this single exception type, with the original
                    // failure as its inner exception.
                    throw new InvalidOperationException("Correction filter error.", ex);
                }

                var newWaveform = new SmallWaveform64(calibrationEngine.ActiveWaveform, calibrationEngine.Marker);
                // Header and Feature are copied so the corrected waveform keeps the original's
                // metadata.
                newWaveform.CopyHeaderFrom(this.Waveform);
                newWaveform.Feature = this.Waveform.Feature;
                IQDownloader.Waveform = newWaveform;
            }
            else
            {
                IQDownloader.Waveform = this.Waveform;
            }

            IQDownloader.SelectedAfterDownload = this.SelectedAfterDownload;

            IQDownloader.Run(connection);
        }
    }
}
