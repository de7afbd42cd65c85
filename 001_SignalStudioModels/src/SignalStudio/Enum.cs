/*
 * A setting that holds an enum value. The constructor marks it with capability flags, including
 * Enum and Coupling. ValidValues restricts the choices and returns the setting for chaining, and
 * text conversion in both directions goes through EnumCache.
 */
namespace SignalStudio
{
    public class EnumSetting<T> : Setting<T> where T : struct
    {
        public EnumSetting(string name)
            : base(name)
        {
            this.bits = ParameterBits.Available |
                ParameterBits.Browsable |
                ParameterBits.Serializable |
                ParameterBits.Copyable |
                ParameterBits.Resettable |
                ParameterBits.Supportable |
                ParameterBits.Enum |
                ParameterBits.Coupling;
        }

        public EnumSetting(string name, T defaultValue)
            : this(name)
        {
            this.Init(defaultValue);
        }

        /// <summary>
        /// Hides the base ValidValues so that a chain keeps the EnumSetting type, as the models'
        /// field initializers need.
        /// </summary>
        public new EnumSetting<T> ValidValues(params T[] values)
        {
            base.ValidValues = values;
            return this;
        }

        /// <summary>
        /// With no validator the value passes unchanged; this method itself does not check it
        /// against the valid values.
        /// </summary>
        public override T ValidateValue(T value)
        {
            if (this.Validator != null)
            {
                return this.Validator.Validate(this, value);
            }

            return value;
        }

        public override bool ValueEquals(T value)
        {
            return this.m_value.Equals(value);
        }

        public override string ToString()
        {
            return EnumCache.ConvertToString(this.m_value);
        }

        /// <summary>
        /// If the text does not convert, the current value stays and false is returned.
        /// </summary>
        public override bool Parse(string text)
        {
            T value;
            if (EnumCache.TryConvertFromString(text, out value))
            {
                this.InternalSetValue(value);
                return true;
            }

            return false;
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }
    }
}
