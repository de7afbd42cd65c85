/*
 * Converts grid text to a byte in three stages: the base ByteConverter parse, then an expression
 * evaluated by Parser, then the last byte that ConvertTo turned into text. Because ConvertTo
 * records that byte, the fallback holds a real value only after the grid has displayed the setting
 * once; before that it is 0.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Reflection;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class ClipByteConverter : ByteConverter
    {
        private byte validValue;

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
                try
                {
                    var final = Parser.Instance.Compute(value as string);

                    if (final != null)
                    {
                        // Parser may return an int, long or double; Convert.ToByte rounds doubles
                        // and throws for anything outside 0 to 255, which the empty catch turns
                        // into the fallback.
                        obj = Convert.ToByte(final);
                    }
                }
                catch
                {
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
                    validValue = (byte)value;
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
