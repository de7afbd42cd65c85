using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Resamples a waveform by a rational ratio through the DFT (the spectrum is cut or padded with zeros);
    /// the markers are resampled by the nearest sample.
    /// </summary>
    public class Resampler : EngineBase
    {
        /// <summary>
        /// The largest denominator that a resampling ratio is given with.
        /// </summary>
        private const int MaximumDenominator = 100000;

        /// <summary>
        /// The ratio of the output sample rate to the input sample rate.
        /// </summary>
        protected double ratio;

        /// <summary>
        /// The bandwidth of the waveform normalized to its sample rate before resampling; the spectrum above it
        /// is smoothed away when upsampling. Not positive for no smoothing.
        /// </summary>
        protected double normalizedBandwidthBeforeOversampling;

        /// <summary>
        /// Gets or sets the input waveform.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output waveform.
        /// </summary>
        public SmallWaveform64 Output { get; protected set; }

        /// <summary>
        /// Initializes an instance of the Resampler class.
        /// </summary>
        /// <param name="ratio">The ratio of the output sample rate to the input sample rate.</param>
        /// <param name="normalizedBandwidthBeforeOversampling">The bandwidth of the waveform normalized to its sample rate; -1 for no smoothing.</param>
        public Resampler(double ratio, double normalizedBandwidthBeforeOversampling)
        {
            this.ratio = ratio;
            this.normalizedBandwidthBeforeOversampling = normalizedBandwidthBeforeOversampling;
        }

        /// <summary>
        /// Resamples the input waveform.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            // A ratio of exactly 1 hands on the input object itself, so Output and Input are the
            // same instance.
            if (this.ratio == 1)
            {
                this.Output = this.Input;
                return;
            }

            Complex[] input = this.Input.IQArray();
            // The length comes from the fraction, not the double ratio: 1.5 gives 3/2, and 1001
            // samples give 1501.5, which Math.Round takes to the even 1502.
            Complex[] output = new Complex[GetOutputLength(this.ratio, input.Length)];
            DspMethods.Resample(input, output, this.normalizedBandwidthBeforeOversampling);

            // The markers always match the output length; they stay zero when the input has none.
            byte[] markers = new byte[output.Length];
            byte[] inputMarkers = this.Input.MarkerArray();
            if (inputMarkers != null && inputMarkers.Length > 0)
            {
                DspMethods.ResampleMarkers(inputMarkers, markers);
            }

            this.Output = new SmallWaveform64(output, markers);
            this.Output.CopyHeaderFrom(this.Input);
            this.Output.Feature = this.Input.Feature;
            // The sample rate uses the double ratio, while the length uses its fraction.
            this.Output.SampleRate = this.Input.SampleRate * this.ratio;
        }

        /// <summary>
        /// Gets the length of a waveform after resampling.
        /// </summary>
        /// <param name="ratio">The resampling ratio.</param>
        /// <param name="length">The length of the waveform before resampling.</param>
        /// <returns>Returns the length after resampling.</returns>
        public static long GetOutputLength(double ratio, int length)
        {
            var fraction = GetFraction(ratio);
            // The length is cast to double before the multiplication so that the product cannot
            // overflow an int.
            return (long)Math.Round((double)length * fraction.Item1 / fraction.Item2);
        }

        /// <summary>
        /// Gets a ratio as a fraction of integers (the continued fraction of the ratio, to within 1e-9 of it).
        /// </summary>
        /// <param name="value">The ratio.</param>
        /// <returns>Returns the numerator and the denominator.</returns>
        public static Tuple<int, int> GetFraction(double value)
        {
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException("value", "The ratio should be positive.");
            }

            // Continued fraction convergents, each numerator and denominator being term * current
            // + previous. 1.5 gives 1, then term 2, so 3/2.
            long previousNumerator = 1, numerator = (long)Math.Floor(value);
            long previousDenominator = 0, denominator = 1;
            double remainder = value - Math.Floor(value);
            // Stops within 1e-9 of the ratio, relative to it, or when the remainder is about zero,
            // since its inverse would blow up.
            while (Math.Abs((double)numerator / denominator - value) > 1e-9 * value && remainder > 1e-12)
            {
                double inverse = 1.0 / remainder;
                long term = (long)Math.Floor(inverse);
                remainder = inverse - term;

                long nextNumerator = term * numerator + previousNumerator;
                long nextDenominator = term * denominator + previousDenominator;
                // The convergent that would pass the limits is dropped, and the last one within
                // them is kept.
                if (nextDenominator > MaximumDenominator || nextNumerator > int.MaxValue)
                {
                    break;
                }

                previousNumerator = numerator;
                previousDenominator = denominator;
                numerator = nextNumerator;
                denominator = nextDenominator;
            }

            // 1e-6 stops with numerator 0, since its next denominator would be 1000000, so it
            // becomes 1/100000.
            if (numerator == 0)
            {
                // A ratio below 1 / MaximumDenominator.
                numerator = 1;
                denominator = MaximumDenominator;
            }

            return Tuple.Create((int)numerator, (int)denominator);
        }
    }
}
