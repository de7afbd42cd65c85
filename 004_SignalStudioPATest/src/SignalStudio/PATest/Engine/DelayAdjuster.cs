/*
 * Aligns the envelope-tracking envelope source with the RF signal generator in time. Create picks
 * a subclass based on the connected envelope generator. Each subclass turns
 * EnvelopeTrackingModel.Delay into an effective delay in seconds (ActualDelay) and splits it
 * across model settings such as external delay, trigger delay and IQ delay (CoupleDelay). Apply
 * optionally couples first, then pushes settings to the instruments and restarts or triggers
 * playback. In the shown subclasses, CoupleDelay writes only application models, Apply is what
 * drives the hardware, and waveforms shorter than 60 samples get an effective delay of zero.
 */
using System;
using System.Linq;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;
using SignalStudio.Visa;

namespace SignalStudio.PATest.Engine
{
    public abstract class DelayAdjuster
    {
        public DelayAdjuster()
        {
            FullSynchronizationEnabled = true;
        }

        public double waveformPeriod { get; set; }

        /// <summary>
        /// MxgMxgDelayAdjuster.Synchronize checks this flag. Because the constructor sets it true,
        /// that path runs FullSynchronize unless a caller clears it.
        /// </summary>
        public bool FullSynchronizationEnabled { get; set; }

        /// <summary>
        /// Check order matters: a connected envelope generator whose model number passes IsMxg wins
        /// over any name match. The name checks upper-case DisplayName, so they are
        /// case-insensitive. Anything else falls back to AwgMxgDelayAdjuster.
        /// </summary>
        public static DelayAdjuster Create(PATestApplication app)
        {
            EnvelopePlaybackModel envelopePlaybackModel = app.EnvelopePlaybackManager.CurrentModel;
            if (envelopePlaybackModel.IsConnected && ModelNumberInfo.IsMxg(envelopePlaybackModel.EnvelopeSignalGeneratorModel.Driver.HardwareResource.ModelNumber))
            {
                return new MxgMxgDelayAdjuster(app);
            }            

            if (envelopePlaybackModel.DisplayName.ToUpper().Contains("M320XA"))
            {
                return new PxiEtDelayAdjuster(app);
            }
           
            if (envelopePlaybackModel.DisplayName.ToUpper().Contains("M8190A"))
            {
                return new M8190AEtDelayAdjuster(app);
            }

            return new AwgMxgDelayAdjuster(app);
        }
        
        /// <summary>
        /// ActualDelay gives the effective delay, Apply pushes settings to hardware (coupling first
        /// unless told not to), and CoupleDelay splits the delay into model settings.
        /// </summary>
        public abstract double ActualDelay();
        public abstract void Apply(bool coupleDelay = true);
        public abstract void CoupleDelay();
    }

    public class AwgMxgDelayAdjuster : DelayAdjuster
    {
        private PATestApplication app;

