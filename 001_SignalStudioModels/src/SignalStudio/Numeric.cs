/*
 * Numeric settings with a range and a step. DoubleSetting clamps and snaps values unless a
 * validator takes over, and provides two shared validators that differ only in how halves round.
 */
using System;
using System.Globalization;

namespace SignalStudio
{
    public abstract class NumericSetting<T> : Setting<T> where T : struct
    {
        public NumericSetting(string name)
            : base(name)
        {
            // Replaces the generic bit set, adding Available, Browsable, Number and Coupling.
            this.bits = ParameterBits.Available |
                ParameterBits.Browsable |
                ParameterBits.Serializable |
                ParameterBits.Copyable |
                ParameterBits.Resettable |
                ParameterBits.Supportable |
                ParameterBits.Number |
                ParameterBits.Coupling;
        }

        public T Max { get; set; }
        public T Min { get; set; }
        public T Step { get; set; }
        public T NepStep { get; set; }
    }

    public class DoubleSetting : NumericSetting<double>
    {
        protected internal class InternalClipValidator : Validator<double>
        {
            /// <summary>
            /// Expects a DoubleSetting, since Min, Max and Step are read from it. Clamps to
            /// Min..Max, then snaps to the nearest Step multiple with halves rounded up: Step 0.5
            /// and value 1.25 give floor(3.0) * 0.5 = 1.5.
            /// </summary>
            public override double Validate(Setting<double> setting, double value)
            {
                var setting2 = setting as DoubleSetting;
                if (value > setting2.Max)
                {
                    value = setting2.Max;
                }
                if (value < setting2.Min)
                {
                    value = setting2.Min;
                }
                if (setting2.Step > 0)
                {
                    value = Math.Floor((value / setting2.Step) + 0.5) * setting2.Step;
                }

                return value;
            }
        }

        protected internal class InternalRoundValidator : Validator<double>
        {
            /// <summary>
            /// Same as the clip validator, but Math.Round uses banker's rounding, so Step 0.5 and
            /// value 1.25 give Round(2.5) = 2, that is 1.0.
            /// </summary>
            public override double Validate(Setting<double> setting, double value)
            {
                var setting2 = setting as DoubleSetting;
                if (value > setting2.Max)
                {
                    value = setting2.Max;
                }
                if (value < setting2.Min)
                {
                    value = setting2.Min;
                }
                if (setting2.Step > 0)
                {
                    value = Math.Round(value / setting2.Step) * setting2.Step;
                }

                return value;
            }
        }

        /// <summary>
        /// Shared instances for assigning to a DoubleSetting's Validator.
        /// </summary>
        public static Validator<double> ClipValidator = new InternalClipValidator();
        public static Validator<double> RoundValidator = new InternalRoundValidator();

        public bool IsInfinitySupported { get; set; }

        public DoubleSetting(string name)
            : base(name)
        {
            // The full double range and a Step of 0 mean no clamping or snapping by default.
            this.Min = double.MinValue;
            this.Max = double.MaxValue;
            this.Step = 0;
        }

        public DoubleSetting(string name, double defaultValue)
            : this(name)
        {
            this.Init<DoubleSetting, double>(defaultValue);
        }

        /// <summary>
        /// An attached Validator replaces all built-in checks, including infinity support.
        /// Otherwise infinities pass through only when IsInfinitySupported is set; if it is not,
        /// positive infinity is clamped to Max. Snapping follows clamping: Step 0.5 and value 1.3
        /// give floor(3.1) * 0.5 = 1.5.
        /// </summary>
        public override double ValidateValue(double value)
        {
            if (this.Validator != null)
            {
                return this.Validator.Validate(this, value);
            }

            if (this.IsInfinitySupported)
            {
                if (value == double.PositiveInfinity || value == double.NegativeInfinity)
                {
                    return value;
                }
            }

            if (value > this.Max)
            {
                value = this.Max;
            }
            if (value < this.Min)
            {
                value = this.Min;
            }
            if (this.Step > 0)
            {
                value = Math.Floor((value / this.Step) + 0.5) * this.Step;
            }

            return value;
        }

        public override bool ValueEquals(double value)
        {
            // Exact comparison, so any difference at all counts as a change and triggers
            // validation and notification.
            return this.m_value == value;
        }

        public override string ToString()
        {
            return this.m_value.ToString(null, NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Parses with the invariant culture directly into m_value. On failure, including null
        /// text, the value stays unchanged and false is returned.
        /// </summary>
        public override bool Parse(string text)
        {
            bool parsed = true;

            try
            {
                this.m_value = double.Parse(text, NumberFormatInfo.InvariantInfo);
            }
            catch
            {
                parsed = false;
            }

            return parsed;
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }
    }
}
