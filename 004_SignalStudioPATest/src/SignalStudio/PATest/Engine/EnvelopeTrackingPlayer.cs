/*
 * Base engine that plays an envelope-tracking reference on an instrument. Run checks the
 * instrument address, derives the swing and peak of Envelope and logs the resulting Vcc range,
 * then calls the subclass's UpdateModels followed by Play. Swing and MaxAbsVRef are set before
 * those calls, so subclasses can read them.
 */
using System;
using System.Linq;
using System.Numerics;
using SignalStudio.Engine;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Playback;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public abstract class EnvelopeTrackingPlayer : EngineBase
    {
        public float[] Envelope { get; set; }

        public IQDownloader IQDownloader { get; set; }

        public double Swing { get; protected set; }

        public double MaxAbsVRef { get; protected set; }

        protected abstract void Play(Connection connection);

        public PATestApplication App { get; private set; }

        public EnvelopeTrackingPlayer(PATestApplication app)
        {
            this.App = app;
        }

        protected abstract void UpdateModels();

        public override void Run(Connection connection = null)
        {
            // An empty address stops the run before any computation or playback.
            var address = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address;

            if (string.IsNullOrEmpty(address))
            {
                throw new InstrumentConnectionException("The instrument address is empty.");
            }

            var vRef = Envelope;

            // Envelope must be set and non-empty, because Max and Min throw on an empty array.
            var vRefMax = vRef.Max();
            var vRefMin = vRef.Min();

            // Half the peak-to-peak range. Example: vRef spanning [-0.5, 0.9] gives Swing 0.7 and
            // MaxAbsVRef 0.9.
            Swing = (double)(vRefMax - vRefMin) / 2;
            MaxAbsVRef = Math.Max(Math.Abs(vRefMax), Math.Abs(vRefMin));

            var vcmGain = (float)App.EtpsModel.VccOffset;
            var vcm = (float)App.EtpsModel.Vcm;
            // Vcc = offset + gain·vRef, the reverse of EnvelopeGenerator's (value − offset) / gain
            // step. Example: 6 dB gain (≈ 1.995) and offset 1 map vRef 0.9 to about 2.80.
            var gain = (float)Math.Pow(10, App.EtpsModel.EtpsGain / 20);

            // The Vcc for swing calculate.
            var vccMax = vcmGain + gain * vRefMax;
            var vccMin = vcmGain + gain * vRefMin;

            Log.Info("VccMin  = {0:F3}, VccMax  = {1:F3}", vccMin, vccMax);
            Log.Info("VrefMin = {0:F3}, VrefMax = {1:F3}, Swing = {2:F3}", vRefMin, vRefMax, Swing);

            UpdateModels();

            Play(connection);
        }

        /// <summary>
        /// DEBUG-only check. It logs when vRef leaves (−1, 1) or when vRef/2 + vcm leaves [−0.4,
        /// 2.2].
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void WriteDebugInfo(float[] et, float vRefMax, float vRefMin, float vcm)
        {
            if (vRefMin <= -1 || vRefMax >= 1)
            {
                Log.Info("Vref range exceed (-1, 1)");
            }

            // Log RMS
            Log.Info("Vref RMS = {0:F3}", Math.Sqrt(et.Power(0, et.Length)));

            // Absolute maximum voltage range exceeds [-0.4, 2.2]
            var vccMax = vRefMax / 2.0 + vcm;
            var vccMin = vRefMin / 2.0 + vcm;

            Log.Info("Absolute maximum voltage range is [{0:F3}, {1:F3}].", vccMin, vccMax);

            if (vccMin < -0.4 || vccMax > 2.2)
            {
                Log.Info("Absolute maximum voltage range exceeds [-0.4, 2.2]");
            }
        }

        /// <summary>
        /// Total oversampling is the waveform resampling ratio times the envelope-tracking
        /// oversampling ratio.
        /// </summary>
        protected double OversamplingRatio()
        {
            return App.WaveformModel.ResamplingRatio * App.EnvelopeTrackingModel.OversamplingRatio;
        }
    }
}