        public AwgMxgDelayAdjuster(PATestApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// A negative configured delay is wrapped forward by whole waveform periods, so the result
        /// lands in [0, period).
        /// </summary>
        public override double ActualDelay()
        {
            var waveformLength = (int)app.WaveformModel.WaveformLength;
            if (waveformLength < 60)
            {
                return 0;
            }

            // One sample period. Multiplying by the sample count gives the waveform's duration.
            double pulseInterval = 1 / app.WaveformModel.SampleRate;
            double waveformPeriod = waveformLength * pulseInterval;
            double cfgDelay = app.EnvelopeTrackingModel.Delay;
            double actDelay = cfgDelay;
            if (cfgDelay < 0.0)
            {
                // Example: 1000 samples at 1e6 Sa/s give a 1 ms period. A delay of -1.5 ms gives
                // ceil(1.5) = 2 periods, so 2 ms - 1.5 ms = 0.5 ms.
                actDelay = Math.Ceiling(-cfgDelay / waveformPeriod) * waveformPeriod + cfgDelay;
            }

            return actDelay;
        }

        /// <summary>
        /// Each instrument session opened here is disposed in the finally block, even if a step
        /// throws.
        /// </summary>
        public override void Apply(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelay();
            }
            SignalGenerator sg = new SignalGenerator(app.SignalGeneratorModel.Address);
            ArbitraryWaveformGenerator awg = new ArbitraryWaveformGenerator(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address);
            try
            {
                // With the envelope generator as trigger master, it is aborted before the RF
                // generator's delay settings are written. It is then triggered again if its
                // trigger source is Bus.
                if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
                {
                    awg.Abort();
                    awg.QueryOpc(5000, 3);
 
                    sg.ExternalDelayEnabled = (bool)app.SignalGeneratorModel.ExternalDelayEnabled;
                    sg.IQDelay = (double)app.SignalGeneratorModel.IQDelay;
                    sg.ExternalDelayTime = (double)app.SignalGeneratorModel.ExternalDelayTime;
                    sg.QueryOpc(5000);

                    if (app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Bus)
                    {
                        awg.Trig();
                    }

                    // Waits for one playback pass: on a LAN session by the instrument's Wait,
                    // otherwise by sleeping for one waveform period in milliseconds plus 20.
                    if (awg.CurrentSession() is LanIOSession)
                    {
                        awg.Wait();
                    }
                    else
                    {
                        // Example: 1e6 samples at 1e8 Sa/s give 10 ms, so the sleep is 30 ms.
                        int delay = (int)(1000 * app.WaveformModel.WaveformLength / app.WaveformModel.SampleRate);
                        System.Threading.Thread.Sleep(delay + 20);
                    }

                }
                else
                {
                    // With the RF generator as master, its ARB is turned off and the AWG is
                    // aborted before the AWG trigger delay and sample rate change. Re-enabling the
                    // ARB restarts playback with the new settings. Each write is followed by
                    // QueryOpc, so the next write waits for it to return.
                    sg.ArbEnabled = false;
                    sg.QueryOpc(5000);

                    awg.Abort();
                    awg.QueryOpc(5000);

                    awg.TriggerDelay = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay;
                    awg.QueryOpc(5000);

                    awg.SampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;
                    awg.QueryOpc(5000);

                    sg.ExternalDelayEnabled = (bool)app.SignalGeneratorModel.ExternalDelayEnabled;
                    sg.QueryOpc(5000);

                    sg.IQAdjustmentsEnabled = (bool)app.SignalGeneratorModel.IQAdjustmentsEnabled;
                    sg.QueryOpc(5000);


                    sg.IQDelay = (double)app.SignalGeneratorModel.IQDelay;
                    sg.QueryOpc(5000);
                    sg.ArbEnabled = true;
                    sg.QueryOpc(5000);
                    if (app.SignalGeneratorModel.TriggerSource == TriggerSource.Bus)
                    {
                        sg.Trig();
                    }

                    sg.Wait();
                }
            }
            finally
            {
                sg.Dispose();
                awg.Dispose();
            }
        }

