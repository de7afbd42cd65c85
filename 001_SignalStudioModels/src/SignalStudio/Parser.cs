/*
 * Evaluates grid text to a number. Spaces are removed, and the text is then tried as an
 * invariant-culture int, long and double in that order. Only when all three fail is it evaluated
 * as a DataTable expression; empty input returns null.
 */
using System;
using System.Globalization;
using System.Data;

namespace SignalStudio
{
    public sealed class Parser : Singleton<Parser>
    {
        private DataTable dataTable;

        private Parser()
        {
            dataTable = new DataTable();
            dataTable.Locale = CultureInfo.InvariantCulture;
        }

        public object Compute(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return null;
            }

            // Removing spaces lets "1 000" parse as the int 1000.
            string proper = expression.Replace(" ", string.Empty);
            object value = null;

            int intValue;
            if (int.TryParse(proper, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intValue))
            {
                value = intValue;
            }

            long longValue;
            if (value == null && long.TryParse(proper, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out longValue))
            {
                value = longValue;
            }

            double doubleValue;
            // AllowThousands lets "1,000.5" become the double 1000.5.
            if (value == null && double.TryParse(proper, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out doubleValue))
            {
                value = doubleValue;
            }

            if (value == null)
            {
                try
                {
                    // DataTable.Compute with an empty filter evaluates the expression alone. For
                    // example, "2*(3+4)" gives 14, which is returned as the double 14.0. Any
                    // evaluation error leaves the result null.
                    object tmpValue = dataTable.Compute(proper, string.Empty);
                    if (tmpValue != null)
                    {
                        value = Convert.ToDouble(tmpValue, CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                }
            }

            return value;
        }
    }
}
