/*
 * Holds one AM-PM point: an input level in dB paired with a phase output. The phase setting is
 * created with Init(0, -180, 180) and a Degree converter. Both values are exposed as doubles and
 * compared by exact value. ToString writes them as an invariant-culture "AMIn,PMOut" string, and a
 * two-field parser reads that form back.
 */
using System;
using System.Globalization;

namespace SignalStudio.PATest.Models
{
    public class AmpmMapping : ModelBase
    {
        public DoubleSetting AMInSetting = new DoubleSetting("AMIn")
                                            .Init(0, -100, 30)
                                            .Converter(new DB());

        public DoubleSetting PMOutSetting = new DoubleSetting("PMOut")
                                            .Init(0, -180, 180)
                                            .Converter(new Degree());

        public double AMIn { get { return AMInSetting.Value; } set { AMInSetting.Value = value; } }

        public double PMOut { get { return PMOutSetting.Value; } set { PMOutSetting.Value = value; } }

        public AmpmMapping(double amin, double pmout)
        {
            this.AMInSetting.Init(amin);
            this.PMOutSetting.Init(pmout);
        }

        public AmpmMapping()
        {
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as AmpmMapping;
            if (other == null) return false;
            return AMIn == other.AMIn
                && PMOut == other.PMOut;
        }

        public override string ToString()
        {
            // For example, AMIn -10 and PMOut 2.5 give "-10,2.5" whatever the current culture.
            return AMIn.ToString(CultureInfo.InvariantCulture) + ","
                   + PMOut.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on commas and uses only the first two fields. Null, empty or single-field text
        /// returns null. Four-field LUT rows go through AmamMapping.Parse instead.
        /// </summary>
        public static AmpmMapping Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            var pieces = text.Split(new char[] { ',' });
            if (pieces.Length < 2) return null;
            return new AmpmMapping(pieces[0].ToDouble(0), pieces[1].ToDouble(0));
        }
    }
}
