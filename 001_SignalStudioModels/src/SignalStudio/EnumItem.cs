/*
 * Builds per-enum lookup tables that map field names to a 32-bit integer view of each value and
 * back. The generic item reads a T as an int through a packed helper struct. It fills the name and
 * value dictionaries once from the enum's public static fields and uses them for string
 * conversion. Enums marked with FlagsAttribute skip the tables and use Enum.ToString and
 * Enum.Parse instead, since combined values such as "A, B" match no single field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
  #region EnumItem
  public abstract class EnumItem
  {
    public Type Type { get; private set; }
    public int Index { get; private set; }
    public bool FlagsEnabled { get; private set; }
    public IDictionary<int, string> ValueName { get; internal set; }
    public IDictionary<string, int> NameValue { get; internal set; }

    public virtual Array GetValues()
    {
      return Enum.GetValues(Type);
    }

    public EnumItem(Type t, int index)
    {
      Type = t;
      Index = index;
      var attributes = t.GetCustomAttributes(typeof(FlagsAttribute), true) as FlagsAttribute[];
      if (attributes.Length > 0)
      {
        FlagsEnabled = true;
      }
    }
  }

  public class EnumItem<T> : EnumItem where T : struct
  {
    private T[] allValues;
    /// <summary>
    /// With Pack = 1, Value starts four bytes after Header. Tail follows it, so a four-byte access
    /// at that offset stays inside the struct even when T is narrower than an int.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct Package
    {
      public int Header;
      public T Value;
      public int Tail;
    }

    public EnumItem(int index) : base(typeof(T), index) { }

    public static unsafe int ConvertToInt32(T value)
    {
      var converter = new EnumItem<T>.Package();
      converter.Value = value;
      // Reads the four bytes at Header's address plus four, which is where Value starts; an
      // int-based value of 3 yields 3.
      var result = *((int*)(new IntPtr((long)(&converter.Header) + sizeof(int))));
      return result;
    }

    public static unsafe T ConvertFromInt32(int value)
    {
      var converter = new EnumItem<T>.Package();
      *((int*)(new IntPtr((long)(&converter.Header) + sizeof(int)))) = value;
      var result = converter.Value;
      return result;
    }

    public string ConvertToString(T value)
    {
      if (FlagsEnabled)
      {
        return value.ToString();
      }
      if (ValueName == null)
      {
        BuildDictionary();
      }
      // A value with no named field, such as an undeclared integer cast to T, is not a key and
      // throws KeyNotFoundException.
      return ValueName[ConvertToInt32(value)];
    }

    public bool TryConvertFromString(string text, out T result)
    {
      if (string.IsNullOrEmpty(text))
      {
        result = default(T);
        return false;
      }
      if (FlagsEnabled)
      {
        var success = true;
        try
        {
          result = (T)Enum.Parse(Type, text);
        }
        catch
        {
          result = default(T);
          success = false;
        }
        return success;
      }

      if (ValueName == null)
      {
        BuildDictionary();
      }

      // Matching is by exact field name, so numeric text like "2" is not accepted on this path.
      if (NameValue.ContainsKey(text))
      {
        result = ConvertFromInt32(NameValue[text]);
        return true;
      }
      result = default(T);
      return false;
    }

    internal T[] DirectGetValues()
    {
      if (allValues != null)
      {
        return allValues;
      }
      if (ValueName == null)
      {
        BuildDictionary();
      }
      var keys = ValueName.Keys.ToArray();
      var result = new T[keys.Length];
      for (int i = 0; i < keys.Length; i++)
      {
        result[i] = ConvertFromInt32(keys[i]);
      }
      allValues = result;
      return allValues;
    }

    public override System.Array GetValues()
    {
      return DirectGetValues();
    }

    private void BuildDictionary()
    {
      lock (this)
      {
        if (ValueName != null)
        {
          return;
        }
        var fields = Type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        var int32Values = new int[fields.Length];
        var names = new string[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
          int32Values[i] = ConvertToInt32((T)fields[i].GetValue(null));
          names[i] = fields[i].Name;
        }
        NameValue = Enumerable.Range(0, names.Length).ToDictionary(i => names[i], i => int32Values[i]);
        // Fields that share a value are grouped, and the first one returned by GetFields names it.
        // ValueName is assigned last, so a non-null ValueName means NameValue is already filled.
        ValueName = Enumerable.Range(0, int32Values.Length).GroupBy(i => int32Values[i]).ToDictionary(g => g.Key, g => names[g.First()]);
      }
    }

  }
  #endregion
}
