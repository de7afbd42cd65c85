/*
 * Defines a decibel converter with the single suffix dB at scale 1.
 */
namespace SignalStudio
{
    public class DB<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public DB()
        {
            this.Suffixes = new Suffix[] { dB };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix dB = new Suffix("dB", 1E0);
    }


    /// <summary>
    /// Default decibel converter, with Digit.D2 supplying precision.
    /// </summary>
    public class DB : DB<Digit.D2>
    {
    }
}
