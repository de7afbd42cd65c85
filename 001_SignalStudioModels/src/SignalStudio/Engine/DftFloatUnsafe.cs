using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace SignalStudio.Engine {
    /// <summary>
    /// Discrete Fourier transform of single precision complex data, of any length.
    /// The forward transform is not scaled; the inverse transform is scaled by 1/length.
    /// </summary>
    public class DftFloatUnsafe {
        /// <summary>
        /// Reused across calls and reallocated only when the length changes, so one instance must
        /// not run two transforms at the same time.
        /// </summary>
        private Complex32[] buffer;

        /// <summary>
        /// Computes the forward transform of the first <paramref name="length"/> points of the input.
        /// </summary>
        public void ForwardDFT(ComplexF[] input, ComplexF[] output, int length) {
            Load(input, length);
            Fourier.Forward(buffer, FourierOptions.Matlab);
            Store(output, length, 1f);
        }

        /// <summary>
        /// Computes the inverse transform of the first <paramref name="length"/> points of the input.
        /// </summary>
        public void InverseDFT(ComplexF[] input, ComplexF[] output, int length) {
            InverseDFT(input, output, length, 1f);
        }

        /// <summary>
        /// Computes the inverse transform of the first <paramref name="length"/> points of the input,
        /// multiplied by <paramref name="scale"/> (the oversampling ratio when the spectrum was zero padded).
        /// </summary>
        public void InverseDFT(ComplexF[] input, ComplexF[] output, int length, float scale) {
            Load(input, length);
            Fourier.Inverse(buffer, FourierOptions.Matlab);
            // Scale multiplies after the library's 1/length. For example, length 400 with scale 4
            // gives 1/100 overall.
            Store(output, length, scale);
        }

        /// <summary>
        /// Reads input[0..length), so the input must hold at least length points. Unlike Dft, a
        /// shorter input is not zero-padded. The output needs length points too.
        /// </summary>
        private void Load(ComplexF[] input, int length) {
            if (buffer == null || buffer.Length != length) {
                buffer = new Complex32[length];
            }

            for (int i = 0; i < length; ++i) {
                buffer[i] = new Complex32(input[i].Real, input[i].Imaginary);
            }
        }

        private void Store(ComplexF[] output, int length, float scale) {
            for (int i = 0; i < length; ++i) {
                output[i].Real = buffer[i].Real * scale;
                output[i].Imaginary = buffer[i].Imaginary * scale;
            }
        }
    }
}
