/*
 * Caches reflection data for model types so that it is built only once per type. A TypeItem
 * gathers a type's Setting fields from the most basic class down, builds a get/set accessor for
 * each one, and indexes its public instance properties by name. TypeCache gives each type a stable
 * integer index under a lock and stores its TypeItem there. Callers can look up an item by type or
 * by index, or read and write a property by name through the cached PropertyItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Reflection data of a model type: its setting fields (base class first) and its properties.
    /// </summary>
    public class TypeItem
    {
        internal static readonly object[] emptyObjects = new object[0];

        public Type RealType { get; private set; }
        public FieldInfo[] SettingFields { get; private set; }
        public Accessor<object, Setting>[] SettingFieldAccessors { get; private set; }
        public Dictionary<string, int> PropertyIndexDict { get; private set; }
        public PropertyItem[] PropertyItems { get; private set; }

        public TypeItem(Type type)
        {
            this.RealType = type;

            var types = new List<Type>();
            // Walks up to, but not including, object, inserting each type at the front; for C : B
            // : A the list becomes A, B, C, so base-class fields come first.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                types.Insert(0, t);
            }

            // DeclaredOnly, applied to each type in the chain, picks up private fields of base
            // classes, which GetFields on the derived type alone would not return, and lists each
            // field once.
            this.SettingFields = types
                .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => typeof(Setting).IsAssignableFrom(f.FieldType))
                .ToArray();
            // The accessors use the same order as SettingFields, so index i in one array matches
            // index i in the other.
            this.SettingFieldAccessors = this.SettingFields.Select(CreateAccessor).ToArray();

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            this.PropertyIndexDict = new Dictionary<string, int>();
            this.PropertyItems = new PropertyItem[properties.Length];
            for (int i = 0; i < properties.Length; i++)
            {
                this.PropertyIndexDict[properties[i].Name] = i;
                this.PropertyItems[i] = new PropertyItem(properties[i]);
            }
        }

        public object CreateInstance()
        {
            // Passing true allows a non-public parameterless constructor, as Singleton requires.
            return Activator.CreateInstance(this.RealType, true);
        }

        /// <summary>
        /// Gets the item of the public instance property of the given name, or null when the type has none.
        /// </summary>
        public PropertyItem GetPropertyItem(string name)
        {
            int index;
            if (this.PropertyIndexDict.TryGetValue(name, out index))
            {
                return this.PropertyItems[index];
            }

            return null;
        }

        /// <summary>
        /// Gets the accessor of the field that holds the setting of the given name ("Name" in field "NameSetting").
        /// </summary>
        public Accessor<object, Setting> GetFieldAccessor(string settingName)
        {
            for (int i = 0; i < this.SettingFields.Length; i++)
            {
                var fieldName = this.SettingFields[i].Name;
                // For the name "Text", either a field named "Text" or one named "TextSetting"
                // matches; the first match in base-first order wins.
                if (fieldName == settingName || fieldName == settingName + "Setting")
                {
                    return this.SettingFieldAccessors[i];
                }
            }

            // No field matched, so the caller gets the default Accessor value.
            return default(Accessor<object, Setting>);
        }

        private static Accessor<object, Setting> CreateAccessor(FieldInfo field)
        {
            // Each call reflects on the field; the getter yields null when the field's value is
            // not a Setting.
            return new Accessor<object, Setting>(x => field.GetValue(x) as Setting, (x, value) => field.SetValue(x, value));
        }
    }

    public static class TypeCache
    {
        private static readonly Dictionary<Type, int> indexDictionary = new Dictionary<Type, int>();
        /// <summary>
        /// Slot 0 is filled with null so that the first registered type gets index 1.
        /// </summary>
        private static readonly List<TypeItem> items = new List<TypeItem> { null };

        /// <summary>
        /// Gets the index of a type; 0 is never used, so that 0 means "not initialized".
        /// </summary>
        public static int GetIndex(Type type)
        {
            // The lookup, the TypeItem construction and both inserts happen under one lock, so
            // concurrent callers share a single index and item per type.
            lock (items)
            {
                int index;
                if (!indexDictionary.TryGetValue(type, out index))
                {
                    index = items.Count;
                    items.Add(new TypeItem(type));
                    indexDictionary.Add(type, index);
                }

                return index;
            }
        }

        public static TypeItem GetItem(int index)
        {
            lock (items)
            {
                return items[index];
            }
        }

        public static TypeItem GetItem(Type type)
        {
            return GetItem(GetIndex(type));
        }

        public static object GetPropertyValue(object target, string propertyName)
        {
            return GetItem(target.GetType()).GetPropertyItem(propertyName).GetValue(target);
        }

        public static void SetPropertyValue(object target, string propertyName, object value)
        {
            GetItem(target.GetType()).GetPropertyItem(propertyName).SetValue(target, value);
        }
    }
}
