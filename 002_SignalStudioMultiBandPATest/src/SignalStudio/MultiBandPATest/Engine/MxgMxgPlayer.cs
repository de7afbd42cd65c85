/*
 * Plays an envelope tracking signal on two RF signal generators plus an envelope generator, which
 * is taken from the connection's Awg and cast to EnvelopeSignalGenerator. UpdateModels writes
 * trigger, voltage and sample rate settings into the shared generator models. Play then couples
 * delays, switches every output off, downloads and scales the envelope, and re-enables the arbs in
 * order. It runs any ALC and DC calibration, waits for each RF generator to finish, and fires a
 * single software trigger on the first RF generator.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    using System;

    /// <summary>
    /// MXG-MXG player to play envelope tracking signal.
    /// </summary>
    public class MxgMxgPlayer : EnvelopeTrackingPlayer
    {
        /// <summary>
        /// Create an instance of MxgMxgPlayer.
        /// </summary>
        /// <param name="app">The application model.</param>
        public MxgMxgPlayer(Models.MultiBandPATestApplication app)
            : base(app)
        {
        }

        /// <summary>
        /// Update models according to the envelope playback model.
        /// </summary>
        protected override void UpdateModels()
        {
            App.Log.WriteLine("Play the envelope waveform");
            // A user-defined envelope keeps the offset and voltage already in its model; every
            // other source takes ETPS Vcm and the swing supplied by the base class.
            if (App.EnvelopeTrackingModel.EnvelopeSource != Models.EnvelopeSource.UserDefined)
            {
                envelopeSignalGeneratorModel.VoltageOffset = App.EtpsModel.Vcm;
                envelopeSignalGeneratorModel.Voltage = Swing;
            }
            // The first RF generator is started by a bus trigger; the second waits on its external
            // trigger input with normal polarity and no delay.
            sgModel1.TriggerType = TriggerType.Immediate;
            sgModel1.Continuous = Continuous.Continuous;
            sgModel1.TriggerSource = TriggerSource.Bus;
            sgModel2.TriggerType = TriggerType.Immediate;
            sgModel2.Continuous = Continuous.Continuous;
            sgModel2.TriggerSource = TriggerSource.External;
            sgModel2.ExternalPolarity = Polarity.Normal;
            sgModel2.ExternalDelayEnabled = false;
            envelopeSignalGeneratorModel.TriggerSource = AwgTriggerSource.Bus;

            double sampleRate = App.WaveformModels[0].SampleRate;
            if (App.EnvelopeTrackingModel.EnvelopeSource != Models.EnvelopeSource.UserDefined)
            {
                envelopeSignalGeneratorModel.SampleRate = EnvelpeSampleRate;
            }
        }

        /// <summary>
        /// Calculates the product of the ET oversampling ratio and the Fs conversion ratio of the main waveform.
        /// </summary>
        /// <returns>The product of the ET oversampling ratio and the Fs conversion ratio of the main waveform.</returns>
        private double OversamplingRatio()
        {
            // For example, a resampling ratio of 2 and an ET oversampling ratio of 4 give 8.
            double value = App.WaveformModels[0].ResamplingRatio * App.EnvelopeTrackingModel.OversamplingRatio;
            return value;
        }

        /// <summary>
        /// Apply and play the signal.
        /// </summary>
        /// <param name="connection">The instruments.</param>
        protected override void Play(Connection connection)
        {
            float[] envelope = Envelope;
            var app = App;

            // DelayAdjuster.Create must return an MXGMXGDelayAdjuster here; any other type becomes
            // null through the as cast.
            var adjuster = DelayAdjuster.Create(App) as MXGMXGDelayAdjuster;
            adjuster.CoupleDelayForRF1ET();
            adjuster.CoupleDelayForRF1RF2();

            var sgs = connection.SGArray;
            var sig1SG = sgs[0];
            var sig2SG = sgs[1];
            var etsg = connection.Awg as EnvelopeSignalGenerator;

            // RF outputs and arbs are switched off before the envelope generator is aborted and
            // reprogrammed.
            sig1SG.RFOutputEnabled = false;
            sig1SG.ArbEnabled = false;
            sig2SG.RFOutputEnabled = false;
            sig2SG.ArbEnabled = false;
            etsg.SignalGenerator.ArbEnabled = false;
            etsg.OutputEnabled = false;

            etsg.Abort();
            etsg.UpdateModelToInstrument(envelopeSignalGeneratorModel);

            // The envelope generator's IQ attenuation is held fixed at 40 during setup and set to
            // 0 only after the trigger at the end.
            etsg.SignalGenerator.IQModulationAttenuationMode = ModulationAttenuationMode.Fixed;
            etsg.SignalGenerator.IQModulationAttenuation = 40;

            string arbName = "Envelope";
            etsg.Download(envelope.ToWaveform(), arbName);

            // The name after "WFM1:" must match the name used for the download just above, or the
            // markers land on a different waveform.
            etsg.SignalGenerator.SetMarker("WFM1:" + arbName, 1, 1, 60);
            etsg.SignalGenerator.SetMarker("WFM1:" + arbName, 2, 1, 60);
            etsg.SignalGenerator.SetMarker("WFM1:" + arbName, 3, 1, 60);
            etsg.SignalGenerator.SetMarker("WFM1:" + arbName, 4, 1, 10);

            etsg.SampleRate = envelopeSignalGeneratorModel.SampleRate;

            var vcm = (app.EnvelopeTrackingModel.EnvelopeSource == Models.EnvelopeSource.UserDefined) ? envelopeSignalGeneratorModel.VoltageOffset : app.EtpsModel.Vcm;
            etsg.VoltageOffset = vcm;

            double peakVoltage;
            if (app.EnvelopeTrackingModel.EnvelopeSource == Models.EnvelopeSource.UserDefined)
            {
                peakVoltage = envelopeSignalGeneratorModel.PeakVoltage;
            }
            else
            {
                // The peak voltage is half of MaxAbsVRef, so 1.2 gives 0.6; when MaxAbsVRef is not
                // positive it falls back to 0.35. The value is written back to the model.
                peakVoltage = MaxAbsVRef > 0 ? MaxAbsVRef / 2 : 0.35;
                envelopeSignalGeneratorModel.PeakVoltage = peakVoltage;
            }

            // For example, a peak of 0.6 with Scaling 1 gives a runtime scaling of 60.
            etsg.SignalGenerator.RuntimeScaling = peakVoltage * 100 * envelopeSignalGeneratorModel.Scaling;

            sig1SG.RFOutputEnabled = sgModel1.RFOutputEnabled;
            sig2SG.RFOutputEnabled = sgModel2.RFOutputEnabled;

            foreach (var sg in sgs)
            {
                // The arb state is read back after enabling. If it stays off, the error queue is
                // read: a "+703," error becomes a generic message, and any other error is thrown
                // as it stands.
                sg.ArbEnabled = true;
                if (!sg.ArbEnabled)
                {
                    string error = sg.CheckErrorQueue();
                    string msg = error.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : error;
                    throw new InvalidInstrumentException(msg);
                }
            }

            // The envelope arb is enabled only after both RF arbs are confirmed on.
            etsg.SignalGenerator.ArbEnabled = true;

            int i = 0;
            // i walks sgs in step with PlaybackManagers, so the order of the managers must match
            // the order of SGArray.
            foreach (var mgr in app.PlaybackManagers)
            {
                if ((mgr.CurrentModel as Hardware.Playback.SGPlaybackModel).SignalGeneratorModel.AlcEnabled)
                {
                    sgs[i].DoPowerSearchOnce();
                }
                if ((mgr.CurrentModel as Hardware.Playback.SGPlaybackModel).SignalGeneratorModel.DCCalibrationEnabled)
                {
                    sgs[i].ExecuteDCCalibration();
                }

                i++;
            }

            // Wait for all previous commands to be complete.
            foreach (var sg in sgs)
            {
                sg.QueryOpc();
            }

            // Only the first RF generator gets a software trigger; the second depends on its
            // external trigger input.
            sig1SG.Trig();

            etsg.SignalGenerator.IQModulationAttenuation = 0;
        }
    }
}
