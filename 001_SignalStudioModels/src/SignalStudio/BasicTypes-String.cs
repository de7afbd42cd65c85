/*
 * Filters string settings: characters rejected by IsValid are dropped, and the result is cut to
 * the setting's MaxLength. Subclasses can override IsValid to change the allowed set.
 */
using System.Text;

namespace SignalStudio
{
    public class StringValidator : Validator<string>
    {
        public override string Validate(Setting<string> setting, string value)
        {
            // Type cast. Note this does nothing if setting isn't a StringSetting.
            StringSetting stSetting = setting as StringSetting;
            if (stSetting == null)
            {
                return value;
            }

            // Remove all unacceptable characters and cut the value to the maximum length
            StringBuilder builder = new StringBuilder(value.Length);
            // Length is checked after each kept character, so with MaxLength 3 the input "a-b-c-d"
            // gives "abc" and the loop stops without reading the rest.
            for (int i = 0; i < value.Length; ++i)
            {
                if (this.IsValid(value[i]))
                {
                    builder.Append(value[i]);
                }
                if (builder.Length >= stSetting.MaxLength)
                {
                    break;
                }
            }
            return builder.ToString();
        }

        protected virtual bool IsValid(char c)
        {
            // Accepts ASCII letters and digits plus dot, both slashes, underscore, colon and
            // space; every other character, including non-ASCII letters, is dropped.
            return (('0' <= c) && (c <= '9'))
                || (('a' <= c) && (c <= 'z'))
                || (('A' <= c) && (c <= 'Z'))
                || ('.' == c)
                || ('\\' == c)
                || ('/' == c)
                || ('_' == c)
                || (':' == c)
                || (' ' == c);
        }
    }
}
