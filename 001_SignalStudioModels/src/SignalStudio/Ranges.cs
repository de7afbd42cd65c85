/*
 * Keeps limits for double settings in a dictionary keyed by setting name, and applies them to the
 * settings. Missing entries are created on demand with the widest double bounds. Limits can be set
 * directly or queried from an instrument as minimum and maximum. The Clip methods pull a setting's
 * current value back into its stored range.
 */
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
    public class Ranges
    {
        /// <summary>
        /// Values are stored as object, so an entry of another type under a setting's name comes
        /// back as null from GetOrCreate.
        /// </summary>
        public IDictionary<string, object> Data { get; private set; }

        public RangeItem<double> this[DoubleSetting key]
        {
            // The second argument is the value returned when the name is missing, so an absent
            // range reads as null. The extension methods then fall back to the setting's own
            // limits.
            get { return Data.Item<RangeItem<double>>(key.Name, null); }
            set
            {
                if (key == null)
                {
                    return;
                }
                Data[key.Name] = value;
            }
        }

        public Ranges()
        {
            Data = new Dictionary<string, object>();
        }

        public RangeItem<double> GetOrCreate(Setting key)
        {
            if (key == null)
            {
                return null;
            }
            object result;
            // A missing name gets a range from double.MinValue to double.MaxValue with step 0. It
            // is stored, so later calls read and change the same object.
            if (!Data.TryGetValue(key.Name, out result))
            {
                result = new RangeItem<double>()
                {
                    Max = double.MaxValue,
                    Min = double.MinValue,
                    Step = 0,
                };
                Data[key.Name] = result;
            }
            return result as RangeItem<double>;
        }

        /// <summary>
        /// Stores the new bounds, keeps any stored step, and clips the current value with step 0.
        /// </summary>
        public void SetAndClip(DoubleSetting setting, double min, double max)
        {
            var result = GetOrCreate(setting);
            result.Min = min;
            result.Max = max;
            setting.Value = setting.Value.Clip(result.Min, result.Max, 0);
        }

        public void SetAndClip(DoubleSetting setting, double min, double max, double step)
        {
            var result = GetOrCreate(setting);
            result.Min = min;
            result.Max = max;
            result.Step = step;
            setting.Value = setting.Value.Clip(result.Min, result.Max, result.Step);
        }

        public void QueryAndClip(DoubleSetting setting, Instrument connection, string command)
        {
            // The queries are built by appending "? MIN" and "? MAX" to the command. For example,
            // "FREQ" sends "FREQ? MIN" and "FREQ? MAX".
            double min = connection.QueryNumber(command + "? MIN");
            double max = connection.QueryNumber(command + "? MAX");
            SetAndClip(setting, min, max);
        }

        public void Clip(DoubleSetting setting)
        {
            var result = GetOrCreate(setting);
            setting.Value = setting.Value.Clip(result.Min, result.Max, result.Step);
        }

        /// <summary>
        /// Uses the given step instead of the stored one, which stays unchanged.
        /// </summary>
        public void Clip(DoubleSetting setting, double step)
        {
            var result = GetOrCreate(setting);
            setting.Value = setting.Value.Clip(result.Min, result.Max, step);
        }

        /// <summary>
        /// Unlike QueryAndClip, this writes the queried limits onto the setting's own Max and Min.
        /// It does not touch Data and does not clip the value.
        /// </summary>
        public void UpdateLimits(DoubleSetting setting, Instrument connection, string command)
        {
            double min = connection.QueryNumber(command + "? MIN");
            double max = connection.QueryNumber(command + "? MAX");
            setting.Max = max;
            setting.Min = min;
        }
    }
}
