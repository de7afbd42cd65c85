/*
 * Text settings limited by length and an optional set of allowed characters, plus the context
 * setting type that collections pass to their transactions.
 */
using System.Text;

namespace SignalStudio
{
    public class StringSetting : Setting<string>
    {
        /// <summary>
        /// "01" is the string to specify only one or zero
        /// </summary>
        public const string OneZero = "01";

        public static readonly Validator<string> DefaultValidator = new StringValidator();

        public int MaxLength { get; set; }
        public string ValidChars { get; set; }

        public StringSetting(string name)
            : base(name)
        {
            this.bits = ParameterBits.Available |
                ParameterBits.Browsable |
                ParameterBits.Serializable |
                ParameterBits.Copyable |
                ParameterBits.Resettable |
                ParameterBits.Supportable |
                ParameterBits.String |
                ParameterBits.Coupling;

            // Empty text is the default, and values are cut at 256 characters unless MaxLength is
            // changed.
            this.DefaultValue = string.Empty;
            this.MaxLength = 256;
        }

        public StringSetting(string name, string defaultValue)
            : this(name)
        {
            this.Init(defaultValue);
        }

        /// <summary>
        /// A Validator takes precedence; null or empty input becomes empty; without ValidChars, the
        /// value is truncated to MaxLength. With ValidChars, characters not in it are dropped and
        /// copying stops once MaxLength characters are kept: ValidChars "01", MaxLength 3 and
        /// "1021a0" give "101".
        /// </summary>
        public override string ValidateValue(string value)
        {
            if (this.Validator != null)
            {
                return this.Validator.Validate(this, value);
            }
            else if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            else if (ValidChars == null)
            {
                if (value.Length > this.MaxLength)
                {
                    value = value.Substring(0, this.MaxLength);
                }

                return value;
            }

            StringBuilder validString = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (ValidChars.IndexOf(value[i]) >= 0)
                {
                    validString.Append(value[i]);
                }

                if (validString.Length >= this.MaxLength)
                {
                    break;
                }
            }

            return validString.ToString();
        }

        public override bool ValueEquals(string value)
        {
            return string.Equals(this.m_value, value, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Stores the text as given, without validation or notification, and always reports
        /// success.
        /// </summary>
        public override bool Parse(string text)
        {
            this.m_value = text;

            return true;
        }

        public override string ToString()
        {
            return this.m_value;
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }
    }

    public class ContextSetting : StringSetting
    {
        public ContextSetting(string name)
            : base(name)
        {
            // Keeps only the Context and Coupling bits, dropping the serializable, copyable,
            // resettable and browsable flags that the string setting sets.
            this.bits = ParameterBits.Context | ParameterBits.Coupling;
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }
    }
}
