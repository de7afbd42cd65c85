/*
 * Defines a percentage converter with the single suffix % at scale 1 and precision from the type
 * argument.
 */
namespace SignalStudio
{
    public class Percent<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public Percent()
        {
            this.Suffixes = new Suffix[] { percent };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix percent = new Suffix("%", 1E0);
    }

    /// <summary>
    /// Default percentage converter, with Digit.D1 supplying precision.
    /// </summary>
    public class Percent : Percent<Digit.D1>
    {
    }
}
