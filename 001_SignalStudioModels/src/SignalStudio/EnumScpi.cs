/*
 * Maps an instrument's text answer to a member of the enum T by reflecting over its public static
 * fields. An exact match on a field's ScpiName text or on its name wins at once. Otherwise the
 * answer is split into leading letters and trailing digits, and the shortest field name that
 * begins with those letters and ends in the same digits is chosen. With no match, failedValue
 * comes back.
 */
using System;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Reads an enum value from an instrument's answer: its <see cref="ScpiNameAttribute"/> text, its name,
    /// or the SCPI short form of its name (the answer "TRIG" is "Triggered", "EXT1" is "External1"), ignoring case.
    /// </summary>
    public static class EnumScpi
    {
        public static T Parse<T>(string text, T failedValue) where T : struct
        {
            if (string.IsNullOrEmpty(text))
            {
                return failedValue;
            }

            // Surrounding quotes are dropped because string answers from an instrument can arrive
            // quoted.
            text = text.Trim().Trim('"');
            // For "EXT1" this gives letters "EXT" and digits "1".
            var letters = text.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            var digits = text.Substring(letters.Length);
            T result = failedValue;
            int bestLength = int.MaxValue;
            foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var scpiName = (ScpiNameAttribute)Attribute.GetCustomAttribute(field, typeof(ScpiNameAttribute));
                // Fields are visited in the order reflection returns them, and the first exact
                // match ends the search.
                if ((scpiName != null && string.Equals(scpiName.Text, text, StringComparison.OrdinalIgnoreCase))
                    || string.Equals(field.Name, text, StringComparison.OrdinalIgnoreCase))
                {
                    return (T)field.GetValue(null);
                }

                var name = field.Name;
                var nameLetters = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                // For "EXT1", External1 matches ("External" starts with "EXT" and its suffix "1"
                // equals "1") but External2 does not. An all-digit answer has no letters, so it
                // can only match exactly. The strict < keeps the earlier field when two names have
                // the same length.
                if (letters.Length > 0 && nameLetters.StartsWith(letters, StringComparison.OrdinalIgnoreCase)
                    && name.Substring(nameLetters.Length) == digits && name.Length < bestLength)
                {
                    result = (T)field.GetValue(null);
                    bestLength = field.Name.Length;
                }
            }

            return result;
        }
    }
}
