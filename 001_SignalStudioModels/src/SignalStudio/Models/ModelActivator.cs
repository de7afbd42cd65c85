/*
 * Maps between model types and the type-name strings used to store and recreate models.
 * RegisterType files each type under its assembly-qualified name, its simple name and an optional
 * alias, and list types also under Collection`1 and ModelCollection`1 forms. BindToType tries the
 * exact name and then its short form, CreateInstance builds the bound type through Activator, and
 * BindToName goes the other way, preferring the alias. MakeShortTypeName strips namespaces and
 * assembly names from a possibly generic name with the recursive GetShortTypeNamePosition, and
 * GetShortTypeName caches its results in a static map shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SignalStudio.Models
{
    public class ModelActivator
    {
        /// <summary>
        /// Exact names, meaning full names, collection full names and aliases, mapped to types.
        /// </summary>
        Dictionary<string, Type> nameToTypeMap = new Dictionary<string, Type>();

        /// <summary>
        /// Short names such as ModelCollection`1[[Item]], consulted only after an exact miss.
        /// </summary>
        Dictionary<string, Type> shortNameToTypeMap = new Dictionary<string, Type>();

        /// <summary>
        /// Type to its registered alias; a later alias for the same type replaces the earlier one.
        /// </summary>
        Dictionary<Type, string> typeToAliaMap = new Dictionary<Type, string>();

        /// <summary>
        /// Filled on demand by GetShortTypeName; BindToType computes short names directly and does
        /// not use it.
        /// </summary>
        static Dictionary<string, string> fullNameToShortNameMap = new Dictionary<string, string>();

        public ModelActivator()
        {
            RegisterType(typeof(ApplicationBase), "ApplicationBase");
            RegisterType(typeof(ApplicationManager), "ApplicationManager");

            RegisterType(typeof(ModelCollection<ApplicationBase>));
        }

        public static string MakeModelCollectionShortTypeName(string itemTypeName)
        {
            return "ModelCollection`1[[" + itemTypeName + "]]";
        }

        public static string MakeCollectionShortTypeName(string itemTypeName)
        {
            return "Collection`1[[" + itemTypeName + "]]";
        }

        public static string MakeFullTypeName(string assemblyName, string nameSpace, string shortName)
        {
            return String.Format("{0}.{1}, {2}", nameSpace, shortName, assemblyName);
        }

        static string GetModelFullName(Type type)
        {
            return MakeFullTypeName(type.Assembly.GetName().Name, type.Namespace, type.Name);
        }

        static string MakeModelCollectionFullTypeName(string itemFullTypeName)
        {
            // The namespace and assembly here are fixed text, not read from the type.
            return String.Format("SignalStudio.ModelCollection`1[[{0}]], SignalStudio.Models", itemFullTypeName);
        }

        /// <summary>
        /// Uses the first generic argument's full name and simple assembly name, e.g. item N.Item
        /// in assembly A gives SignalStudio.ModelCollection`1[[N.Item, A]], SignalStudio.Models;
        /// non-generic types throw.
        /// </summary>
        static string GetModelCollectionFullTypeName(Type type)
        {
            if (type.GetGenericArguments().Length > 0)
            {
                var itemType = type.GetGenericArguments()[0];

                var itemFullTypeName = String.Format("{0}, {1}", itemType.FullName, itemType.Assembly.GetName().Name);

                return MakeModelCollectionFullTypeName(itemFullTypeName);

            }
            throw new NotImplementedException("Type is not supported.");
        }

        static string MakeCollectionFullTypeName(string itemFullTypeName)
        {
            return String.Format("System.Collections.ObjectModel.Collection`1[[{0}]], mscorlib", itemFullTypeName);
        }

        /// <summary>
        /// Generic types get a Collection`1 name in mscorlib around the first argument, arrays keep
        /// their FullName, anything else throws.
        /// </summary>
        static string GetCollectionFullTypeName(Type type)
        {
            if (type.GetGenericArguments().Length > 0)
            {
                var itemType = type.GetGenericArguments()[0];

                var itemFullTypeName = String.Format("{0}, {1}", itemType.FullName, itemType.Assembly.GetName().Name);

                return MakeCollectionFullTypeName(itemFullTypeName);
            }
            else if (type.IsArray)
            {
                return type.FullName;
            }

            throw new NotImplementedException("Type is not supported.");
        }

        public static string GetShortTypeName(string fullTypeName)
        {
            string shortTypeName = null;
            if (!fullNameToShortNameMap.TryGetValue(fullTypeName, out shortTypeName))
            {
                shortTypeName = MakeShortTypeName(fullTypeName);
                fullNameToShortNameMap[fullTypeName] = shortTypeName;
            }

            return shortTypeName;
        }

        /// <summary>
        /// Gathers (start, length) spans of bare names, outermost first, and nests each later one
        /// in `1[[...]], always writing arity 1. E.g. "N.ModelCollection`1[[N.Item, A]], B" gives
        /// spans (2,15) and (23,4) and returns ModelCollection`1[[Item]].
        /// </summary>
        public static string MakeShortTypeName(string fullTypeName)
        {
            var vectors = new List<Tuple<int, int>>();

            GetShortTypeNamePosition(fullTypeName, 0, fullTypeName.Length, vectors);

            var sb = new StringBuilder();

            var reservedLength = 0;
            for (var i = 0; i < vectors.Count; ++i)
            {
                Tuple<int, int> position = vectors[i];
                reservedLength += position.Item2 + 6;  // 6 is extra chars length.
            }

            for (var i = 0; i < vectors.Count; ++i)
            {
                Tuple<int, int> position = vectors[i];
                var start = position.Item1;
                var length = position.Item2;
                if (i > 0)
                {
                    sb.Append("`1[[");
                }
                sb.Append(fullTypeName.Substring(start, length));
            }

            for (var i = 1; i < vectors.Count; ++i)
            {
                sb.Append("]]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Index of the last character at or before index that differs from c, or -1 if none; a
        /// negative index starts at the end, e.g. ("Item  ", ' ', 5) returns 3.
        /// </summary>
        static int FindLastNotOf(string text, char c, int index)
        {

            int ret = -1;

            if (index < 0)
            {
                index = text.Length;
            }

            int indexErea = Math.Min(index, text.Length - 1);


            for (int i = indexErea; i >= 0; i--)
            {
                if (text[i] != c)
                {
                    ret = i;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Works on the slice [start, start+length); without a backtick it keeps the text after the
        /// last dot, cut at any comma and trimmed of trailing spaces, and with one it records the
        /// generic name and then recurses into the argument. Empty or out-of-range slices, and
        /// slices that begin with a backtick, add nothing.
        /// </summary>
        public static void GetShortTypeNamePosition(string fullTypeName, int start, int length, System.Collections.Generic.List<Tuple<int, int>> positionVector)
        {
            if (start < 0 || length <= 0 || start + length > fullTypeName.Length)
                return;

            int cppBacktick = fullTypeName.IndexOf('`', start);

            if (-1 == cppBacktick || cppBacktick >= start + length)
            {

                var comma = fullTypeName.LastIndexOf(",", start + length);
                if (comma == 0)
                    return;

                int lastBracket = fullTypeName.LastIndexOf('.', comma == -1 ? start + length - 1 : comma - 1);

                var position = -1 == lastBracket || lastBracket < start ? start : lastBracket + 1;

                var len = FindLastNotOf(fullTypeName, ' ', (-1 == comma ? start + length - 1 : comma - 1)) - position + 1;


                positionVector.Add(new Tuple<int, int>(position, len));
                return;
            }
            else if (cppBacktick == start)
                return;

            GetShortTypeNamePosition(fullTypeName, start, cppBacktick - start, positionVector);

            var typeParemeterEndBracket = fullTypeName.LastIndexOf(']', start + length - 1);
            // Expects the arguments to open as `1[[ so the inner name starts four characters after
            // the backtick; the inner slice runs to two characters before the last ']' in the
            // slice.
            if (cppBacktick + 4 < start + length &&
                fullTypeName[cppBacktick + 3] == '[' &&
                -1 != typeParemeterEndBracket)
            {
                var subTypeNameStart = cppBacktick + 4;
                var subTypeNameLength = typeParemeterEndBracket - 2 - subTypeNameStart + 1;

                GetShortTypeNamePosition(fullTypeName, subTypeNameStart, subTypeNameLength, positionVector);
            }
        }

        /// <summary>
        /// List types must be generic: otherwise GetModelCollectionFullTypeName throws
        /// NotImplementedException, arrays included. Re-registering under an existing key
        /// overwrites it.
        /// </summary>
        public void RegisterType(Type type, string typeNameOrAlia = null)
        {
            if (typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                // For example: "System.Collections.ObjectModel.Collection`1[[SignalStudio.Models.ApplicationBase, SignalStudio.Models]]"
                nameToTypeMap[GetCollectionFullTypeName(type)] = type;

                // For example: "ModelCollection`1[[SignalStudio.Models.ApplicationBase, SignalStudio.Models]]"
                nameToTypeMap[GetModelCollectionFullTypeName(type)] = type;

                var itemType = type.GetGenericArguments()[0];

                // For example: "Collection`1[[ApplicationBase]]"
                shortNameToTypeMap[MakeCollectionShortTypeName(itemType.Name)] = type;

                // For example: "ModelCollection`1[[ApplicationBase]]"
                shortNameToTypeMap[MakeModelCollectionShortTypeName(itemType.Name)] = type;

                if (!String.IsNullOrEmpty(typeNameOrAlia))
                {
                    nameToTypeMap[typeNameOrAlia] = type;
                    typeToAliaMap[type] = typeNameOrAlia;
                }
            }
            else
            {
                // "SignalStudio.Models.ApplicationBase, SignalStudio.Models"
                string fullName = GetModelFullName(type);
                nameToTypeMap[fullName] = type;
                // Only the simple name is used, so same-named types from different namespaces
                // share one short entry and the last registered wins.
                shortNameToTypeMap[type.Name] = type;

                if (!String.IsNullOrEmpty(typeNameOrAlia))
                {
                    nameToTypeMap[typeNameOrAlia] = type;
                    typeToAliaMap[type] = typeNameOrAlia;
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name; a bound type needs a public parameterless constructor
        /// for Activator.CreateInstance.
        /// </summary>
        public object CreateInstance(string typeName)
        {
            Type type = BindToType(typeName);

            if (type == null)
                return null;

            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// The exact miss falls back to the uncached short form, so a full name with another
        /// namespace or assembly still binds if its short form was registered.
        /// </summary>
        public Type BindToType(string typeName)
        {
            Type type = null;

            if (nameToTypeMap.TryGetValue(typeName, out type))
                return type;

            var shortTypeName = MakeShortTypeName(typeName);
            if (shortNameToTypeMap.TryGetValue(shortTypeName, out type))
                return type;

            return null;
        }

        public string BindToName(object model)
        {
            // Proxy subclasses are reduced to their base so they bind to the registered model
            // name.
            Type type = GetOriginType(model.GetType());

            string name = null;
            if (typeToAliaMap.TryGetValue(type, out name))
            {
                return name;
            }

            // Non-list types get their assembly-qualified model name; lists get the Collection`1
            // form or an array FullName.
            if (!typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                name = GetModelFullName(type);
            }
            else
            {
                name = GetCollectionFullTypeName(type);
            }

            return name;
        }

        /// <summary>
        /// A name starting with Proxy and ending in a digit, e.g. Proxy12, marks a proxy and its
        /// base type is used; only one level is unwrapped.
        /// </summary>
        public static Type GetOriginType(Type type)
        {
            bool isProxyType = type.Name.StartsWith("Proxy", System.StringComparison.Ordinal) &&
                               Char.IsDigit(type.Name[type.Name.Length - 1]);

            if (isProxyType)
                type = type.BaseType;

            return type;
        }
    }
}
