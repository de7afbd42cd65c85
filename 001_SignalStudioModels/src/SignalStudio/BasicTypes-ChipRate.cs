/*
 * Defines a chip-rate converter with cps, kcps and Mcps suffixes, scaled 1, 1E3 and 1E6, and
 * precision taken from the type argument.
 */
namespace SignalStudio
{
    public class ChipRate<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public ChipRate()
        {
            this.Suffixes = new Suffix[] { cps, kcps, Mcps };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix cps = new Suffix("cps", 1E0);
        protected static readonly Suffix kcps = new Suffix("kcps", 1E3);
        protected static readonly Suffix Mcps = new Suffix("Mcps", 1E6);
    }

    /// <summary>
    /// Default chip-rate converter, using Digit.D0 as the precision provider.
    /// </summary>
    public class ChipRate : ChipRate<Digit.D0>
    {
    }
}
