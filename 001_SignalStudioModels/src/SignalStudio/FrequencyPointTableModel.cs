/*
 * Holds a named, ordered table of frequency points in a model collection, which can be edited
 * point by point or as one text block. Setting Text parses the block with the static Parse and
 * then replaces the collection's contents. Parse splits on semicolons and line breaks, drops empty
 * or unreadable segments and sorts the points by frequency. Reset loads a default four-point table
 * and AddItem caps the table size. Couple is overridden with an empty body, so no base coupling
 * runs for this model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class FrequencyPointTableModel : ModelBase
    {
        public StringSetting NameSetting = new StringSetting("Name")
        {
            DisplayName = "Name",
            Value = "Untitled",
            DisplayIndex = 010
        };

        private Setting<ModelCollection<FrequencyPoint>> ItemsSetting = ModelBase.CreateModelSetting((FrequencyPointTableModel model) => model.Items)
            .Init(new ModelCollection<FrequencyPoint>());

        public string Name { get { return NameSetting.Value; } set { NameSetting.Value = value; } }

        public string Text
        {
            get { return Items.Join(";"); }
            set
            {
                // Parsing happens before Clear, so the collection instance is kept and only its
                // contents change. Null or empty text empties the table.
                var array = Parse(value);
                Items.Clear();
                for (int i = 0; i < array.Length; i++)
                {
                    Items.Add(array[i]);
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ModelCollection<FrequencyPoint> Items
        {
            get { return ItemsSetting.Value; }
            set { ItemsSetting.Value = value; }
        }

        /// <summary>
        /// The base reset runs first, and the Text assignment then fills the items. The points are
        /// at -3.125, -2.5, 2.5 and 3.125, with amplitudes -100, 0, 0 and -100.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            this.Text = "-3.125,-100.0;-2.5,0.0; 2.5, 0.0; 3.125, -100.0";
        }

        public int AddItem(double rf, double et)
        {
            // At 1024 points nothing is added, and the method returns 1023, the index of the last
            // existing point.
            if (this.Items.Count >= 1024)
            {
                return this.Items.Count - 1;
            }
            this.Items.Add(new FrequencyPoint(rf, et));
            return this.Items.Count - 1;
        }

        public void RemoveItem(int index)
        {
            // An index outside the table is ignored without error.
            if (index >= 0 && index < this.Items.Count)
            {
                this.Items.RemoveAt(index);
            }
        }

        public override void Couple(Setting currentSetting)
        {
        }

        public static FrequencyPoint[] Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new FrequencyPoint[0];
            }
            // Both '\r' and '\n' act as separators, so Windows line endings leave empty segments,
            // which the length check skips.
            var segments = value.Split(';', '\n', '\r');
            var list = new System.Collections.Generic.List<FrequencyPoint>(segments.Length);
            for (int i = 0; i < segments.Length; i++)
            {
                var text = segments[i];
                if (text.Length == 0)
                {
                    continue;
                }
                var item = FrequencyPoint.Parse(text);
                if (item != null)
                {
                    list.Add(item);
                }
            }
            // OrderBy is stable, so points with equal frequency keep their input order.
            return list.OrderBy(x => x.Frequency).ToArray();
        }
    }
}
