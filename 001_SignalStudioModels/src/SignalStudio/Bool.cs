/*
 * Boolean setting with value equality and case-insensitive parsing of the platform's True and
 * False strings.
 */
namespace SignalStudio
{
    public class BoolSetting : Setting<bool>
    {
        public BoolSetting(string name)
            : base(name)
        {
            // Replaces the generic bit set, adding Available, Browsable, Boolean and Coupling.
            this.bits = ParameterBits.Available |
                ParameterBits.Browsable |
                ParameterBits.Serializable |
                ParameterBits.Copyable |
                ParameterBits.Resettable |
                ParameterBits.Supportable |
                ParameterBits.Boolean |
                ParameterBits.Coupling;
        }

        public BoolSetting(string name, bool defaultValue)
            : this(name)
        {
            this.Init(defaultValue);
        }

        public override bool ValueEquals(bool value)
        {
            return this.m_value == value;
        }

        public override string ToString()
        {
            return this.m_value ? bool.TrueString : bool.FalseString;
        }

        /// <summary>
        /// Writes m_value directly, skipping validation and notification. Text other than true or
        /// false in any casing sets false and returns false; for example, "yes" gives false.
        /// </summary>
        public override bool Parse(string text)
        {
            bool parsed = true;
            if (string.Equals(text, bool.TrueString, System.StringComparison.OrdinalIgnoreCase))
            {
                this.m_value = true;
            }
            else if (string.Equals(text, bool.FalseString, System.StringComparison.OrdinalIgnoreCase))
            {
                this.m_value = false;
            }
            else
            {
                this.m_value = false;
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
