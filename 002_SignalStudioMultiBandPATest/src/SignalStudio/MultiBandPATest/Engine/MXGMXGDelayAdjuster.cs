/*
 * Aligns the timing of two RF signal generators with an envelope generator that plays through its
 * own signal generator. The coupling methods turn delay figures into model values.
 * CoupleDelayForRF1ET splits the envelope-to-RF delay into a coarse trigger delay and a fine IQ
 * delay, or moves it onto RF1's IQ delay. CoupleDelayForRF1RF2 offsets RF2 from RF1. Apply and
 * ApplyEx then stop all outputs and push those model values to the instruments. Next they sync the
 * two baseband generators, re-enable ARB and envelope output, wait, and trigger the first
 * generator.
 */
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    using SignalStudio.MultiBandPATest.Models;
    using SignalStudio.Visa;

    public class MXGMXGDelayAdjuster : DelayAdjuster
    {
        double IQDelayOfEnvelopSignalGenerator;
        double IQDelayOfRFSignalGenerator1;
        double IQDelayOfRFSignalGenerator2;

        /// <summary>
        /// Both RF models start with external delay off and IQ adjustments on, and the envelope
        /// starts on external trigger; Apply copies these model values to the instruments.
        /// </summary>
        public MXGMXGDelayAdjuster(MultiBandPATestApplication app)
            : base(app)
        {
            sgModel1.ExternalDelayEnabled = false;
            sgModel2.ExternalDelayEnabled = false;
            envelopeSignalGeneratorModel.TriggerSource = AwgTriggerSource.External;
            sgModel1.IQAdjustmentsEnabled = true;
            sgModel2.IQAdjustmentsEnabled = true;
        }

        public override void Apply(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelayForRF1ET();
            }

            // Both addresses must be set. Otherwise it warns and returns after coupling, so the
            // model delays may already have changed while no instrument was touched.
            if (string.IsNullOrEmpty(sgModel1.Address))
            {
                app.Log.Warning("Address is Null");
                return;
            }
            if (string.IsNullOrEmpty(sgModel2.Address))
            {
                app.Log.Warning("Address is Null");
                return;
            }

            var sg1 = sgModel1.Driver as SignalGenerator;
            var sg2 = sgModel2.Driver as SignalGenerator;
            var awg = envelopeSignalGeneratorModel.Driver as EnvelopeSignalGenerator;

            // All outputs and envelope playback are stopped before any delay setting is written.
            sg1.ArbEnabled = false;
            sg2.ArbEnabled = false;
            awg.OutputEnabled = false;
            awg.Abort();
            awg.QueryOpc(5000, 3);

            // The finally block disposes the envelope driver even when a setting or the sync
            // throws.
            try
            {
                // Only the first generator's delay and IQ settings are sent here; the second
                // generator keeps whatever it already had.
                sg1.ExternalDelayEnabled = sgModel1.ExternalDelayEnabled;
                if (sgModel1.ExternalDelayEnabled)
                {
                    sg1.ExternalDelayTime = sgModel1.ExternalDelayTime;
                }
                sg1.IQAdjustmentsEnabled = sgModel1.IQAdjustmentsEnabled;
                sg1.IQDelay = sgModel1.IQDelay;
                sg1.QueryOpc(5000, -1);

                // During the baseband sync the envelope runs on bus trigger with zero delay; the
                // model's own trigger source and delay are written back after the sync.
                awg.TriggerSource = AwgTriggerSource.Bus;
                awg.TriggerDelay = 0.0;
                awg.QueryOpc(5000, -1);

                var list = new[] { sgModel1, sgModel2 };
                MultiBBGSyncEx(list, false);
                

                sg1.ArbEnabled = true;
                sg2.ArbEnabled = true;

                awg.TriggerSource = envelopeSignalGeneratorModel.TriggerSource;
                // MXG -> always external
                awg.SignalGenerator.ExternalDelayEnabled = true;
                // The trigger delay from CoupleDelayForRF1ET is applied as the envelope signal
                // generator's external delay time.
                awg.SignalGenerator.ExternalDelayTime = envelopeSignalGeneratorModel.TriggerDelay;


                awg.SignalGenerator.IQAdjustmentsEnabled = true;
                awg.SignalGenerator.IQDelay = envelopeSignalGeneratorModel.IQDelay;
                awg.OutputEnabled = true;
                awg.QueryOpc(5000, -1);
                // A LAN session waits on the instrument; any other session sleeps one waveform
                // period plus 20 ms, e.g. 1,000,000 samples at 100e6 samples/s gives 10 ms, so it
                // sleeps 30 ms.
                if (awg.CurrentSession() is LanIOSession)
                {
                    awg.Wait();
                }
                else
                {
                    var msec = (int)(1000L * app.WaveformModels[0].WaveformLength / app.WaveformModels[0].SampleRate);
                    System.Threading.Thread.Sleep(msec + 20);
                }
                sg1.Trig();
            }
            finally
            {
                awg.Dispose();
            }
        }

        /// <summary>
        /// Follows the same sequence as Apply, but it couples RF2 to RF1 and sends only the second
        /// generator's IQ settings.
        /// </summary>
        public override void ApplyEx(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelayForRF1RF2();
            }

            if (string.IsNullOrEmpty(sgModel1.Address))
            {
                app.Log.Warning("Address is Null");
                return;
            }
            if (string.IsNullOrEmpty(sgModel2.Address))
            {
                app.Log.Warning("Address is Null");
                return;
            }

            var sg1 = sgModel1.Driver as SignalGenerator;
            var sg2 = sgModel2.Driver as SignalGenerator;
            var awg = envelopeSignalGeneratorModel.Driver as EnvelopeSignalGenerator;

            sg1.ArbEnabled = false;
            sg2.ArbEnabled = false;
            awg.OutputEnabled = false;
            awg.Abort();
            awg.QueryOpc(5000, 3);

            try
            {
                
                sg2.IQAdjustmentsEnabled = sgModel2.IQAdjustmentsEnabled;
                sg2.IQDelay = sgModel2.IQDelay;
                sg2.QueryOpc(5000, -1);

                awg.TriggerSource = AwgTriggerSource.Bus;
                awg.TriggerDelay = 0.0;
                awg.QueryOpc(5000, -1);

                var list = new[] { sgModel1, sgModel2 };
                MultiBBGSyncEx(list, false);


                sg1.ArbEnabled = true;
                sg2.ArbEnabled = true;

                awg.TriggerSource = envelopeSignalGeneratorModel.TriggerSource;
                // MXG -> always external
                awg.SignalGenerator.ExternalDelayEnabled = true;
                awg.SignalGenerator.ExternalDelayTime = envelopeSignalGeneratorModel.TriggerDelay;


                awg.SignalGenerator.IQAdjustmentsEnabled = true;
                awg.SignalGenerator.IQDelay = envelopeSignalGeneratorModel.IQDelay;
                awg.OutputEnabled = true;
                awg.QueryOpc(5000, -1);
                if (awg.CurrentSession() is LanIOSession)
                {
                    awg.Wait();
                }
                else
                {
                    var msec = (int)(1000L * app.WaveformModels[0].WaveformLength / app.WaveformModels[0].SampleRate);
                    System.Threading.Thread.Sleep(msec + 20);
                }
                sg1.Trig();
            }
            finally
            {
                awg.Dispose();
            }
        }

        /// <summary>
        /// GetActualDelay refreshes DelayOfEnvelopeToRFSignal. A positive value delays the
        /// envelope, a negative value delays RF1, and zero clears every delay.
        /// </summary>
        public override void CoupleDelayForRF1ET()
        {
            GetActualDelay();
            if (DelayOfEnvelopeToRFSignal > 0)
            {
                // The coarse step is 0.04 µs for MXG A models and 0.1 µs for MXG B or any other
                // model.
                var MXG_A_ENV_Delay_Unit = 0.1e-6;
                if (ModelNumberInfo.IsMxgA(envelopeSignalGeneratorModel.ModelNumber))
                {
                    MXG_A_ENV_Delay_Unit = 0.04e-6;
                }

                if (ModelNumberInfo.IsMxgB(envelopeSignalGeneratorModel.ModelNumber))
                {
                    MXG_A_ENV_Delay_Unit = 0.1e-6;
                }

                // Rounds to the nearest step and leaves the remainder for IQ delay. For example,
                // 0.23 µs with a 0.1 µs step gives 0.2 µs trigger delay plus 0.03 µs IQ delay.
                var delayForTriggerDelay = Math.Floor(DelayOfEnvelopeToRFSignal / MXG_A_ENV_Delay_Unit + 0.5) * MXG_A_ENV_Delay_Unit;
                var delayForIQDelay = DelayOfEnvelopeToRFSignal - delayForTriggerDelay;
                // A remainder below -1 ps is moved up one step so the IQ delay stays non-negative:
                // 0.27 µs first rounds to 0.3 µs with -0.03 µs, then becomes 0.2 µs plus 0.07 µs.
                if (Math.Abs(delayForIQDelay) >= 1e-12 && delayForIQDelay < 0)
                {
                    delayForTriggerDelay -= MXG_A_ENV_Delay_Unit;
                    delayForIQDelay += MXG_A_ENV_Delay_Unit;
                }

                envelopeSignalGeneratorModel.TriggerDelay = delayForTriggerDelay;
                envelopeSignalGeneratorModel.IQDelay = delayForIQDelay;
                sgModel1.IQDelay = 0;
                return;
            }

            if (DelayOfEnvelopeToRFSignal == 0)
            {
                envelopeSignalGeneratorModel.TriggerDelay = 0;
                envelopeSignalGeneratorModel.IQDelay = 0;
                sgModel1.IQDelay = 0;
                return;
            }

            // The delay is negative here, so RF1 gets its magnitude as IQ delay, e.g. -5 ns
            // becomes 5 ns, and the envelope keeps zero delay.
            envelopeSignalGeneratorModel.TriggerDelay = 0;
            envelopeSignalGeneratorModel.IQDelay = 0;
            sgModel1.IQDelay = -DelayOfEnvelopeToRFSignal;
        }

        public override void CoupleDelayForRF1RF2()
        {
            // RF2 follows RF1 by DeltaDelay; for example, RF1 at 5 ns with a delta of 2 ns puts
            // RF2 at 7 ns.
            sgModel2.IQDelay = sgModel1.IQDelay + app.EnvelopeTrackingModel.DeltaDelay;

        }
    }
}
