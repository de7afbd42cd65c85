using System;
using System.Linq;
using System.Text;

namespace SignalStudio
{
    public static class StringExtensions
    {
        /// <summary>
        /// Return by check the value of the input.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static string Return(this string input, string failedValue = "")
        {
            // Only null or empty falls back; whitespace-only input is returned unchanged.
            if (!String.IsNullOrEmpty(input))
            {
                return input;
            }
            return failedValue;
        }

        /// <summary>
        /// Reads the bytes of the file the string names.
        /// </summary>
        public static byte[] ReadBytes(this string path)
        {
            return Tools.ReadBytes(path);
        }

        /// <summary>
        /// Convert string to boolean.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static bool ToBoolean(this string input, bool failedValue = false)
        {
            if (String.IsNullOrEmpty(input))
            {
                return failedValue;
            }
            // Any non-empty text other than "true" (any case) gives false, not failedValue. For
            // example, "1" and "yes" both give false.
            return input.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convert from string to the int.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static int ToInt32(this string input, int failedValue = 0)
        {
            if (string.IsNullOrEmpty(input))
            {
                return failedValue;
            }
            int value;
            // Invariant format makes parsing independent of the machine culture. Overflow or
            // non-integer text gives failedValue, e.g. "3.5" or "99999999999".
            if (!Int32.TryParse(input, System.Globalization.NumberStyles.Integer,
            System.Globalization.NumberFormatInfo.InvariantInfo, out value))
            {
                value = failedValue;
            }

            return value;
        }

        /// <summary>
        /// Convert from string to the int64.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static long ToInt64(this string input, long failedValue = 0)
        {
            if (String.IsNullOrEmpty(input))
            {
                return failedValue;
            }
            long value;
            if (!Int64.TryParse(input, System.Globalization.NumberStyles.Integer,
                System.Globalization.NumberFormatInfo.InvariantInfo, out value))
            {
                value = failedValue;
            }

            return value;
        }

        /// <summary>
        /// Convert from string to the double.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static double ToDouble(this string input, double failedValue = 0)
        {
            if (string.IsNullOrEmpty(input))
            {
                return failedValue;
            }
            double valued;
            // Float allows signs, a decimal point and exponents, and AllowThousands accepts
            // invariant group separators. For example, "1,234.5" gives 1234.5 and "1e3" gives
            // 1000.
            if (!double.TryParse(input, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.NumberFormatInfo.InvariantInfo, out valued))
            {
                valued = failedValue;
            }

            return valued;
        }

        /// <summary>
        /// Constrain the string with a certain length.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Clip(this string value, int length)
        {
            // Null is treated as empty, so the result is never null.
            var result = value ?? String.Empty;
            if (result.Length > length)
            {
                result = result.Substring(0, length);
            }

            return result;
        }

        /// <summary>
        /// Constrain the string with a certain length and contains only valid chars.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Clip(this string value, int length, string validChars)
        {
            // Empty or null validChars means no filtering, only the length limit.
            if (string.IsNullOrEmpty(validChars))
            {
                return value.Clip(length);
            }
            value = value ?? String.Empty;
            var result = new StringBuilder();
            foreach (var c in value)
            {
                if (validChars.Contains(c))
                {
                    result.Append(c);
                }
                // Checked after appending, so the result holds at most length characters when
                // length is positive.
                if (result.Length >= length)
                {
                    break;
                }
            }

            return result.ToString();
        }

        private static char[] comma = new[] { ',' };


        /// <summary>
        /// Return the array separated by comma.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string[] SplitByComma(this string value)
        {
            // Blank input yields a one-element array holding an empty string, not an empty array.
            if (string.IsNullOrWhiteSpace(value))
            {
                return new[] { string.Empty };
            }
            // Empty entries are removed, but whitespace entries are kept. For example, "1,,2"
            // gives {"1","2"} and "1, ,2" gives three entries.
            return value.Split(comma, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Replace the old string with the new string in the target string(json)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="textFlag"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static string ReplaceJsonText(this string value, string textFlag, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue))
            { return value; }
            // The flag is missing or sits at index 0, so the text is returned unchanged.
            int valueIndex = value.IndexOf(textFlag);
            if (valueIndex <= 0)
            { return value; }
            //find the last "{" charactor before the "textFlag"
            int startIndex = value.LastIndexOf("{", valueIndex);
            if (startIndex < 0)
            {
                // With no enclosing brace, every occurrence in the whole text is replaced.
                return value.Replace(oldValue, newValue);
            }
            //find the "}" charactor accroding with the "{"
            int c = 1;
            int endIndex = -1;
            for (int i = startIndex + 1; i < value.Length; i++)
            {
                if (value[i] == '{')
                {
                    c++;
                }
                else if (value[i] == '}')
                {
                    c--;
                }
                if (c == 0)
                {
                    endIndex = i;
                    break;
                }
            }
            // Only the first occurrence after the opening brace is replaced. That occurrence may
            // come before the flag itself.
            int replaceIndex = value.IndexOf(oldValue, startIndex);
            // An unbalanced object leaves endIndex at -1, so the text is returned unchanged.
            if (replaceIndex < 0 || endIndex < replaceIndex)
            {
                return value;
            }
            string sb = value.Substring(0, replaceIndex);
            string sb2 = value.Substring(replaceIndex + oldValue.Length, value.Length - replaceIndex - oldValue.Length);
            string newObject = sb + newValue + sb2;
            return newObject;
        }

        /// <summary>
        /// Return the double array separated by comma.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="failedValue"></param>
        /// <returns></returns>
        public static double[] ToDoubleArray(this string value, double failedValue)
        {
            // Each unparsable entry becomes failedValue. Blank input gives a single-element array
            // { failedValue }.
            var result = value.SplitByComma()
               .Select(x => x.ToDouble(failedValue)).ToArray();
            return result;
        }
    }
}
