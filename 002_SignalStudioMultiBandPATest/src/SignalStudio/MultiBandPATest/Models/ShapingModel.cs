/*
 * Keeps an ordered list of RF-to-ET voltage points, together with a name and a read-only shaping
 * type. The Text property converts the whole list to and from a "rf,et;rf,et" string. Assigning
 * Text parses the string, sorts the points by RF, and replaces the list. AddItem and RemoveItem
 * edit the list one point at a time without re-sorting it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SignalStudio.MultiBandPATest.Models
{
    [Obfuscation(Exclude = true)]
    public class ShapingModel : ModelBase
    {
        public StringSetting NameSetting = new StringSetting("Name")
        {
            Value = "Untitled",
            DisplayName = "Name",
            DisplayIndex = 10,
        };

        public string Name
        {
            get { return NameSetting.Value; }
            set { NameSetting.Value = value; }
        }

        /// <summary>
        /// The getter joins each point's invariant "rf,et" form with semicolons. The setter clears
        /// the list and refills it from Parse, so any entries that fail to parse simply disappear.
        /// </summary>
        public string Text
        {
            get { return String.Join(";", Items); }
            set
            {
                VoltageMapping[] items = ShapingModel.Parse(value);
                Items.Clear();
                for (int i = 0; i < items.Length; i++)
                {
                    Items.Add(items[i]);
                }
            }
        }

        private EnumSetting<ShapingType> ShapingTypeSetting = new EnumSetting<ShapingType>("ShapingType")
        {
            Value = ShapingType.Table,
            ReadOnly = true,
        };

        public ShapingType ShapingType
        {
            get { return ShapingTypeSetting.Value; }
            set { ShapingTypeSetting.Value = value; }
        }

        /// <summary>
        /// Items is left out of JSON output. Text carries the same points as a string.
        /// </summary>
        private Setting<ModelCollection<VoltageMapping>> ItemsSetting = ModelBase.CreateModelSetting((ShapingModel model) => model.Items).Init(new ModelCollection<VoltageMapping>());
        [JsonIgnore]
        public ModelCollection<VoltageMapping> Items { get { return ItemsSetting.Value; } set { ItemsSetting.Value = value; } }

        public ShapingModel()
        { }

        public ShapingModel(ShapingType shapingType)
        {
            ShapingType = shapingType;
        }

        public override void Reset()
        {
            base.Reset();
            // After a reset the table holds exactly two points, (0, 0.7) and (1, 3.8).
            Text = "0,0.7;1,3.8";
        }

        /// <summary>
        /// Appends to the end without sorting, so the list can fall out of RF order. At 1,048,576
        /// points nothing is added, and the index of the existing last item is returned.
        /// </summary>
        public int AddItem(double rf, double et)
        {
            if (Items.Count >= 1048576)
            {
                return Items.Count - 1;
            }

            Items.Add(new VoltageMapping(rf, et));

            return Items.Count - 1;
        }

        /// <summary>
        /// An index outside the list is ignored rather than raising an error.
        /// </summary>
        public void RemoveItem(int index)
        {
            if (index >= 0 && index < Items.Count)
            {
                Items.RemoveAt(index);
            }
        }

        /// <summary>
        /// Empty, and it does not call base, so no coupling runs for this model.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
        }

        /// <summary>
        /// Returns an empty array for null or empty input.
        /// </summary>
        public static VoltageMapping[] Parse(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return new VoltageMapping[0];
            }

            // Splitting on ';', '\n' and '\r' lets a CRLF line break yield an empty entry, which
            // the length test then skips. For example, "1,3.8\r\n0,0.7" yields the points (0, 0.7)
            // and (1, 3.8) once sorted.
            string[] strArray = value.Split(new char[] { ';', '\n', '\r' });
            List<VoltageMapping> list = new List<VoltageMapping>(strArray.Length);
            for (int i = 0; i < strArray.Length; i++)
            {
                if (strArray[i].Length != 0)
                {
                    VoltageMapping item = VoltageMapping.Parse(strArray[i]);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
            }
            return list.OrderBy(x => x.RF).ToArray();
        }
    }
}
