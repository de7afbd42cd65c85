/*
 * Keeps one process-wide registry of EnumItem tables, one per enum type. The tables sit in a list,
 * and a dictionary maps each type to its position in that list. GetIndex registers a type on its
 * first request under a lock and returns its position. Callers can keep that index and pass it to
 * the index overloads to skip the dictionary lookup. The conversion helpers delegate to the item's
 * cached name and value tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
public class EnumCache
  {
    /// <summary>
    /// Initial capacity of both collections; it does not cap the number of types.
    /// </summary>
    private const int capacity = 500;

    public static int GetIndex(Type t)
    {
      int index;
      lock (TypeDictionary)
      {
        if (!TypeDictionary.TryGetValue(t, out index))
        {
          // MakeGenericType throws ArgumentException if t is not a value type, because EnumItem<T>
          // requires a struct.
          var genericType = typeof(EnumItem<>).MakeGenericType(t);
          // The index given to the constructor is List.Count read before the Add, so it matches
          // the slot where the item lands.
          var item = Activator.CreateInstance(genericType, List.Count) as EnumItem;
          index = List.Count;
          TypeDictionary.Add(t, index);
          List.Add(item);
        }
      }
      return index;
    }

    public static int GetIndex<T>() where T : struct
    {
      var t = typeof(T);
      int index;
      lock (TypeDictionary)
      {
        if (!TypeDictionary.TryGetValue(t, out index))
        {
          index = List.Count;
          var item = new EnumItem<T>(index);
          TypeDictionary.Add(t, index);
          List.Add(item);
        }
      }
      return index;
    }

    /// <summary>
    /// The index must come from GetIndex for the same T; any other type yields null from the
    /// as-cast.
    /// </summary>
    public static EnumItem<T> GetItem<T>(int index) where T : struct
    {
      var item = List[index] as EnumItem<T>;
      return item;
    }

    public static EnumItem<T> GetItem<T>() where T : struct
    {
      var item = List[GetIndex<T>()] as EnumItem<T>;
      return item;
    }

    public static string ConvertToString<T>(T enumValue) where T : struct
    {
      var item = List[GetIndex<T>()] as EnumItem<T>;
      return item.ConvertToString(enumValue);
    }

    public static string ConvertToString<T>(int index, T enumValue) where T : struct
    {
      var item = List[index] as EnumItem<T>;
      return item.ConvertToString(enumValue);
    }

    public static bool TryConvertFromString<T>(int index, string text, out T result) where T : struct
    {
      var item = List[index] as EnumItem<T>;
      return item.TryConvertFromString(text, out result);
    }

    public static bool TryConvertFromString<T>(string text, out T result, bool ignoreCase = true) where T : struct
    {
      var t = typeof(T);
      int index = GetIndex(t);
      var item = GetItem<T>(index);
      if (item.TryConvertFromString(text, out result))
      {
        return true;
      }
      if (!ignoreCase)
      {
        return false;
      }
      // Falls back to comparing each value's ToString with the text, ignoring case, so "red"
      // matches Color.Red; the first match wins.
      var values = item.DirectGetValues().Where(x => x.ToString().Equals(text, StringComparison.OrdinalIgnoreCase)).ToArray();
      if (values.Length > 0)
      {
        result = values[0];
      }
      return values.Length > 0;
    }

    public static T ConvertFromString<T>(string text, T failedValue = default(T)) where T : struct
    {
      var item = List[GetIndex<T>()] as EnumItem<T>;
      var result = failedValue;
      // On failure, TryConvertFromString sets result to default(T), which is why failedValue is
      // returned explicitly.
      var success = item.TryConvertFromString(text, out result);
      if (!success)
      {
        return failedValue;
      }
      return result;
    }

    public static T[] GetValues<T>() where T : struct
    {
      var item = GetItem<T>(GetIndex<T>());
      var result = item.DirectGetValues();
      return result;
    }

    public static T[] GetValues<T>(int index) where T : struct
    {
      var item = GetItem<T>(index);
      var result = item.DirectGetValues();
      return result;
    }

    public static Array GetValues(Type t)
    {
      var item = List[GetIndex(t)];
      return item.GetValues();
    }

    private static IDictionary<Type, int> TypeDictionary = new Dictionary<Type, int>(capacity);
    private static IList<EnumItem> List = new List<EnumItem>(capacity);
  }
}
