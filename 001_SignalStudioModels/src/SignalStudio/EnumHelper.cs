namespace SignalStudio
{
	using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Reflection;

	/// <summary>
	/// Maps enum members to display text and back. A DescriptionAttribute wins, then the LongForm
	/// of a GUI-name attribute, and otherwise the member name is used as is.
	/// </summary>
	public class EnumHelper
	{
		/// <summary>
		/// Gets all enum descriptions.
		/// </summary>
		/// <param name="type">The enum type.</param>
		/// <returns>the enum's description</returns>
		public static string[] GetAllEnumDescriptions(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			// The descriptions come back in the same order as the values from
			// Function.GetEnumValues, so an index into one array matches the other.
			Array ects = Function.GetEnumValues(type);
			ArrayList orArrayTmp = new ArrayList();
			foreach (Enum ect in ects)
			{
				string str = GetEnumDescription(ect);
				orArrayTmp.Add(str);
			}
			return (orArrayTmp.ToArray(typeof(String)) as String[]);
		}

		/// <summary>
		/// Gets the enum description.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>the enum description</returns>
		public static string GetEnumDescription(object value)
		{
			Type type = value.GetType();
			string name = value.ToString();
			return GetEnumDescription(type, name);
		}

		/// <summary>
		/// Gets the enum description.
		/// </summary>
		/// <param name="type">The enum type.</param>
		/// <param name="name">The name.</param>
		/// <returns>the enum description</returns>
		public static string GetEnumDescription(Type type, string name)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			// A name that is not a public field of the type, such as a combined flags string,
			// falls through and is returned unchanged.
			FieldInfo fi = type.GetField(name);
			string dstr = name;
			if (fi != null)
			{
				// The first attribute that yields text ends the scan. A member carrying both kinds
				// of attribute uses whichever GetCustomAttributes lists first.
				Attribute[] attArray = fi.GetCustomAttributes(typeof(Attribute), true) as Attribute[];
				foreach (Attribute att in attArray)
				{
					DescriptionAttribute de = att as DescriptionAttribute;
					if (de != null)
					{
						dstr = de.Description;
						break;
					}
					else
					{
						// Matched by full type name, so the attribute's assembly need not be
						// referenced. LongForm is read through reflection, and a null LongForm
						// keeps the scan going.
						if (att.GetType().ToString() == "Agilent.Cdf.Api.UI.GuiNameAttribute")
						{
							string strCustomerName = Function.GetProperty(att, "LongForm") as string;
							if (strCustomerName != null)
							{
								dstr = strCustomerName;
								break;
							}
						}
					}
				}
			}
			return dstr;
		}

		/// <summary>
		/// Parses the enum description to value.
		/// </summary>
		/// <param name="enumType">The enum type.</param>
		/// <param name="text">The text.</param>
		/// <returns>
		/// the value if parse successfully.
		/// </returns>
		public static object ParseEnumDescription(Type enumType, string text)
		{
			// Null or empty text returns null rather than throwing.
			object value = null;
			if (string.IsNullOrEmpty(text))
			{
				return value;
			}

			// Add try&catch to fix bug 115062: Avoiding an exception when parsing enum values.
			if (text.IndexOf(' ') < 0)
			{
				// Text without spaces is first tried as a member name or number with Enum.Parse.
				// On failure it falls through to the description search.
				try
				{
					value = Enum.Parse(enumType, text);
					return value;
				}
				catch (ArgumentException)
				{
					// Intentionally ignore.
				}
			}

			FieldInfo[] fis = enumType.GetFields();
			foreach (FieldInfo fi in fis)
			{
				// Starting at empty means a field with no description attribute can never match,
				// because text is non-empty here.
				string dstr = string.Empty;
				Attribute[] attArray = fi.GetCustomAttributes(typeof(Attribute), true) as Attribute[];
				foreach (Attribute att in attArray)
				{
					DescriptionAttribute de = att as DescriptionAttribute;
					if (de != null)
					{
						dstr = de.Description;
						break;
					}
					else
					{
						if (att.GetType().ToString() == "Agilent.Cdf.Api.UI.GuiNameAttribute")
						{
							string strCustomerName = Function.GetProperty(att, "LongForm") as string;
							if (strCustomerName != null)
							{
								dstr = strCustomerName;
								break;
							}
						}
					}
				}

				if (dstr == text)
				{
					// Found.
					value = fi.GetValue(null);
					break;
				}
			}

			return value;
		}

		/// <summary>
		/// Succeeds only when the parsed object is a boxed T. Otherwise value stays default(T) and
		/// the result is false.
		/// </summary>
		public static bool TryParseEnumDescription<T>(string text, out T value) where T : struct
		{
			value = default(T);
			var temp = EnumHelper.ParseEnumDescription(typeof(T), text);
			if (temp != null && temp is T)
			{
				value = (T)temp;
				return true;
			}
			return false;
		}
	}
}
