/*
 * Small extension helpers: dictionary lookups that return a fallback instead of throwing on a null
 * or missing key, a reverse lookup from value to key, and sequence helpers that turn items into an
 * array or a joined string.
 */
namespace SignalStudio
{
	using System;
    using System.Collections;
	using System.Collections.Generic;
    using System.Linq;

	public static class DictionaryExtensions
	{
		/// <summary>
		/// The stored object is cast to TValue, so a value stored as another type throws
		/// InvalidCastException instead of returning failedValue.
		/// </summary>
		public static TValue Item<TValue>(this IDictionary<string, object> dict, string key, TValue failedValue = default(TValue))
		{
			if (key == null)
			{
				return failedValue;
			}
			object rawValue;
			if (!dict.TryGetValue(key, out rawValue))
			{
				return failedValue;
			}
			return (TValue)rawValue;
		}

		//dict.GetValueOrDefault(value, failedValue) where failedValue is optional, otherwise default(TValue)
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue failedValue = default(TValue))
		{
			if (key == null)
			{
				return failedValue;
			}
			TValue rawValue;
			if (!dict.TryGetValue(key, out rawValue))
			{
				return failedValue;
			}
			return rawValue;
		}

		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> defaultValueProvider)
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
			{
				// The provider runs only on a miss, so a costly default is built only when it is
				// needed.
				return defaultValueProvider();
			}
			return value;
		}

		public static TKey FindKeyForValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
		{
			// Compares with object.Equals and takes the first match in enumeration order; with no
			// match the default pair yields default(TKey), e.g. null for string keys.
			var pair = dictionary.FirstOrDefault(i => object.Equals(i.Value, value));
			return pair.Key;
		}
	}

	public static class CollectionExtensions
	{
		/// <summary>
		/// Returns the source itself when it is an array, else a copy of it.
		/// </summary>
		public static T[] DirectToArray<T>(this IEnumerable<T> source)
		{
			return source as T[] ?? source.ToArray();
		}

		public static string Join<T>(this IEnumerable<T> source, string separator)
		{
			return string.Join(separator, source);
		}

		/// <summary>
		/// Writes the items one to a line, in the invariant culture.
		/// </summary>
		public static string ToCsv<T>(this IEnumerable<T> source)
		{
			return string.Join(Environment.NewLine, source.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)));
		}
	}
}
