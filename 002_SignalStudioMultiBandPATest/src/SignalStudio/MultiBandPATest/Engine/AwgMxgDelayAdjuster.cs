/*
 * Stops playback on two RF signal generators and an envelope waveform generator, writes the
 * coupled delay settings to the instruments, re-synchronizes the two basebands and restarts
 * playback. Apply aligns the envelope with RF1 by splitting the envelope delay into a
 * whole-nanosecond AWG trigger delay plus a sub-nanosecond IQ delay on the first generator.
 * ApplyEx aligns RF2 by offsetting its IQ delay from RF1's. Both rely on the base class having
 * resolved the three models. The coupling step changes only model values, so it has to run before
 * those values are copied to the drivers.
 */
using System;

using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Visa;
using System.Threading;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class AwgMxgDelayAdjuster : DelayAdjuster
    {
        /// <summary>
        /// Runs after the base constructor has resolved the models and sets their defaults.
        /// External delay is off on both generators. IQ adjustments are on, and Apply and ApplyEx
        /// copy that flag to the drivers together with the IQ delay. External is the trigger source
        /// that Apply restores on the AWG after synchronizing.
        /// </summary>
        public AwgMxgDelayAdjuster(MultiBandPATestApplication app)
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
            // Coupling only updates the models, so it runs first and the driver writes below pick
            // up the new delays.
            if (coupleDelay)
            {
                CoupleDelayForRF1ET();
            }

            // If either generator has no address, the method logs a warning and returns before any
            // instrument is touched.
            if (String.IsNullOrEmpty(sgModel1.Address))
            {
                this.app.Log.Warning("Address is Null");
                return;
            }
            if (String.IsNullOrEmpty(sgModel2.Address))
            {
                this.app.Log.Warning("Address is Null");
                return;
            }
            var driver1 = sgModel1.Driver as SignalGenerator;

            var driver2 = sgModel2.Driver as SignalGenerator;

            var driver3 = envelopeSignalGeneratorModel.Driver as ArbitraryWaveformGenerator;

            // Playback is stopped on all three instruments before any setting changes. The AWG is
            // aborted and then polled until the operation completes.
            driver1.ArbEnabled = false;
            driver2.ArbEnabled = false;
            driver3.OutputEnabled = false;
            driver3.Abort();
            driver3.QueryOpc(5000, 3);

            try
            {
                driver1.ExternalDelayEnabled = sgModel1.ExternalDelayEnabled;
                if (sgModel1.ExternalDelayEnabled)
                {
                    driver1.ExternalDelayTime = sgModel1.ExternalDelayTime;
                }

                driver1.IQAdjustmentsEnabled = sgModel1.IQAdjustmentsEnabled;
                driver1.IQDelay = sgModel1.IQDelay;
                driver1.QueryOpc(5000);

                // While the basebands are synchronized, the AWG runs on Immediate trigger with
                // zero delay; the configured source and delay are restored afterwards.
                driver3.TriggerSource = AwgTriggerSource.Immediate;
                driver3.TriggerDelay = 0;
                driver3.QueryOpc(5000);

                // Passing false skips the RF output, power search and DC calibration steps of
                // MultiBBGSyncEx.
                MultiBBGSyncEx(new SignalGeneratorModel[] { sgModel1, sgModel2 }, false);

                driver1.ArbEnabled = true;
                driver2.ArbEnabled = true;
                driver3.TriggerSource = envelopeSignalGeneratorModel.TriggerSource;
                driver3.TriggerDelay = envelopeSignalGeneratorModel.TriggerDelay;
                driver3.OutputEnabled = true;
                driver3.QueryOpc(5000);

                // Over a LAN session the code waits on the AWG itself. Otherwise it sleeps for one
                // waveform period in milliseconds plus 20 ms; for example, 100000 samples at 1e6
                // Sa/s gives 100 ms, so it sleeps 120 ms.
                if (driver3.CurrentSession() is LanIOSession)
                {
                    driver3.Wait();
                }
                else
                {
                    var count = (int)((1000 * app.WaveformModels[0].WaveformLength) / app.WaveformModels[0].SampleRate);
                    Thread.Sleep(count + 20);
                }

                driver1.Trig();

            }
            finally
            {
                // Once the stop steps have passed, the AWG driver is disposed even when a step
                // inside the try throws.
                driver3.Dispose();
            }
        }

        public override void ApplyEx(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelayForRF1RF2();
            }

            if (String.IsNullOrEmpty(sgModel1.Address))
            {
                this.app.Log.Warning("Address is Null");
                return;
            }
            if (String.IsNullOrEmpty(sgModel2.Address))
            {
                this.app.Log.Warning("Address is Null");
                return;
            }
            var driver1 = sgModel1.Driver as SignalGenerator;

            var driver2 = sgModel2.Driver as SignalGenerator;

            var driver3 = envelopeSignalGeneratorModel.Driver as ArbitraryWaveformGenerator;

            driver1.ArbEnabled = false;
            driver2.ArbEnabled = false;
            driver3.OutputEnabled = false;
            driver3.Abort();
            driver3.QueryOpc(5000, 3);

            try
            {
                // Unlike Apply, this writes only the second generator's IQ adjustment state and IQ
                // delay. The first generator's settings on the instrument are not rewritten.
                driver2.IQAdjustmentsEnabled = sgModel2.IQAdjustmentsEnabled;
                driver2.IQDelay = sgModel2.IQDelay;
                driver2.QueryOpc(5000);

                driver3.TriggerSource = AwgTriggerSource.Immediate;
                driver3.TriggerDelay = 0;
                driver3.QueryOpc(5000);

                MultiBBGSyncEx(new SignalGeneratorModel[] { sgModel1, sgModel2 }, false);

                driver1.ArbEnabled = true;
                driver2.ArbEnabled = true;
                driver3.TriggerSource = envelopeSignalGeneratorModel.TriggerSource;
                driver3.TriggerDelay = envelopeSignalGeneratorModel.TriggerDelay;
                driver3.OutputEnabled = true;
                driver3.QueryOpc(5000);

                if (driver3.CurrentSession() is LanIOSession)
                {
                    driver3.Wait();
                }
                else
                {
                    var count = (int)((1000 * app.WaveformModels[0].WaveformLength) / app.WaveformModels[0].SampleRate);
                    Thread.Sleep(count + 20);
                }

                driver1.Trig();

            }
            finally
            {
                driver3.Dispose();
            }
        }

        public override void CoupleDelayForRF1ET()
        {
            GetActualDelay();

            if(this.DelayOfEnvelopeToRFSignal>0)
            {
                // A positive delay is split into a trigger delay of whole nanoseconds, one below
                // the rounded-up count, and a remainder applied as a negative IQ delay on RF1. For
                // example, 3.4 ns rounds up to 4, giving a duration of 3 ns and an extra of 0.4
                // ns, so TriggerDelay is 3e-9 and IQDelay is -0.4e-9.
                double duration = (Math.Ceiling(DelayOfEnvelopeToRFSignal / 1e-9) - 1) * 1e-9;

                double extra = this.DelayOfEnvelopeToRFSignal - duration;

                this.envelopeSignalGeneratorModel.TriggerDelay = duration;
                this.sgModel1.IQDelay = -extra;
            }
            else if(this.DelayOfEnvelopeToRFSignal==0)
            {
                this.envelopeSignalGeneratorModel.TriggerDelay = 0;
                this.sgModel1.IQDelay = 0;
            }
            else
            {
                // A negative delay gets no trigger delay, and its magnitude goes to RF1 as a
                // positive IQ delay.
                this.envelopeSignalGeneratorModel.TriggerDelay = 0;
                this.sgModel1.IQDelay = -this.DelayOfEnvelopeToRFSignal;
            }
        }

        public override void CoupleDelayForRF1RF2()
        {
            // Reads RF1's current IQ delay, so it should be called after RF1 has been coupled. For
            // example, -0.4 ns plus a delta of 2 ns gives RF2 an IQ delay of 1.6 ns.
            this.sgModel2.IQDelay = this.sgModel1.IQDelay + this.app.EnvelopeTrackingModel.DeltaDelay;
        }
    }
}
