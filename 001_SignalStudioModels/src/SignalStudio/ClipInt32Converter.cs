/*
 * Turns grid text into an int in three stages: the base Int32Converter parse, then Parser's result
 * clamped into int range, then the last value recorded by ConvertTo. Errors in both parsing stages
 * are swallowed, so ConvertFrom never reports a parse error and unreadable text restores the
 * previous value.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Reflection;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class ClipInt32Converter : Int32Converter
    {
        private int validValue;

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            object obj = null;

            try
            {
                // The base parse throws for text such as "2.5", "10*4" or "3000000000", leaving
                // obj null for the Parser stage.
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
                        obj = final;
                    }
                    else if (final is long)
                    {
                        long l = (long)final;

                        // Example: "3000000000" overflows the base parse, Parser returns it as a
                        // long, and it is clamped to 2147483647.
                        if (l > int.MaxValue)
                        {
                            obj = int.MaxValue;
                        }
                        else if (l < int.MinValue)
                        {
                            obj = int.MinValue;
                        }
                        else
                        {
                            obj = Convert.ToInt32(l);
                        }
                    }
                    else if (final is double)
                    {
                        double d = (double)final;

                        if (d > (double)int.MaxValue)
                        {
                            obj = int.MaxValue;
                        }
                        else if (d < (double)int.MinValue)
                        {
                            obj = int.MinValue;
                        }
                        else
                        {
                            // Convert.ToInt32 rounds halves to the nearest even integer, so "2.5"
                            // gives 2 and "2.6" gives 3; "10*4" arrives from Parser as 40.0 and
                            // becomes 40.
                            obj = Convert.ToInt32(d);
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
                    // Unboxing needs a boxed int; any other type throws here, and the method
                    // returns an empty string without changing the stored fallback.
                    validValue = (int)value;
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
