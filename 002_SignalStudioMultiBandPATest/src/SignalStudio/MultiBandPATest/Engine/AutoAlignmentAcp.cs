/*
 * Searches for two envelope-tracking delays by sweeping candidate values and measuring ACP through
 * Rule at each one. The RF1-to-envelope delay (waveform 0, written to EnvelopeTrackingModel.Delay)
 * is searched first, then the RF1-to-RF2 delta (waveform 1, written to DeltaDelay). Each search
 * runs a coarse scan, then refinement passes that halve the step around a quadratic-fit minimum of
 * TotalACPR. Every pass appends to one result list, and the lowest measured TotalACPR in that list
 * is the answer. The b_ToDoAutoRanging flag, shared by the search and the sweep, makes only the
 * first measurement of each search autorange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.MultiBandPATest.Models;
using Numerics = SignalStudio.Engine.Numerics;
using System.Threading;
using System.Security.Cryptography;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Engine;
namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// 用ACP进行校准对齐
    /// </summary>
    public class AutoAlignmentAcp : BasicEngine
    {
        private double RF1ETDelay;
        private double RF1RF2Delay;
        /// <summary>
        /// User delays are read once, in the constructor; a value of exactly zero makes the search
        /// space use only the model default.
        /// </summary>
        private double userInitialledDelayOfRF1ET;
        private double userInitialledDelayOfRF1RF2;
        /// <summary>
        /// The defaults depend on the envelope generator model and stay 0 when the model matches
        /// neither branch.
        /// </summary>
        private double defaultDelayOfRF1ET;
        private double defaultDelayOfRF1RF2;
        private SignalGenerator[] sgArray;

        /// <summary>
        /// Width of the coarse RF1-ET scan; divided by 10 points it gives a 30 ns step, covering
        /// ±150 ns around the centre.
        /// </summary>
        private double SearchRange { get; set; }

        /// <summary>
        /// Gets the measurement rule associated with this engine.
        /// </summary>
        public AcpRule Rule { get; private set; }

        public AutoAlignmentAcp(MultiBandPATestApplication app) : base(app)
        {
            Rule = new AcpRule(app,this);
            Rule.WaveformIndex = 0;
            Rule.Initialize();

            // 33600,x,x
            if (ModelNumberInfo.IsAwg33622(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber)||
                ModelNumberInfo.IsAwg33522(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
            {
                defaultDelayOfRF1ET = 1350e-9;
                defaultDelayOfRF1RF2 = -10e-9;
            }
                // MXG b_35000,M8190A configuration
            else if (ModelNumberInfo.IsMxgB(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
            {
                defaultDelayOfRF1ET = 1320e-9;
                defaultDelayOfRF1RF2 = -10e-9;
            }

            userInitialledDelayOfRF1ET = app.EnvelopeTrackingModel.Delay;
            userInitialledDelayOfRF1RF2 = app.EnvelopeTrackingModel.DeltaDelay;
            SearchRange = 300e-9;
            app.Engine = this;
        }
        /// <summary>
        /// Read and cleared by SweepAcp, so only the next measured point autoranges; AcpAlignEx
        /// sets it again before each search.
        /// </summary>
        private bool b_ToDoAutoRanging= true;
        
        /// <summary>
        /// Initializes this calibration engine.
        /// </summary>
        public override void Initialize()
        {
            Rule.Initialize();
        }

        /// <summary>
        /// Executes this value setting.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void Run(Connection connection = null)
        {
            // The connection is dereferenced at once, so Run needs a non-null connection with at
            // least two signal generators despite the default.
            sgArray = connection.SGArray;
            GenerateSignal(connection);
            // The RF1-ET result is written back before the second search, so the RF1-RF2 sweep,
            // which only changes DeltaDelay, runs at the aligned envelope delay.
            RF1ETDelay = AcpAlignEx(0, connection);
            App.EnvelopeTrackingModel.Delay = RF1ETDelay;
            Thread.Sleep(500);
            RF1RF2Delay = AcpAlignEx(1, connection);
            App.EnvelopeTrackingModel.DeltaDelay = RF1RF2Delay;
            // Each search leaves one generator off, so both are switched on again before the
            // reference signal is replayed.
            sgArray[0].RFOutputEnabled = true;
            sgArray[1].RFOutputEnabled = true;
            this.GenerateAndPlayReferenceSignal(connection,EngineType.Allignment);
        }


        private void GenerateSignal(Connection connection = null)
        {
            GenerateWaveformBeforeDownloading(connection);
        }

  
        /// <summary>
        /// Engine AcpAlignment part
        /// </summary>
        private double AcpAlignEx(int waveformIndex, Connection connection = null)
        {
            

            // Rule is pointed at this waveform and re-initialized, and the envelope for the
            // reference waveform is built and played, before any point is measured.
            b_ToDoAutoRanging = true;
            Rule.WaveformIndex = waveformIndex;
            Rule.Initialize();
            IQDownloader[] src = this.ReferenceDownloader;
            base.EnvelopeGenerator.Input = new SmallWaveform64[] { this.ReferenceDownloader[waveformIndex].Waveform };
            base.EnvelopeGenerator.EngineType = EngineType.Allignment;
            base.EnvelopeGenerator.Run(null);
            base.EnvelopeTrackingPlayer.Envelope = EnvelopeGenerator.Output;
            base.EnvelopeTrackingPlayer.IQDownloader = src;
            base.EnvelopeTrackingPlayer.Run(connection);
            // Only the generator under test is enabled; the write is repeated every second until
            // the readback shows that state.
            if (waveformIndex == 0)
            {
                do
                {
                
                    sgArray[0].RFOutputEnabled = true;
                    sgArray[1].RFOutputEnabled = false;
                    Thread.Sleep(1000);
                }
                while ((!sgArray[0].RFOutputEnabled)||(sgArray[1].RFOutputEnabled));
                

            }
            else
            {
                do
                {
                
                    sgArray[0].RFOutputEnabled = false;
                    sgArray[1].RFOutputEnabled = true;
                    Thread.Sleep(1000);
                }
                while ((sgArray[0].RFOutputEnabled) || (!sgArray[1].RFOutputEnabled));
            }
            
           
           
            // RangeFromCenter turns the even count of 10 into 11 points: 30 ns steps for RF1-ET
            // and 100 ns / 10 = 10 ns steps for RF1-RF2.
            int alignIndex = 10;
            double DefaultDelayStep = 0;
            double[] x = null;
            //The first scan
            if (waveformIndex == 0)
            {
            
                DefaultDelayStep = SearchRange / alignIndex;
                x = GetSearchSpaceForRF1ET(userInitialledDelayOfRF1ET, alignIndex, DefaultDelayStep);
            }
            else
            {
                DefaultDelayStep = 100e-9 / alignIndex;
                x = GetSearchSpaceForRF1RF2(userInitialledDelayOfRF1RF2, alignIndex, DefaultDelayStep);
            }
            var list = new List<AcpAlignResult>();
            SweepAcp(x, list,waveformIndex, connection); // The first scan
            // The second scan and the third scan



            AcpAlignResult best = list.OrderBy(item => item.TotalACPR).First();
            double currentDelay = best.Delay;

            // Averaging is switched on for the refinement passes unless the trigger source is CPR
            // or Ch4Ext.
            if ( (App.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.CPR)
                && (App.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.Ch4Ext)
                )
            {
                Rule.SetAverage(true);
            }
            
            
            // Each pass halves the step and sweeps RangeFromCenter(centre, 4, step), giving 5
            // points. For RF1-ET the steps are 15, 7.5, 3.75 and 1.875 ns, and the next halving
            // (0.9375 ns) stops the loop. RF1-RF2 runs 5, 2.5 and 1.25 ns.
            alignIndex = 2;

            if (waveformIndex == 0)// The second scan
            {
                while (true)
                {
                    if (DefaultDelayStep / alignIndex <= 1.0e-9)
                        break;
                    DefaultDelayStep = DefaultDelayStep / alignIndex;
                    double[] x1 = RangeFromCenter(currentDelay, 2 * alignIndex, DefaultDelayStep);
                    SweepAcp(x1, list, waveformIndex, connection);// Scan now, The second scan
                    // The fitted centre may fall between measured delays; it only positions the
                    // next pass.
                    currentDelay = FindMinDelay(DefaultDelayStep, list);
                }
            }
            else// The third scan
            {
                while (true)// The third scan
                {
                    if (DefaultDelayStep / alignIndex <= 1.0e-9)
                        break;
                    DefaultDelayStep = DefaultDelayStep / alignIndex;
                    double[] x1 = RangeFromCenter(currentDelay, 2 * alignIndex, DefaultDelayStep);
                    SweepAcp(x1, list, waveformIndex, connection);// Scan now, The third scan
                    currentDelay = FindMinDelay(DefaultDelayStep, list);
                }
            }

            // The returned delay is always a measured point from any pass, not the fitted value.
            best = list.OrderBy(item => item.TotalACPR).First();
            double delay = best.Delay;
            
            b_ToDoAutoRanging = true;
            return delay;
        }



        /// <summary>
        /// Same as FindMinDelay but on Upper: it keeps points whose Upper is within Rule.Limit of
        /// the lowest and within 50 ns of its delay, then fits.
        /// </summary>
        private double FindUpperDelay(double step,List<AcpAlignResult> list)
        {
            var orderList = list.OrderBy(item => item.Upper).ToList();
            var upperMin = orderList.First();
            var wellList = orderList.Where(item => (item.Upper - upperMin.Upper) < Rule.Limit && Math.Abs(item.Delay - upperMin.Delay) <= 50e-9).ToList();
            double[] x = wellList.Select(item => item.Delay).ToArray();
            double[] y = wellList.Select(item => item.Upper).ToArray();
            double target = Find(x, y, 2, x.Min(), x.Max(), 0.1e-9);
            return target;
        }

        /// <summary>
        /// Mirror of FindUpperDelay using the Lower values.
        /// </summary>
        private double FindLowerDelay(double step,List<AcpAlignResult> list)
        {
            var orderList = list.OrderBy(item => item.Lower).ToList();
            var lowerMin = orderList.First();
            var wellList = orderList.Where(item => (item.Lower - lowerMin.Lower) < Rule.Limit && Math.Abs(item.Delay - lowerMin.Delay) <= 50e-9).ToList();
            double[] x = wellList.Select(item => item.Delay).ToArray();
            double[] y = wellList.Select(item => item.Lower).ToArray();
            double target = Find(x, y, 2, x.Min(), x.Max(), 0.1e-9);
            return target;
        }

        /// <summary>
        /// Keeps points within 50 ns of the lowest-TotalACPR delay and lets Find locate the minimum
        /// over their delay span on a 0.1 ns grid.
        /// </summary>
        private double FindMinDelay(double step, List<AcpAlignResult> list)
        {
            var orderList = list.OrderBy(item => item.TotalACPR).ToList();
            var TotalACPRInPercentMin = orderList.First();
            var wellList = orderList.Where(item => Math.Abs(item.Delay - TotalACPRInPercentMin.Delay) <= 50e-9).ToList();
            double[] x = wellList.Select(item => item.Delay).ToArray();
            double[] y = wellList.Select(item => item.TotalACPR).ToArray();
            double target = Find(x, y, 2, x.Min(), x.Max(), 0.1e-9);
            return target;
        }

        private double Find(double[] x, double[] y, int degree, double min, double max, double gridStep)
        {
            // Falls back to the measured minimum when there are fewer than 3 points, or fewer than
            // 3 lie within Rule.Limit of the lowest y. Otherwise it fits those points with the
            // given degree.
            int indexOfMin = y.IndexOfMin();
            double target = x[indexOfMin];
            if (x.Length < 3)
                return target;

            var indexWellList = Enumerable.Range(0, x.Length).Where(i => Math.Abs(y[indexOfMin] - y[i]) < Rule.Limit).ToArray();
            if (indexWellList.Length >= 3)
            {
                var xWell = indexWellList.Select(i => x[i]).ToArray();
                var yWell = indexWellList.Select(i => y[i]).ToArray();
                target = FitAndCalculate(xWell, yWell, degree, min, max, gridStep);
            }
            return target;
        }

        /// <summary>
        /// The degree is capped at point count minus 1. The result is the grid point with the
        /// smallest fitted value, so it is quantized to the grid step.
        /// </summary>
        private static double FitAndCalculate(double[] xx, double[] yy, int degree, double min, double max, double step)
        {
            double[] a = Numerics.Polyfit(xx, yy, Math.Min(xx.Length - 1, degree));
            double[] xr = Range(min, max, step);
            double[] yr = xr.Select(t => Numerics.Polyval(a, t)).ToArray();
            var index = yr.IndexOfMin();
            return xr[index];
        }
        /// <summary>
        /// The count is forced odd by RangeFromCenter, so 10 yields 11 delays.
        /// </summary>
        public static double[] GetSearchSpace(double central, int count, double step)
        {
            double[] delays = new double[count];

            delays = RangeFromCenter(central, count, step);
            return delays;
        }
        /// <summary>
        /// With a nonzero user delay, 3 points around it are merged with the default grid and
        /// sorted. An interior point lying less than step/2 above its sorted neighbour is dropped,
        /// while the first and last always stay. For example, with a 30 ns step, 1330 after 1320 is
        /// dropped.
        /// </summary>
        public double[] GetSearchSpaceForRF1ET(double currentDelay, int count, double step)
        {
            double[] delays = null;
            if (currentDelay == 0)// default
            {
                delays = RangeFromCenter(defaultDelayOfRF1ET, count, step);
            }
            else
            {
                double[] delays1 = RangeFromCenter(currentDelay, 3, step);
                double[] delays2 = RangeFromCenter(defaultDelayOfRF1ET, count, step);
                double[] delays3 = delays1.Concat(delays2).OrderBy(p => p).ToArray();
                List<double> delays4 = new List<double>(delays3.Length);
                for (int i = 0; i < delays3.Length; i++)
                {
                    if (i == 0 || i == delays3.Length - 1)
                    {
                        delays4.Add(delays3[i]);
                    }
                    else if (delays3[i] - delays3[i - 1] >= step / 2)
                    {
                        delays4.Add(delays3[i]);
                    }
                }
                delays = delays4.ToArray();
            }

            return delays;
        }

        /// <summary>
        /// Same merge-and-thin rule as GetSearchSpaceForRF1ET, centred on the RF1-RF2 default.
        /// </summary>
        public double[] GetSearchSpaceForRF1RF2(double currentDelay, int count, double step)
        {
            double[] delays = null;
            if (currentDelay == 0)// default
            {
                delays = RangeFromCenter(defaultDelayOfRF1RF2, count, step);
            }
            else
            {
                double[] delays1 = RangeFromCenter(currentDelay, 3, step);
                double[] delays2 = RangeFromCenter(defaultDelayOfRF1RF2, count, step);
                double[] delays3 = delays1.Concat(delays2).OrderBy(p => p).ToArray();
                List<double> delays4 = new List<double>(delays3.Length);
                for (int i = 0; i < delays3.Length; i++)
                {
                    if (i == 0 || i == delays3.Length - 1)
                    {
                        delays4.Add(delays3[i]);
                    }
                    else if (delays3[i] - delays3[i - 1] >= step / 2)
                    {
                        delays4.Add(delays3[i]);
                    }
                }
                delays = delays4.ToArray();
            }

            return delays;
        }
        /// <summary>
        /// An even count is bumped to odd so the centre is included; count 4 gives offsets -2..2
        /// times step.
        /// </summary>
        private static double[] RangeFromCenter(double currentDelay, int count, double step)
        {
            count = count % 2 == 0 ? (count + 1) : count;
            return Enumerable.Range(-count / 2, count).Select(i => currentDelay + i * step).ToArray();
        }
        /// <summary>
        /// The end test uses end + step, so up to one extra point past end is produced; Range(0, 1,
        /// 0.5) gives 0, 0.5, 1, 1.5.
        /// </summary>
        private static double[] Range(double start, double end, double step)
        {
            var l = new List<double>();
            for (var t = start; t <= end + step; t += step)
            {
                l.Add(t);
            }
            return l.ToArray();
        }
        /// <summary>
        /// Sets each delay, waits 200 ms to settle, then reads Rule.Result. Both arrays are logged
        /// in E5 format.
        /// </summary>
        public double[] Sweep(double[] x)
        {
            double[] y = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                App.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                y[i] = Rule.Read();
            }
            App.Log.WriteLine(x.Join(",", "E5"));
            App.Log.WriteLine(y.Join(",", "E5"));
            return y;
        }

        /// <summary>
        /// Like Sweep, but runs the given rule and returns its Lower and Upper values per delay.
        /// </summary>
        public Tuple<double[], double[]> SweepAcp(double[] x, AcpRule acpRule)
        {

            double[] yLower = new double[x.Length];
            double[] yUpper = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                App.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                acpRule.Run();
                yLower[i] = acpRule.Lower;
                yUpper[i] = acpRule.Upper;
            }
            return new Tuple<double[], double[]>(yLower, yUpper);
        }

        /// <summary>
        /// Cancellation is checked before each point. Results are appended, so the list holds every
        /// point of every pass for the final choice.
        /// </summary>
        public void SweepAcp(double[] x, List<AcpAlignResult> list,int waveformIndex, Connection connection)
        {

            for (int i = 0; i < x.Length; i++)
            {
                if (App.CancellationPending)
                    throw new OperationCanceledException();
                if(waveformIndex ==0)
                    App.EnvelopeTrackingModel.Delay = x[i];
                else
                    App.EnvelopeTrackingModel.DeltaDelay = x[i];
                // Rule.currentDelay is set to the delay being measured.
                Rule.currentDelay = x[i];
                if (b_ToDoAutoRanging == true)
                {
                    Rule.AcpMeasurmentSetting.DoAutoRange = true;
                    b_ToDoAutoRanging = false;
                }
                else
                    Rule.AcpMeasurmentSetting.DoAutoRange = false;
                Rule.Run(connection);
                var result = new AcpAlignResult(x[i]);

                result.Lower = Rule.Lower; 
                result.Upper = Rule.Upper;
                // MeasureResult is the mean of the lower and upper values; the search itself ranks
                // by TotalACPR.
                result.MeasureResult =(Rule.Lower+Rule.Upper)/2.0;
                result.ChannelPower = Rule.ChannelPower;
                result.TotalACPR = Rule.TotalACPR;
                list.Add(result);
            }
           
        }
        /// <summary>
        /// Base resources are released first, then Rule is disposed and cleared, so a second call
        /// skips it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && Rule != null)
            {
                Rule.Dispose();
                Rule = null;
            }
        }
    }

}
