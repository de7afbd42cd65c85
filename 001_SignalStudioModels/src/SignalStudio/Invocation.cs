/*
 * Walks dotted paths of property names, optional list indexes and collection type names from a
 * root object by reflection. Getting a value resolves the whole path. Setting and invoking resolve
 * everything before the last dot to an owner, then act on the member named by the last part.
 * Incoming values are converted to the target type first. Short type names registered through
 * DoAddTypeName let a path pick an item from a collection by its type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Resolves a dotted path ("Applications[0].WaveformModel.SampleRate") from a root object and gets, sets
    /// or invokes the member at its end. A path part may also be a type name (short names added by
    /// <see cref="DoAddTypeName"/>), which selects the first item of that type in a collection.
    /// </summary>
    public class Invocation
    {
        private readonly object root;
        /// <summary>
        /// Maps a short type name to the full type name that collection items are matched against.
        /// </summary>
        private readonly Dictionary<string, string> typeNames = new Dictionary<string, string>();

        public Invocation(object root)
        {
            this.root = root;
        }

        public void DoAddTypeName(string shortName, string fullName)
        {
            this.typeNames[shortName] = fullName;
        }

        public string[] DoGetMemberNames(string path)
        {
            // An empty path lists the root's members. A path that resolves to null gives an empty
            // array.
            var target = string.IsNullOrEmpty(path) ? this.root : this.Resolve(path);
            // Distinct removes the repeats that overloaded methods produce.
            return target == null ? new string[0] : target.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.MemberType == MemberTypes.Property || x.MemberType == MemberTypes.Method)
                .Select(x => x.Name).Distinct().ToArray();
        }

        public string DoGetPropertyTypeName(string path)
        {
            string name;
            var target = this.ResolveOwner(path, out name);
            var property = target.GetType().GetProperty(name);
            // Null when the last part does not name a public property of the owner.
            return property == null ? null : property.PropertyType.FullName;
        }

        public object DoGetValue(string path)
        {
            // Returns null when any step along the path is null.
            return this.Resolve(path);
        }

        public void DoSetValue(string path, object value)
        {
            string name;
            var target = this.ResolveOwner(path, out name);
            var property = target.GetType().GetProperty(name);
            if (property == null)
            {
                throw new MissingMemberException(target.GetType().Name, name);
            }

            property.SetValue(target, ConvertValue(value, property.PropertyType), null);
        }

        public object DoInvoke(string path, object[] parameters)
        {
            string name;
            var target = this.ResolveOwner(path, out name);
            parameters = parameters ?? new object[0];
            // Only the name and the parameter count are compared, so among same-count overloads
            // the first one reflection returns is called.
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == parameters.Length);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().Name, name);
            }

            var types = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // A ref or out parameter is converted to its element type, since the argument
                // itself is a plain value.
                var type = types[i].ParameterType.IsByRef ? types[i].ParameterType.GetElementType() : types[i].ParameterType;
                args[i] = ConvertValue(parameters[i], type);
            }

            var result = method.Invoke(target, args);
            // MethodInfo.Invoke writes ref and out results into args, and copying them back lets
            // the caller read them from its own array.
            Array.Copy(args, parameters, args.Length);
            return result;
        }

        private object ResolveOwner(string path, out string name)
        {
            // "A.B.C" gives name "C" with owner Resolve("A.B"). A path without a dot has the root
            // as its owner.
            var index = path.LastIndexOf('.');
            name = path.Substring(index + 1);
            var owner = index < 0 ? this.root : this.Resolve(path.Substring(0, index));
            if (owner == null)
            {
                throw new ArgumentOutOfRangeException("path", path);
            }

            return owner;
        }

        private object Resolve(string path)
        {
            object current = this.root;
            foreach (var part in path.Split('.'))
            {
                // A null value partway along the path ends the walk and yields null instead of
                // throwing.
                if (current == null)
                {
                    break;
                }

                var name = part;
                int itemIndex = -1;
                var bracket = part.IndexOf('[');
                // The bracket must come after at least one character. For "Items[12]" (length 9,
                // bracket 5), the name is "Items" and Substring(6, 2) gives index 12.
                if (bracket > 0)
                {
                    name = part.Substring(0, bracket);
                    itemIndex = int.Parse(part.Substring(bracket + 1, part.Length - bracket - 2));
                }

                // A public property of that name is preferred. Only when there is none is a
                // collection searched for an item by type.
                var property = current.GetType().GetProperty(name);
                if (property != null)
                {
                    current = property.GetValue(current, null);
                }
                else if (current is IEnumerable)
                {
                    string fullName;
                    this.typeNames.TryGetValue(name, out fullName);
                    // The first non-null item whose type's short name equals the part, or whose
                    // full name equals the registered full name (or the part itself), is taken. No
                    // match gives null.
                    current = ((IEnumerable)current).Cast<object>()
                        .FirstOrDefault(x => x != null && (x.GetType().Name == name || x.GetType().FullName == (fullName ?? name)));
                }
                else
                {
                    throw new MissingMemberException(current.GetType().Name, name);
                }

                if (itemIndex >= 0)
                {
                    // The index applies to the value just resolved, which must implement IList.
                    current = ((IList)current)[itemIndex];
                }
            }

            return current;
        }

        private static object ConvertValue(object value, Type type)
        {
            // Null and values that already fit the target type pass through unchanged.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            if (type.IsEnum)
            {
                // Enums are parsed from the value's text, for example "Bus", or from its numeric
                // text.
                return Enum.Parse(type, value.ToString());
            }

            // Other conversions use the invariant culture, so "2.5" becomes 2.5 on any machine.
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
