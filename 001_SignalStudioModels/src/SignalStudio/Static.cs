/*
 * Lets code reach static properties and methods of a type through dynamic: Static<T>.Invoker holds
 * one StaticMembersDynamicWrapper per T, and the wrapper resolves member names by reflection at
 * run time, non-public and inherited static members included.
 */
using System;
using System.Dynamic;
using System.Reflection;

namespace SignalStudio
{
    public class Static<T>
    {
        static StaticMembersDynamicWrapper instance = new StaticMembersDynamicWrapper(typeof(T));

        public static StaticMembersDynamicWrapper Invoker
        {
            get
            {
                return instance;
            }
        }
    }

    public class StaticMembersDynamicWrapper : DynamicObject
    {
        Type _type;

        public StaticMembersDynamicWrapper(Type type)
        {
            this._type = type;
        }

        /// <summary>
        /// Only static properties are looked up, not fields; a miss returns false, which makes the
        /// C# dynamic binder throw.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            PropertyInfo prop = _type.GetProperty(binder.Name,
                    BindingFlags.Static | BindingFlags.NonPublic
                    | BindingFlags.Public | BindingFlags.FlattenHierarchy);

            if (prop == null)
            {
                result = null;
                return false;
            }

            result = prop.GetValue(null, null);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            MethodInfo method;
            try
            {
                // GetMethod throws AmbiguousMatchException for overloaded names; InvokeMember then
                // picks the overload from the supplied arguments.
                method = _type.GetMethod(binder.Name,
                        BindingFlags.Static | BindingFlags.NonPublic
                        | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            }
            catch (AmbiguousMatchException)
            {
                result = _type.InvokeMember(binder.Name,
                        BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.NonPublic
                        | BindingFlags.Public | BindingFlags.FlattenHierarchy,
                        null, null, args);
                return true;
            }

            if (method == null)
            {
                result = null;
                return false;
            }

            result = method.Invoke(null, args);
            return true;
        }
    }
}
