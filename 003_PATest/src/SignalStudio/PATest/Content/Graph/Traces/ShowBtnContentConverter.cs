/*
 * Picks the label for the coefficient toggle button from a bool. False gives "Show Coef" and true
 * gives "Hide Coef". Converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public class ShowBtnContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
           
            // Unboxing throws if the binding supplies null or a non-bool.
            bool isInFold = (bool)value;
            if (!isInFold)
            {
                return ("Show Coef");
                 }
            return ("Hide Coef");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
