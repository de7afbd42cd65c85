using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio.Engine;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Peak cancellation CFR: from each peak above the target PAPR a cancellation pulse is taken away,
    /// scaled and turned to the excess of the peak. The pulse is band limited by the frequency mask,
    /// so the cancellation keeps the spectrum inside the mask. The waveform is worked on block by block
    /// and the passes are repeated, as cancelling one peak can raise its neighbours.
    /// </summary>
    public class PeakCancellation
    {
        private const int MaximumPulseLength = 1025;

        private readonly Log m_Log;

        public PeakCancellation(Log log)
        {
            m_Log = log;
        }

        /// <summary>
        /// Reduces the peaks of a waveform.
        /// </summary>
        /// <param name="maxIteration">The largest number of cancellation passes.</param>
        /// <param name="targetPapr">The target PAPR in dB.</param>
        /// <param name="waveform">The waveform (one period).</param>
        /// <param name="marker">Non-zero for the active samples; null if all samples are active.</param>
        /// <param name="restorePower">If true, the output has the average power of the input.</param>
        /// <param name="frequencyMask">The mask of the cancellation pulse: frequencies normalized to the sample rate and linear amplitudes.</param>
        /// <param name="sampleFrequency">The sample rate of the waveform in Hz.</param>
        /// <param name="cancellingPercent">The part of the excess of a peak that is cancelled in a pass (0 to 1).</param>
        /// <param name="blockSize">The number of samples whose peaks are found and cancelled together.</param>
        /// <returns>Returns the waveform with its peaks reduced.</returns>
        public Complex[] Run(int maxIteration, double targetPapr, Complex[] waveform, byte[] marker, bool restorePower,
                             List<FrequencyFilterPoint> frequencyMask, double sampleFrequency, double cancellingPercent,
                             int blockSize)
        {
            // Null and waveforms of fewer than 3 samples are both rejected.
            if (waveform == null || waveform.Length < 3)
            {
                throw new ArgumentNullException("waveform");
            }

            int n = waveform.Length;
            // The block is clamped to 1..n samples.
            int block = Math.Max(1, Math.Min(blockSize, n));
            // The pulse length is odd so it centers on a peak and is at most 1025. For example,
            // block 100 gives 99, block 4000 gives 1025, and block 1 gives −1, raised to 1 below.
            int pulseLength = Math.Min(MaximumPulseLength, (Math.Min(block, n) / 2) * 2 - 1);
            pulseLength = Math.Max(pulseLength, 1);
            Complex[] pulse = CreatePulse(frequencyMask, pulseLength);
            int half = pulseLength / 2;

            // Used for the log only: the highest |frequency| with positive amplitude, or 0 if
            // there is none.
            double maskEdge = frequencyMask.Where(point => point.Amplitude > 0).Select(point => Math.Abs(point.Frequency)).DefaultIfEmpty(0).Max();
            m_Log.Info("Peak cancellation: pulse of {0} samples, mask up to {1:F3} MHz.", pulseLength, maskEdge * sampleFrequency / 1e6);

            Complex[] current = new Complex[n];
            Array.Copy(waveform, current, n);
            double inputPower = CfrStatistics.ActivePower(waveform, marker);
            // Converts dB to an amplitude ratio, e.g. 8 dB gives about 2.512.
            double ratio = Math.Pow(10, targetPapr / 20);
            var peaks = new List<int>();

            for (int iteration = 0; iteration < maxIteration; iteration++)
            {
                // The limit is recomputed each pass from the current active power.
                double limit = Math.Sqrt(CfrStatistics.ActivePower(current, marker)) * ratio;
                for (int start = 0; start < n; start += block)
                {
                    int stop = Math.Min(n, start + block);
                    peaks.Clear();
                    for (int i = start; i < stop; i++)
                    {
                        if (marker != null && marker[i] == 0)
                        {
                            continue;
                        }

                        double magnitude = current[i].MagnitudeSquared;
                        // A peak is a local maximum of squared magnitude, ≥ the left and > the
                        // right neighbour, so a flat top of two equal samples counts once.
                        // Neighbours wrap because the waveform is one period.
                        if (magnitude > limit * limit &&
                            magnitude >= current[(i - 1 + n) % n].MagnitudeSquared &&
                            magnitude > current[(i + 1) % n].MagnitudeSquared)
                        {
                            peaks.Add(i);
                        }
                    }

                    // All excesses of a block are taken before any pulse is subtracted, so
                    // overlapping pulses in the same block do not alter each other's scale.
                    var excesses = new Complex[peaks.Count];
                    for (int p = 0; p < peaks.Count; p++)
                    {
                        Complex peak = current[peaks[p]];
                        double magnitude = peak.Magnitude;
                        // For example, magnitude 3, limit 2 and 0.5 percent give an excess of
                        // magnitude 0.5 in the phase of the peak.
                        double scale = cancellingPercent * (magnitude - limit) / magnitude;
                        excesses[p] = new Complex(peak.Real * scale, peak.Imaginary * scale);
                    }

                    for (int p = 0; p < peaks.Count; p++)
                    {
                        int center = peaks[p];
                        for (int k = -half; k <= half; k++)
                        {
                            // Pulse samples wrap around the ends of the period.
                            int index = ((center + k) % n + n) % n;
                            current[index] -= excesses[p] * pulse[half + k];
                        }
                    }
                }

                double papr = CfrStatistics.Papr(current, marker);
                m_Log.Info("Peak cancellation, iteration {0}: PAPR = {1:F3} dB", iteration + 1, papr);
                // PAPR is checked after a full pass over all blocks. The loop stops early once the
                // target is met.
                if (papr <= targetPapr)
                {
                    break;
                }
            }

            if (restorePower)
            {
                // Power is restored once, after all passes.
                CfrStatistics.ScaleToPower(current, marker, inputPower);
            }

            return current;
        }

        /// <summary>
        /// Creates the cancellation pulse: the spectrum follows the mask (linear interpolation between its points),
        /// the pulse is centered, tapered by a Hann window and scaled to 1 at its center.
        /// </summary>
        private static Complex[] CreatePulse(List<FrequencyFilterPoint> frequencyMask, int length)
        {
            var points = frequencyMask.OrderBy(point => point.Frequency).ToArray();
            // A mask with no negative frequencies is taken as symmetric and looked up with |f|.
            bool signed = points.Any(point => point.Frequency < 0);

            Complex[] spectrum = new Complex[length];
            for (int k = 0; k < length; k++)
            {
                // Bins above length/2 are negative frequencies, e.g. length 5, k = 3 gives −0.4.
                double frequency = k <= length / 2 ? (double)k / length : (double)(k - length) / length;
                spectrum[k].Real = Interpolate(points, signed ? frequency : Math.Abs(frequency));
            }

            Complex[] impulse = new Complex[length];
            new Dft(length).InverseDFT(spectrum, impulse, length);

            int half = length / 2;
            Complex[] pulse = new Complex[length];
            for (int k = -half; k <= half; k++)
            {
                // The Hann window spans half+1, so the end samples are not zero. For example, half
                // = 2 gives 0.25 at both ends.
                double window = 0.5 + 0.5 * Math.Cos(Math.PI * k / (half + 1));
                Complex value = impulse[(k + length) % length];
                pulse[half + k] = new Complex(value.Real * window, value.Imaginary * window);
            }

            double centerMagnitude = pulse[half].Magnitude;
            if (centerMagnitude <= 0)
            {
                // The mask passes nothing: cancel the peak sample alone.
                pulse = new Complex[length];
                pulse[half] = new Complex(1, 0);
                return pulse;
            }

            // Dividing by the complex center makes the center exactly 1+0j, so subtracting excess
            // × pulse removes exactly the excess at the peak.
            Complex normalization = new Complex(1, 0) / pulse[half];
            for (int k = 0; k < length; k++)
            {
                pulse[k] *= normalization;
            }

            return pulse;
        }

        private static double Interpolate(FrequencyFilterPoint[] points, double frequency)
        {
            // An empty mask passes every frequency at amplitude 1.
            if (points.Length == 0)
            {
                return 1.0;
            }

            if (frequency <= points[0].Frequency)
            {
                return points[0].Amplitude;
            }

            for (int i = 1; i < points.Length; i++)
            {
                if (frequency <= points[i].Frequency)
                {
                    double span = points[i].Frequency - points[i - 1].Frequency;
                    // Duplicate frequencies give t = 1, so the later point's amplitude is used.
                    // Frequencies outside the mask take the nearest end value.
                    double t = span > 0 ? (frequency - points[i - 1].Frequency) / span : 1.0;
                    return points[i - 1].Amplitude + t * (points[i].Amplitude - points[i - 1].Amplitude);
                }
            }

            return points[points.Length - 1].Amplitude;
        }
    }
}
