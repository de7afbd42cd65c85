/*
 * Defines a frequency converter with Hz, kHz, MHz and GHz suffixes and precision from the type
 * argument, plus a rounding constant used with To. Frequency and SampleClock both fix the
 * precision provider to Digit.D0.
 */
namespace SignalStudio
{
    public class Frequency<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public Frequency()
        {
            // Scale factors run 1, 1E3, 1E6 and 1E9, so each suffix is a thousand times the
            // previous one.
            this.Suffixes = new Suffix[] { Hz, kHz, MHz, GHz };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix Hz = new Suffix("Hz", 1E0);
        protected static readonly Suffix kHz = new Suffix("kHz", 1E3);
        protected static readonly Suffix MHz = new Suffix("MHz", 1E6);
        protected static readonly Suffix GHz = new Suffix("GHz", 1E9);

        /// <summary>
        /// Decimal places for <see cref="NumericExtensions.To{T}(double, int)"/>.
        /// </summary>
        public static class Rounding
        {
            /// <summary>
            /// No rounding: the converter's own precision.
            /// </summary>
            public const int BestVariant = -1;
        }
    }

    public class Frequency : Frequency<Digit.D0>
    {
    }

    /// <summary>
    /// Has the same suffixes and precision provider as Frequency, but is a distinct type.
    /// </summary>
    public class SampleClock : Frequency<Digit.D0>
    {
    }
}
