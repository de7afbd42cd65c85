/*
 * Aligns the envelope timing with the I/Q waveform when the envelope is played by an arbitrary
 * waveform generator model. ActualDelay wraps the configured delay into a value of zero or more,
 * less than one waveform period. CoupleDelay puts a positive delay on the envelope generator's
 * trigger and otherwise uses the signal generator's I/Q delay. Apply can couple the delay first,
 * then stops, reconfigures and retriggers envelope playback.
 */
using System;



using SignalStudio;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class M8190AEtDelayAdjuster : DelayAdjuster
    {
        private PATestApplication app;

        private double fineDelay;
        private double courseDelay;
        

        public M8190AEtDelayAdjuster(PATestApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// Calculates the envelope delay aligned to the waveform period.
        /// </summary>
        public override double ActualDelay()
        {
            // The inherited waveformPeriod is recalculated on every call. For example, 1000
            // samples at 1 MSa/s give 1 ms.
            waveformPeriod = app.WaveformModel.WaveformLength / app.WaveformModel.SampleRate;

            double alignedDelay;
            double period = this.waveformPeriod;
           
            alignedDelay = app.EnvelopeTrackingModel.Delay;

            // A negative delay is shifted by whole periods. With a 1 ms period, -0.25 ms becomes
            // 0.75 ms, -2.5 ms becomes 0.5 ms and -1 ms becomes 0. Positive delays are returned
            // unchanged.
            if (app.EnvelopeTrackingModel.Delay < 0)
            {
                alignedDelay = Math.Ceiling(-app.EnvelopeTrackingModel.Delay / period) * period
                    + app.EnvelopeTrackingModel.Delay;
            }

            return alignedDelay;
        }

        public override void Apply(bool coupleDelay = true)
        {
            // Playback is aborted, set up for ET output and then triggered, in that order.
            if (coupleDelay) { CoupleDelay(); }            

            app.EnvelopePlaybackManager.CurrentModel.Abort();
            app.EnvelopePlaybackManager.CurrentModel.SetupForEtOuput();
            app.EnvelopePlaybackManager.CurrentModel.Trig();
        }

        public override void CoupleDelay()
        {
            double alignedDelay = ActualDelay();

            // Because ActualDelay never returns a negative value, the else branch covers a delay
            // of zero. The cast to ArbitraryWaveformGeneratorModel throws InvalidCastException if
            // the current envelope model is of another type.
            if (alignedDelay > 0)
            {
                app.SignalGeneratorModel.ExternalDelayEnabled = false;
                app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                app.SignalGeneratorModel.IQDelay = 0;

                ((ArbitraryWaveformGeneratorModel)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel).TriggerDelay = alignedDelay;
            }
            else
            {
                app.SignalGeneratorModel.ExternalDelayTime = 0.0d;
                app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                app.SignalGeneratorModel.IQDelay = fineDelay;

                ((ArbitraryWaveformGeneratorModel)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel).TriggerDelay = 0;
            }
        }
    }
}
