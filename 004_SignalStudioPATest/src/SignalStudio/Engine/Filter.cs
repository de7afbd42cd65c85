using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Filters a waveform with FIR taps (as the low pass filter of the waveform settings designs them).
    /// When the filter is off, the output is a copy of the input.
    /// </summary>
    public class Filter : EngineBase
    {
        private readonly double[] coefficients;
        private readonly bool enabled;
        private readonly bool wrapped;

        /// <summary>
        /// Gets or sets the input waveform.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output waveform.
        /// </summary>
        public SmallWaveform64 Output { get; private set; }

        /// <summary>
        /// Initializes an instance of the Filter class.
        /// </summary>
        /// <param name="coefficients">The taps of the filter.</param>
        /// <param name="enabled">If false, the waveform is not filtered.</param>
        /// <param name="wrapped">If true, the waveform is periodic and the filter wraps around its ends.</param>
        public Filter(double[] coefficients, bool enabled, bool wrapped)
        {
            this.coefficients = coefficients;
            this.enabled = enabled;
            this.wrapped = wrapped;
        }

        /// <summary>
        /// Filters the input waveform. The markers and the header of the input go to the output.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            Complex[] input = this.Input.IQArray();
            Complex[] output = new Complex[input.Length];
            if (this.enabled)
            {
                // Wrapped filtering treats the input as one period. Otherwise the ends are
                // filtered against zeros. Null coefficients with the filter on throw in
                // ComplexFilter.
                ComplexFilter filter = this.wrapped ? new WrappedFilter(this.coefficients) : new ComplexFilter(this.coefficients);
                filter.Do(input, output);
            }
            else
            {
                // Even with the filter off, the output is a separate array, so changes to it never
                // reach the input.
                Array.Copy(input, output, input.Length);
            }

            byte[] markers = this.Input.MarkerArray();
            // The output always gets markers as long as its I/Q, either a clone of the input
            // markers or zeros.
            markers = markers != null ? (byte[])markers.Clone() : new byte[input.Length];

            this.Output = new SmallWaveform64(output, markers);
            this.Output.CopyHeaderFrom(this.Input);
            this.Output.Feature = this.Input.Feature;
        }
    }
}
