/*
 * Defines a voltage converter with V, mV and uV suffixes, scaled 1, 1E-3 and 1E-6, and precision
 * from the type argument.
 */
namespace SignalStudio
{
    public class Voltage<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public Voltage()
        {
            this.Suffixes = new Suffix[] { V, mV, uV };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix V = new Suffix("V", 1E0);
        protected static readonly Suffix mV = new Suffix("mV", 1E-3);
        protected static readonly Suffix uV = new Suffix("uV", 1E-6);
    }

    /// <summary>
    /// Default voltage converter, with Digit.D3 supplying precision.
    /// </summary>
    public class Voltage : Voltage<Digit.D3>
    {
    }
}
