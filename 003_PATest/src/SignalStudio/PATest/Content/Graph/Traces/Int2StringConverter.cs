/*
 * Converts a bound int to its decimal text, and converts text back to an int for two-way bindings.
 */
using System;
using System.Windows.Data;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public class Int2StringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws if the value is null or is not a boxed int.
            return ((int)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int result;
            // "42" gives 42. "4.2", "" or any out-of-range text fails to parse and returns null. A
            // null value throws at ToString.
            if (int.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return null;
        }
    }
}
