using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// A FIR filter with real taps for I/Q waveforms. The output is lined up with the input
    /// (the group delay of the taps is taken out); samples before and after the waveform count as zeros.
    /// </summary>
    public class ComplexFilter
    {
        /// <summary>
        /// Initializes an instance of the ComplexFilter class.
        /// </summary>
        /// <param name="taps">The taps of the filter.</param>
        public ComplexFilter(double[] taps)
        {
            // Empty taps throw ArgumentNullException too, not only null taps.
            if (taps == null || taps.Length == 0)
            {
                throw new ArgumentNullException("taps");
            }

            this.Taps = taps;
        }

        /// <summary>
        /// Gets the taps of the filter.
        /// </summary>
        public double[] Taps { get; private set; }

        /// <summary>
        /// Filters a waveform.
        /// </summary>
        /// <param name="x">The input waveform.</param>
        /// <param name="y">The output waveform, as long as the input.</param>
        public virtual void Do(Complex[] x, Complex[] y)
        {
            Convolve(x, y, false);
        }

        /// <summary>
        /// Convolves the waveform with the taps through the DFT, the center tap on the current sample.
        /// </summary>
        /// <param name="x">The input waveform.</param>
        /// <param name="y">The output waveform.</param>
        /// <param name="wrapped">If true, the waveform repeats (circular convolution); otherwise it is padded with zeros.</param>
        protected void Convolve(Complex[] x, Complex[] y, bool wrapped)
        {
            if (x == null || y == null || y.Length != x.Length)
            {
                throw new ArgumentException("The output should be as long as the input.");
            }

            int n = x.Length;
            int taps = this.Taps.Length;
            // For 5 taps, center is 2. For 4 taps, center is 1, so an even-length filter stays
            // half a sample off.
            int center = (taps - 1) / 2;
            // Zero padding to n + taps - 1 points keeps the tail of the convolution from wrapping
            // onto the start. Wrapped mode keeps n points, so the waveform's end does feed its
            // start.
            int size = wrapped ? n : n + taps - 1;

            Complex[] h = new Complex[size];
            for (int i = 0; i < taps; i++)
            {
                // Tap i goes to offset i - center, and negative offsets wrap to the end. With 5
                // taps and size 100, tap 0 goes to index 98 and tap 2 goes to index 0. This takes
                // out the group delay. The += adds taps together when there are more taps than
                // points.
                int index = ((i - center) % size + size) % size;
                h[index].Real += this.Taps[i];
            }

            var dft = new Dft(size);
            Complex[] hf = new Complex[size];
            Complex[] xf = new Complex[size];
            dft.ForwardDFT(h, hf, size);
            dft.ForwardDFT(x, xf, size);
            for (int i = 0; i < size; i++)
            {
                // The product of the two spectra is the circular convolution of length size.
                xf[i] *= hf[i];
            }

            Complex[] result = new Complex[size];
            dft.InverseDFT(xf, result, size);
            // Only the first n points are kept. In padded mode, the wrapped-around points fall in
            // the zero padding, so they add nothing.
            Array.Copy(result, y, n);
        }
    }

    /// <summary>
    /// A FIR filter for periodic I/Q waveforms: the waveform repeats, so the filter wraps around its ends.
    /// </summary>
    public class WrappedFilter : ComplexFilter
    {
        /// <summary>
        /// Initializes an instance of the WrappedFilter class.
        /// </summary>
        /// <param name="taps">The taps of the filter.</param>
        public WrappedFilter(double[] taps)
            : base(taps)
        {
        }

        /// <summary>
        /// Filters a periodic waveform.
        /// </summary>
        /// <param name="x">The input waveform (one period).</param>
        /// <param name="y">The output waveform, as long as the input.</param>
        public override void Do(Complex[] x, Complex[] y)
        {
            Convolve(x, y, true);
        }
    }
}
