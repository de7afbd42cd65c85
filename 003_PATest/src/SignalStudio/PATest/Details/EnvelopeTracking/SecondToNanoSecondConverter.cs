/*
 * Two WPF binding converters for the envelope tracking page. One shows a delay stored in seconds
 * as nanosecond text and parses edited text back to seconds. The other maps the alignment criteria
 * onto a bool, with MinPower as true.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    #region Using Directives

    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows;
    using SignalStudio.PATest.Models;
    #endregion

    [ValueConversion(typeof(double), typeof(String))]
    public class SecondToNanoSecondConverter : IValueConverter
    {
        /// <summary>
        /// Last value shown as text, and 0 until Convert has run; ConvertBack returns it when the
        /// edited text cannot be parsed, so bad input falls back to that displayed value.
        /// </summary>
        double validValue;
        #region Public Methods and Operators

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                validValue = (double)value;
                // Converts seconds to nanoseconds with three decimals in invariant culture, for
                // example 2.5e-9 gives 2.500; values that are not double show as empty text.
                double nano = validValue * 1e9;
                string res = string.Format(CultureInfo.InvariantCulture, "{0:F3}", nano);
                return res;
            }
            else
            {
                return String.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (text == null)
            {
                return null;
            }

            double iVal;
            // Parses in invariant culture with thousands separators allowed, so 1,250.5 becomes
            // 1.2505e-6 seconds; null input returns null.
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out iVal))
            {
                return iVal * 1e-9;
            }

            return validValue;
        }

        #endregion
    }

    [ValueConversion(typeof(AlignmentCriteria), typeof(bool))]
    public class AlignmentCriteriaConverter : IValueConverter
    {
        AlignmentCriteria validValue;
        #region Public Methods and Operators

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is AlignmentCriteria)
            {
                validValue = (AlignmentCriteria)value;
                // Only MinPower maps to true; every other criteria value and any input that is not
                // an AlignmentCriteria give false.
                if (validValue == AlignmentCriteria.MinPower)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // true maps back to MinPower, while false and any non-bool value map to MaxRF, so the
            // binding can only select those two criteria.
            if (value is bool)
            {
                bool iVal = (bool)value;
                if (iVal == true)
                {
                    return AlignmentCriteria.MinPower;
                }
                else
                {
                    return AlignmentCriteria.MaxRF;
                }
            }
            return AlignmentCriteria.MaxRF;
        }

        #endregion
    }
}
