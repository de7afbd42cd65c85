/*
 * Formats an AmamAmpmDeltaEvmResult for display as its DeltaEvm times 100 with two decimals and a
 * " %" suffix. A missing result or one whose IsResultsValid is false shows "--". Only the one-way
 * conversion is supported.
 */
using System;
using SignalStudio.PATest.Measurement;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public class DeltaEvmD2PercentConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = (AmamAmpmDeltaEvmResult)value;
            if (result != null && result.IsResultsValid)
            {
                // A DeltaEvm of 0.01234 becomes 1.234 and is shown as "1.23 %". The format uses
                // the current culture, not the culture argument.
                return (result.DeltaEvm* 100).ToString("0.00")+" %";
            }
            return "--";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
