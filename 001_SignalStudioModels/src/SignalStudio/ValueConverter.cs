/*
 * Converts a value to text and parses text back into a value.
 */
namespace SignalStudio
{
  public abstract class ValueConverter
  {
    public abstract string ConvertTo(object value);
    public abstract object ConvertBack(string text);
  }
}
