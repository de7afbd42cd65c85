using System;
using System.Diagnostics;
using System.Linq;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// EnvelopeTrackingPlayer
    /// </summary>
    public abstract class EnvelopeTrackingPlayer : EngineBase
    {
        /// <summary>
        /// Gets or sets the envelope.
        /// </summary>
        /// <value>The envelope.</value>

        public float[] Envelope { get; set; }

        /// <summary>
        /// Gets or sets the envelpe sample rate.
        /// </summary>
        /// <value>The envelpe sample rate.</value>
        public double EnvelpeSampleRate { get; set; }

        /// <summary>
        /// Gets or sets the iq downloader.
        /// </summary>
        /// <value>The iq downloader.</value>
        public IQDownloader[] IQDownloader { get; set; }

        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        public MultiBandPATestApplication App { get; private set; }

        protected EnvelopeSignalGeneratorModel envelopeSignalGeneratorModel;
        protected SignalGeneratorModel sgModel1;
        protected SignalGeneratorModel sgModel2;
        /// <summary>
        /// Gets the swing.
        /// </summary>
        /// <value>The swing.</value>
        public double Swing { get; protected set; }

        /// <summary>
        /// Gets the maximum absolute v reference.
        /// </summary>
        /// <value>The maximum absolute v reference.</value>
        public double MaxAbsVRef { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvelopeTrackingPlayer"/> class.
        /// </summary>
        /// <param name="app">The application.</param>
        public EnvelopeTrackingPlayer(MultiBandPATestApplication app)
        {
            App = app;
            envelopeSignalGeneratorModel = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
            // Requires at least two playback managers whose current models are SGPlaybackModel.
            // Otherwise the `as` cast yields null and the next line throws.
            var sgplback1 = this.App.PlaybackManagers[0].CurrentModel as SGPlaybackModel;
            this.sgModel1 = sgplback1.SignalGeneratorModel;
            var sgplback2 = this.App.PlaybackManagers[1].CurrentModel as SGPlaybackModel;
            this.sgModel2 = sgplback2.SignalGeneratorModel;

            envelopeSignalGeneratorModel = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
        }

        /// <summary>
        /// Runs the PA tracking.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void Run(Connection connection = null)
        {
            // Checked first, so nothing is logged or sent to instruments when no address is set.
            if (string.IsNullOrEmpty(App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
            {
                throw new InstrumentConnectionException("The instrument address is empty.");
            }

            var et = Envelope;
            // Max and Min throw on an empty envelope, and on a null one.
            float vRefMax = et.Max();
            float vRefMin = et.Min();
            App.Log.WriteLine(TraceLevel.Verbose, string.Format("VRefMax={0:F3},VRefMin={1:F3}",
                                  vRefMax, vRefMin));

            // Swing is half the peak-to-peak range. For example, max 0.8 and min -0.4 give 0.6.
            Swing = (vRefMax - vRefMin) / 2.0;
            // The largest magnitude on either side, 0.8 in the example above.
            MaxAbsVRef = Math.Max(Math.Abs(vRefMax), Math.Abs(vRefMin));

            float etpsVccOffset = (float)App.EtpsModel.VccOffset;
            // EtpsGain is treated as a power ratio in dB, so it is divided by 10 before raising 10
            // to it. For example, 6 dB gives about 3.98.
            double etpsLinearGain = Math.Pow(10, App.EtpsModel.EtpsGain / 10);
            double vcm = App.EtpsModel.Vcm;
            // Vcc follows the reference linearly: offset plus linear gain times Vref. For example,
            // offset 1.0, gain 3.98 and vRefMax 0.8 give vccMax of about 4.18.
            double vccMax = etpsVccOffset + etpsLinearGain * vRefMax;
            double vccMin = etpsVccOffset + etpsLinearGain * vRefMin;

            App.Log.WriteLine(TraceLevel.Verbose, string.Format("VccMin  = {0:F3}, VccMax  = {1:F3}", vccMin, vccMax));
            App.Log.WriteLine(TraceLevel.Verbose, string.Format("VrefMin = {0:F3}, VrefMax = {1:F3}, Swing = {2:F3}",
                                  vRefMin, vRefMax, Swing));


            WriteDebugInfo(et, vRefMax, vRefMin, (float)vcm);

            // Update models to instruments
            UpdateModels();

            // Play the envelope waveform
            Play(connection);
        }

        /// <summary>
        /// Updates the models.
        /// </summary>
        protected abstract void UpdateModels();


        /// <summary>
        /// Plays the envelope waveform.
        /// </summary>
        /// <param name="connection">The connection.</param>
        protected abstract void Play(Connection connection);

        /// <summary>
        /// Multibandbbgs the synchronize.
        /// </summary>
        /// <param name="connection">The connection.</param>
        protected void MultiBBGSync(Connection connection)
        {
            // Index i is used for both SGArray and PlaybackManagers, so sync runs only when the
            // generator count matches the waveform model count. Otherwise it silently does
            // nothing.
            if (connection == null || connection.SGArray == null || connection.SGArray.Length != App.WaveformModels.Count) return;
            var arbSync = new ArbSynchronizer();
            arbSync.Synchronize(connection.SGArray);

            for (int i = 0; i < connection.SGArray.Length; i++)
            {
                var sg = connection.SGArray[i];
                var sgModel = App.PlaybackManagers[i].CurrentModel;
                sg.RFOutputEnabled = sgModel.RFOutputEnabled;


                if (sgModel.AlcEnabled)
                {
                }
                else
                {
                    // A one-time power search runs only when ALC is off.
                    sg.DoPowerSearchOnce();
                }

                if (sgModel.DCCalibrationEnabled)
                {
                    sg.ExecuteDCCalibration();
                }
            }
        }


        /// <summary>
        /// Writes debug information about the envelope voltage range.
        /// </summary>
        /// <param name="et">The et.</param>
        /// <param name="vRefMax">The v reference maximum.</param>
        /// <param name="vRefMin">The v reference minimum.</param>
        /// <param name="vcm">The vcm.</param>
        private void WriteDebugInfo(float[] et, float vRefMax, float vRefMin, float vcm)
        {
            // Out-of-range values are only logged and never stop playback.
            if (vRefMin <= -1.0f || vRefMax >= 1.0f)
            {
                Log.Info("Vref range exceed (-1, 1)");
            }

            // RMS is the square root of the mean power over the whole envelope.
            App.Log.Info("Vref RMS = {0:F3}", Math.Sqrt(et.Power(0, et.Length, true)));
            // Vref is halved and centred on vcm. For example, vRefMax 0.8 with vcm 1.0 gives vMax
            // 1.4.
            double vMax = vRefMax / 2 + vcm;
            double vMin = vRefMin / 2 + vcm;
            App.Log.Info("Absolute maximum voltage range is [{0:F3}, {1:F3}].", vMin, vMax);
            if (vMin < -0.4 || vMax > 2.2)
            {
                App.Log.Info("Absolute maximum voltage range exceeds [-0.4, 2.2]");
            }
        }
    }
}
