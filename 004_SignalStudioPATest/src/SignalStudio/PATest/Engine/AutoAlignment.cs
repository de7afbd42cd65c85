/*
 * Searches for the envelope-tracking delay that minimizes a measurement read through a
 * MeasurementRule, writing each trial value into app.EnvelopeTrackingModel.Delay and leaving the
 * chosen one there. Run makes three passes with shrinking steps: a coarse grid around
 * PreknownDelay (merged with the current delay when that is nonzero), a half-step grid around the
 * coarse result, and a quarter-step grid that is measured either as two ACP sidebands or as single
 * rule readings. Each pass goes Sweep, then SweepAndFind, Find and FitAndCalculate, where a
 * low-order polynomial through the points near the minimum is evaluated on a fine grid. The
 * model's delay holds trial values during every sweep until Run writes the final result.
 */
using SignalStudio.Engine;
using SignalStudio.PATest.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio.PATest.Engine
{
    public class AutoAlignment : EngineBase
    {
        /// <summary>
        /// Owning application; supplies the delay model, capture settings, instrument models and
        /// the log.
        /// </summary>
        PATestApplication app;
        /// <summary>
        /// Spacing in seconds of the first, coarse search grid; the later passes divide it by 2 and
        /// then by 4.
        /// </summary>
        public double CoarseStep
        {
            get; set;
        }
        /// <summary>
        /// Measurement minimized over delay; its Limit also bounds which points Find uses for the
        /// fit.
        /// </summary>
        public MeasurementRule Rule
        {
            get; private set;
        }
        /// <summary>
        /// A null rule becomes an AcpRule, and when the model's AlignmentCriteria is ACP or
        /// ErrorVectorMagnitude, the rule built for that criterion replaces whatever rule was
        /// passed in.
        /// </summary>
        public AutoAlignment(PATestApplication app, MeasurementRule rule = null)
        {
            if (rule == null)
            {
                rule = new AcpRule(app);
            }
            if (app.EnvelopeTrackingModel.AlignmentCriteria == AlignmentCriteria.ACP)
            {
                rule = new AcpRule(app);
            }
            if (app.EnvelopeTrackingModel.AlignmentCriteria == AlignmentCriteria.ErrorVectorMagnitude)
            {
                rule = new DeltaEvmRule(app);
            }
            this.app = app;
            this.Rule = rule;
            this.CoarseStep = 15e-9;
        }
        /// <summary>
        /// Only forwards to the rule, which does its own setup.
        /// </summary>
        public override void Initialize()
        {
            Rule.Initialize();
        }
        /// <summary>
        /// Runs the coarse, medium and fine passes; each pass centers on the previous result, so
        /// the order of the steps matters.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            // RangeFromCenter turns 6 into 7 points, so with the default 15 ns step the coarse
            // grid spans ±45 ns around the known delay.
            int nPoint = 6;
            double gridStep = CoarseStep;
            // Coarse readings are taken without averaging; averaging is enabled only for the later
            // passes and only when the trigger is neither soft nor auto.
            Rule.SetAverage(false);
            double[] searchSpace = GetSearchSpace(app.EnvelopeTrackingModel.Delay, PreknownDelay(app), nPoint, gridStep);
            double delay = SweepAndFind(searchSpace);
            if (app.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.SoftTrigger
                && app.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.AutoTrigger)
            {
                Rule.SetAverage(true);
            }
            int factor = 2;
            gridStep = gridStep / factor;
            // Five points at 7.5 ns spacing, covering ±15 ns around the coarse result.
            double[] secondSpace = RangeFromCenter(delay, factor * 2 + 1, gridStep);
            delay = SweepAndFind(secondSpace, 6, 2e-9);
            gridStep = gridStep / factor;
            // Seven points at 3.75 ns around the result plus 1 ns; widening both ends by one more
            // step leaves 7.5 ns gaps at each end, so the grid spans ±15 ns.
            double[] lastSpace = RangeFromCenter(delay + 1e-9, 7, gridStep);
            lastSpace[0] -= gridStep;
            lastSpace[lastSpace.Length - 1] += gridStep;
            double resultDelay;
            AcpRule acpRule = Rule as AcpRule;
            if (acpRule != null)
            {
                // With ACP the lower and upper sidebands are minimized separately, each with a
                // cubic fit on a 0.1 ns grid, and the two delays are averaged.
                var tuple = SweepAcp(lastSpace, acpRule);
                double d1 = Find(lastSpace, tuple.Item1, 3, 1e-10);
                double d2 = Find(lastSpace, tuple.Item2, 3, 1e-10);
                resultDelay = (d1 + d2) / 2.0;
                app.Log.WriteLine("AverageDelay = " + resultDelay);
                var tuple1 = SweepAcp(new double[] { resultDelay }, acpRule);
                var acpLower = tuple1.Item1[0];
                var acpUpper = tuple1.Item2[0];
                // When the two sidebands differ by less than 0.5, the delay is nudged by 2 ns per
                // unit of difference; for example, lower -50.2 and upper -50.0 give +0.4 ns.
                if (Math.Abs(acpLower - acpUpper) < 0.5)
                {
                    resultDelay += (acpUpper - acpLower) * 2e-9;
                }
            }
            else
            {
                resultDelay = SweepAndFind(lastSpace, 3, 1e-10);
            }
            app.EnvelopeTrackingModel.Delay = resultDelay;
            app.Log.WriteLine("[Alignment] FineDelay = " + resultDelay);
        }
        /// <summary>
        /// Sweeps x and, if the lowest reading falls on either end of the grid, sweeps about four
        /// more points past that end at the same spacing before fitting. The spacing is taken from
        /// the first two points, so x needs at least two entries.
        /// </summary>
        double SweepAndFind(double[] x, int degree = 6, double gridStep = 2e-9)
        {
            double[] y = Sweep(x);
            var result = new List<double[]>();
            for (int i = 0; i < x.Length; i++)
            {
                result.Add(new[] { x[i], y[i] });
            }
            var datax = result.OrderBy(item => item[0]);
            var datay = result.OrderBy(item => item[1]);
            double resultx = datay.First()[0];
            double resulty = datay.First()[1];
            double[] exsweep = null;
            var step = Math.Abs(x[0] - x[1]);
            // Minimum at the lowest delay: extend from four steps below up to one step below.
            if (resultx == datax.First()[0])
            {
                exsweep = Range(resultx - step * (double)4.0, resultx - step, step);
            }
            // Minimum at the highest delay: extend from one step above up to four steps above.
            if (resultx == datax.Last()[0])
            {
                exsweep = Range(resultx + step, resultx + step * (double)4.0, step);
            }
            if (exsweep != null && exsweep.Length > 0)
            {
                var sweepresult = Sweep(exsweep);
                for (int i = 0; i < exsweep.Length; i++)
                {
                    result.Add(new[] { exsweep[i], sweepresult[i] });
                }
                // The merged points are re-sorted by delay, so Find and FitAndCalculate get
                // ascending x.
                var sorted = result.OrderBy(item => item[0]).ToArray();
                return Find(sorted.Select(item => item[0]).ToArray(), sorted.Select(item => item[1]).ToArray(), degree, gridStep);
            }
            return Find(x, y, degree, gridStep);
        }
        /// <summary>
        /// Fits only the points within two indices of the lowest reading whose value is also within
        /// Rule.Limit of it. For example, with y = 5,3,1,2,8 and Limit 4, only 3,1,2 qualify,
        /// giving a quadratic fit. With fewer than three points, the raw x at the minimum is
        /// returned.
        /// </summary>
        double Find(double[] x, double[] y, int degree, double gridStep)
        {
            int indexOfMin = y.IndexOfMin();
            // The indices stay in ascending order, so xx[0] and xx[last] are the ends of the
            // fitted span when x is sorted.
            var range = Enumerable.Range(0, x.Length).Where(i => Math.Abs(i - indexOfMin) <= 2
                && Math.Abs(y[indexOfMin] - y[i]) < Rule.Limit).ToArray();
            double delay = x[indexOfMin];
            if (range.Length >= 3)
            {
                var xx = range.Select(i => x[i]).ToArray();
                var yy = range.Select(i => y[i]).ToArray();
                delay = FitAndCalculate(xx, yy, degree, gridStep);
            }
            app.Log.WriteLine("[Alignment] Delay = " + delay);
            return delay;
        }
        /// <summary>
        /// The polynomial degree is capped at one below the point count, so three points give at
        /// most a quadratic. The fit is evaluated from the first to the last x in steps of step,
        /// and the grid x with the lowest fitted value is returned, so the result has step
        /// resolution.
        /// </summary>
        static double FitAndCalculate(double[] xx, double[] yy, int degree = 5, double step = 2e-9)
        {
            double[] p = Numerics.Polyfit(xx, yy, Math.Min(xx.Length - 1, degree));
            double[] xe = Range(xx[0], xx[xx.Length - 1], step);
            double[] y = xe.Select(t => Numerics.Polyval(p, t)).ToArray();
            int findMinIndex = y.IndexOfMin();
            return xe[findMinIndex];
        }
        /// <summary>
        /// A zero current delay means none is known yet, so only the grid around the known delay is
        /// used. Otherwise three points around the current delay are merged in, and interior points
        /// closer than half a step to their sorted predecessor are dropped.
        /// </summary>
        public static double[] GetSearchSpace(double currentDelay, double preknownDelay, int count, double step)
        {
            double[] result = null;
            if (currentDelay == 0)
            {
                result = RangeFromCenter(preknownDelay, count, step);
            }
            else
            {
                double[] s1 = RangeFromCenter(currentDelay, 3, step);
                double[] s2 = RangeFromCenter(preknownDelay, count, step);
                // Example with 15 ns steps and the current delay 1 ns above the known delay p:
                // after sorting, p-14, p+1 and p+16 lie 1 ns after a grid point and are dropped,
                // leaving p-45 to p+45 in 15 ns steps. The two end points are always kept.
                double[] s = s1.Concat(s2).OrderBy(p => p).ToArray();
                List<double> sfinal = new List<double>(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    if (i == 0 || i == s.Length - 1)
                    {
                        sfinal.Add(s[i]);
                        continue;
                    }
                    var diff = s[i] - s[i - 1];
                    if (diff >= step / 2.0)
                    {
                        sfinal.Add(s[i]);
                    }
                }
                result = sfinal.ToArray();
            }
            return result;
        }
        static double[] RangeFromCenter(double currentDelay, int count, double step)
        {
            // An even count is raised to the next odd number, so the center is always one of the
            // points; for example, 6 gives offsets -3 to +3 steps.
            count = count % 2 == 0 ? count + 1 : count;
            double[] result = Enumerable.Range(-count / 2, count).Select(i => currentDelay + i * step).ToArray();
            return result;
        }
        /// <summary>
        /// Repeatedly adds step, so floating-point drift can add or drop a point near end; the loop
        /// runs while the value is below end plus one step.
        /// </summary>
        static double[] Range(double start, double end, double step)
        {
            List<double> result = new List<double>();
            for (double i = start; i < end + step; i += step)
            {
                result.Add(i);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Each point sets the delay, waits 200 ms before reading, and the x and y arrays are
        /// logged.
        /// </summary>
        public double[] Sweep(double[] x)
        {
            double[] y = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                this.app.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                y[i] = Rule.Read(false);
            }
            app.Log.WriteLine(x.Join(",", "E5"));
            app.Log.WriteLine(y.Join(",", "E5"));
            return y;
        }
        /// <summary>
        /// Same settle-then-measure loop as Sweep, but runs the ACP rule once per delay and keeps
        /// both sidebands.
        /// </summary>
        public Tuple<double[], double[]> SweepAcp(double[] x, AcpRule acpRule)
        {
            double[] lower = new double[x.Length];
            double[] upper = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                app.EnvelopeTrackingModel.Delay = x[i];

                System.Threading.Thread.Sleep(200);
                acpRule.Run();
                lower[i] = acpRule.Lower;
                upper[i] = acpRule.Upper;
            }
            return new Tuple<double[], double[]>(lower, upper);
        }
        /// <summary>
        /// Starting delay estimate in seconds, chosen from the mode, the trigger master and the
        /// instrument model numbers or display names. It is 0 when no branch matches.
        /// </summary>
        public static double PreknownDelay(PATestApplication app)
        {
            double delay = 0;
            if (app.ConfigurationModel.Mode == Mode.Realtime)
            {
                if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.BasebandGenerator)
                {
                    delay = -5e-9;
                }
            }
            else
            {
                if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.BasebandGenerator)
                {
                    if (ModelNumberInfo.IsMxgB(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                    {
                        delay = -5e-9;
                    }
                    else if (ModelNumberInfo.IsMxgB(app.SignalGeneratorModel.ModelNumber))
                    {
                        // Sample-clock tables are turned into a delay with a degree-5 polynomial
                        // fit evaluated at the current rate.
                        var sampleClock = checked((double)app.SignalGeneratorModel.SampleClock);
                        double[] sampleRateX = { 3.84e6, 7.68e6, 15.36e6, 23.04e6, 30.72e6, 46.08e6, 61.72e6, 153.6e6 };
                        double[] delays = { -5.72e-7, -4.78e-7, -4.25e-7, -4.06e-7, -3.98e-7, -3.92e-7, -3.85e-7, -3.8e-7 };
                        delay = Numerics.PolyfitVal(sampleRateX, delays, 5, sampleClock);
                    }
                }
                else
                {
                    if (ModelNumberInfo.IsMxgA(app.SignalGeneratorModel.ModelNumber))
                    {
                        var sampleRate = checked((double)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate);
                        if (ModelNumberInfo.IsAwg33522(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                        {
                            double[] sampleRateX = { 1.152e7, 1.536e7, 1.92e7, 2.304e7, 3.072e7, 4.608e7, 6.144e7, 9.216e7, 1.536e8, 2.458e8 };
                            double[] delays = { -3.8e-7, -3.0e-7, -2.55e-7, -2.5e-7, -2.3e-7, -2.1e-7, -2.0e-7, -1.8e-7, -1.7e-7, -1.62e-7 };
                            delay = Numerics.PolyfitVal(sampleRateX, delays, 5, sampleRate);
                        }
                        else if (ModelNumberInfo.IsAwg33622(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                        {
                            double[] sampleRateX = {
                            1.152e7, 1.536e7, 1.92e7, 2.304e7, 3.072e7, 4.608e7, 6.144e7, 9.216e7, 1.536e8, 2.458e8, 3.687e8, 9.38e8
                        };
                            double[] delays =
                            {
                            -1.15e-6, -9.1e-7, -7.5e-07, -6.5e-07, -5.2e-07, -3.95e-7, -3.25e-7, -2.65e-7, -2.1e-7, -1.75e-7, -1.65e-7, -1.45e-7
                        };
                            delay = Numerics.PolyfitVal(sampleRateX, delays, 5, sampleRate);
                        }
                    }
                    else
                    {
                        // These display-name checks are separate ifs, so when more than one
                        // matches, the later block overwrites the delay.
                        if (app.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M320X"))
                        {
                            if (app.PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9381A"))
                            {
                                var sampleRate = checked((double)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate);
                                double[] sampleRateX = { 414.72e6, 460.0e6, 506e6, 552.96e6, 599.0e6, 691.2e6, 706e6, 798e6, 860.0e6, 921e6, 983.04e6 };
                                double[] delays = { -0.95e-6, -0.85e-6, -0.81e-6, -0.79e-6, -0.76e-6, -0.75e-6, -0.74e-6, -0.72e-6, -0.70e-6, -0.69e-6, -0.68e-6 };
                                delay = Numerics.PolyfitVal(sampleRateX, delays, 5, sampleRate);
                            }
                            if (app.PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M942XA"))
                            {
                                var sampleRate = checked((double)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate);
                                double[] sampleRateX = { 403e6, 440e6, 480e6, 500e6, 520e6, 560e6, 600e6, 640e6, 680e6, 720e6, 760e6, 840e6, 880e6, 920e6, 960e6 };
                                double[] delays = { -0.99e-6, -0.95e-6, -0.91e-6, -0.585e-6, -0.88e-6, -0.855e-6, -0.535e-6, -0.83e-6, -0.81e-6, -0.80e-6, -0.785e-6, -0.77e-6, -0.76e-6, -0.75e-6, -0.74e-6 };
                                delay = Numerics.PolyfitVal(sampleRateX, delays, 5, sampleRate);
                                // For these exact sample rates, a fixed value replaces the
                                // polynomial result.
                                if (sampleRate == 4e8)
                                    delay = -0.66e-6;
                                else if (sampleRate == 5e8)
                                    delay = -0.585e-6;
                                else if (sampleRate == 6e8)
                                    delay = -0.535e-6;
                                else if (sampleRate == 7e8)
                                    delay = -0.506e-6;
                                else if (sampleRate == 8e8)
                                    delay = -0.461e-6;
                                else if (sampleRate == 1e9)
                                    delay = -0.421e-6;

                            }
                        }
                        if (app.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M8190A"))
                        {
                            var sampleRate = checked((double)app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate);
                            Dictionary<double, double> dicM8190 = new Dictionary<double, double>();
                            dicM8190.Clear();
                            dicM8190.Add(240e6, -3.2055e-5);
                            dicM8190.Add(360e6, -2.138e-5);
                            dicM8190.Add(480e6, -1.598e-5);
                            dicM8190.Add(600e6, -1.282e-5);
                            dicM8190.Add(720e6, -1.068e-5);
                            dicM8190.Add(840e6, -9.16e-6);
                            dicM8190.Add(960e6, -7.96e-6);
                            dicM8190.Add(1080e6, -7.1e-6);
                            dicM8190.Add(1200e6, -6.3e-6);
                            dicM8190.Add(1320e6, -5.78e-6);
                            dicM8190.Add(1440e6, -5.3e-6);
                            dicM8190.Add(1560e6, -4.9e-6);
                            dicM8190.Add(1680e6, -4.54e-6);
                            dicM8190.Add(1800e6, -4.25e-6);
                            dicM8190.Add(1920e6, -3.97e-6);
                            dicM8190.Add(2040e6, -3.74e-6);
                            dicM8190.Add(2160e6, -3.52e-6);
                            dicM8190.Add(2280e6, -3.33e-6);
                            dicM8190.Add(2400e6, -3.17e-6);
                            dicM8190.Add(2520e6, -3.01e-6);
                            dicM8190.Add(2640e6, -2.88e-6);
                            dicM8190.Add(2760e6, -2.74e-6);
                            dicM8190.Add(2880e6, -2.63e-6);
                            dicM8190.Add(3000e6, -2.52e-6);
                            dicM8190.Add(3120e6, -2.43e-6);
                            dicM8190.Add(3240e6, -2.34e-6);
                            dicM8190.Add(3360e6, -2.25e-6);
                            dicM8190.Add(3480e6, -2.17e-6);
                            dicM8190.Add(3600e6, -2.09e-6);
                            dicM8190.Add(3720e6, -2.03e-6);
                            dicM8190.Add(3840e6, -1.97e-6);
                            dicM8190.Add(3960e6, -1.9e-6);
                            dicM8190.Add(4080e6, -1.85e-6);
                            dicM8190.Add(4200e6, -1.79e-6);
                            dicM8190.Add(4440e6, -1.69e-6);
                            dicM8190.Add(4800e6, -1.57e-6);
                            dicM8190.Add(5160e6, -1.455e-6);
                            dicM8190.Add(5760e6, -1.305e-6);
                            dicM8190.Add(6360e6, -1.175e-6);
                            dicM8190.Add(7200e6, -1.03e-6);
                            dicM8190.Add(7800e6, -9.55e-7);

                            List<double> sampleRateX = new List<double>();
                            List<double> delays = new List<double>();

                            foreach(var kv in dicM8190)
                            {
                                sampleRateX.Add(kv.Key);
                                delays.Add(kv.Value);
                            }

                            double[] sampleRateArry = sampleRateX.ToArray();
                            double[] delaysArry = delays.ToArray();

                            // This table uses piecewise-linear interpolation through FindClosest
                            // instead of a polynomial fit.
                            delay = FindClosest(sampleRateArry, delaysArry, sampleRate);
                        }
                    }
                }
            }
            return delay;
        }
        /// <summary>
        /// Linear interpolation on ascending x using the segment beside the nearest point; below
        /// the first or above the last x the end y is returned as is. For example, with x = 1,2,3,
        /// y = 10,20,40 and 2.4, the nearest point is 2, the segment toward 3 gives 28, and 0.5
        /// gives 10. Needs at least two points.
        /// </summary>
        public static double FindClosest(double[] x,double[] y,double findValue)
        {
            double output = 0;
            double[] fabs = new double[x.Length];
            for(int i = 0; i < x.Length; i++)
            {
                fabs[i] = Math.Abs(x[i] - findValue);
            }
           int findMinIndex = fabs.IndexOfMin();
           
            if(findMinIndex == 0)
            {
                if( x[0] - findValue > 0)
                    output = y[0];
                else
                    output = (findValue - x[0]) * (y[0]-y[1])/(x[0] - x[1]) + y[0];

            }
            else if(findMinIndex == x.Length - 1)
            {
                if(x[x.Length-1] - findValue < 0)
                    output = y[x.Length - 1];

                else
                    output = (findValue - x[x.Length - 1]) * (y[x.Length - 2] - y[x.Length - 1]) / (x[x.Length - 2] - x[x.Length - 1]) + y[x.Length - 1];
            }
            else
            {
                // When the nearest x lies above the value, the segment toward the previous point
                // is used; otherwise the segment toward the next point.
                if(x[findMinIndex] - findValue > 0)
                    output = (findValue - x[findMinIndex]) * (y[findMinIndex] - y[findMinIndex - 1]) / (x[findMinIndex] - x[findMinIndex - 1]) + y[findMinIndex];
                else
                    output = (findValue - x[findMinIndex]) * (y[findMinIndex + 1] - y[findMinIndex]) / (x[findMinIndex + 1] - x[findMinIndex]) + y[findMinIndex]; 
            }
             return output ;
        }
        /// <summary>
        /// The rule is disposed and cleared only on explicit disposal, after the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (Rule != null)
                {
                    Rule.Dispose();
                    Rule = null;
                }
            }
        }
    }
}
