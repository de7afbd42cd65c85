/*
 * Provides dBm converters: a generic double form with the single dBm suffix and a precision taken
 * from the type argument, plus an integer form that appends " dBm" when formatting and strips the
 * unit before parsing. The integer form delegates all actual number handling to
 * ClipInt32Converter, only adding or removing the unit text around it.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace SignalStudio
{
    public class DBm<T> : ClipDoubleConverter where T : IntegerProvider, new()
    {
        public DBm()
        {
            this.Suffixes = new Suffix[] { dBm };
            T intProvider = new T();
            this.FixedPrecision = intProvider.Value;
        }

        protected static readonly Suffix dBm = new Suffix("dBm", 1E0);
    }

    public class DBm : DBm<Digit.D2>
    {
    }

    public class Int32DBm : ClipInt32Converter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            object ret = base.ConvertTo(context, culture, value, destinationType);
            string stringValue = ret as string;

            // Only string results get the unit; any other destination type passes through
            // unchanged.
            if (stringValue != null)
            {
                return stringValue + " dBm";
            }
            else
            {
                return ret;
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string stringValue = value as string;

            if (stringValue == null)
            {
                return base.ConvertFrom(context, culture, value);
            }

            // Everything from the first "d" or "D" on is dropped, so "-30 dBm" yields "-30 " for
            // the base parser; if no "d" is found, or it is the first character, the whole input
            // goes to the base unchanged.
            int suffixIndex = stringValue.IndexOf("d", StringComparison.OrdinalIgnoreCase);
            if (suffixIndex > 0)
            {
                string digitString = stringValue.Substring(0, suffixIndex);
                return base.ConvertFrom(context, culture, digitString);
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }
    }
}
