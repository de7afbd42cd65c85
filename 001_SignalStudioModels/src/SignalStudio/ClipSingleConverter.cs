/*
 * Converts text to a float for property editing. It tries plain number parsing first, then
 * evaluates the text as an expression with the shared Parser. If both fail, it returns the last
 * value shown through ConvertTo, so invalid input reverts to what was displayed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace SignalStudio
{
  [Obfuscation(Exclude = true)]
  public class ClipSingleConverter : SingleConverter
  {
    /// <summary>
    /// Zero until ConvertTo has formatted a non-null value; after that it holds the last such
    /// value.
    /// </summary>
    private float validValue;
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      object result = null;
      try
      {
        result = base.ConvertFrom(context, culture, value);
      }
      catch { }
      if (result == null)
      {
        try
        {
          object evaled = Singleton<Parser>.Instance.Compute(value as string);
          if (evaled != null)
          {
            result = Convert.ToSingle(evaled, NumberFormatInfo.InvariantInfo);
          }
        }
        catch { }
      }
      if (result == null)
      {
        result = validValue;
      }
      return result;
    }
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      try
      {
        if (value != null)
          validValue = (float)value;

        return base.ConvertTo(context, culture, value, destinationType);
      }
      catch
      {
        return string.Empty;
      }
    }
  }
}
