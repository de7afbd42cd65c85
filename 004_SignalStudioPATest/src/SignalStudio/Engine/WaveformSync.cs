using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Provides the time synchronization of a PA output (captured) waveform to its input (reference) waveform:
    /// the coarse delay in whole samples by cross-correlation, and the fine (fractional) delay adjustment.
    /// </summary>
    public static class WaveformSync
    {
        /// <summary>
        /// The normalized correlation below which the coarse synchronization is taken as failed.
        /// </summary>
        private const double MinimumRho = 0.5;

        /// <summary>
        /// Finds the delay in whole samples of the PA output against the PA input by cross-correlation:
        /// PAoutV[n + delay] matches PAinV[n].
        /// </summary>
        /// <param name="PAoutV">The output of the PA (captured).</param>
        /// <param name="PAinV">The input of the PA (reference).</param>
        /// <param name="searchLength">The largest delay searched either way; 0 searches all delays.</param>
        /// <param name="bypassSync">If true, no search is made and the delay is 0.</param>
        /// <returns>Returns the delay in samples, negative if the output leads the input.</returns>
        /// <exception cref="CoarseSyncFailException">The waveforms do not correlate.</exception>
        public static int RawSync(Complex[] PAoutV, Complex[] PAinV, int searchLength, bool bypassSync)
        {
            // Empty arrays are rejected with the same exception as null ones.
            if (PAoutV == null || PAinV == null || PAoutV.Length < 1 || PAinV.Length < 1)
            {
                throw new ArgumentNullException();
            }

            if (bypassSync)
            {
                return 0;
            }

            int outLength = PAoutV.Length;
            int inLength = PAinV.Length;
            // The size is padded to a power of two of at least outLength + inLength, so the
            // circular correlation equals the linear one with no wrap; for example 1000 and 800
            // give 2048.
            int size = 1;
            while (size < outLength + inLength)
            {
                size <<= 1;
            }

            var dft = new Dft(size);
            Complex[] outFd = new Complex[size];
            Complex[] inFd = new Complex[size];
            dft.ForwardDFT(PAoutV, outFd, size);
            dft.ForwardDFT(PAinV, inFd, size);
            for (int i = 0; i < size; i++)
            {
                // Multiplying by the conjugate of the input spectrum gives correlation[k] = sum of
                // out[n + k] * conj(in[n]).
                outFd[i] *= inFd[i].Conjugate;
            }

            Complex[] correlation = new Complex[size];
            dft.InverseDFT(outFd, correlation, size);

            int maxLag = outLength - 1;
            int minLag = -(inLength - 1);
            if (searchLength > 0)
            {
                maxLag = Math.Min(maxLag, searchLength);
                minLag = Math.Max(minLag, -searchLength);
            }

            int delay = 0;
            double peak = -1;
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                // Negative lags sit at the end of the circular result; lag -3 is at index size -
                // 3.
                double value = correlation[lag >= 0 ? lag : size + lag].MagnitudeSquared;
                // The strict comparison keeps the most negative lag when two peaks are equal.
                if (value > peak)
                {
                    peak = value;
                    delay = lag;
                }
            }

            double outEnergy = 0;
            double inEnergy = 0;
            Complex sum = Complex.Zero;
            // Only the samples where both waveforms overlap at the found delay are used; rho is 1
            // for an exact scaled copy.
            for (int n = Math.Max(0, -delay); n < inLength && n + delay < outLength; n++)
            {
                Complex o = PAoutV[n + delay];
                outEnergy += o.MagnitudeSquared;
                inEnergy += PAinV[n].MagnitudeSquared;
                sum += o * PAinV[n].Conjugate;
            }

            // If either waveform has no energy over the overlap, rho is 0 and the sync fails.
            double rho = (outEnergy > 0 && inEnergy > 0) ? sum.Magnitude / Math.Sqrt(outEnergy * inEnergy) : 0;
            if (rho < MinimumRho)
            {
                throw new CoarseSyncFailException(
                    "Synchronization failed! The Rho is " + rho + "; Peak index = " + delay);
            }

            return delay;
        }

        /// <summary>
        /// Finds the delay, in samples and fractions of a sample, of a signal against a reference over their
        /// first samples, and moves the signal back by it so that it lines up with the reference.
        /// </summary>
        /// <param name="length">The number of samples compared and adjusted.</param>
        /// <param name="reference">The reference.</param>
        /// <param name="signal">The signal; its first samples are replaced by the adjusted ones.</param>
        /// <returns>Returns the delay of the signal against the reference in samples.</returns>
        public static double DelayAdjust(int length, Complex[] reference, Complex[] signal)
        {
            // Works on a copy of the first length samples; the rest of the signal is left
            // untouched.
            Complex[] original = new Complex[length];
            Array.Copy(signal, original, length);

            double delay = EstimateDelay(length, reference, original);
            // Delaying by -delay moves the signal back to line up with the reference; the shift is
            // cyclic, so samples wrap around the ends.
            Complex[] adjusted = DspMethods.CyclicSignalDelay(original, 1.0, -delay);

            // Refine with the residual delay of the adjusted signal.
            for (int iteration = 0; iteration < 3; iteration++)
            {
                // Each pass shifts the original again by the total delay, rather than the last
                // result, so errors from repeated shifts do not build up. At most 3 passes are
                // made, stopping once the residual is under 0.001 sample.
                double residual = EstimateDelay(length, reference, adjusted);
                if (Math.Abs(residual) < 1e-3)
                {
                    break;
                }

                delay += residual;
                adjusted = DspMethods.CyclicSignalDelay(original, 1.0, -delay);
            }

            Array.Copy(adjusted, signal, length);
            return delay;
        }

        /// <summary>
        /// Finds the delay, in samples and fractions of a sample, of a real signal against a real reference over
        /// their first samples, and moves the signal back by it so that it lines up with the reference.
        /// </summary>
        /// <param name="length">The number of samples compared and adjusted.</param>
        /// <param name="reference">The reference.</param>
        /// <param name="signal">The signal; its first samples are replaced by the adjusted ones.</param>
        /// <returns>Returns the delay of the signal against the reference in samples.</returns>
        public static double DelayAdjust(int length, double[] reference, double[] signal)
        {
            // Real inputs become complex with a zero imaginary part; only the real part of the
            // result is written back.
            Complex[] complexReference = new Complex[length];
            Complex[] complexSignal = new Complex[length];
            for (int i = 0; i < length; i++)
            {
                complexReference[i].Real = reference[i];
                complexSignal[i].Real = signal[i];
            }

            double delay = DelayAdjust(length, complexReference, complexSignal);
            for (int i = 0; i < length; i++)
            {
                signal[i] = complexSignal[i].Real;
            }

            return delay;
        }

        /// <summary>
        /// Estimates the delay of the signal against the reference from the peak of their circular
        /// cross-correlation, refined between samples by a parabola through the peak and its neighbours.
        /// </summary>
        private static double EstimateDelay(int length, Complex[] reference, Complex[] signal)
        {
            var dft = new Dft(length);
            Complex[] signalFd = new Complex[length];
            Complex[] referenceFd = new Complex[length];
            dft.ForwardDFT(signal, signalFd, length);
            dft.ForwardDFT(reference, referenceFd, length);
            for (int i = 0; i < length; i++)
            {
                signalFd[i] *= referenceFd[i].Conjugate;
            }

            Complex[] correlation = new Complex[length];
            dft.InverseDFT(signalFd, correlation, length);

            int peakIndex = correlation.MaxMagnitudeIndex();
            double y0 = correlation[peakIndex].Magnitude;
            double yMinus = correlation[(peakIndex - 1 + length) % length].Magnitude;
            double yPlus = correlation[(peakIndex + 1) % length].Magnitude;
            double denominator = yMinus - 2 * y0 + yPlus;
            // A parabola through the peak and its two neighbours; for example 0.5, 1 and 0.7 give
            // a denominator of -0.8 and a fraction of 0.125, toward the larger neighbour. A flat
            // top gives a denominator of 0 and no fraction.
            double fraction = denominator != 0 ? 0.5 * (yMinus - yPlus) / denominator : 0;

            // Indices above half the length stand for negative lags; with length 1024 an index of
            // 1020 gives -4, while an index of exactly 512 stays positive.
            int lag = peakIndex > length / 2 ? peakIndex - length : peakIndex;
            return lag + fraction;
        }
    }
}
