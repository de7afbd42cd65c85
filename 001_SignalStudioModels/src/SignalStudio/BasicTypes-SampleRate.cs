/*
 * Provides sample-rate and sample-count converters. SampleRate supplies Sa/s, kSa/s, MSa/s and
 * GSa/s suffixes, scaled 1 to 1E9, on top of the double converter. Samples wraps the 64-bit
 * integer converter, appending " Sa" to formatted strings and cutting the unit off input text
 * before the base parses it.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace SignalStudio
{
    public class SampleRate<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public SampleRate()
        {
            this.Suffixes = new Suffix[] { SaPerSecond, kSaPerSecond, MSaPerSecond, GSaPerSecond };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix SaPerSecond = new Suffix("Sa/s", 1E0);
        protected static readonly Suffix kSaPerSecond = new Suffix("kSa/s", 1E3);
        protected static readonly Suffix MSaPerSecond = new Suffix("MSa/s", 1E6);
        protected static readonly Suffix GSaPerSecond = new Suffix("GSa/s", 1E9);
    }

    public class SampleRate : SampleRate<Digit.D0>
    {
    }

    public class Samples : ClipInt64Converter
    {
        /// <summary>
        /// Includes the leading space, so 1000 formats as "1000 Sa".
        /// </summary>
        protected static readonly string SamplesUnit = " Sa";

        public Samples()
            : base()
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            object o = base.ConvertTo(context, culture, value, destinationType);
            string s = o as string;
            // Only string results get the unit; other destination types are returned as the base
            // produced them.
            if (s != null)
            {
                return s + Samples.SamplesUnit;
            }

            return o;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            object result = null;

            string svalue = value as string;
            if (svalue == null)
            {
                return base.ConvertFrom(context, culture, value);
            }

            // The text is cut at the first "s" or "S", so "1000 Sa" and "1000 Samples" both pass
            // "1000 " to the base parser.
            int suffixIndex = svalue.IndexOf("s", StringComparison.OrdinalIgnoreCase);
            if (suffixIndex > 0)
            {
                string digitString = svalue.Substring(0, suffixIndex);
                result = base.ConvertFrom(context, culture, digitString);
            }
            else
            {
                // With no "s", or an "s" at position 0, the original value is parsed as is.
                result = base.ConvertFrom(context, culture, value);
            }

            return result;
        }
    }
}
