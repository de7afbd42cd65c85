/*
 * Defines a bit-rate converter offering bit/s, kbit/s and Mbit/s suffixes, scaled 1, 1E3 and 1E6,
 * with fixed precision read from the type argument's Value.
 */
namespace SignalStudio
{
    public class BitRate<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public BitRate()
        {
            this.Suffixes = new Suffix[] { bitPerSecond, kbitPerSecond, MbitPerSecond};
            // The provider instance exists only to read its Value, which the new() constraint
            // allows.
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix bitPerSecond = new Suffix("bit/s", 1E0);
        protected static readonly Suffix kbitPerSecond = new Suffix("kbit/s", 1E3);
        protected static readonly Suffix MbitPerSecond = new Suffix("Mbit/s", 1E6);
    }

    /// <summary>
    /// Non-generic form fixes the precision provider to Digit.D0.
    /// </summary>
    public class BitRate : BitRate<Digit.D0>
    {
    }
}
