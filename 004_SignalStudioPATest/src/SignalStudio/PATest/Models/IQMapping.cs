/*
 * Represents one three-column LUT row: an input level, an output level and a phase, each held in a
 * setting with dB or degree conversion. ParseIQMappings splits text into rows, calls Parse on
 * each, and keeps only the rows that yield a point. Parse scans a row character by character to
 * locate the three fields, then converts them with invariant culture. Equals and ToString work on
 * the same three values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace SignalStudio.PATest.Models
{
    public class IQMapping : ModelBase
    {
        public DoubleSetting AMInSetting = new DoubleSetting("AMIn")
                                            .Init(0, -100, 30)
                                            .Converter(new DB());

        public DoubleSetting AMOutSetting = new DoubleSetting("AMOut")
                                            .Init(0, -100, 30)
                                            .Converter(new DB());

        public DoubleSetting PMOutSetting = new DoubleSetting("PMOut")
                                            .Init(0, -180, 180)
                                            .Converter(new Degree());

        public double AMIn { get { return AMInSetting.Value; } set { AMInSetting.Value = value; } }

        public double AMOut { get { return AMOutSetting.Value; } set { AMOutSetting.Value = value; } }

        public double PMOut { get { return PMOutSetting.Value; } set { PMOutSetting.Value = value; } }

        public IQMapping(double amin, double amout, double pmout)
        {
            this.AMInSetting.Init(amin);
            this.AMOutSetting.Init(amout);
            this.PMOutSetting.Init(pmout);
        }

        public IQMapping()
        {
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Compares all three doubles exactly. A null or any other type gives false.
            var other = obj as IQMapping;
            if (other == null) return false;
            return AMIn == other.AMIn
                && AMOut == other.AMOut
                && PMOut == other.PMOut;
        }

        public override string ToString()
        {
            return AMIn.ToString(CultureInfo.InvariantCulture) + ","
                + AMOut.ToString(CultureInfo.InvariantCulture) + ","
                + PMOut.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rows are separated by ';', '\n' or '\r'. Blank and unparseable rows are dropped without
        /// error, so the result can be shorter than the row count. Null or empty input gives an
        /// empty array.
        /// </summary>
        public static IQMapping[] ParseIQMappings(string value)
        {
            if (string.IsNullOrEmpty(value)) return new IQMapping[0]; 

            var lines = value.Split(new char[] { ';', '\n', '\r' });
            var amamMappings = new List<IQMapping>(lines.Length);

            for (var i = 0; i < lines.Length; ++i)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var item = Parse(lines[i]);
                if (item != null) amamMappings.Add(item);
            }
            return amamMappings.ToArray();
        }

        /// <summary>
        /// Returns null unless three numeric fields are found. Fields after the third are ignored.
        /// </summary>
        public static IQMapping Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            // The scan first records where the first field starts, then the positions of the first
            // two commas.
            var itStartNum = -1;
            var itEndNum = -1;

            var it1stComma = -1;
            var it2ndComma = -1;

            var it3rdComma = -1;

            for (var i = 0; i < text.Length; ++i)
            {
                if (itStartNum < 0)
                {
                    // Leading spaces and commas are skipped, so ", 1,2,3" starts at the '1'.
                    if ((text[i] != ' ') && (text[i] != ','))
                        itStartNum = i;
                }
                else if (it1stComma < 0)
                {
                    if (text[i] == ',')
                        it1stComma = i;
                }
                else if (it2ndComma < 0)
                {
                    if (text[i] == ',')
                        it2ndComma = i;
                }
                else
                {
                    if (text[i] == ',')
                    {
                        // it3rdComma holds the last index of the third field, not a comma
                        // position. It is the character just before a following comma, or the
                        // final character when the text ends.
                        it3rdComma = i - 1;
                        break;
                    }
                    // Example: for "1,2,3", the start is 0 and the commas are at 1 and 3. The '3'
                    // at index 4 is the last character, so it3rdComma is 4 and the third field is
                    // Substring(4, 1).
                    if (text.Length == (i + 1))
                    {
                        it3rdComma = i;
                        break;
                    }
                }
            }
            // Stays -1 when the text ends at or before the second comma, so "1,2," returns null.
            if (it3rdComma > 0)
            {
                double amin;
                // NumberStyles.Float allows surrounding spaces and exponents, so fields like " 2 "
                // or "1e-3" parse.
                bool pass1 = double.TryParse(text.Substring(itStartNum, it1stComma - itStartNum),
                    NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amin);
                double amout;
                bool pass2 = double.TryParse(text.Substring(it1stComma + 1,
                    it2ndComma - 1 - it1stComma), NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out amout);
                double pmout;
                // A length of it3rdComma - it2ndComma covers from just after the second comma
                // through it3rdComma inclusive. An empty third field, as in "1,2,,4", gives length
                // 0 and fails TryParse, so the method returns null.
                bool pass3 = double.TryParse(text.Substring(it2ndComma + 1,
                    it3rdComma - it2ndComma), NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out pmout);
                // All three fields must parse. If any one fails, the method returns null.
                if (pass1 && pass2 && pass3)
                    return new IQMapping { AMIn = amin, AMOut = amout, PMOut = pmout };
            }
            return null;
        }
    }
}
