/*
 * Converts doubles to and from display text, optionally scaling them by a set of unit suffixes.
 * ConvertTo formats a double with the suffix whose multiplier is the largest not above its
 * magnitude, and it remembers that value. ConvertFrom parses text in up to three stages. It tries
 * the base DoubleConverter only when no suffixes are set, then a suffix match multiplied in
 * decimal, then the shared Parser's Compute as an expression. When every stage fails it returns
 * the value last seen by ConvertTo, so the instance keeps state and expects ConvertTo to run
 * before edited text is parsed.
 */
using System.ComponentModel;
using System;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    [Obfuscation(Exclude=true)]
    public class ClipDoubleConverter : DoubleConverter
    {
        /// <summary>
        /// Kept sorted ascending by Multiplier and stays null until a non-empty array is assigned;
        /// assigning null or an empty array leaves the previous suffixes in place.
        /// </summary>
        private Suffix[] suffixes = null;
        /// <summary>
        /// Last double formatted by ConvertTo, possibly floored there; ConvertFrom returns it when
        /// text can't be parsed, and it starts at 0.
        /// </summary>
        private double validValue;

        /// <summary>
        /// Suffixes, ordered by multiplier. The first given suffix is used for zero value.
        /// </summary>
        public Suffix[] Suffixes
        {
            get
            {
                return suffixes;
            }

            set
            {
                if (value != null && value.Length > 0)
                {
                    // Taken before sorting, so the zero suffix is the caller's first entry, not
                    // necessarily the one with the smallest multiplier.
                    this.SuffixForZero = value[0];
                    this.suffixes = value.OrderBy(suffix => suffix.Multiplier).ToArray();
                }
            }
        }

        /// <summary>
        /// Suffix to use for zero value
        /// </summary>
        public Suffix SuffixForZero { get; set; }

        /// <summary>
        /// A negative value, the default set in the constructor, formats with the invariant default
        /// ToString; zero or more means that many decimal places in base units before the suffix
        /// shift.
        /// </summary>
        public int FixedPrecision { get; set; }

        public bool IntegerStyleFormatting { get; set; }

        /// <summary>
        /// Add space after 3rd digit after decimal separator
        /// </summary>
        public bool PostDecimalDigitGrouping { get; set; }

        public ClipDoubleConverter()
        {
            this.FixedPrecision = -1;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            object convertedValue = null;

            string strValue = value as string;

            // The base conversion is tried only without suffixes; with suffixes, text always goes
            // through the suffix and expression path below.
            if (this.suffixes == null || this.suffixes.Length == 0)
            {
                {
                    // According to MSDN, DoubleConverter.ConvertFromString
                    // will thow NotSupport exception on locales with weird separators between groups of digits e.g.
                    // 1,000,000 will throw error with Russian default locale.
                    // DoubleConverter.ConvertFrom will handle this, but only when expression doesnt' look like
                    // mathematical formula.                    
                    bool isMathExpression = false;
                    
                    // IndexOfAny must return more than 0, so a leading sign as in "-5" still
                    // counts as a plain number, while "2*3" or "1-2" is left for the parser.
                    if (!string.IsNullOrWhiteSpace(strValue) &&
                        strValue.IndexOfAny(new[]{'+', '-', '*', '/', '\\', '(', ')' }) > 0)
                    {
                        isMathExpression = true;
                    }

                    if (!isMathExpression)
                    {
                        try
                        {
                            // Any failure here is swallowed and leaves convertedValue null so the
                            // later stages can try.
                            convertedValue = base.ConvertFrom(context, culture, value);
                        }
                        catch
                        {
                        }
                    }

                }
            }
            
            if (convertedValue == null && strValue != null)
            {
                if ((this.suffixes != null) && (this.suffixes.Length > 0))
                {
                    Suffix suffix = null;
                    System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.None;
                    // Suffixes are in ascending multiplier order, so the first matching pattern
                    // wins; the case-sensitive pass runs first so an exact-case match is preferred
                    // over a case-insensitive one.
                    suffix = this.suffixes.FirstOrDefault(s => System.Text.RegularExpressions.Regex.IsMatch(strValue, s.Pattern, options));
                    if (suffix == null)
                    {
                        options = System.Text.RegularExpressions.RegexOptions.IgnoreCase;
                        suffix = this.suffixes.FirstOrDefault(s => System.Text.RegularExpressions.Regex.IsMatch(strValue, s.Pattern, options));
                    }

                    if (suffix != null)
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(strValue, suffix.Pattern, options);
                        // numberPart runs from the start of the string up to and including the
                        // character at the position of the last occurrence of the matched text.
                        int suffixIdx = strValue.LastIndexOf(match.Value, System.StringComparison.Ordinal);
                        string numberPart = strValue.Substring(0, suffixIdx + 1);
                        decimal num;

                        // An overflow when a very large multiplier or product is converted to
                        // decimal is swallowed, leaving the expression path to try.
                        try
                        {
                            // Parsing uses the invariant culture, so '.' is the decimal separator
                            // whatever the UI culture; multiplying in decimal keeps, for example,
                            // 1.5 times 0.001 at exactly 0.0015 before the single conversion to
                            // double.
                            if (decimal.TryParse(numberPart, System.Globalization.NumberStyles.Number, System.Globalization.NumberFormatInfo.InvariantInfo, out num))
                            {
                                decimal val = num * System.Convert.ToDecimal(suffix.Multiplier);
                                convertedValue = System.Convert.ToDouble(val);
                            }
                        }
                        catch
                        {
                        }

                        // Rewritten as an expression so the parser can evaluate a numeric part
                        // that TryParse rejects, such as "2*3"; when TryParse succeeded this
                        // string is not used.
                        strValue = "1.0*(" + numberPart + ")*" + suffix.Multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                }

                if (convertedValue == null)
                {
                    try
                    {
                        // The result is converted with invariant formatting, and any exception
                        // falls through to the reset below.
                        object obj2 = Singleton<Parser>.Instance.Compute(strValue);
                        if (obj2 != null)
                        {
                            convertedValue = System.Convert.ToDouble(obj2, System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                    }
                    catch
                    {
                    }

                }
            }


            if (convertedValue == null)
            {
                // Got invalid value, reset it back
                convertedValue = this.validValue;
            }
            
            return convertedValue;
        }


        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            var str = value;
            if (value != null && value is double)
            {
                // Remembered so that a later unparsable edit in ConvertFrom can restore it.
                this.validValue = (double)value;

                if ((this.Suffixes == null) || (this.Suffixes.Length == 0))
                {
                    str = FormatValue(this.validValue, this.FixedPrecision, this.PostDecimalDigitGrouping);
                }
                else
                {
                    // Ascending order makes this the largest multiplier not above the magnitude:
                    // with multipliers 0.001, 1 and 1000, 2500 picks 1000 and prints 2.5, while
                    // 0.5 picks 0.001 and prints 500.
                    Suffix unit = this.Suffixes.LastOrDefault(item => System.Math.Abs((double)this.validValue) >= item.Multiplier);

                    if (unit == null)
                    {
                        // Values below every multiplier, such as 1e-9 with the suffixes above, use
                        // the smallest one.
                        unit = this.Suffixes.First();
                    }

                    // Zero would otherwise fall through to the smallest multiplier; this uses the
                    // first suffix as originally given.
                    if (validValue == 0 && SuffixForZero != null)
                    {
                        unit = SuffixForZero;
                    }

                    int fixedPrecision;

                    if (this.FixedPrecision < 0)
                    {
                        fixedPrecision = -1;
                    }
                    else
                    {
                        // We should correct fixed precision if it is bigger than multiplier.
                        var log = System.Convert.ToInt32(Math.Log10(unit.Multiplier));

                        fixedPrecision = FixedPrecision + log;

                        // When the shift goes negative, e.g. FixedPrecision 2 with multiplier
                        // 1e-6, the value is floored to FixedPrecision decimals in base units and
                        // shown with no decimals; this also overwrites validValue.
                        if (fixedPrecision < 0)
                        {
                            var coeff = Math.Pow(10, FixedPrecision);
                            validValue = Math.Floor(validValue * coeff) / coeff;
                            fixedPrecision = 0;
                        }
                    }
                    var formattedValue = FormatValue((double)((double)this.validValue / unit.Multiplier),
                        fixedPrecision, this.PostDecimalDigitGrouping);
                    str = formattedValue + " " + unit.Text;
                }
            }
            else
            {
                str = base.ConvertTo(context, culture, value, destinationType);
            }

            return str;
            
        }

        private static string FormatValue(double value, int fixedPrecision, bool postDecimalDigitGrouping)
        {
            string str;
            
            if (fixedPrecision < 0)
            {
             // Invariant formatting matches the invariant parsing used on the suffix path of
             // ConvertFrom.
             str = value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            else
            {
                string format;
                if (postDecimalDigitGrouping)
                {
                    // Builds a custom format with a space after every third decimal digit but not
                    // after the last one: 7 places give {0:0.000 000 0}, and 6 give {0:0.000 000}.
                    var sb = new System.Text.StringBuilder("{0:0.");
                    for (int i = 0; i < fixedPrecision; i++)
                    {
                        sb.Append('0');
                        if ((i + 1) % 3 == 0 && i != fixedPrecision - 1)
                        {
                            sb.Append(' ');
                        }
                    }
                    sb.Append('}');
                    format = sb.ToString();
                }
                else
                {
                    format = "{0:0." + new string('0', fixedPrecision) + "}";
                }

                str = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, format, value);
            }

            return str;
            
        }

    }

}
