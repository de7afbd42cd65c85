using System;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Suffix for value walk-down converter.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Suffix
    {
        /// <summary>
        /// Gets or sets the multiplier.
        /// </summary>
        public double Multiplier { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the pattern for measurement unit recognition.
        /// </summary>
        public string Pattern { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalStudio.Suffix"/> class.
        /// </summary>
        /// <param name="text">The unit string.</param>
        /// <param name="multiplier">The unit multiplier.</param>
        public Suffix(string text, double multiplier)
        {
            // Pattern is derived once from the text here. Assigning Text later does not rebuild
            // it.
            Text = text;
            Multiplier = multiplier;

            Pattern = BuildUnitPattern(text);
        }

        /// <summary>
        /// 將單位文字轉換為符合 Regular Expression 條件的文字樣式.
        /// </summary>
        /// <returns>符合 Regular Expression 條件的文字樣式.</returns>
        public static string BuildUnitPattern(string unit)
        {
            string ret = string.Empty;

            if (unit != null && unit.Length > 0)
            {
                //// (數字|無數字) 字母的可能組合
                var items = Enumerable.Range(0, unit.Length).Select(i => @"(\d|\s)\(?" + unit.Substring(0, i + 1) + @"\)?$").ToArray();
                ret = string.Join("|", items);
            }

            return ret;
        }
    }
}
