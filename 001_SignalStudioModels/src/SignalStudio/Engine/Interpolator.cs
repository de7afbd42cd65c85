/*
 * Runs spectral zero-padding interpolation as an engine stage: set Input, call Run, then read
 * Output. The base Interpolator only stores the ratio, and its Run does nothing. FftInterpolator
 * follows the same bin layout as DspMethods.Interpolate and keeps its spectrum buffers in fields
 * between runs.
 */
using System;

namespace SignalStudio.Engine {
    public class Interpolator : EngineBase {
        public int OversamplingRatio { get; private set; }

        public ComplexF[] Input { get; set; }

        public ComplexF[] Output { get; set; }

        public Interpolator(int osr) {
            OversamplingRatio = osr;
        }

        public virtual void Reset() {
        }

        public override void Run(Connection connection = null) {
        }
    }

    public class FftInterpolator : Interpolator {
        private double normalizedBandwidthBeforeOversampling;
        private ComplexF[] fd;
        private ComplexF[] upsampleFd;
        private DftFloatUnsafe dft = new DftFloatUnsafe();
        public FftInterpolator(int osr, double normalizedBandwidthBeforeOversampling)
            : base(osr) {
            if (osr < 1) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            this.normalizedBandwidthBeforeOversampling = normalizedBandwidthBeforeOversampling;
        }

        public override void Run(Connection connection = null) {
            if (OversamplingRatio == 1) {
                // A ratio of 1 makes Output the same array as Input, with no copy.
                Output = Input;
            } else {
                // Input must be set before Run; the buffers are passed through Allocate for each
                // run's input length.
                fd = fd.Allocate(Input.Length);
                dft.ForwardDFT(Input, fd, Input.Length);

                if (normalizedBandwidthBeforeOversampling > 0) {
                    DspMethods.SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
                }

                upsampleFd = upsampleFd.Allocate(Input.Length * OversamplingRatio);
                for (int i = Input.Length >> 1, k = 0; k < i; ++k) {
                    upsampleFd[k] = fd[k];
                    upsampleFd[upsampleFd.Length - i + k] = fd[Input.Length - i + k];
                }
                if ((Input.Length & 1) != 0) {
                    upsampleFd[Input.Length >> 1] = fd[Input.Length >> 1];
                }

                // Output is replaced only when the length changes, so an array a caller kept from
                // the previous run is overwritten by the next.
                if (Output == null || Output.Length != upsampleFd.Length) {
                    Output = new ComplexF[upsampleFd.Length];
                }

                dft.InverseDFT(upsampleFd, Output, Output.Length, OversamplingRatio);
            }
        }
    }
}
