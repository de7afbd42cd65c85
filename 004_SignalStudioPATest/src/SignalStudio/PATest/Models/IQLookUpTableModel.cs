/*
 * Keeps an I/Q look-up table as two lists, one of AM-AM points and one of AM-PM points, and
 * converts the table to and from text. The Text setter accepts two layouts. Three-column rows
 * (AMIn, AMOut, PMOut) are parsed by IQMapping and fill both lists with a shared AMIn. Four-column
 * rows are parsed by the static Parse, and either side of such a row may be empty. A first line
 * whose first field is not a number is treated as a header and dropped. The Text getter writes the
 * four-column layout back with ';' between rows, and ToCsv writes it with new lines between rows.
 * Reset restores the default two-row table through the Text setter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Windows.Forms.Design;


namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The model represents a LUT.
    /// </summary>
    public class IQLookUpTableModel : ModelBase
    {   
        /// <summary />
        public StringSetting NameSetting = new StringSetting("Name").Init("Untitled").Text("Name").DisplayIndex(10);
        /// <summary />
        public StringSetting TextSetting =
            new StringSetting("Text")
            .Init("0,0,0,0;1,1,1,0")
            .Text("I/Q Look Up Table")
            .DisplayIndex(10);

        public string Name
        {
            get { return this.NameSetting.Value; }
            set { this.NameSetting.Value = value; }
        }

        public string Text
        {
            get
            {
                System.Text.StringBuilder text = new System.Text.StringBuilder();

                // Rows run to the length of the longer list. A missing side is written as empty
                // fields so that every row keeps four fields. For example, AmAm {(0,0),(1,1)} with
                // AmPm {(0,0)} gives "0,0,0,0;1,1,,".
                for (int i = Math.Max(this.AmAm.Count, this.AmPm.Count), j = 0; j < i; ++j)
                {
                    // AMIn, AMOut
                    if (j < this.AmAm.Count)
                        text.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},", this.AmAm[j].AMIn, this.AmAm[j].AMOut);
                    else
                        text.Append(",,");
                    // AMIn, PMOut
                    if (j < AmPm.Count)
                        text.AppendFormat(CultureInfo.InvariantCulture, "{0},{1}", this.AmPm[j].AMIn, this.AmPm[j].PMOut);
                    else
                        text.Append(",");
                    
                    if (j < i - 1) text.Append(';');
                }

                return text.ToString();
            }
            set
            {
                // Null or empty input leaves both lists untouched.
                if (string.IsNullOrEmpty(value)) return;
                var indexOfName = value.IndexOfAny(new[] { ';', '\n' });
                var firstSection = indexOfName < 0 ? value : value.Substring(0, indexOfName);
                double firstValue;
                // If the first field of the first line is not a number, that line is taken as a
                // header. For example, "AMIn,AMOut,PMOut\n-10,-8,5" continues with "-10,-8,5". A
                // header with nothing after it leaves the table unchanged, as does text that
                // starts with a separator.
                if (!double.TryParse(firstSection.Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out firstValue))
                {
                    if (indexOfName <= 0) return;
                    value = value.Substring(indexOfName + 1);
                }
                // Figure out if this is a csv string: 
                // count how many commas in the first section before ';' or '\n'
                var countComma = 0;
                // Only the first line decides the format. '\r' also ends that line, so CRLF text
                // is counted correctly.
                for (var i = 0; i < value.Length && value[i] != ';' && value[i] != '\n' && value[i] != '\r'; ++i)
                {
                    if (value[i] != ',') continue;
                    ++countComma;
                }

                // Exactly two commas means three-column rows. Each row adds one point to both
                // lists with the same AMIn, so the two lists end up the same length. Rows that
                // IQMapping cannot parse are dropped without error.
                if (countComma == 2) // am-pm conversion
                {
                    var mappings = IQMapping.ParseIQMappings(value);
                    this.AmPm.Clear();
                    this.AmAm.Clear();
                    for (var i = 0; i < mappings.Length; ++i)
                    {
                        AmAm.Add(new AmamMapping(mappings[i].AMIn, mappings[i].AMOut));
                        AmPm.Add(new AmpmMapping(mappings[i].AMIn, mappings[i].PMOut));
                    }
                }
                else
                {
                    // Any other comma count goes to the four-column parser. The lists are cleared
                    // before Parse runs, so a row that makes Parse throw leaves the table empty
                    // rather than unchanged.
                    AmamMapping[] amamLut = null;
                    AmpmMapping[] ampmLut = null;
                    this.AmPm.Clear();
                    this.AmAm.Clear();
                    Parse(value, out amamLut, out ampmLut);
                    if (amamLut == null && ampmLut == null) return;
                    for (var i = 0; i < amamLut.Length; ++i)
                        this.AmAm.Add(amamLut[i]);
                    for (var i = 0; i < ampmLut.Length; ++i)
                        this.AmPm.Add(ampmLut[i]);
                }
                
            }
        }

        // not saved in export options
        [JsonIgnore]
        public ModelCollection<AmamMapping> AmAm
        {
            get
            {
                return AmAmSetting.Value;
            }
            set
            {
                AmAmSetting.Value = value;
            }
        }

        [JsonIgnore]
        public ModelCollection<AmpmMapping> AmPm
        {
            get
            {
                return AmPmSetting.Value;
            }
            set
            {
                AmPmSetting.Value = value;
            }
        }
        /// <summary>
        /// Both lists live in settings created from the AmAm and AmPm property selectors, and each
        /// starts as an empty collection.
        /// </summary>
        private Setting<ModelCollection<AmamMapping>> AmAmSetting = CreateModelSetting((IQLookUpTableModel model) => model.AmAm).Init(new ModelCollection<AmamMapping>());

        private Setting<ModelCollection<AmpmMapping>> AmPmSetting = CreateModelSetting((IQLookUpTableModel model) => model.AmPm).Init(new ModelCollection<AmpmMapping>());

        /// <summary>
        /// Reset to the default state.
        /// </summary>
        public override void Reset()
        {
            // After base.Reset, the default text rebuilds the table through the four-column path,
            // giving AmAm {(0,0),(1,1)} and AmPm {(0,0),(1,0)}.
            base.Reset();
            this.Text = "0,0,0,0;1,1,1,0";
        }

        public override void Couple(Setting currentSetting)
        {
        }

        #region Parsing

        /// <summary>
        /// Splits on ';', '\n' and '\r', skips blank segments, and hands each row to
        /// AmamMapping.Parse. It collects whichever pairs are present, so the two arrays may differ
        /// in length. A failing row throws with its 1-based segment index, which counts skipped
        /// blank segments too. Null or empty input yields two empty arrays.
        /// </summary>
        public static void Parse(string value,
			out AmamMapping[] amamLut, out AmpmMapping[] ampmLut)
        {
			if (string.IsNullOrEmpty(value))
			{
				amamLut = new AmamMapping[0];
				ampmLut = new AmpmMapping[0];
				return;
			}
             
			var lines = value.Split(new char[] { ';', '\n', '\r' });
			var amamMappings = new List<AmamMapping>(lines.Length);
			var ampmMappings = new List<AmpmMapping>(lines.Length);
			for (var i = 0; i < lines.Length; ++i)
			{
				if (string.IsNullOrWhiteSpace(lines[i])) continue;
				AmamMapping amamItem;
				AmpmMapping ampmItem;
				var result = AmamMapping.Parse(lines[i], out amamItem, out ampmItem);
				if (!result)
					throw new Exception(string.Format("LUT parse error, at line {0}.", i + 1));
				if (amamItem != null)
					amamMappings.Add(amamItem);
				if (ampmItem != null)
					ampmMappings.Add(ampmItem);
			}
			amamLut = amamMappings.ToArray();
			ampmLut = ampmMappings.ToArray();
		}

        #endregion

        /// <summary>
        /// Try to write the model object to a CSV string
        /// (for 'Data to Excell' clipboard functionality).
        /// The current format:
        /// AMAMIN, AMAMOUT, AMPMIN, AMPMOUT
        /// -15.37, 3, 10.29, -14.25
        /// </summary>
        public string ToCsv()
        {
            var lut = this;
            var result = "";
            var sb = new StringBuilder();
            // A null list counts as zero rows, so a table with no lists gives an empty string.
            int countAm = lut.AmAm != null ? lut.AmAm.Count : 0;
            int countPm = lut.AmPm != null ? lut.AmPm.Count : 0;
            var count = Math.Max(countAm, countPm);
            for (var i = 0; i < count; i++)
            {
                if (sb.Length > 0) sb.Append(System.Environment.NewLine);
                // A missing side still produces its empty fields. A missing AM-AM point gives ",,"
                // before the AM-PM text, and a missing AM-PM point appends ",". Each row therefore
                // holds four fields, as in the Text getter.
                sb.Append(string.Format("{0},", i < countAm ? lut.AmAm[i].ToString() : ","));
                sb.Append(string.Format("{0}", i < countPm ? lut.AmPm[i].ToString() : ","));
            }
            result = sb.ToString();
            return result;
        }

     }
}
