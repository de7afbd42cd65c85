/*
 * Configures and starts the envelope-tracking playback on one arbitrary waveform generator plus
 * two signal generators. The base class's Run computes Swing from the envelope, then calls
 * UpdateModels and Play in that order. UpdateModels writes trigger, voltage and sample-rate
 * settings into the shared envelope and signal-generator models. Play couples the delays and turns
 * every output off. It downloads and configures the envelope on the AWG, waits for completion, and
 * arms the ARBs, running power search or DC calibration where the models ask for them. It then
 * triggers the first generator and turns the AWG output back on.
 */
using System;
using System.Threading.Tasks;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// AWG and MXG player
    /// </summary>
    public class AwgMxgPlayer : EnvelopeTrackingPlayer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AwgMxgPlayer"/> class.
        /// </summary>
        /// <param name="app">The application.</param>
        public AwgMxgPlayer(MultiBandPATestApplication app) : base(app) { }

        /// <summary>
        /// Updates the models.
        /// </summary>
        protected override void UpdateModels()
        {
            App.Log.WriteLine("Play the envelope waveform");
            // For computed envelopes the AWG amplitude is Swing, half the envelope's peak-to-peak,
            // centred on the ETPS Vcm. User-defined envelopes keep whatever voltage the user
            // entered.
            if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                envelopeSignalGeneratorModel.VoltageOffset = App.EtpsModel.Vcm;
                envelopeSignalGeneratorModel.Voltage = Swing;
            }
            // The first generator runs continuously from external trigger input 1, and the second
            // from the Key source with its external delay disabled.
            sgModel1.TriggerType = TriggerType.Continuous;
            sgModel1.Continuous = Continuous.On;
            sgModel1.TriggerSource = TriggerSource.External1;
            sgModel2.TriggerType = TriggerType.Continuous;
            sgModel2.Continuous = Continuous.On;
            sgModel2.TriggerSource = TriggerSource.Key;
            sgModel2.ExternalDelayEnabled = false;
            // The AWG waits for a rising edge on its external trigger input at 3.3 with zero
            // delay. Play only applies the level on 33622 models.
            envelopeSignalGeneratorModel.TriggerDelay = 0;
            envelopeSignalGeneratorModel.TriggerSource = AwgTriggerSource.External;
            envelopeSignalGeneratorModel.TriggerSlope = AwgTriggerSlope.Rising;
            envelopeSignalGeneratorModel.TriggerLevel = 3.3;
            // Computed envelopes use the envelope's own sample rate, while user-defined ones keep
            // the model's rate.
            if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                envelopeSignalGeneratorModel.SampleRate = EnvelpeSampleRate;
            }

            sgModel2.ExternalPolarity = Polarity.Positive;
        }

        /// <summary>
        /// Oversammplings the ratio.
        /// </summary>
        /// <returns>System.Double.</returns>
        private double OversamplingRatio()
        {
            // Combined oversampling is the first waveform's resampling ratio times the ET
            // oversampling ratio. For example, 2 × 4 gives 8.
            var ratio = App.WaveformModels[0].ResamplingRatio * App.EnvelopeTrackingModel.OversamplingRatio;
            return ratio;
        }

        /// <summary>
        /// Plays the specified et.
        /// </summary>
        /// <param name="connection">The connection.</param>
        protected override void Play(Connection connection)
        {
            var config = App;
            var etSignal = Envelope;
            // Couples the RF1-to-ET delay and the RF1-to-RF2 delay before anything is sent to the
            // instruments.
            DelayAdjuster delayAdjuster = DelayAdjuster.Create(App);
            delayAdjuster.CoupleDelayForRF1ET();
            delayAdjuster.CoupleDelayForRF1RF2();
            //sync operation may resulting envelope waveform truncated
            //so put operation envelope waveform download at the head.

            var awg = connection.Awg;
            var sgs = connection.SGArray;
            var sg1 = sgs[0];
            var sg2 = sgs[1];

            // All RF outputs, ARBs and the AWG output are switched off before reconfiguring, so
            // nothing plays while the settings are changing.
            sg1.RFOutputEnabled = false;
            sg1.ArbEnabled = false;
            sg2.RFOutputEnabled = false;
            sg2.ArbEnabled = false;
            awg.OutputEnabled = false;

            // Download envelope
            Parallel.Invoke(
                () =>
                {
                    // This action runs inside Parallel.Invoke, which blocks until it finishes. Any
                    // exception thrown here reaches the caller wrapped in an AggregateException.
                    awg.Function = AwgFunction.User;
                    awg.UpdateModelToInstrument(envelopeSignalGeneratorModel);
                    awg.OutputEnabled = false;
                    awg.Abort();

                    // The trigger delay, slope and level are sent only when the trigger source is
                    // External. The level is sent only to 33622 models.
                    awg.TriggerSource = envelopeSignalGeneratorModel.TriggerSource;
                    if (awg.TriggerSource == AwgTriggerSource.External)
                    {
                        awg.TriggerDelay = envelopeSignalGeneratorModel.TriggerDelay;
                        awg.TriggerSlope = envelopeSignalGeneratorModel.TriggerSlope;
                        if (ModelNumberInfo.IsAwg33622(awg.HardwareResource.ModelNumber))
                        {
                            awg.TriggerLevel = envelopeSignalGeneratorModel.TriggerLevel;
                        }
                    }
                    // Wait till previous command is completed
                    if (!awg.QueryOpc(10000, 6))
                        throw new InstrumentConnectionException(string.Format("*OPC? timeout for {0}.", awg.Address));

                    // Clear up the AWG Voltage and Offset setting. And download waveform.
                    if (awg.Function == AwgFunction.User)
                    {
                        //Workaround for MECW31148/33221/33222. For waveform function,  setting voltage or offset will
                        //cause a beep sound. For AWG CW mode, setting voltage to 0 if Voltage is not 0. Set
                        //Offset to 0 if the offset is not 0.
                        awg.Voltage = 0;       // Workaround
                        awg.VoltageOffset = 0;       // Workaround
                    }
                    awg.OutputEnabled = false;
                    // The envelope is stored on the AWG under the name "Envelope" after the output
                    // has been forced off again.
                    awg.Download(etSignal.ToWaveform(), "Envelope", true);

                    // Wait till previous command is completed
                    if (!awg.QueryOpc(10000, 6))
                        throw new InstrumentConnectionException(string.Format("*OPC? timeout for {0}.", awg.Address));

                    // The sample rate and voltage limits are applied after the download, so they
                    // act on the downloaded waveform.
                    awg.SampleRate = envelopeSignalGeneratorModel.SampleRate;
                    awg.VoltageLimitState = envelopeSignalGeneratorModel.VoltageLimitState;
                    awg.VoltageLimitHigh = envelopeSignalGeneratorModel.VoltageLimitHigh;
                    awg.VoltageLimitLow = envelopeSignalGeneratorModel.VoltageLimitLow;

                    double voltage = 0;
                    double offset = 0;
                    // The amplitude and offset are chosen the same way UpdateModels chose them.
                    // User-defined sources take them from the model, and all others take Swing and
                    // Vcm.
                    if (config.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
                    {
                        config.Log.Warning("Envelope Source is UserDefined. Voltage and voltage offset under Envelope Signal Generator block also need to be set by user.");
                        voltage = envelopeSignalGeneratorModel.Voltage;
                        offset = envelopeSignalGeneratorModel.VoltageOffset;
                    }
                    else
                    {
                        voltage = Swing;
                        offset = config.EtpsModel.Vcm;
                    }
                    awg.Voltage = voltage;
                    awg.VoltageOffset = offset;
                    // Reads the value back and accepts it only if it is within 0.001 of the
                    // request. On a mismatch, the instrument's actual voltage and offset are
                    // copied into the model before the exception is thrown.
                    if (Math.Abs(awg.Voltage - voltage) >= 0.001)
                    {
                        envelopeSignalGeneratorModel.Voltage = awg.Voltage;
                        envelopeSignalGeneratorModel.VoltageOffset = awg.VoltageOffset;
                        throw new InvalidInstrumentException(string.Format("The AWG Voltage can't set to {0:F3} Vpp.", voltage));
                    }

                    if (Math.Abs(awg.VoltageOffset - offset) >= 0.001)
                    {
                        envelopeSignalGeneratorModel.Voltage = awg.Voltage;
                        envelopeSignalGeneratorModel.VoltageOffset = awg.VoltageOffset;
                        throw new InvalidInstrumentException(string.Format("The AWG Offset can't set to {0:F3} mV.", offset / 1000));
                    }
                    // The waveform plays in gated burst mode from phase 0 with no cycle limit.
                    awg.Track = AwgTrack.Waveform;
                    awg.BurstMode = AwgBurstMode.Gated;
                    awg.BurstState = true;
                    awg.BurstPhase = 0;
                    awg.BurstCycleInfinity();
                });

            // Longer envelopes get a longer completion wait. For a 2,500,000-sample envelope,
            // integer division gives 2, so the ratio is 1 + 4 = 5 and QueryOpc(1000, 50) is
            // called.
            if (etSignal.Length > 1000000)
            {
                int oqtimeoutRatio = (int)(1 + 2 * (etSignal.Length / 1000000));
                awg.QueryOpc(1000, oqtimeoutRatio * 10);
            }
            else
            {
                awg.QueryOpc(8000);
            }
            // Configure signal generator
            sg1.RFOutputEnabled = sgModel1.RFOutputEnabled;
            // RF outputs are restored to what the models request; the ARBs are still off at this
            // point.
            sg2.RFOutputEnabled = sgModel2.RFOutputEnabled;

            // Each ARB is switched on and then read back. If it did not stay on, the error queue
            // is read, and an entry starting with "+703," is replaced by a generic message.
            foreach (var sg in sgs)
            {
                sg.ArbEnabled = true;
                if (!sg.ArbEnabled)
                {
                    string errorMsg = sg.CheckErrorQueue();
                    string message = errorMsg.StartsWith("+703,", StringComparison.Ordinal) ?
                        "Failed to play the waveform. Please check signal generator settings and licenses."
                        : errorMsg;
                    throw new InvalidInstrumentException(message);
                }
            }
             var index = 0;
             // This loop pairs the playback managers with the generators by position, so manager i
             // drives sgs[i].
             foreach (var model in this.App.PlaybackManagers)
             {
                 if (((model.CurrentModel as SGPlaybackModel)).SignalGeneratorModel.AlcEnabled)
                 {
                     sgs[index].DoPowerSearchOnce();
                 }
                 if (((model.CurrentModel as SGPlaybackModel)).SignalGeneratorModel.DCCalibrationEnabled)
                 {
                     sgs[index].ExecuteDCCalibration();
                 }

                 index++;
             }

            // Waits for every generator and the AWG to finish pending operations before triggering
            // the first generator.
            foreach (var sg in sgs)
            {
                sg.QueryOpc(5000);
            }
            awg.QueryOpc(5000);
            sg1.Trig();

                // The AWG output is switched on last and only if the model enables it, so the
                // envelope does not appear before the RF is triggered.
                if (envelopeSignalGeneratorModel.OutputEnabled)
                    awg.OutputEnabled = true;
        }

    }
}
