/*
 * Interpolates complex samples block by block with fast convolution: the filter is transformed
 * once in the constructor, and each Run transforms one input block, multiplies the spectra and
 * transforms back. The part of the filter response that spills past the block is kept in
 * overlapped and added to the start of the next block's output (overlap-add). Run needs blocks of
 * exactly InputBlockSize samples, and Reset clears the carried state between unrelated signals.
 */
using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Represents an interpolator using Fourier transforms.
    /// </summary>
    public class BlockInterpolator : Interpolator
    {
        private readonly DftFloatUnsafe dft = new DftFloatUnsafe();
        private ComplexF[] filterFD;
        private ComplexF[] inputTD;
        private ComplexF[] inputFD;
        private ComplexF[] outputFD;
        private ComplexF[] outputTD;
        private ComplexF[] overlapped;

        /// <summary>
        /// Gets the input block size.
        /// </summary>
        public int InputBlockSize { get; private set; }

        /// <summary>
        /// Gets a value that determines whether the interpolation is performed in the time domain.
        /// </summary>
        public bool TimeDomainInterpolation { get; private set; }

        /// <summary>
        /// Initializes a new instance of the BlockInterpolator class.
        /// </summary>
        /// <param name="outputTaps">The filter taps.</param>
        /// <param name="osr">The oversampling ratio.</param>
        /// <param name="inputBlockSize">The input block size.</param>
        /// <param name="timeDomainInterpolation">true to use an algorithm performing the interpolation in the time
        /// domain; otherwise false.</param>
        public BlockInterpolator(double[] outputTaps, int osr, int inputBlockSize, bool timeDomainInterpolation)
            : base(osr)
        {
            if (osr < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(osr));
            }
            if (outputTaps == null)
            {
                throw new ArgumentNullException(nameof(outputTaps));
            }

            // The DFT must hold a block plus the filter length measured in input samples, rounded
            // up to a power of two; e.g. 100 input samples, 33 taps and osr 4 give ceil(32/4)=8,
            // so 108 rounds up to 128 and osDftLength is 512.
            double exp = Math.Ceiling(Math.Log(inputBlockSize + Math.Ceiling((outputTaps.Length - 1.0) / osr), 2));
            int dftLength = (int)Math.Pow(2, exp);
            int osDftLength = dftLength * osr;

            InputBlockSize = inputBlockSize;
            TimeDomainInterpolation = timeDomainInterpolation;

            // Taps are zero-padded to the oversampled length so the filter spectrum lines up bin
            // for bin with outputFD.
            ComplexF[] filterTD = new ComplexF[osDftLength];
            for (int i = 0; i < outputTaps.Length; i++)
            {
                filterTD[i].Real = (float)outputTaps[i];
            }
            filterFD = new ComplexF[osDftLength];
            dft.ForwardDFT(filterTD, filterFD, filterFD.Length);

            if (timeDomainInterpolation)
            {
                inputTD = new ComplexF[osDftLength];
                inputFD = new ComplexF[osDftLength];
            }
            else
            {
                // In this mode the input is transformed at the input rate only, and Run repeats
                // its spectrum osr times instead of zero-stuffing.
                inputTD = new ComplexF[dftLength];
                inputFD = new ComplexF[dftLength];
            }

            outputFD = new ComplexF[osDftLength];
            outputTD = new ComplexF[osDftLength];
            overlapped = new ComplexF[outputTaps.Length - 1];

            Output = new ComplexF[InputBlockSize * osr];
        }

        /// <inheritdoc/>
        public override void Reset()
        {
            Array.Clear(inputTD, 0, inputTD.Length);
            Array.Clear(overlapped, 0, overlapped.Length);
        }

        /// <inheritdoc/>
        public override void Run(Connection connection = null)
        {
            if (Input.Length != InputBlockSize)
            {
                throw new InvalidOperationException("Incorrect input length.");
            }

            if (TimeDomainInterpolation)
            {
                int n = OversamplingRatio;
                for (int i = 0; i < Input.Length; i++)
                {
                    // Only every n-th slot is written; the others stay zero from allocation or
                    // Reset.
                    inputTD[i * n] = Input[i]; // Upsample the input signal.
                }

                dft.ForwardDFT(inputTD, inputFD, inputTD.Length);

                for (int i = 0; i < inputFD.Length; i++)
                {
                    outputFD[i] = inputFD[i] * filterFD[i]; // Multiply in the frequency domain.
                }
            }
            else
            {
                for (int i = 0; i < Input.Length; i++)
                {
                    inputTD[i] = Input[i];
                }

                dft.ForwardDFT(inputTD, inputFD, inputTD.Length);

                for (int i = 0; i < outputFD.Length; i++)
                {
                    // Repeating the short spectrum osr times across the oversampled bins gives the
                    // same images zero-stuffing would, with a smaller forward DFT.
                    outputFD[i] = inputFD[i % inputFD.Length] * filterFD[i]; // Multiply in the frequency domain.
                }
            }

            dft.InverseDFT(outputFD, outputTD, outputFD.Length);
            
            for (int i = 0; i < Output.Length; i++)
            {
                Output[i] = outputTD[i];
            }
            // The tail saved from the previous block is added onto the first taps-1 outputs.
            for (int i = 0; i < overlapped.Length; i++)
            {
                Output[i] = outputTD[i] + overlapped[i];
            }

            // Samples past Output.Length (400 to 431 in the example above) are the convolution
            // tail carried into the next Run.
            for (int i = 0; i < overlapped.Length; i++)
            {
                overlapped[i] = outputTD[Output.Length + i];
            }
        }
    }
}
