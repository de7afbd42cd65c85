/*
 * Defines an angle converter with the single suffix deg at scale 1 and precision from the type
 * argument.
 */
namespace SignalStudio
{
    public class Degree<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public Degree()
        {
            this.Suffixes = new Suffix[] { degree };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix degree = new Suffix("deg", 1E0);
    }

    /// <summary>
    /// Default angle converter, with Digit.D0 supplying precision.
    /// </summary>
    public class Degree : Degree<Digit.D0>
    {
    }
}
