/*
 * Represents one point of a frequency/amplitude table as a model with two bounded double settings.
 * It converts the point to and from the text "frequency,amplitude" in invariant culture. Parse
 * skips leading spaces and commas and takes the first value up to the next comma. It takes the
 * second value up to a further comma or the end, and returns null on empty or malformed input.
 * Equality compares both values exactly.
 */
using System.Linq;
using System.Text;

namespace SignalStudio
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class FrequencyPoint : ModelBase
    {
        public DoubleSetting FrequencySetting = new DoubleSetting("Frequency").Init(0, -2e9, 2e9);
        public DoubleSetting AmplitudeSetting = new DoubleSetting("Amplitude").Init(0, -200, 200);

        public double Frequency { get { return FrequencySetting.Value; } set { FrequencySetting.Value = value; } }
        public double Amplitude { get { return AmplitudeSetting.Value; } set { AmplitudeSetting.Value = value; } }

        #region 构造

        /// <summary>
        /// The field initializers have already set the limits, so Init with one argument only sets
        /// the starting values here.
        /// </summary>
        public FrequencyPoint(double rf, double envelope)
        {
            FrequencySetting.Init(rf);
            AmplitudeSetting.Init(envelope);
        }

        public FrequencyPoint() { }

        #endregion

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// The doubles are compared with ==, so both values must match exactly. Any object that is
        /// not a FrequencyPoint, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FrequencyPoint == false)
            {
                return false;
            }
            var tmp = (FrequencyPoint)obj;
            return this.Frequency == tmp.Frequency && Amplitude == tmp.Amplitude;
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            // Invariant culture keeps '.' as the decimal mark, so the comma can serve as the field
            // separator that Parse expects.
            builder.Append(this.Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.Append(",");
            builder.Append(this.Amplitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        public static FrequencyPoint Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // The scan records three positions: where the first value starts, where the separating
            // comma is, and where the second value ends.
            int beginOfFrequency = -1;
            int indexOfComma = -1;
            int endOfFrequency = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (beginOfFrequency < 0)
                {
                    if (text[i] != ' ' && text[i] != ',')
                    {
                        beginOfFrequency = i;
                    }
                }
                else if (indexOfComma < 0)
                {
                    if (text[i] == ',')
                    {
                        indexOfComma = i;
                    }
                }
                else if (text[i] == ',')
                {
                    // A second comma ends the second value just before it, so "1,2,3" reads as 1
                    // and 2 and the rest is ignored.
                    endOfFrequency = i - 1;
                    break;
                }
                else if (text.Length == (i + 1))
                {
                    // Without a second comma, the second value runs to the last character. If the
                    // comma is the last character, the end is never set, so "1," gives null.
                    endOfFrequency = i;
                    break;
                }
            }

            // Trace for " 2.5, 0.0": the start is 1, the comma is at 4 and the end is 8.
            // Substring(1, 3) gives "2.5" and Substring(5, 4) gives " 0.0", whose leading space
            // NumberStyles.Float accepts.
            if (endOfFrequency > 0)
            {
                double p1;
                var f1 = double.TryParse(text.Substring(beginOfFrequency, indexOfComma - beginOfFrequency), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p1);
                double p2;
                var f2 = double.TryParse(text.Substring(indexOfComma + 1, (endOfFrequency - indexOfComma)), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p2);
                if (f1 && f2)
                {
                    return new FrequencyPoint(p1, p2);
                }
            }
            return null;
        }
    }
}