        /// <summary>
        /// Only positive and zero delays are handled. Because ActualDelay wraps negatives forward,
        /// positive is the normal case.
        /// </summary>
        public override void CoupleDelay()
        {
            var actDelay = ActualDelay();
            if (actDelay > 0)
            {
                // The envelope generator is master, so the RF generator's external delay carries
                // the coarse part in steps of 100 ns, or 40 ns when IsMxgA. The IQ delay carries
                // the remainder.
                if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
                {
                    app.SignalGeneratorModel.ExternalDelayEnabled = true;
                    var increment = 100.0 * Math.Pow(10.0, -9.0);
                    if (ModelNumberInfo.IsMxgA(app.SignalGeneratorModel.ModelNumber))
                    {
                        increment = 40.0 * Math.Pow(10.0, -9.0);
                    }
                    if (ModelNumberInfo.IsMxgB(app.SignalGeneratorModel.ModelNumber))
                    {
                        increment = 100.0 * Math.Pow(10, -9.0);
                    }
                    // Rounds to the nearest step. Example with 100 ns steps: 1.23 µs gives 12.3 +
                    // 0.5, floored to 12, so 1.2 µs with 30 ns left.
                    app.SignalGeneratorModel.ExternalDelayTime = Math.Floor(actDelay / increment + 0.5) * increment;

                    double delta = actDelay - app.SignalGeneratorModel.ExternalDelayTime;
                    // A negative remainder (ignoring rounding noise below 1 ps) moves the coarse
                    // part down one step, so the IQ delay always lies in [0, increment). Example:
                    // 1.27 µs first rounds to 1.3 µs (delta -30 ns), then becomes 1.2 µs with a 70
                    // ns IQ delay.
                    if ((Math.Abs(delta) >= 1e-12) && (delta < 0.0))
                    {
                        app.SignalGeneratorModel.ExternalDelayTime -= increment;
                        delta += increment;
                    }

                    app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                    app.SignalGeneratorModel.IQDelay = delta;
                }
                else
                {
                    // The RF generator is master, so the coarse part goes to the AWG trigger delay
                    // in 4 ns steps. For model numbers matching neither check, only
                    // ExternalDelayEnabled changes.
                    app.SignalGeneratorModel.ExternalDelayEnabled = false;
                    double increment = 1.0 * Math.Pow(10.0, -9.0);
                    if (ModelNumberInfo.IsAwg33522(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                    {
                        increment = 4.0 * Math.Pow(10.0, -9.0);
                        // Rounds to the nearest 4 ns, and the IQ delay takes trigger delay minus
                        // actual delay. Example: 10 ns gives 12 ns and +2 ns, while 9 ns gives 8
                        // ns and -1 ns.
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = Math.Floor(actDelay / 4.0E-009 + 0.5) * increment;
                        double delta = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay - actDelay;
                        app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                        app.SignalGeneratorModel.IQDelay = delta;

                    }
                    if (ModelNumberInfo.IsAwg33622(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                    {
                        increment = 4.0 * Math.Pow(10.0, -9.0);
                        // Same rounding as above, but a negative difference moves the trigger
                        // delay up one step, so the IQ delay lies in [0, 4 ns). Example: 9 ns
                        // first gives 8 ns and -1 ns, then 12 ns and +3 ns.
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = Math.Floor(actDelay / increment + 0.5) * increment;
                        double delta = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay - actDelay;
                        if ((Math.Abs(delta) >= 1e-12) && (delta < 0))
                        {
                            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay += increment;
                            delta += increment;
                        }
                        app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                        app.SignalGeneratorModel.IQDelay = delta;
                    }
                }
            }
            else if (actDelay == 0)
            {
                app.SignalGeneratorModel.ExternalDelayTime = 0.0;
                app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                app.SignalGeneratorModel.IQDelay = 0.0;
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = 0.0;
            }              
        }       
    }

    public class MxgMxgDelayAdjuster : DelayAdjuster
    {
        private PATestApplication app;

        public MxgMxgDelayAdjuster(PATestApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// Unlike the other adjusters, the configured delay is returned as is, with no wrapping, so
        /// it may be negative.
        /// </summary>
        public override double ActualDelay()
        {
            var waveformLength = (int)app.WaveformModel.WaveformLength;
            if (waveformLength < 60)
            {
                return 0;
            }

            double cfgDelay = app.EnvelopeTrackingModel.Delay;
            double actDelay = cfgDelay;
            return actDelay;
        }

        /// <summary>
        /// While synchronizing and triggering, RF output is held off and the envelope generator's
        /// IQ modulation attenuation is set to 40. Both are restored afterwards.
        /// </summary>
        public override void Apply(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelay();
            }

            SignalGenerator sg = new SignalGenerator(app.SignalGeneratorModel.CurrentResource);
            SignalGenerator awg = new SignalGenerator(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource);
            try
            {
                sg.RFOutputEnabled = false;
                awg.IQModulationAttenuation = 40.0;
                Synchronize(awg, sg);
                Trig(awg, sg);
                awg.IQModulationAttenuation = 0.0;
                sg.RFOutputEnabled = true;
            }
            finally
            {
                sg.Dispose();
                awg.Dispose();
            }
        }

        /// <summary>
        /// A software trigger is sent only to the trigger master, and only when that master's
        /// trigger source is Bus.
        /// </summary>
        public void Trig(SignalGenerator awg, SignalGenerator sg)
        {
            var isEnvelopeSgTriggerMaster = app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;
            if (isEnvelopeSgTriggerMaster && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Bus)
            {
                awg.Trig();
            }
            else if (!isEnvelopeSgTriggerMaster && app.SignalGeneratorModel.TriggerSource == TriggerSource.Bus)
            {
                sg.Trig();
            }
        }

        public virtual void Synchronize(SignalGenerator awg, SignalGenerator sg)
        {
            if (this.FullSynchronizationEnabled)
            {
                FullSynchronize(awg, sg);
                return;
            }
            // On instruments reporting option "003", the digital state is read and switched off
            // for the restart. It is switched back on only if it was "1" before.
            string previousSignalGeneratorResetBitState = string.Empty;
            awg.HardwareResource.UpdateConnection(awg);
            if (awg.HardwareResource.Has("003"))
            {
                previousSignalGeneratorResetBitState = awg.Query(":DIGital:STATe?");
                if (previousSignalGeneratorResetBitState == "1")
                {
                    awg.Send(":DIGital:STATe 0");
                }
            }
            bool isRealtimeMode = app.ConfigurationModel.Mode == Mode.Realtime;
            awg.IQModulationAttenuation = 40.0;
            awg.IQDelay = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay;
            sg.IQDelay = app.SignalGeneratorModel.IQDelay;
            // Both instruments are stopped before either restarts: the RAD:PATest app in real-time
            // mode, the ARB otherwise.
            if (isRealtimeMode)
            {
                awg.Send("RAD:PATest 0");
                sg.Send("RAD:PATest 0");
                awg.Send("RAD:PATest 1");
                sg.Send("RAD:PATest 1");
            }
            else
            {
                awg.ArbEnabled = false;
                sg.ArbEnabled = false;
                awg.ArbEnabled = true;
                sg.ArbEnabled = true;
            }
            // Blocks until each instrument answers *OPC?, so the restart has completed before the
            // trigger.
            awg.Query("*OPC?");
            sg.Query("*OPC?");     
            if (awg.HardwareResource.Has("003") && previousSignalGeneratorResetBitState == "1")
            {
                awg.Send(":DIGital:STATe 1");
            }
            // Here the master is triggered by software whatever its trigger source, unlike in
            // Trig.
            if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
            {
                awg.Trig(); 
            }
            else
            {
                sg.Trig();
            }
            awg.IQModulationAttenuation = 0.0;
        }

        /// <summary>
        /// Both ARBs are turned off first, then a synchronizer is chosen by mode. Real-time mode
        /// requires the PATest app on both instruments and throws InvalidOperationException
        /// otherwise.
        /// </summary>
        private void FullSynchronize(SignalGenerator awg, SignalGenerator sg)
        {
            bool isRealtimeMode = app.ConfigurationModel.Mode == Mode.Realtime;
            sg.ArbEnabled = false;
            awg.ArbEnabled = false;

            Synchronizer synchronizer = null;
            if (isRealtimeMode)
            {
                if (!sg.IsAppAvailable("PATest") || !awg.IsAppAvailable("PATest"))
                    throw new InvalidOperationException("Real-time application is unavailable.");
                synchronizer = new RTSynchronizer("PATest");
            }
            else
            {
                synchronizer = new ArbSynchronizer();
            }
            // IQ delays come from the models, and external delay is disabled on both instruments.
            // The RF generator's delay time is still written: IQExternalDelayTime in real-time
            // mode, ExternalDelayTime otherwise.
            synchronizer.TriggerEnabled = false;
            awg.IQAdjustmentsEnabled = true;
            awg.IQDelay = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay;
            sg.IQAdjustmentsEnabled = true;
            sg.IQDelay = app.SignalGeneratorModel.IQDelay;
            awg.ExternalDelayEnabled = false;
            sg.ExternalDelayEnabled = false;
            if (isRealtimeMode)
            {
                sg.IQExternalDelayTime = app.SignalGeneratorModel.IQExternalDelayTime;
                sg.QueryOpc(5000);
            }
            else
            {
                sg.ExternalDelayTime = app.SignalGeneratorModel.ExternalDelayTime;
                sg.QueryOpc(5000);
            }
            // The trigger master is always placed first in the array passed to the synchronizer.
            if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
            {
                synchronizer.Synchronize(new SignalGenerator[] { awg, sg });
            }
            else
            {
                synchronizer.Synchronize(new SignalGenerator[] { sg, awg });
            }
        }

        public override void CoupleDelay()
        {
            var actDelay = ActualDelay();
            // Delays beyond ±0.5 µs are only logged. In that case neither helper matches a branch,
            // so the IQ delays keep their previous values, while trigger delay and external delay
            // are still reset.
            if (Math.Abs(actDelay) > 0.5E-6)
            {
                app.Log.WriteLine("Delay is out of range.");
            }

            if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
            {
                CoupleDelayForAwgTriggerMaster(actDelay);
            }
            else
            {
                CoupleDelayForSGTriggerMaster(actDelay);
            }            
        }

        /// <summary>
        /// Every branch keeps RF IQ delay minus envelope IQ delay equal to actualDelay, with each
        /// within ±250 ns. Example: 400 ns gives -250 ns on the envelope and 150 ns on the RF.
        /// </summary>
        private void CoupleDelayForAwgTriggerMaster(double actualDelay)
        {
            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = 0.0;
            app.SignalGeneratorModel.ExternalDelayEnabled = false;
            app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
            if (actualDelay >= -250.0E-9 && actualDelay < 0.0)
            { 
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = -actualDelay;
                app.SignalGeneratorModel.IQDelay = 0.0;
            }
            else if (actualDelay >= 0.0 && actualDelay <= 250.0E-9)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = 0.0;
                app.SignalGeneratorModel.IQDelay = actualDelay;
            }
            else if (actualDelay > 250.0E-9 && actualDelay <= 500.0E-9) 
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = -250.0E-9;
                app.SignalGeneratorModel.IQDelay = (actualDelay - 250.0E-9);
            }
            else if (actualDelay >= -500.0E-9 && actualDelay < -250.0E-9)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = 250.0E-9;
                app.SignalGeneratorModel.IQDelay = (actualDelay + 250.0E-9);
            }
        }

        /// <summary>
        /// Mirror of the envelope-master case: envelope IQ delay minus RF IQ delay equals
        /// actualDelay. Example: -300 ns gives -50 ns on the envelope and 250 ns on the RF. Exactly
        /// -250 ns falls to the last branch.
        /// </summary>
        private void CoupleDelayForSGTriggerMaster(double actualDelay)
        {
            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = 0.0;
            app.SignalGeneratorModel.ExternalDelayEnabled = false;
            app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
            if (actualDelay > -250.0E-9 && actualDelay < 0.0)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = 0.0;
                app.SignalGeneratorModel.IQDelay = -actualDelay;
            }
            else if (actualDelay >= 0.0 && actualDelay <= 250.0E-9)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = actualDelay;
                app.SignalGeneratorModel.IQDelay =  0.0;
            }
            else if (actualDelay > 250.0E-9 && actualDelay <= 500.0E-9)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = (actualDelay - 250.0E-9);
                app.SignalGeneratorModel.IQDelay = -250.0E-9;
            }
            else if (actualDelay >= -500.0E-9 && actualDelay <= -250.0E-9)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IQDelay = (actualDelay + 250.0E-9);
                app.SignalGeneratorModel.IQDelay = 250.0E-9;
            }
        }
    }

    public class PxiEtDelayAdjuster : DelayAdjuster
    {
        private PATestApplication app;
        /// <summary>
        /// Set as a side effect of ActualDelay and read by CoupleDelay, so ActualDelay must run
        /// first. CoupleDelay does this itself.
        /// </summary>
        private double fineDelay;
        private double courseDelay;         
        
        public PxiEtDelayAdjuster(PATestApplication app)
        {
            this.app = app;
        }

        public override double ActualDelay()
        {
            var waveformLength = (int)app.WaveformModel.WaveformLength;
            if (waveformLength < 60)
            {
                return 0;
            }

            double pulseInterval = 1 / app.WaveformModel.SampleRate;
            double waveformPeriod = waveformLength * pulseInterval;
            double cfgDelay = app.EnvelopeTrackingModel.Delay;
            double actDelay = cfgDelay;
            // One tick is ten envelope-generator sample periods, e.g. 10 ns at 1e9 Sa/s.
            double tickTime = (1.0 / app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate) * 10.0;
            // Small negative delays down to -250 ns go wholly to the fine part, which is the
            // positive magnitude, and the delay is returned as negative.
            if (cfgDelay < 0.0 && cfgDelay >= -250.0E-9)
            {
                courseDelay = 0.0;
                fineDelay = -actDelay;
            }
            else if (cfgDelay <= -250.0E-009)
            {
                // Larger negative delays wrap forward by whole waveform periods, as in
                // AwgMxgDelayAdjuster, and are then split like positive ones.
                actDelay = Math.Ceiling(-cfgDelay / waveformPeriod) * waveformPeriod + cfgDelay;
                courseDelay = ((int)(actDelay / tickTime)) * tickTime;
                fineDelay = -(actDelay - courseDelay);
            }
            else
            {
                // The coarse part is truncated toward zero to whole ticks, and the fine part is
                // the negated remainder. Example with 10 ns ticks: 37 ns gives 30 ns coarse and -7
                // ns fine.
                courseDelay = ((int)(actDelay / tickTime)) * tickTime;
                fineDelay = -(actDelay - courseDelay);
            }

            return actDelay;
        }

        /// <summary>
        /// The RF ARB is disabled and the envelope playback is aborted, set up and triggered. After
        /// a 100 ms pause, the RF playback is set up for envelope tracking.
        /// </summary>
        public override void Apply(bool coupleDelay = true)
        {
            if (coupleDelay)
            {
                CoupleDelay();
            }

            app.PlaybackManager.CurrentModel.ArbEnabled = false;
            app.EnvelopePlaybackManager.CurrentModel.Abort();
            app.EnvelopePlaybackManager.CurrentModel.SetupForEtOuput();
            app.EnvelopePlaybackManager.CurrentModel.Trig();
            System.Threading.Thread.Sleep(100);
            app.PlaybackManager.CurrentModel.SetupForEt();
        }             

        /// <summary>
        /// In both branches, trigger delay minus IQ delay equals the returned delay. Example: 37 ns
        /// gives 30 ns - (-7 ns).
        /// </summary>
        public override void CoupleDelay()
        {
            var actDelay = ActualDelay();           
            if (actDelay > 0.0)
            {
                app.SignalGeneratorModel.ExternalDelayEnabled = false;                
                app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                app.SignalGeneratorModel.IQDelay = fineDelay;
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = courseDelay;
            }
            else
            {
                // For a zero or negative delay the trigger delay is zero, so the whole amount
                // rides on the IQ delay, e.g. -100 ns gives an IQ delay of 100 ns.
                app.SignalGeneratorModel.ExternalDelayTime = 0.0;
                app.SignalGeneratorModel.IQAdjustmentsEnabled = true;
                app.SignalGeneratorModel.IQDelay = fineDelay;
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay = 0.0;
            }          
        }      
    }
}
