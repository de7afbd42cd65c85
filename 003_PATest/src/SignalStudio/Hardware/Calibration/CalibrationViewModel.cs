/*
 * Runs a channel calibration from its property grid. Run shows a progress dialog without cancel
 * whose action is DoCalibrate, and any exception from it goes to the application log. DoCalibrate
 * opens one connection over the playback and capture hardware, downloads and plays the calibration
 * waveform, captures it with the signal analyzer and hands the samples to
 * CalibrationModel.Measure. The calibration settings live in the PlaybackModel's CalibrationModel,
 * which the grid also edits.
 */
namespace SignalStudio.Hardware.Calibration
{
    using Caliburn.Micro;
    using SignalStudio.Controls;
    using SignalStudio.Framework.Results;
    using SignalStudio.Hardware.Capture;
    using SignalStudio.Hardware.Playback;

    /// <summary>
    /// View model of the channel calibration: shows the <see cref="CalibrationModel"/> of the RF playback, plays its
    /// calibration waveform, captures it with the signal analyzer and measures the correction filter from it.
    /// </summary>
    public class CalibrationViewModel : Screen
    {
        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public PlaybackModel PlaybackModel { get; private set; }

        public CaptureModel CaptureModel { get; private set; }

        public CalibrationModel CalibrationModel
        {
            get { return PlaybackModel.CalibrationModel; }
        }

        public CalibrationViewModel(PlaybackModel playbackModel, CaptureModel captureModel)
        {
            PlaybackModel = playbackModel;
            CaptureModel = captureModel;
            PropertyGridViewModel = new PropertyGridViewModel(playbackModel.CalibrationModel.SortedSettings());
            DisplayName = "Calibration";
        }

        protected override void OnActivate()
        {
            CalibrationModel.Couple(null);
            PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }

        public void Run()
        {
            var application = PlaybackModel.Ancestor<ApplicationBase>();
            var vw = new ProgressViewModel
            {
                DisplayName = "Calibration",
                Action = x =>
                {
                    DoCalibrate();
                },
                CancelVisible = false,
                ExceptionAction = (x, e) => application.Log.Error(e)
            };

            vw.Do(x => Loader.ShowDialog(x));
        }

        void DoCalibrate()
        {
            var log = PlaybackModel.Ancestor<ApplicationBase>().Log;
            var calibration = CalibrationModel;

            // The connection is disposed when the block ends, also after an exception.
            using (Connection connection = PlaybackModel.Build(CaptureModel.Build()))
            {
                var downloader = CalibrationModel.CreateCalibrationDownloader(PlaybackModel, "N7614B-F");
                downloader.Run(connection);
                // The download has to come first, because Play uses the downloaded waveform's RMS.
                PlaybackModel.Play(connection, downloader.Waveform.Rms);

                // The capture rate is changed on CaptureModel itself and stays changed after the
                // calibration.
                if (CaptureModel.SampleRate != calibration.SampleRate)
                {
                    log.Warning("The signal analyzer captures the calibration waveform at the calibration sample rate.");
                    CaptureModel.SampleRate = calibration.SampleRate;
                }

                var capture = CaptureModel.CreateIQCapture();
                // The count is 4096 times AverageCount plus five. With AverageCount 10 that is
                // 4096 × 15 = 61440 samples.
                capture.NumberOfSamples = 4096 * (calibration.AverageCount + 5);
                capture.Run(connection);

                calibration.Measure(capture.Output);
                log.Info("Calibration complete; the correction filter is written to {0}.", calibration.FileName);
            }
        }
    }
}
