/*
 * Holds one AM-AM point: an input level paired with an output level. Each value is kept in a
 * DoubleSetting with a dB converter and exposed through a plain double property. Text comes in
 * through two static parsers. One reads two fields into this point. The other splits a four-field
 * comma row into an optional AM-AM pair and an optional AmpmMapping pair. ToString writes the two
 * fields back using invariant-culture numbers.
 */
using System;
using System.Globalization;

namespace SignalStudio.PATest.Models
{
    public class AmamMapping : ModelBase
    {
        /// <summary>
        /// Both settings are created with Init(0, -100, 30). The two-argument constructor calls
        /// Init again with the values it is given.
        /// </summary>
        public DoubleSetting AMInSetting = new DoubleSetting("AMIn")
                                            .Init(0, -100, 30)
                                            .Converter(new DB());

        public DoubleSetting AMOutSetting = new DoubleSetting("AMOut")
                                            .Init(0, -100, 30)
                                            .Converter(new DB());


        public double AMIn { get { return AMInSetting.Value; } set { AMInSetting.Value = value; } }

        public double AMOut { get { return AMOutSetting.Value; } set { AMOutSetting.Value = value; } }

        public AmamMapping(double amin, double amout)
        {
            this.AMInSetting.Init(amin);
            this.AMOutSetting.Init(amout);
        }

        public AmamMapping()
        {
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Compares both doubles exactly. A null or any other type gives false.
            var other = obj as AmamMapping;
            if (other == null) return false;
            return AMIn == other.AMIn
                && AMOut == other.AMOut;
        }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal separator, so the comma between fields is
            // the only comma in the text. For example, -15.37 and 3 give "-15.37,3".
            return AMIn.ToString(CultureInfo.InvariantCulture) + "," +
                AMOut.ToString(CultureInfo.InvariantCulture);
        }

        public static AmamMapping Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            // Fields after the second are ignored. Null or empty text, or text with fewer than two
            // fields, yields null instead of a point.
            var pieces = text.Split(new char[]{','});
            if (pieces.Length < 2) return null;

            return new AmamMapping(pieces[0].ToDouble(0), pieces[1].ToDouble(0));
        }

        /// <summary>
        /// Reads one four-field LUT row: fields 0 and 1 form the AM-AM point, and fields 2 and 3
        /// form the AM-PM point. If either field of a pair is empty, that output is null but the
        /// call still succeeds. For example, ",,10,-2" returns true with am null and pm (10, -2).
        /// </summary>
        public static bool Parse(string text, out AmamMapping am, out AmpmMapping pm)
        {
            if (string.IsNullOrEmpty(text))
            {
                am = null;
                pm = null;
                return false;
            }
            var pieces = text.Split(new char[] { ',' });
            // A row with fewer than four fields fails. Fields past the fourth are ignored.
            if ((pieces == null) || (pieces.Length < 4))
            {
                am = null;
                pm = null;
                return false;
            }
            if (string.IsNullOrEmpty(pieces[0]) || string.IsNullOrEmpty(pieces[1]))
                am = null;
            else
            {
                double amin = 0, amout = 0;
                // Float plus AllowThousands with invariant culture accepts exponents such as 1e-3.
                // Invariant culture expects '.' for decimals, and any ',' has already been used to
                // split the fields.
                if (double.TryParse(pieces[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amin)
                    && double.TryParse(pieces[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amout))
                    am = new AmamMapping(amin, amout);
                else
                {
                    am = null;
                    pm = null;
                    return false;
                }
            }

            if (string.IsNullOrEmpty(pieces[2]) || string.IsNullOrEmpty(pieces[3]))
                pm = null;
            else
            {
                double amin = 0, pmout = 0;
                if (double.TryParse(pieces[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amin)
                    && double.TryParse(pieces[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pmout))
                    pm = new AmpmMapping(amin, pmout);
                else
                {
                    // A malformed AM-PM pair also sets am to null, discarding a point already
                    // built. Callers therefore see either full success or two nulls; for example,
                    // "1,2,3,x" returns false.
                    am = null;
                    pm = null;
                    return false;
                }
            }
            return true;
        }
    }
}
