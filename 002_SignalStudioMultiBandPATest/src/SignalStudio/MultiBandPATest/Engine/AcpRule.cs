/*
 * Runs an adjacent-channel power measurement for the waveform slot chosen by WaveformIndex and
 * reduces it to a single Result. The constructor takes the application's playback managers and
 * capture manager. Initialize must come before Run: it picks the slot's playback manager, ACP
 * measurement and settings from the engine, then copies the playback frequency and a computed
 * reference power into the capture model. Run measures with the connection's analyzer and logs the
 * result, and Dispose puts that analyzer back into continuous sweeping.
 */
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.Measurements.ACP;
using SignalStudio.MultiBandPATest.Models;
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class AcpRule : MeasurementRule
    {
        /// <summary>
        /// Taken from the connection in Run and used by SetAverage and Dispose, so SetAverage
        /// relies on an earlier Run that received a connection with an analyzer.
        /// </summary>
        protected SignalAnalyzer sa;

        private PlaybackManager playbackManager;
        private CaptureManager captureManager;
        private ACPMeasurement acpPMeasurement;

        private AcpMeasurmentSetting acpMeasurmentSetting;

        public AcpMeasurmentSetting AcpMeasurmentSetting
        {
            get
            {
                return acpMeasurmentSetting;
            }
        }

        /// <summary>
        /// Read only for the log line in Run. A valid result prints it multiplied by 1E9 under the
        /// ns label, so 2.5E-9 prints 2.500.
        /// </summary>
        public double currentDelay
        {
            get;
            set;
        }

        public int WaveformIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Ten times the lower-minus-upper difference, so Lower -45 and Upper -47 give 20. It is 0
        /// after any Run that got no valid result.
        /// </summary>
        public double Diff
        {
            get
            {
                return 10 * (Lower - Upper);
            }
        }

        public double Lower
        {
            get;
            private set;
        }

        public double Upper
        {
            get;
            private set;
        }

        public double ChannelPower
        {
            get;
            private set;
        }

        public double TotalACPR
        {
            get;
            set;
        }

        private ModelCollection<PlaybackManager> playbackManagers = new ModelCollection<PlaybackManager>();

        private BasicEngine basicEngine;

        public AcpRule(MultiBandPATestApplication app,BasicEngine BasicEngine)
            : base(app)
        {
            Limit = 10;
            basicEngine = BasicEngine;
            playbackManagers = app.PlaybackManagers;
            captureManager = app.CaptureManager;
        }

        public override void Initialize()
        {
            // WaveformIndex must be set before this call and must be a valid index into the
            // playback managers and into the engine's ACP lists.
            playbackManager = playbackManagers[WaveformIndex];
            acpPMeasurement = basicEngine.AcpMeasurePA[WaveformIndex];
            acpMeasurmentSetting = basicEngine.AcpSettings[WaveformIndex];

            if (captureManager.CurrentModel.Frequency != playbackManager.CurrentModel.Frequency)
            {
                captureManager.CurrentModel.Frequency = playbackManager.CurrentModel.Frequency;
            }

            // The cast truncates toward zero. Gain 30 plus amplitude -10, minus input loss 1.5,
            // minus output loss 2 gives 16.5, which is stored as 16.
            int refpower = (int)(App.PAModel.PASubSettingModels[WaveformIndex].PAGain + playbackManager.CurrentModel.Amplitude - App.PAModel.PASubSettingModels[WaveformIndex].LossIn - App.PAModel.LossOut);
            captureManager.CurrentModel.RefPower = refpower;
        }

        public override void Run(Connection connection = null)
        {
            // Reset first, so a missing analyzer or an invalid result leaves Lower, Upper and Diff
            // at 0. ChannelPower and TotalACPR keep their earlier values.
            Lower = 0;
            Upper = 0;
            if (connection == null || connection.SA == null)
            {
                return;
            }
            sa = connection.SA;
            sa.Frequency = captureManager.CurrentModel.Frequency;
            acpMeasurmentSetting.AvgCount = 3;
            acpPMeasurement.AcpSettings = acpMeasurmentSetting;
            acpPMeasurement.Run(connection);
            if (acpPMeasurement.Result.IsResultsValid)
            {
                Lower = acpPMeasurement.Result.Offset[0].LowerOffsetAbsolutePower;
                Upper = acpPMeasurement.Result.Offset[0].UpperOffsetAbsolutePower;
                ChannelPower = acpPMeasurement.Result.ChannelResult[0].ChannelAbsolutePower;
                // Adds both offset powers in linear terms and divides by the linear channel power.
                // Lower -40, Upper -40 and ChannelPower 0 give 10·log10(2E-4), about -36.99.
                TotalACPR = 10 * Math.Log10((Math.Pow(10, Lower / 10) + Math.Pow(10, Upper / 10)) / Math.Pow(10, ChannelPower / 10));

                // The mean of the two offsets taken in dB, not a linear average.
                Result = (Lower + Upper) / 2;
                App.Log.WriteLine("Aligning waveform" + (WaveformIndex + 1) + ":    " + "Delay " + string.Format("{0:F3}", currentDelay * 1E9) + " ns, ACP: Channel " + string.Format("{0:F3}", ChannelPower) + " dBm; " + "Lower " + string.Format("{0:F3}", Lower) + " dBc; " + "Upper " + string.Format("{0:F3}", Upper) + " dBc; " + "Lower " + string.Format("{0:F3}", acpPMeasurement.Result.Offset[0].LowerOffsetRelativePower) + " dBm; " + "Upper " + string.Format("{0:F3}", acpPMeasurement.Result.Offset[0].UpperOffsetRelativePower) + " dBm;" + "TotalACPR " + string.Format("{0:F8}", TotalACPR) + " dBc");
            }
            else
            {
                App.Log.WriteLine("Aligning waveform" + (WaveformIndex + 1) + ":    " + "Delay: " + currentDelay + ", ACP error.");
            }
        }

        public override void SetAverage(bool state)
        {
            sa.Send("ACP:AVER " + (state ? "1" : "0"));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && sa != null)
            {
                try
                {
                    // The finally block disposes and clears the analyzer even if this command
                    // throws.
                    sa.Send(":INITiate:CONTinuous  1");
                }
                finally
                {
                    sa.Dispose();
                    sa = null;
                }
            }
        }
    }
}
