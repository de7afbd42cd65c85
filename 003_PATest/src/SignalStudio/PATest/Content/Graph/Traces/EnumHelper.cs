/*
 * Produces display text for enum values: the DescriptionAttribute text when the member has one,
 * otherwise the member name with underscores turned to spaces, in title case.
 * GetAllValuesAndDescriptions pairs every value of an enum type with that text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public class ValueDescription
    {
        public Enum Value { get; set; }
        public string Description { get; set; }
    }

    public static class EnumHelper
    {
        public static string Description(this Enum eValue)
        {
            var attributes = eValue.GetType().GetField(eValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (!attributes.Any())
            {
                var ti = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
                // Lowering first matters because ToTitleCase keeps all-capital words unchanged. A
                // member FINAL_DPD becomes "final dpd" and then "Final Dpd".
                return ti.ToTitleCase(ti.ToLower((eValue.ToString().Replace("_", " "))));
            }

            return (attributes.First() as DescriptionAttribute).Description;
        }

        public static IEnumerable<ValueDescription> GetAllValuesAndDescriptions<TEnum>()
                          where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            // The generic constraints admit any value type, so the enum check happens at run time.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("TEnum must be an Enumeration type");
            }

            return Enum.GetValues(typeof(TEnum))
              .Cast<Enum>()
              .Select(e => new ValueDescription() { Value = e, Description = e.Description() })
              .ToList();
        }
    }
}
