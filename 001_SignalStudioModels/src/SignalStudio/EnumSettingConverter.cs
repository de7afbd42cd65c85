/*
 * Converts between enum or class field values and the display text in their DescriptionAttribute,
 * for use as ComponentModel type converters. EnumSettingConverter maps enum values to descriptions
 * and back, and when built from a Setting it offers that setting's CommonValidValues as the
 * standard values. StringDescConverter runs the same lookups over the fields of any class, with
 * field names as the stored strings. Forward lookups fall back to the raw name when a field has no
 * description, and reverse lookups hand back the input string unchanged when nothing matches.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;

namespace SignalStudio
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class EnumSettingConverter : System.ComponentModel.EnumConverter
    {
        /// <summary>
        /// Describes an enum value by its runtime type and its ToString name; a combined flags
        /// value prints as a comma-separated list that matches no field, so that list is returned
        /// as is.
        /// </summary>
        public static string GetEnumDescription(object value)
        {
            Type type = value.GetType();
            string name = value.ToString();
            return GetEnumDescription(type, name);
        }

        /// <summary>
        /// Finds the public field called name and returns the text of its first
        /// DescriptionAttribute, inherited ones included; with no such field or no description the
        /// name itself comes back, e.g. an unknown "Xyz" gives "Xyz".
        /// </summary>
        public static string GetEnumDescription(Type type, string name)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            FieldInfo fi = type.GetField(name);
            string text = name;
            if (fi != null)
            {
                Attribute[] arr = fi.GetCustomAttributes(typeof(Attribute), true) as Attribute[];
                // Only the first DescriptionAttribute counts; other attributes are skipped.
                foreach (Attribute attr in arr)
                {
                    DescriptionAttribute da = attr as DescriptionAttribute;
                    if (da != null)
                    {
                        text = da.Description;
                        break;
                    }
                }
            }
            return text;

        }
        /// <summary>
        /// One description per entry of Enum.GetValues, in that order, so aliases sharing a value
        /// give repeated entries; a non-enum type makes Enum.GetValues throw.
        /// </summary>
        public static string[] GetAllEnumDescriptions(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            System.Array arr = Enum.GetValues(type);
            System.Collections.ArrayList strs = new System.Collections.ArrayList();
            foreach (Enum each in arr)
            {
                string str = GetEnumDescription(each);
                strs.Add(str);
            }
            return strs.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Scans public fields in declaration order and, per field, checks the description before
        /// the name, both by exact case-sensitive comparison; the first field that matches either
        /// way wins. With no match the input string is returned, so callers can receive a string
        /// instead of an enum value.
        /// </summary>
        public static object GetEnumValue(Type type, string description)
        {
            FieldInfo[] fis = type.GetFields();
            foreach (FieldInfo fi in fis)
            {
                //get field description.
                Attribute[] attrs = (Attribute[])(fi.GetCustomAttributes(typeof(Attribute), false));
                foreach (Attribute attr in attrs)
                {
                    if (attr is DescriptionAttribute)
                    {
                        DescriptionAttribute da = attr as DescriptionAttribute;

                        if (da.Description == description)
                        {
                            //return field's value.
                            return fi.GetValue(fi.Name);
                        }
                    }
                }

                //compare field's name.
                if (fi.Name == description)
                {
                    // For a static field GetValue ignores its target argument, so passing the name
                    // still yields the constant's value.
                    return fi.GetValue(fi.Name);
                }
            }

            // No match, e.g. "Unknown" returns the string "Unknown" itself.
            return description;
        }


        /// <summary>
        /// Enum type that string inputs are resolved against in ConvertTo and ConvertFrom.
        /// </summary>
        Type enumType;

        /// <summary>
        /// Set only by the Setting constructor; when present it replaces the standard values list.
        /// </summary>
        Setting setting;

        public EnumSettingConverter(Type type) : base(type)
        {
            this.enumType = type;
        }

        /// <summary>
        /// setting must not be null, since its SettingType is read before the body runs.
        /// </summary>
        public EnumSettingConverter(Setting setting) : base(setting.SettingType)
        {
            this.enumType = setting.SettingType;
            this.setting = setting;
        }

        /// <summary>
        /// An enum value going to string is described through its own type; a string is taken as a
        /// field name of enumType and described; every other case goes to EnumConverter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            string val = value as string;
            if (value is Enum && destinationType == typeof(string))
            {
                return GetEnumDescription(value);
            }
            else if (val != null)
            {
                if (destinationType == typeof(string))
                {
                    return GetEnumDescription(enumType, val);
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
        /// <summary>
        /// A string is resolved through descriptions and names to an enum value, or stays a string
        /// when unknown; an enum value is turned into its description, so this path returns a
        /// string.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string val = value as string;
            if (val != null)
            {
                return GetEnumValue(enumType, val);
            }
            else if (value is Enum)
            {
                return GetEnumDescription(value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// With a Setting the offered values are its CommonValidValues rather than every enum
        /// member.
        /// </summary>
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if (setting != null)
            {
                return new System.ComponentModel.TypeConverter.StandardValuesCollection(setting.CommonValidValues);
            }

            return base.GetStandardValues(context);
        }
    }

    /// <summary>
    /// Behaves as EnumSettingConverter built from a type, with no Setting, so standard values come
    /// from EnumConverter.
    /// </summary>
    public class EnumDescConverter : EnumSettingConverter
    {
        public EnumDescConverter(Type type)
            : base(type)
        {
        }
    }

    /// <summary>
    /// Description lookups over the fields of an arbitrary class, for string values whose allowed
    /// texts are named by that class's fields.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class StringDescConverter : StringConverter
    {
        /// <summary>
        /// Same lookup as GetEnumDescription: first DescriptionAttribute text of the field,
        /// otherwise the name.
        /// </summary>
        public static string GetDescription(Type type, string name)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            FieldInfo fi = type.GetField(name);

            string text = name;
            if (fi != null)
            {
                Attribute[] arr = fi.GetCustomAttributes(typeof(Attribute), true) as Attribute[];
                foreach (Attribute attr in arr)
                {
                    DescriptionAttribute da = attr as DescriptionAttribute;
                    if (da != null)
                    {
                        text = da.Description;
                        break;
                    }
                }
            }

            return text;

        }
        /// <summary>
        /// One description per public static or instance field, in GetFields order, each falling
        /// back to the field name.
        /// </summary>
        public static string[] GetAllDescriptions(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            var descriptions = type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                .Select(x => GetDescription(type, x.Name)).ToArray();

            return descriptions;
        }

        /// <summary>
        /// Mirrors GetEnumValue: description match first, then name, per field; no match returns
        /// the input.
        /// </summary>
        public static object GetValue(Type type, string description)
        {
            FieldInfo[] fis = type.GetFields();
            foreach (FieldInfo fi in fis)
            {
                //get field description.
                Attribute[] attrs = (Attribute[])(fi.GetCustomAttributes(typeof(Attribute), false));
                foreach (Attribute attr in attrs)
                {
                    if (attr is DescriptionAttribute)
                    {
                        DescriptionAttribute da = attr as DescriptionAttribute;

                        if (da.Description == description)
                        {
                            //return field's value.
                            return fi.GetValue(fi.Name);
                        }
                    }
                }

                //compare field's name.
                if (fi.Name == description)
                {
                    return fi.GetValue(fi.Name);
                }
            }

            return description;
        }


        /// <summary>
        /// Class whose fields supply the names and descriptions.
        /// </summary>
        Type classType;

        public StringDescConverter(Type classType)
        {
            this.classType = classType;
        }

        /// <summary>
        /// Only string to string is handled here, mapping a field name to its description.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            string val = value as string;
            if (val != null)
            {
                if (destinationType == typeof(string))
                {
                    return GetDescription(classType, val);
                }
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
        /// <summary>
        /// Strings go through the reverse lookup; anything else goes to StringConverter.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string val = value as string;
            if (val != null)
            {
                return GetValue(classType, val);
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The offered values are raw field names, not descriptions; their display text comes from
        /// ConvertTo.
        /// </summary>
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var fields = classType.GetFields();

            return new System.ComponentModel.TypeConverter.StandardValuesCollection(fields.Select(x => x.Name).ToArray());
        }
    }


}
