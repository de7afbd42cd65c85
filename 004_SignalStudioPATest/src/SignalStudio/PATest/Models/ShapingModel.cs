/*
 * Keeps a table of (RF, ET) value pairs that can be edited either as a collection or as one text
 * string. The Text property links the two: its setter runs the static Parse, which splits the
 * string into entries, turns each into a VoltageMapping and sorts them by RF before they replace
 * Items, and its getter joins Items back with semicolons. VoltageMapping.ToString writes "rf,et"
 * in invariant culture, which is the shape VoltageMapping.Parse reads. AddItem and RemoveItem
 * change Items directly and do not re-sort it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using c = SignalStudio.Constants;


namespace SignalStudio.PATest.Models
{
    [Obfuscation(Exclude = true)]
    public class ShapingModel : ModelBase
    {
        #region Settings (Persistent)
        public StringSetting NameSetting = new StringSetting("Name").Init("Untitled").Text("Name").DisplayIndex(10);
        public string Name
        {
            get { return NameSetting.Value; }
            set { NameSetting.Value = value; }
        }

        EnumSetting<ShapingType> ShapingTypeSetting = new EnumSetting<ShapingType>("ShapingType").Init(ShapingType.Table).ReadOnly(true);
        public ShapingType ShapingType
        {
            get { return ShapingTypeSetting.Value; }
            set { ShapingTypeSetting.Value = value; }
        }

        public string Text
        {
            get { return Items.Join(";"); }
            set
            {
                // A null or empty string clears the table, and entries that fail to parse are
                // dropped rather than raising an error.
                VoltageMapping[] items = Parse(value);

                Items.Clear();
                for (int index = 0; index < items.Length; ++index)
                    Items.Add(items[index]);
            }
        }

        Setting<ModelCollection<VoltageMapping>> ItemsSetting =
            ModelBase.CreateModelSetting<ShapingModel, ModelCollection<VoltageMapping>>(model => model.Items)
            .Init(new ModelCollection<VoltageMapping>());

        /// <summary>
        /// JsonIgnore keeps Newtonsoft.Json from serializing the collection through this property.
        /// </summary>
        [JsonIgnore]
        public ModelCollection<VoltageMapping> Items
        {
            get { return ItemsSetting.Value; }
            set { ItemsSetting.Value = value; }
        }

        #endregion

        #region Constructor

        public ShapingModel()
        {

        }

        public ShapingModel(ShapingType shapingType)
        {
            this.ShapingType = shapingType;
        }

        #endregion

        #region Methods

        public override void Reset()
        {
            base.Reset();
            // Restores the default two-point table: Parse yields (RF 0, ET 0.7) and (RF 1, ET
            // 3.8).
            Text = "0,0.7;1,3.8";

        }

        public int AddItem(double rf, double et)
        {
            // Caps the table at 1,048,576 entries. When the table is full, nothing is added and
            // the index of the last existing entry is returned. A new entry is appended at the
            // end, not placed in RF order.
            const int MaximumItemCount = 1024 * 1024;
            if (Items.Count >= MaximumItemCount)
                return Items.Count - 1;

            Items.Add(new VoltageMapping(rf, et));
            return Items.Count - 1;
        }

        public void RemoveItem(int index)
        {
            // Indices outside the range, including -1, are ignored.
            if (index >= 0 && index < Items.Count)
                Items.RemoveAt(index);
        }

        public override void Couple(Setting currentSetting)
        {
        }

        /// <summary>
        /// Entries may be separated by ';', '\n' or '\r', so "0,0.7\r\n1,3.8" also works, because
        /// the empty piece between \r and \n is skipped. The OrderBy is stable, so entries with
        /// equal RF keep their input order.
        /// </summary>
        public static VoltageMapping[] Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
                return new VoltageMapping[0];

            string[] pairs = value.Split(new char[] { ';', '\n', '\r' });
            List<VoltageMapping> items = new List<VoltageMapping>(pairs.Length);
            for (int i = 0; i < pairs.Length; ++i)
            {
                if (pairs[i].Length == 0)
                    continue;
                VoltageMapping item = VoltageMapping.Parse(pairs[i]);
                if (item == null)
                    continue;
                items.Add(item);
            }
            return items.OrderBy(x => x.RF).ToArray();
        }
        #endregion
    }
    /// <summary>
    /// One table point that pairs an RF value with an ET value, each held in a DoubleSetting.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class VoltageMapping : ModelBase
    {
        public DoubleSetting RFSetting = new DoubleSetting("RF").Init(0.0, 0, 10, 0);
        public double RF
        {
            get { return RFSetting.Value; }
            set { RFSetting.Value = value; }
        }

        public DoubleSetting ETSetting = new DoubleSetting("ET").Init(0.0, 0, 10, 0);
        public double ET
        {
            get { return ETSetting.Value; }
            set { ETSetting.Value = value; }
        }

        public VoltageMapping(double rf, double envelope)
        {
            RFSetting.Init(rf);
            ETSetting.Init(envelope);
        }

        public VoltageMapping()
        { }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            VoltageMapping setting = obj as VoltageMapping;
            if (setting == null)
                return false;
            return RF == setting.RF && ET == setting.ET;
        }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal mark, so the comma between the two values
            // stays unambiguous for Parse.
            return RF.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + ET.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static VoltageMapping Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // start is the first character that is neither a space nor a comma, delim is the first
            // comma after it, and end is the last character of the second field: the character
            // before the next comma, or the final character. Trace for "0,0.7": start 0, delim 1,
            // end 4, giving "0" and "0.7". For "1,2,3" the third field is ignored, and for "1,"
            // end stays -1, so null is returned.
            int start = -1;
            int delim = -1;
            int end = -1;
            for (int index = 0; index < text.Length; ++index)
            {
                if (start < 0)
                {
                    if (text[index] != ' ' && text[index] != ',')
                        start = index;
                }

                else if (delim < 0)
                {
                    if (text[index] == ',')
                        delim = index;
                }

                else
                {
                    if (text[index] == ',')
                    {
                        end = index - 1;
                        break;
                    }
                    else if (text.Length == index + 1)
                    {
                        end = index;
                        break;
                    }
                }
            }

            if (end > 0)
            {
                double rf = 0.0;
                // TryParse with invariant culture makes a non-numeric field yield null instead of
                // throwing. NumberStyles.Float accepts spaces around each number, as in "1, 3.8".
                bool results1 = double.TryParse(text.Substring(start, delim - start), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out rf);
                double power = 0.0;
                bool results2 = double.TryParse(text.Substring(delim + 1, end - delim), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out power);
                if (results1 && results2)
                    return new VoltageMapping(rf, power);
            }
            return null;
        }
    }
}
