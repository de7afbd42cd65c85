/*
 * Defines a short-time converter with s, ms, us, ns and ps suffixes, scaled from 1 down to 1E-12
 * in steps of 1E-3, and precision from the type argument.
 */
namespace SignalStudio
{
    public class ShortTime<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public ShortTime()
        {
            this.Suffixes = new Suffix[] { s, ms, us, ns, ps };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix s = new Suffix("s", 1E0);
        protected static readonly Suffix ms = new Suffix("ms", 1E-3);
        protected static readonly Suffix us = new Suffix("us", 1E-6);
        protected static readonly Suffix ns = new Suffix("ns", 1E-9);
        protected static readonly Suffix ps = new Suffix("ps", 1E-12);
    }

    /// <summary>
    /// Unlike the other defaults, precision here comes from IntegerProvider&lt;Digit.D1,
    /// Digit.D2&gt; rather than a single Digit type.
    /// </summary>
    public class ShortTime : ShortTime<IntegerProvider<Digit.D1, Digit.D2>>
    {
    }

}
