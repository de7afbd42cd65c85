// Part of the stand-in for the Keysight 89600 VSA (Agilent.SA.Vsa): the VSA's spectrum of a time record, and the
// band powers of its ACP markers. The record (I/Q in peak volts) is cut into flat-top-windowed segments (the VSA's
// default window) of an FFT length that puts the requested number of points across the span (half overlapping,
// averaged); the transform is MathNet.Numerics'. Powers are in Vrms^2 (mean |I/Q|^2 / 2, as the VSA reports them
// against 50 ohm): a trace point is calibrated for a tone in its bin, a band power sums the noise-calibrated bins
// inside the band.
using System;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using Complex = System.Numerics.Complex;

namespace Agilent.SA.Vsa
{
    internal sealed class Spectrum
    {
        private readonly double binWidth;
        private readonly double[] binPower;

        private Spectrum(double[] frequencies, double[] power, double center, double binWidth, double[] binPower)
        {
            Frequencies = frequencies;
            Power = power;
            Center = center;
            this.binWidth = binWidth;
            this.binPower = binPower;
        }

        /// <summary>Gets the frequency in Hz of each point.</summary>
        public double[] Frequencies { get; private set; }

        /// <summary>Gets the power (Vrms^2) of each point, calibrated for a tone.</summary>
        public double[] Power { get; private set; }

        public double Center { get; private set; }

        /// <summary>
        /// Gets the power (Vrms^2) inside a band of the spectrum.
        /// </summary>
        public double BandPower(double bandCenter, double bandwidth)
        {
            int half = binPower.Length / 2;
            double sum = 0;
            for (int j = 0; j < binPower.Length; j++)
            {
                var offset = (j - half) * binWidth + Center - bandCenter;
                if (Math.Abs(offset) <= bandwidth / 2)
                {
                    sum += binPower[j];
                }
            }

            return sum;
        }

        public static Spectrum Compute(float[] iq, double sampleRate, double center, double span, int points)
        {
            int samples = iq.Length / 2;
            int fftLength = 16;
            while (fftLength < (points - 1) * 1.28 - 1e-9)
            {
                fftLength <<= 1;
            }

            int segmentLength = Math.Min(samples, fftLength);
            var window = new double[segmentLength];
            for (int n = 0; n < segmentLength; n++)
            {
                var phase = 2 * Math.PI * n / segmentLength;
                window[n] = 0.21557895 - 0.41663158 * Math.Cos(phase) + 0.277263158 * Math.Cos(2 * phase) - 0.083578947 * Math.Cos(3 * phase) + 0.006947368 * Math.Cos(4 * phase);
            }

            double windowSum = window.Sum();
            double windowPower = window.Sum(x => x * x);

            var accumulated = new double[fftLength];
            int segments = 0;
            var buffer = new Complex[fftLength];
            for (int start = 0; start + segmentLength <= samples && segmentLength > 0; start += Math.Max(1, segmentLength / 2))
            {
                Array.Clear(buffer, 0, fftLength);
                for (int n = 0; n < segmentLength; n++)
                {
                    buffer[n] = new Complex(iq[2 * (start + n)] * window[n], iq[2 * (start + n) + 1] * window[n]);
                }

                Fourier.Forward(buffer, FourierOptions.NoScaling);
                for (int k = 0; k < fftLength; k++)
                {
                    accumulated[k] += buffer[k].Real * buffer[k].Real + buffer[k].Imaginary * buffer[k].Imaginary;
                }

                segments++;
            }

            // bins from -fs/2 up: shifted index j is FFT bin (j + N/2) mod N
            int half = fftLength / 2;
            var toneCalibrated = new double[fftLength];
            var noiseCalibrated = new double[fftLength];
            for (int j = 0; j < fftLength; j++)
            {
                var average = segments > 0 ? accumulated[(j + half) % fftLength] / segments : 0;
                toneCalibrated[j] = windowSum > 0 ? average / (windowSum * windowSum) / 2 : 0;
                noiseCalibrated[j] = windowPower > 0 ? average / (fftLength * windowPower) / 2 : 0;
            }

            double binWidth = sampleRate / fftLength;
            var frequencies = new double[points];
            var power = new double[points];
            for (int p = 0; p < points; p++)
            {
                var offset = -span / 2 + p * span / (points - 1);
                var j = Math.Min(fftLength - 1, Math.Max(0, half + (int)Math.Round(offset / binWidth)));
                frequencies[p] = center + offset;
                power[p] = toneCalibrated[j];
            }

            return new Spectrum(frequencies, power, center, binWidth, noiseCalibrated);
        }
    }
}
