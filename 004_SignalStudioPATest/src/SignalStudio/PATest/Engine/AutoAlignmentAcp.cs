/*
 * Tunes the envelope-tracking delay by sweeping candidate delays, measuring adjacent-channel power
 * at each one and fitting curves to the readings. Run first does an unaveraged coarse sweep over a
 * grid from GetSearchSpace, then two narrower sweeps around the best point, and adds every reading
 * to one shared list. From that list it finds the delays that minimise the lower side and the
 * upper side separately. It then finds the delay where the two sides are most balanced, clips it
 * between the two side optima and writes it back to the model. Each sweep point sets the model
 * delay, waits 200 ms and runs the rule. Initialize forwards to the rule and Dispose releases it.
 */
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using Newtonsoft.Json;
using SignalStudio.Engine;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SignalStudio.PATest.Engine
{
    public class AutoAlignmentAcp : EngineBase
    {
        private PATestApplication app;

        /// <summary>
        /// Number of coarse grid points around the preknown delay; RangeFromCenter raises an even
        /// count by one, so the default 6 yields 7 points.
        /// </summary>
        private int count = 6;

        public double CoarseStep { get; set; }

        public MeasurementRule Rule { get; set; }

        public int CoarseStepCount
        {
            get { return count; }
            set { this.count = value; }
        }

        public AutoAlignmentAcp(PATestApplication App)
        {
            this.Rule = new AcpRule(App);
            this.app = App;
            // Coarse spacing of 20e-9; the fine pass halves it and the third pass derives its own
            // spacing.
            this.CoarseStep = 20e-9;
            this.count = 6;
        }

        public override void Initialize()
        {
            this.Rule.Initialize();
        }

        public override void Run(Connection connection = null)
        {
            var step = this.CoarseStep;
            var acpRule = this.Rule;
            // The coarse pass reads without averaging.
            this.Rule.SetAverage(false);

            //粗扫（非平均，宽搜索空间）
            var x1 = GetSearchSpace(app.EnvelopeTrackingModel.Delay, AutoAlignment.PreknownDelay(this.app), this.count, step);
            var rs1 = new List<AcpAlignResult>();
            SweepAcp(x1, acpRule, rs1);
            // Lowest mean of the lower and upper readings; this coarse minimum also anchors the
            // rs2 filter further down.
            var minItem = rs1.OrderBy(item => item.MeasureResult).First();
            var delay = minItem.Delay;

            // Averaging is turned on for the later passes only when the trigger is neither sync
            // source; with PrimarySync or SecondarySync they keep reading unaveraged.
            if (app.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.PrimarySync && app.CaptureManager.CurrentModel.TriggerSource != SATriggerSource.SecondarySync)
            {
                this.Rule.SetAverage(true);
            }

            //细扫步进为step/2
            int nn = 2;
            step = step / nn;
            //细扫(如果已经平均，再测一次，细扫搜索空间（2Δ）
            var x2 = AutoAlignmentAcp.RangeFromCenter(delay, nn * 2 + 1, step);
            SweepAcp(x2, acpRule, rs1);

            // Each side's optimum is fitted from all readings taken so far, and their midpoint
            // becomes the next centre.
            var r0 = FindLowerDelay(step, rs1);
            var r1 = FindUpperDelay(step, rs1);
            delay = (r0 + r1) / 2;

            app.Log.WriteLine(string.Format("Lower Delay {0}, Upper Delay {1}", r0, r1));
            // The third pass uses a fifth of the gap between the side optima, with a floor of
            // 3e-9. For example, r0 = 100e-9 and r1 = 120e-9 give a 4e-9 step and points from
            // 102e-9 to 118e-9 around 110e-9.
            step = Math.Max(Math.Abs(r0 - r1) / 5, 3e-9);
            var x3 = AutoAlignmentAcp.RangeFromCenter(delay, 5, step);
            SweepAcp(x3, acpRule, rs1);

            r0 = FindLowerDelay(step, rs1);
            r1 = FindUpperDelay(step, rs1);

            delay = (r0 + r1) / 2;
            app.Log.WriteLine(string.Format("Lower Delay {0}, Upper Delay {1}", r0, r1));

            // Keeps readings whose mean is less than 5 above the coarse minimum and whose delay is
            // within 25e-9 of it; the coarse minimum itself always passes, so rs2 is never empty.
            var rs2 = rs1.Where(item => item.MeasureResult - minItem.MeasureResult < 5 && Math.Abs(item.Delay - minItem.Delay) < 25e-9).ToList();
            minItem = rs2.OrderBy(item => item.MeasureResult).First();
            var x = rs2.Select(item => item.Delay).ToArray();
            // Fitting |Lower - Upper| finds the delay where the two sides are balanced.
            var y = rs2.Select(item => Math.Abs(item.Lower - item.Upper)).ToArray();

            var min = Math.Min(r0, r1);
            var max = Math.Max(r0, r1);

            // The search window spans the midpoint and the best reading with a 3e-9 margin, but
            // stays inside the two side optima.
            var min_bound = Math.Max(min, Math.Min(delay, minItem.Delay) - 3e-9);
            var max_bound = Math.Min(max, Math.Max(delay, minItem.Delay) + 3e-9);
            var rf = this.Find(x, y, 2, min_bound, max_bound, 50e-12);
            app.Log.WriteLine(string.Format("Coarse Delay {0}, Balanced Delay {1}", delay, rf));
            // The result is held between the lower and upper optima before it is written to the
            // model.
            rf = rf.Clip(Math.Min(r0, r1), Math.Max(r0, r1), 0);
            this.app.EnvelopeTrackingModel.Delay = rf;
        }

        /// <summary>
        /// Takes the reading with the smallest upper value and keeps readings within Rule.Limit of
        /// it and within 50e-9 in delay. It then fits over their delay span on a 100e-12 grid.
        /// FindLowerDelay does the same for the lower side.
        /// </summary>
        private double FindUpperDelay(double step, List<AcpAlignResult> list)
        {
            var rs1 = list.OrderBy(item => item.Upper).ToList();
            AcpAlignResult upperMin = rs1.First();

            var rs = rs1.Where(item => item.Upper - upperMin.Upper < this.Rule.Limit && Math.Abs(item.Delay - upperMin.Delay) <= 50e-9).ToList();
            var x = rs.Select(item => item.Delay).ToArray();
            var y = rs.Select(item => item.Upper).ToArray();
            var r = this.Find(x, y, 2, x.Min(), x.Max(), 100e-12);
            return r;
        }

        private double FindLowerDelay(double step, List<AcpAlignResult> list)
        {
            var rs1 = list.OrderBy(item => item.Lower).ToList();
            var lowerMin = rs1.First();

            var rs = rs1.Where(item => item.Lower - lowerMin.Lower < this.Rule.Limit && Math.Abs(item.Delay - lowerMin.Delay) <= 50e-9).ToList();
            var x = rs.Select(item => item.Delay).ToArray();
            var y = rs.Select(item => item.Lower).ToArray();
            var r = this.Find(x, y, 2, x.Min(), x.Max(), 100e-12);
            return r;
        }

        /// <summary>
        /// Returns the delay of the point picked by IndexOfMin when fewer than 3 points are given,
        /// or when fewer than 3 lie within Rule.Limit of that point's y. Otherwise only those
        /// near-minimum points are fitted, so readings far above the minimum do not bend the curve.
        /// </summary>
        private double Find(double[] x, double[] y, int degree, double min, double max, double gridStep)
        {
            double r;
            int indexOfMin = y.IndexOfMin();
            r = x[indexOfMin];
            if (x.Length < 3)
                return r;
            int[] timess = Enumerable.Range(0, x.Length).Where(i => Math.Abs(y[indexOfMin] - y[i]) < this.Rule.Limit).ToArray();
            if (timess.Length >= 3)
            {
                var x1 = timess.Select(i => x[i]).ToArray();
                var y1 = timess.Select(i => y[i]).ToArray();
                r = AutoAlignmentAcp.FitAndCalculate(x1, y1, degree, min, max, gridStep);
            }
            return r;
        }

        private static double FitAndCalculate(double[] xx, double[] yy, int degree, double min, double max, double step)
        {
            // The polynomial degree never exceeds the point count minus one.
            var p1 = Numerics.Polyfit(xx, yy, Math.Min(xx.Length - 1, degree));
            var xr = Range(min, max, step).ToArray();
            var t1 = xr.Select(t => Numerics.Polyval(p1, t)).ToArray();

            // The result is the grid value with the smallest fitted value, so its precision is
            // limited to the grid step.
            var index1 = t1.IndexOfMin();

            var r = xr[index1];
            return r;
        }

        public static double[] GetSearchSpace(double currentDelay, double preknownDelay, int count, double step)
        {
            double[] x = null;
            // With no current delay, the grid is centred only on the preknown delay.
            if (currentDelay == 0)
            {
                x = AutoAlignmentAcp.RangeFromCenter(preknownDelay, count, step);
            }
            else
            {
                var x0 = AutoAlignmentAcp.RangeFromCenter(currentDelay, 3, step);
                var x1 = AutoAlignmentAcp.RangeFromCenter(preknownDelay, count, step);
                // Three points around the current delay are merged with the preknown grid and
                // sorted.
                var x2 = x0.Concat(x1).OrderBy(p => p).ToArray();

                var x3 = new List<double>(x2.Length);
                for (int i = 0; i < x2.Length; i++)
                {
                    if (i == 0 || i == x2.Length - 1)
                    {
                        x3.Add(x2[i]);
                    }
                    else if (x2[i] - x2[i - 1] >= step / 2)
                    {
                        x3.Add(x2[i]);
                    }
                }

                x = x3.ToArray();
            }

            return x;
        }

        private static double[] RangeFromCenter(double currentDelay, int count, double step)
        {
            // Even counts become odd so that the centre is included. For example, count 6 gives i
            // = -3..3, so centre 100e-9 with step 20e-9 yields 40e-9 to 160e-9.
            count = count % 2 == 0 ? count + 1 : count;
            var x = Enumerable.Range(-count / 2, count).Select(i => currentDelay + i * step).ToArray();
            return x;
        }

        private static double[] Range(double start, double end, double step)
        {
            List<double> x = new List<double>();
            // The loop runs while i <= end + step, so the grid can reach one step beyond end:
            // start 0, end 1 and step 0.5 yield 0, 0.5, 1 and 1.5.
            for (var i = start; i <= end + step; i += step)
            {
                x.Add(i);
            }
            return x.ToArray();
        }

        public double[] Sweep(double[] x)
        {
            double[] results = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                app.EnvelopeTrackingModel.Delay = x[i];
                // Each point waits 200 ms after the delay is set and then reads once with
                // Read(false); delays and results are logged as E5-formatted lists.
                System.Threading.Thread.Sleep(200);
                results[i] = this.Rule.Read(false);
            }
            app.Log.WriteLine(x.Join(",", "E5"));
            app.Log.WriteLine(results.Join(",", "E5"));
            return results;
        }

        /// <summary>
        /// Follows the same per-point sequence, but returns separate lower and upper arrays and has
        /// no cancellation check.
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

        public void SweepAcp(double[] x, MeasurementRule acpRule, List<AcpAlignResult> list)
        {
            for (int i = 0; i < x.Length; i++)
            {
                // Cancellation is checked before each point, so readings already appended stay in
                // the list when it throws.
                if (app.CancellationPending)
                    throw new OperationCanceledException();

                app.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                acpRule.Run();

                var p = new AcpAlignResult(x[i]);
                p.Lower = acpRule.Lower;
                p.Upper = acpRule.Upper;
                // MeasureResult is the mean of the two sides, which is the value Run minimises in
                // its coarse pass.
                p.MeasureResult = (acpRule.Lower + acpRule.Upper) / 2;
                p.ChannelPower = acpRule.ChannelPower;
                list.Add(p);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Rule is set to null after disposal, so a repeated Dispose skips it.
            if (disposing && this.Rule != null)
            {
                this.Rule.Dispose();
                this.Rule = null;
            }
        }
    }
}
