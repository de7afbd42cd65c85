using System;
using System.Collections.Generic;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Designs linear phase low pass FIR filters by the Parks-McClellan (Remez exchange) algorithm:
    /// the order is estimated from the ripples and the transition band (Herrmann's formula),
    /// limited by the maximum order, and the equiripple taps are found by the Remez exchange.
    /// </summary>
    public static class ParksMcClellanLowPassFilterDesigner
    {
        private const int GridDensity = 16;
        /// <summary>
        /// After this many exchanges the extremals of the last pass are used as they are.
        /// </summary>
        private const int MaximumIterations = 40;

        /// <summary>
        /// Generates the taps of a low pass filter.
        /// </summary>
        /// <param name="passFrequency">The edge of the pass band in Hz.</param>
        /// <param name="stopFrequency">The edge of the stop band in Hz.</param>
        /// <param name="passRipple">The ripple of the pass band in dB (peak to peak).</param>
        /// <param name="stopRipple">The attenuation of the stop band in dB.</param>
        /// <param name="sampleRate">The sample rate in Hz.</param>
        /// <param name="maximumOrder">The highest order allowed.</param>
        /// <returns>Returns the taps (order + 1 of them), with unit gain in the pass band.</returns>
        public static double[] Generate(double passFrequency, double stopFrequency, double passRipple,
                                        double stopRipple, double sampleRate, int maximumOrder)
        {
            // Edges are normalized to the sample rate, so 0.5 is Nyquist: 40 MHz at 100 MHz gives
            // 0.4.
            double fp = passFrequency / sampleRate;
            double fs = stopFrequency / sampleRate;
            // A maximum order below 2 also gives the single unit tap, which passes the waveform
            // unchanged.
            if (fp >= 0.5 || maximumOrder < 2)
            {
                // Nothing of the waveform is above the pass band.
                return new double[] { 1.0 };
            }

            fs = Math.Min(fs, 0.5);
            // A stop edge at or below the pass edge gets a transition of 1 / (2 * maximumOrder):
            // maximum order 100 puts it 0.005 above fp, capped at 0.5.
            if (fs <= fp)
            {
                fs = Math.Min(0.5, fp + 1.0 / (2.0 * maximumOrder));
            }

            // Peak to peak dB to linear deviation: 1 dB gives (1.122 - 1) / (1.122 + 1), about
            // 0.0575.
            double deltaPass = (Math.Pow(10, passRipple / 20) - 1) / (Math.Pow(10, passRipple / 20) + 1);
            // 60 dB of attenuation gives 0.001.
            double deltaStop = Math.Pow(10, -stopRipple / 20);

            int order = EstimateOrder(deltaPass, deltaStop, fs - fp);
            order = Math.Min(order, maximumOrder);
            // An odd order is raised when that stays within the maximum, otherwise lowered:
            // maximum 31 with estimate 31 gives 30.
            if (order % 2 != 0)
            {
                // An even order (odd number of taps) gives a type I filter.
                order = order + 1 <= maximumOrder ? order + 1 : order - 1;
            }

            order = Math.Max(order, 2);

            double[] bands = { 0, fp, fs, 0.5 };
            double[] desired = { 1, 0 };
            // The stop band is weighted by deltaPass / deltaStop so one equiripple weighted error
            // meets both ripples; 0.0575 / 0.001 gives 57.5.
            double[] weights = { 1, deltaPass / deltaStop };

            double[] taps = Remez(order + 1, bands, desired, weights);
            foreach (double tap in taps)
            {
                if (double.IsNaN(tap) || double.IsInfinity(tap))
                {
                    // The fallback keeps the same number of taps and puts the cutoff midway in the
                    // transition band.
                    return KaiserLowPass(order + 1, (fp + fs) / 2, stopRipple);
                }
            }

            return taps;
        }

        /// <summary>
        /// Creates a low pass filter for I/Q waveforms.
        /// </summary>
        /// <param name="passFrequency">The edge of the pass band in Hz.</param>
        /// <param name="stopFrequency">The edge of the stop band in Hz.</param>
        /// <param name="passRipple">The ripple of the pass band in dB.</param>
        /// <param name="stopRipple">The attenuation of the stop band in dB.</param>
        /// <param name="sampleRate">The sample rate in Hz.</param>
        /// <param name="maximumOrder">The highest order allowed.</param>
        /// <param name="wrapped">If true, the waveform is periodic and the filter wraps around its ends.</param>
        /// <returns>Returns the filter.</returns>
        public static ComplexFilter CreateFilter(double passFrequency, double stopFrequency, double passRipple,
                                                 double stopRipple, double sampleRate, int maximumOrder, bool wrapped)
        {
            double[] taps = Generate(passFrequency, stopFrequency, passRipple, stopRipple, sampleRate, maximumOrder);
            return wrapped ? new WrappedFilter(taps) : new ComplexFilter(taps);
        }

        /// <summary>
        /// Estimates the order of an equiripple low pass filter (Herrmann, Rabiner and Chan).
        /// </summary>
        private static int EstimateOrder(double deltaPass, double deltaStop, double transition)
        {
            double lp = Math.Log10(deltaPass);
            double ls = Math.Log10(deltaStop);
            double dInfinity = (5.309e-3 * lp * lp + 7.114e-2 * lp - 4.761e-1) * ls
                               + (-2.66e-3 * lp * lp - 5.941e-1 * lp - 4.278e-1);
            double f = 11.01217 + 0.51244 * (lp - ls);
            // The transition is normalized, so halving it roughly doubles the estimated order.
            double n = dInfinity / transition - f * transition;
            return (int)Math.Ceiling(Math.Max(n, 2));
        }

        /// <summary>
        /// Finds the taps of the linear phase (even symmetric, odd length) filter whose weighted error
        /// against the desired response on the bands is equiripple.
        /// </summary>
        private static double[] Remez(int numberOfTaps, double[] bands, double[] desired, double[] weights)
        {
            // The number of cosine terms; r + 1 extremals are needed. 31 taps give r = 16.
            int r = numberOfTaps / 2 + 1;
            int numberOfBands = desired.Length;

            // The dense grid of frequencies in the bands.
            double delta = 0.5 / (GridDensity * r);
            var gridList = new List<double>();
            var desiredList = new List<double>();
            var weightList = new List<double>();
            for (int band = 0; band < numberOfBands; band++)
            {
                double low = bands[2 * band];
                double high = bands[2 * band + 1];
                // Each band gets at least one grid point, even when it is narrower than the grid
                // spacing.
                int count = Math.Max(1, (int)((high - low) / delta + 0.5));
                for (int i = 0; i < count; i++)
                {
                    gridList.Add(low + i * delta);
                    desiredList.Add(desired[band]);
                    weightList.Add(weights[band]);
                }

                // The last point of each band is set to the exact band edge.
                gridList[gridList.Count - 1] = high;
            }

            double[] grid = gridList.ToArray();
            double[] d = desiredList.ToArray();
            double[] w = weightList.ToArray();
            int gridSize = grid.Length;
            double[] error = new double[gridSize];

            int[] extremals = new int[r + 1];
            for (int i = 0; i <= r; i++)
            {
                // The first extremals are spread evenly over the grid, from its first index to its
                // last.
                extremals[i] = i * (gridSize - 1) / r;
            }

            double[] ad = new double[r + 1];
            double[] x = new double[r + 1];
            double[] y = new double[r + 1];

            for (int iteration = 0; iteration < MaximumIterations; iteration++)
            {
                CalculateParameters(r, extremals, grid, d, w, ad, x, y);
                for (int i = 0; i < gridSize; i++)
                {
                    error[i] = w[i] * (d[i] - ComputeA(grid[i], r, ad, x, y));
                }

                // Search leaves the extremals untouched when it finds too few, so the loop stops
                // on the last good set.
                if (!Search(r, extremals, gridSize, error) || IsDone(r, extremals, error))
                {
                    break;
                }
            }

            // Search may have moved the extremals after the last evaluation, so the interpolation
            // is rebuilt for the final set.
            CalculateParameters(r, extremals, grid, d, w, ad, x, y);

            // Sample the response and turn it into the taps.
            double[] a = new double[numberOfTaps / 2 + 1];
            for (int i = 0; i < a.Length; i++)
            {
                // The response is sampled at i / numberOfTaps, the frequencies of the DFT bins
                // used below.
                a[i] = ComputeA((double)i / numberOfTaps, r, ad, x, y);
            }

            double m = (numberOfTaps - 1) / 2.0;
            double[] taps = new double[numberOfTaps];
            for (int n = 0; n < numberOfTaps; n++)
            {
                double value = a[0];
                // The cosine sum is centered on the middle tap, so taps[n] equals
                // taps[numberOfTaps - 1 - n].
                double phase = 2 * Math.PI * (n - m) / numberOfTaps;
                for (int k = 1; k <= m; k++)
                {
                    value += 2.0 * a[k] * Math.Cos(phase * k);
                }

                taps[n] = value / numberOfTaps;
            }

            return taps;
        }

        /// <summary>
        /// Calculates the Lagrange interpolation of the response through the extremal frequencies.
        /// </summary>
        private static void CalculateParameters(int r, int[] extremals, double[] grid, double[] d, double[] w,
                                                double[] ad, double[] x, double[] y)
        {
            for (int i = 0; i <= r; i++)
            {
                x[i] = Math.Cos(2 * Math.PI * grid[extremals[i]]);
            }

            // The strided loops still visit every k from 0 to r once; only the order of the
            // products changes. r = 16 gives ld = 2.
            int ld = (r - 1) / 15 + 1;
            for (int i = 0; i <= r; i++)
            {
                double denominator = 1.0;
                double xi = x[i];
                for (int j = 0; j < ld; j++)
                {
                    for (int k = j; k <= r; k += ld)
                    {
                        if (k != i)
                        {
                            // The factor 2 is common to every denominator, so it cancels in the
                            // deviation and in ComputeA.
                            denominator *= 2.0 * (xi - x[k]);
                        }
                    }
                }

                // Tiny denominators are clamped so that ad stays finite.
                if (Math.Abs(denominator) < 0.00001)
                {
                    denominator = 0.00001;
                }

                ad[i] = 1.0 / denominator;
            }

            double numerator = 0;
            double sum = 0;
            double sign = 1;
            for (int i = 0; i <= r; i++)
            {
                numerator += ad[i] * d[extremals[i]];
                sum += sign * ad[i] / w[extremals[i]];
                sign = -sign;
            }

            // The levelled error that the weighted error takes, with alternating sign, at every
            // extremal.
            double deviation = numerator / sum;
            sign = 1;
            for (int i = 0; i <= r; i++)
            {
                y[i] = d[extremals[i]] - sign * deviation / w[extremals[i]];
                sign = -sign;
            }
        }

        /// <summary>
        /// Computes the response at a frequency by the barycentric Lagrange interpolation.
        /// </summary>
        private static double ComputeA(double frequency, int r, double[] ad, double[] x, double[] y)
        {
            double numerator = 0;
            double denominator = 0;
            double xc = Math.Cos(2 * Math.PI * frequency);
            for (int i = 0; i <= r; i++)
            {
                double c = xc - x[i];
                // At an extremal the barycentric formula would divide by about zero, so the known
                // value is returned.
                if (Math.Abs(c) < 1.0e-7)
                {
                    return y[i];
                }

                c = ad[i] / c;
                denominator += c;
                numerator += c * y[i];
            }

            return numerator / denominator;
        }

        /// <summary>
        /// Finds the r + 1 extremal frequencies of the error for the next iteration.
        /// </summary>
        /// <returns>Returns false if too few extremals are found to go on.</returns>
        private static bool Search(int r, int[] extremals, int gridSize, double[] error)
        {
            var found = new List<int>();
            // An end point counts as an extremum when it exceeds its only neighbour.
            if ((error[0] > 0.0 && error[0] > error[1]) || (error[0] < 0.0 && error[0] < error[1]))
            {
                found.Add(0);
            }

            for (int i = 1; i < gridSize - 1; i++)
            {
                // One side uses >= and the other >, so only one of two equal neighbours is taken.
                if ((error[i] >= error[i - 1] && error[i] > error[i + 1] && error[i] > 0.0) ||
                    (error[i] <= error[i - 1] && error[i] < error[i + 1] && error[i] < 0.0))
                {
                    found.Add(i);
                }
            }

            int last = gridSize - 1;
            if ((error[last] > 0.0 && error[last] > error[last - 1]) ||
                (error[last] < 0.0 && error[last] < error[last - 1]))
            {
                found.Add(last);
            }

            if (found.Count < r + 1)
            {
                return false;
            }

            // Delete extremals until r + 1 alternating ones are left.
            int extra = found.Count - (r + 1);
            while (extra > 0)
            {
                bool up = error[found[0]] > 0.0;
                int smallest = 0;
                bool alternating = true;
                for (int j = 1; j < found.Count; j++)
                {
                    if (Math.Abs(error[found[j]]) < Math.Abs(error[found[smallest]]))
                    {
                        smallest = j;
                    }

                    if (up && error[found[j]] < 0.0)
                    {
                        up = false;
                    }
                    else if (!up && error[found[j]] > 0.0)
                    {
                        up = true;
                    }
                    else
                    {
                        alternating = false;
                        break;
                    }
                }

                // With one extremal too many and full alternation, removing an inner one would
                // break the alternation, so the smaller end is dropped.
                if (alternating && extra == 1)
                {
                    smallest = Math.Abs(error[found[found.Count - 1]]) < Math.Abs(error[found[0]])
                                   ? found.Count - 1
                                   : 0;
                }

                found.RemoveAt(smallest);
                extra--;
            }

            for (int i = 0; i <= r; i++)
            {
                extremals[i] = found[i];
            }

            return true;
        }

        /// <summary>
        /// Tells whether the errors at the extremals are equal enough to stop.
        /// </summary>
        private static bool IsDone(int r, int[] extremals, double[] error)
        {
            double min = Math.Abs(error[extremals[0]]);
            double max = min;
            for (int i = 1; i <= r; i++)
            {
                double current = Math.Abs(error[extremals[i]]);
                min = Math.Min(min, current);
                max = Math.Max(max, current);
            }

            // The errors count as equal within a relative spread of 1e-4; an all-zero error counts
            // as done.
            return max == 0 || (max - min) / max < 0.0001;
        }

        /// <summary>
        /// Designs a low pass filter by the Kaiser window, for when the exchange does not give finite taps.
        /// </summary>
        private static double[] KaiserLowPass(int numberOfTaps, double cutoff, double attenuation)
        {
            // Beta follows the Kaiser formula from the attenuation in dB; below 21 dB it is 0, a
            // rectangular window.
            double beta = attenuation > 50 ? 0.1102 * (attenuation - 8.7)
                          : attenuation >= 21 ? 0.5842 * Math.Pow(attenuation - 21, 0.4) + 0.07886 * (attenuation - 21)
                          : 0;
            double m = (numberOfTaps - 1) / 2.0;
            double[] taps = new double[numberOfTaps];
            double sum = 0;
            for (int n = 0; n < numberOfTaps; n++)
            {
                double t = n - m;
                // At the center the sinc takes its limit, 2 * cutoff.
                double sinc = t == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * t) / (Math.PI * t);
                // With a single tap m is 0, and the ratio is kept at 0 to avoid dividing by zero.
                double ratio = m > 0 ? t / m : 0;
                double window = BesselI0(beta * Math.Sqrt(1 - ratio * ratio)) / BesselI0(beta);
                taps[n] = sinc * window;
                sum += taps[n];
            }

            // The taps are scaled to sum to 1, giving unit gain at DC.
            for (int n = 0; n < numberOfTaps; n++)
            {
                taps[n] /= sum;
            }

            return taps;
        }

        private static double BesselI0(double x)
        {
            double sum = 1;
            double term = 1;
            for (int k = 1; k < 50; k++)
            {
                // Power series of I0: the terms are squares, so they are never negative and the
                // sum only grows. It stops at a relative size of 1e-12, or after 49 terms.
                term *= (x / (2 * k)) * (x / (2 * k));
                sum += term;
                if (term < 1e-12 * sum)
                {
                    break;
                }
            }

            return sum;
        }
    }
}
