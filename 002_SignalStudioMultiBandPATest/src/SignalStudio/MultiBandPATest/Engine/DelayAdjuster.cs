/*
 * Shared base for the delay adjusters. The constructor resolves RF1 and RF2 from playback managers
 * 0 and 1, along with the envelope generator model, and subclasses then read and write these
 * models. GetActualDelay turns the tracking model's envelope delay into a non-negative value.
 * MultiBBGSyncEx synchronizes the two baseband generators, and Create picks the subclass from the
 * envelope generator's model number.
 */
using System;

using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Visa;

namespace SignalStudio.MultiBandPATest.Engine
{
    public abstract class DelayAdjuster
    {
        protected MultiBandPATestApplication app;

        protected SignalGeneratorModel sgModel1;
        protected SignalGeneratorModel sgModel2;
        protected EnvelopeSignalGeneratorModel envelopeSignalGeneratorModel;

        public bool FullSynchronizationEnabled { get; set; }

        protected double DelayOfSG2ToSG1 { get; set; } // seconds
        protected double DelayOfEnvelopeToRFSignal { get; set; } // seconds

        public DelayAdjuster(MultiBandPATestApplication app)
        {
            this.FullSynchronizationEnabled = true;
            this.app = app;
            // Both playback managers must currently hold SGPlaybackModel instances; index 0
            // becomes RF1 and index 1 becomes RF2.
            var sgPlaybackModel1 = app.PlaybackManagers[0].CurrentModel as SGPlaybackModel;
            sgModel1 = sgPlaybackModel1.SignalGeneratorModel;

            var sgPlaybackModel2 = app.PlaybackManagers[1].CurrentModel as SGPlaybackModel;
            sgModel2 = sgPlaybackModel2.SignalGeneratorModel;

            envelopeSignalGeneratorModel = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
        }

        public abstract void Apply(bool coupleDelay = true);
        public abstract void ApplyEx(bool coupleDelay = true);
        public abstract void CoupleDelayForRF1ET();
        public abstract void CoupleDelayForRF1RF2();

        public void GetActualDelay()
        {
            var points = (int)app.WaveformModels[0].WaveformLength;
            if (points < 60)
            {
                throw new Exception("Waveform length too short<60");
            }

            // The waveform duration is the point count times the resampling ratio, divided by the
            // first generator's sample clock. For example, 1000 points at ratio 1 and 100 MHz
            // gives 10 µs.
            var pointDuration = 1.0 / sgModel1.SampleClock;
            var waveformDuration = points * app.WaveformModels[0].ResamplingRatio * pointDuration;

            double delayEnvelope = app.EnvelopeTrackingModel.Delay;
            DelayOfEnvelopeToRFSignal = delayEnvelope;
            // A negative delay is moved forward by whole waveform periods into the range from zero
            // to one period, and a positive delay passes through unchanged. For example, -3 µs
            // with a 10 µs waveform gives ceil(0.3) × 10 µs - 3 µs = 7 µs.
            if (delayEnvelope < 0)
            {
                DelayOfEnvelopeToRFSignal = Math.Ceiling(((-delayEnvelope) / waveformDuration)) * waveformDuration + delayEnvelope;
            }
        }

        public void MultiBBGSyncEx(SignalGeneratorModel[] sgModels, bool rfOutput = true)
        {
            // The drivers always come from sgModel1 and sgModel2, while sgModels supplies only the
            // per-index settings. So sgModels[0] must describe RF1, sgModels[1] must describe RF2,
            // and the array needs at least two entries.
            var drivers = new SignalGenerator[2];
            drivers[0] = sgModel1.Driver as SignalGenerator;
            drivers[1] = sgModel2.Driver as SignalGenerator;


            ArbSynchronizer synchronizer = new ArbSynchronizer();
            // Synchronization runs with its trigger disabled; AwgMxgDelayAdjuster triggers the
            // first generator itself afterwards.
            synchronizer.TriggerEnabled = false;

            synchronizer.SynchronizeEx(drivers);

            if (rfOutput)
            {
                for (int i = 0; i < drivers.Length; i++)
                {
                    var driver = drivers[i];

                    driver.RFOutputEnabled = sgModels[i].RFOutputEnabled;

                    // level alc
                    if (!sgModels[i].AlcEnabled)
                    {
                        driver.DoPowerSearchOnce();
                    }

                    if (sgModels[i].DCCalibrationEnabled)
                    {
                        driver.ExecuteDCCalibration();
                    }
                }
            }
        }

        public static DelayAdjuster Create(MultiBandPATestApplication app)
        {
            var envelopeSignalGeneratorModel = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
            // An MXG envelope source gets MXGMXGDelayAdjuster; every other model number gets
            // AwgMxgDelayAdjuster.
            if (ModelNumberInfo.IsMxg(envelopeSignalGeneratorModel.ModelNumber))
                return new MXGMXGDelayAdjuster(app);
            return new AwgMxgDelayAdjuster(app);
        }
    }
}
