/*
 * Integer settings for int and long that keep their values within Min and Max and on a Step grid,
 * unless a Validator takes over. They parse and print invariant-culture text, and dispatch to a
 * SettingVisitor through the overload for their own type. Parse stores the validated result only
 * when the text is a valid integer.
 */
using System.Globalization;

namespace SignalStudio
{
    public class Int32Setting : NumericSetting<int>
    {
        public Int32Setting(string name)
            : base(name)
        {
            // A new setting accepts the whole int range, and Step 0 means values are not snapped.
            this.Min = int.MinValue;
            this.Max = int.MaxValue;
            this.Step = 0;
        }

        public Int32Setting(string name, int defaultValue, int minimum, int maximum, int resolution)
            : this(name)
        {
            this.Init<Int32Setting, int>(defaultValue, minimum, maximum, resolution);
        }

        /// <summary>
        /// Hides the base ValidValues property with a method that returns this, so it can be
        /// chained after construction.
        /// </summary>
        public new Int32Setting ValidValues(params int[] values)
        {
            base.ValidValues = values;
            return this;
        }

        public override int ValidateValue(int value)
        {
            // A Validator replaces all the built-in clamping and snapping.
            if (this.Validator != null)
            {
                return this.Validator.Validate(this, value);
            }

            // Max is applied before Min, so if Min exceeds Max the value ends up at Min.
            if (value > this.Max)
            {
                value = this.Max;
            }
            if (value < this.Min)
            {
                value = this.Min;
            }
            // Snapping rounds down toward Min: with Min 1 and Step 5, the value 13 gives 1 + (12 /
            // 5) * 5 = 11. A Step of 0 or 1 leaves the value unchanged.
            if (this.Step > 1)
            {
                value = this.Min + ((value - this.Min) / this.Step) * this.Step;
            }

            return value;
        }

        public override bool ValueEquals(int value)
        {
            // Compares the stored field directly, without validating the argument first.
            return this.m_value == value;
        }

        public override string ToString()
        {
            return this.m_value.ToString(NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// NumberStyles.Integer allows a sign and surrounding white space. On failure, m_value is
        /// left unchanged and false is returned.
        /// </summary>
        public override bool Parse(string text)
        {
            int parsed;
            if (!int.TryParse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out parsed))
            {
                return false;
            }
            // A value out of range is clamped rather than rejected, so "999" with Max 100 stores
            // 100 and returns true.
            this.m_value = this.ValidateValue(parsed);
            return true;
        }

        public override void Visit(SettingVisitor visitor)
        {
            // Overload resolution picks the Dispatch overload for Int32Setting.
            visitor.Dispatch(this);
        }
    }

    public class Int64Setting : NumericSetting<long>
    {
        public Int64Setting(string name)
            : base(name)
        {
            this.Min = long.MinValue;
            this.Max = long.MaxValue;
            this.Step = 0;
        }

        /// <summary>
        /// Follows the same rules as Int32Setting.ValidateValue, with long arithmetic.
        /// </summary>
        public override long ValidateValue(long value)
        {
            if (this.Validator != null)
            {
                return this.Validator.Validate(this, value);
            }

            if (value > this.Max)
            {
                value = this.Max;
            }
            if (value < this.Min)
            {
                value = this.Min;
            }
            if (this.Step > 1)
            {
                value = this.Min + ((value - this.Min) / this.Step) * this.Step;
            }

            return value;
        }

        public override bool ValueEquals(long value)
        {
            return this.m_value == value;
        }

        public override string ToString()
        {
            return this.m_value.ToString(NumberFormatInfo.InvariantInfo);
        }

        public override bool Parse(string text)
        {
            long parsed;
            if (!long.TryParse(text, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out parsed))
            {
                return false;
            }
            this.m_value = this.ValidateValue(parsed);
            return true;
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }
    }
}
