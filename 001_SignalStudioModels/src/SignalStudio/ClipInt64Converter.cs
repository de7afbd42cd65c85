/*
 * Turns grid text into a long the same way as the int converter: the base Int64Converter parse,
 * then Parser's result widened or clamped, then the last value recorded by ConvertTo when both
 * fail. Remembering the displayed value means a rejected edit restores it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Reflection;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class ClipInt64Converter : Int64Converter
    {
        private long validValue;

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            object obj = null;

            try
            {
                obj = base.ConvertFrom(context, culture, value);
            }
            catch
            {
            }

            if (obj == null)
            {
                object final = null;

                try
                {
                    final = Parser.Instance.Compute(value as string);
                }
                catch
                {
                }

                if (final != null)
                {
                    if (final is int)
                    {
                        int i = (int)final;
                        // Parser returns small whole numbers as int, so the value is unboxed as
                        // int before widening; unboxing it directly to long would throw.
                        obj = (long)i;
                    }
                    else if (final is long)
                    {
                        obj = final;
                    }
                    else if (final is double)
                    {
                        double d = (double)final;

                        // Doubles above (double)long.MaxValue or below (double)long.MinValue are
                        // pinned to the limits; for example "1e20" yields long.MaxValue.
                        if (d > (double)long.MaxValue)
                        {
                            obj = long.MaxValue;
                        }
                        else if (d < (double)long.MinValue)
                        {
                            obj = long.MinValue;
                        }
                        else
                        {
                            obj = Convert.ToInt64(d);
                        }
                    }
                }
            }

            if (obj == null)
            {
                obj = validValue;
            }

            return obj;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            try
            {
                if (value != null)
                {
                    // Unboxing needs a boxed long; anything else lands in the catch and yields an
                    // empty string.
                    validValue = (long)value;
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
