namespace SignalStudio
{
	using System;
    using System.Collections;
	using System.Collections.Generic;
    using System.Linq;

	public static class DictionaryExtensions
	{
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
				return defaultValueProvider();
			}
			return value;
		}

		public static TKey FindKeyForValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
		{
			var pair = dictionary.FirstOrDefault(i => object.Equals(i.Value, value));
			return pair.Key;
		}
	}
}
