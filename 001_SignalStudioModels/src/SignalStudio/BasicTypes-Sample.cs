/*
 * Defines a sample-count converter with the single suffix Sample at scale 1 and precision from the
 * type argument.
 */
namespace SignalStudio
{
    public class Sample<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public Sample()
        {
            this.Suffixes = new Suffix[] { SampleSuffix};
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix SampleSuffix = new Suffix("Sample", 1E0);
    }

    /// <summary>
    /// Default form, with Digit.D0 supplying precision.
    /// </summary>
    public class Sample : Sample<Digit.D0>
    {
    }
}
