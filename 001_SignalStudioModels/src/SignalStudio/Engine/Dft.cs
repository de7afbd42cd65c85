using System;
using MathNet.Numerics.IntegralTransforms;

namespace SignalStudio.Engine {
    /// <summary>
    /// Discrete Fourier transform of the first <c>length</c> samples, as MATLAB's fft and ifft:
    /// the forward transform is not scaled, the inverse one is scaled by 1/length (and by a
    /// further factor when the spectrum was zero-padded for oversampling).
    /// </summary>
    public class Dft {
        /// <summary>
        /// The constructors keep no state. Each call allocates its own buffer of the length it is
        /// given.
        /// </summary>
        public Dft() {
        }

        public Dft(int length) {
        }

        public void ForwardDFT(Complex[] input, Complex[] output, int length) {
            Transform(input, output, length, true, 1.0);
        }

        public void InverseDFT(Complex[] input, Complex[] output, int length) {
            Transform(input, output, length, false, 1.0);
        }

        public void InverseDFT(Complex[] input, Complex[] output, int length, double scaling) {
            Transform(input, output, length, false, scaling);
        }

        /// <summary>
        /// Input entries past input.Length are taken as zero, so a shorter input is zero-padded up
        /// to length. The output must hold at least length entries.
        /// </summary>
        private static void Transform(Complex[] input, Complex[] output, int length, bool forward, double scaling) {
            var data = new System.Numerics.Complex[length];
            for (int i = 0; i < length && i < input.Length; ++i) {
                data[i] = new System.Numerics.Complex(input[i].Real, input[i].Imaginary);
            }

            if (forward) {
                Fourier.Forward(data, FourierOptions.Matlab);
            } else {
                Fourier.Inverse(data, FourierOptions.Matlab);
            }

            for (int i = 0; i < length; ++i) {
                // Applied after the library's 1/length, so the inverse of length 400 with scaling
                // 4 gives 1/100 overall.
                output[i].Real = data[i].Real * scaling;
                output[i].Imaginary = data[i].Imaginary * scaling;
            }
        }
    }
}
