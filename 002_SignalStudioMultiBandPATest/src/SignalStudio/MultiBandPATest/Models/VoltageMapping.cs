/*
 * A single point that maps an RF voltage to an ET voltage. Both values are stored in
 * DoubleSettings declared with a 0 to 10 range. ToString writes the point as invariant "rf,et",
 * and the static Parse reads that form back. Equals compares the two values, and ShapingModel uses
 * this text form and Parse for its whole table.
 */
using System;
using System.Reflection;

namespace SignalStudio.MultiBandPATest.Models
{
    [Obfuscation(Exclude = true)]
    public class VoltageMapping : ModelBase
    {
        /// <summary>
        /// Min and Max declare a 0 to 10 range, while the constructor assigns its arguments
        /// straight to Value.
        /// </summary>
        public DoubleSetting RFSetting = new DoubleSetting("RF")
        {
            Value = 0.0,
            Min = 0,
            Max = 10,
            DefaultValue = 0
        };

        public double RF
        {
            get { return RFSetting.Value; }
            set { RFSetting.Value = value; }
        }

        public DoubleSetting ETSetting = new DoubleSetting("ET")
        {
            Value = 0.0,
            Min = 0,
            Max = 10,
            DefaultValue = 0
        };

        public double ET
        {
            get { return ETSetting.Value; }
            set { ETSetting.Value = value; }
        }

        public VoltageMapping(double rf, double envelope)
        {
            RFSetting.Value = rf;
            ETSetting.Value = envelope;
        }

        public VoltageMapping() { }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            VoltageMapping other = obj as VoltageMapping;
            if (other == null)
                return false;

            // Uses exact double equality on both values.
            return (RF == other.RF && ET == other.ET);
        }

        public override string ToString()
        {
            // The invariant culture always writes '.' as the decimal mark, so the ',' between the
            // values stays unambiguous. For example, (1, 3.8) becomes "1,3.8".
            return RF.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                ET.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scans the text once. It skips leading spaces and commas, marks where RF starts, marks
        /// the first comma after it, and then ends the ET value at the next comma or at the end of
        /// the text. Any fields after that are ignored.
        /// </summary>
        public static VoltageMapping Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            int rfStart = -1;
            int rfEnd = -1;
            int envelopeEnd = -1;

            for (int i = 0; i < text.Length; i++)
            {
                if (rfStart < 0)
                {
                    if (text[i] != ' ' && text[i] != ',')
                    {
                        rfStart = i;
                    }

                    continue;
                }

                if (rfEnd < 0)
                {
                    if (text[i] == ',')
                    {
                        rfEnd = i;
                    }

                    continue;
                }

                if (text[i] == ',')
                {
                    // A comma ends the ET value one character earlier, so for "1,3.8,9" the ET
                    // text is "3.8".
                    envelopeEnd = i - 1;
                    break;
                }
                else if (text.Length == i + 1)
                {
                    envelopeEnd = i;
                    break;
                }
                else
                {
                    // Can only be part of envelope value
                    continue;
                }
            }

            // envelopeEnd stays -1 when the text ends before a second value begins, as in "5" or
            // "1,". Such text returns null.
            if (envelopeEnd <= 0)
            {
                return null;
            }

            double rf;
            // Trace for "1,3.8": rfStart=0, rfEnd=1, envelopeEnd=4. That gives RF text
            // Substring(0,1)="1" and ET text Substring(2,3)="3.8". The Float style also accepts
            // spaces around each number.
            bool rfParse = Double.TryParse(text.Substring(rfStart, rfEnd - rfStart),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out rf);
            double envelope;
            bool envelopeParse = Double.TryParse(text.Substring(rfEnd + 1, envelopeEnd - rfEnd),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out envelope);
            // If either value fails to parse, for instance the empty ET text in "1,,", the result
            // is null and the caller drops the entry.
            if (rfParse && envelopeParse)
            {
                return new VoltageMapping(rf, envelope);
            }

            return null;
        }
    }
}
