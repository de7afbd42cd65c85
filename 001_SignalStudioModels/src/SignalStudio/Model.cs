/*
 * Extension helpers for walking the model tree and for saving and loading models as JSON. Ancestor
 * follows Owner links upward from a setting or model, Child searches nested settings and list
 * items downward, and ToRoot gives a detached model its own interceptor. JsonSerialize writes
 * every object with its type name. JsonDeserialize reads through a binder that admits only design
 * types, logs and skips read errors, and can copy the result into an existing model inside a
 * recall scope.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace SignalStudio
{
    public static class Extensions
    {
        public static MemberInfo GetMemberInfo(this System.Linq.Expressions.Expression expression)
        {
            return ModelBase.GetMemberInfo(expression);
        }

        /// <summary>
        /// Takes the interceptor of the first setting's owner; an empty sequence or a first setting
        /// without an owner yields null.
        /// </summary>
        public static Interceptor Interceptor(this IEnumerable<Setting> settings)
        {
            if (settings == null)
            {
                return null;
            }

            var setting = settings.FirstOrDefault();
            if (setting == null || setting.Owner == null)
            {
                return null;
            }

            return setting.Owner.Interceptor;
        }

        /// <summary>
        /// Services are looked up on the model's application, which is the model itself when it is
        /// one, and fall back to the model only when no application is found.
        /// </summary>
        public static T Get<T>(this ModelBase model) where T : class
        {
            if (model == null)
            {
                return null;
            }

            var app = model as ApplicationBase;
            if (app == null)
            {
                app = model.Ancestor<ApplicationBase>();
            }

            if (app != null)
            {
                return app.GetService(typeof(T)) as T;
            }
            else
            {
                return model.GetService(typeof(T)) as T;
            }
        }

        /// <summary>
        /// A null Owner ends the search with null, since Ancestor on a null model returns null.
        /// </summary>
        public static T Ancestor<T>(this Setting setting) where T : class, IModel
        {
            if (setting == null)
            {
                return null;
            }

            var owner = setting.Owner as T;
            if (owner != null)
            {
                return owner;
            }

            return ((IModel)setting.Owner).Ancestor<T>();
        }

        /// <summary>
        /// Only the first setting in the sequence is used.
        /// </summary>
        public static T Ancestor<T>(this IEnumerable<Setting> settings) where T : class, IModel
        {
            if (settings == null)
            {
                return null;
            }

            var setting = settings.FirstOrDefault();
            if (setting == null)
            {
                return null;
            }

            var owner = setting.Owner as T;
            if (owner != null)
            {
                return owner;
            }

            return ((IModel)setting.Owner).Ancestor<T>();
        }

        /// <summary>
        /// The starting model itself counts as a match. The walk checks at most 51 models, the
        /// start and 50 owners, then writes a trace message and returns null, which also ends owner
        /// cycles.
        /// </summary>
        public static T Ancestor<T>(this IModel currentModel) where T : class, IModel
        {
            T model = null;
            IModel node = currentModel;
            int depth = 0;
            while (node != null)
            {
                model = node as T;
                if (model != null)
                {
                    break;
                }

                node = node.Owner;

                if (++depth > 50)
                {
                    System.Diagnostics.Trace.WriteLine("There may be a loop in models.");
                    break;
                }
            }

            return model;
        }

        /// <summary>
        /// Searches downward: plain models through the values of their non-leaf settings, lists
        /// through their items, returning the first T found. The depth counts extra levels below
        /// the children. With the default 1 it checks the children, then recurses with 0 to check
        /// the grandchildren, and the call with -1 returns null, so depth d reaches d + 1 levels.
        /// </summary>
        public static T Child<T>(this IModel currentModel, int depth = 1) where T : class, IModel
        {
            if (currentModel == null || depth < 0)
            {
                return null;
            }

            T model = null;
            var currentList = currentModel as IList;

            if (currentList == null)
            {
                foreach (Setting setting in currentModel.SettingList)
                {
                    if (setting.IsLeaf)
                    {
                        continue;
                    }

                    model = setting.CommonInternalValue as T;
                    if (model != null)
                    {
                        break;
                    }

                    var ownerModel = setting.CommonInternalValue as IModel;
                    model = ownerModel.Child<T>(depth - 1);
                    if (model != null)
                    {
                        break;
                    }
                }
            }
            else
            {
                foreach (var item in currentList)
                {
                    model = item as T;
                    if (model != null)
                    {
                        break;
                    }

                    var ownerModel = item as IModel;
                    model = ownerModel.Child<T>(depth - 1);
                    if (model != null)
                    {
                        break;
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Only a model without an interceptor can become a root; it gets a new interceptor whose
        /// RootModel is itself, and no owner.
        /// </summary>
        public static T ToRoot<T>(this T model) where T : ModelBase
        {
            if (model.Interceptor != null)
            {
                throw new InvalidOperationException();
            }

            var interceptor = new Interceptor();
            interceptor.RootModel = model;
            model.ActivateSettings(interceptor, null);
            return model;
        }

        public static string JsonSerialize<T>(this T model) where T : ModelBase
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // TypeNameHandling.All writes a type name for every object, which the binder checks on
            // load.
            var settings = new JsonSerializerSettings()
            {
                ContractResolver = new DynamicContractResolver(),
                TypeNameHandling = TypeNameHandling.All
            };
            // Enums are written as names rather than numbers.
            settings.Converters.Add(new MyStringEnumConverter() );
            var text = JsonConvert.SerializeObject(model, Formatting.Indented, settings);
            return text;
        }

        private class Binder : DefaultSerializationBinder
        {
            private Type[] types;

            public Binder(Type[] Types)
            {
                types = Types;
            }

            /// <summary>
            /// A type name that cannot be resolved is reported on the console and bound to null; a
            /// resolved type outside the known set throws JsonSerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type x;
                try
                {
                    x = base.BindToType(assemblyName, typeName);
                }
                catch
                {
                    Console.WriteLine(typeName + " not found.");
                    return null;
                }

                if (x != null && IsKnownType(x) == false)
                {
                    throw new JsonSerializationException(typeName + " is not a design type.");
                }

                return x;
            }

            /// <summary>
            /// Arrays are judged by their element type. Closed generics need a known definition
            /// (Nullable&lt;&gt;, any enumerable type, or a definition that is otherwise known) and
            /// known arguments, so List&lt;int&gt; passes. Primitives, enums, strings and
            /// non-generic value types from the core library, such as DateTime, pass. Anything else
            /// must be assignable to one of the listed types or come from the assembly of one.
            /// </summary>
            private bool IsKnownType(Type type)
            {
                if (type.IsArray)
                {
                    return IsKnownType(type.GetElementType());
                }

                if (type.IsGenericType && type.IsGenericTypeDefinition == false)
                {
                    var definition = type.GetGenericTypeDefinition();
                    bool definitionKnown = definition == typeof(Nullable<>) || typeof(IEnumerable).IsAssignableFrom(type) || IsKnownType(definition);
                    return definitionKnown && type.GetGenericArguments().All(IsKnownType);
                }

                if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                {
                    return true;
                }

                if (type.IsValueType && type.IsGenericType == false && type.Assembly == typeof(object).Assembly)
                {
                    return true;
                }

                return types.Any(t => t.IsAssignableFrom(type) || t.Assembly == type.Assembly);
            }
        }

        /// <summary>
        /// Always returns the newly deserialized object, or null when it is not a T. Its values are
        /// copied into the given model, inside BeginRecall, only when copyEnabled is set and both
        /// have exactly the same runtime type.
        /// </summary>
        public static T JsonDeserialize<T>(this T model, string text, bool copyEnabled = true) where T : ModelBase
        {
            var settings = CreateSerializerSettings(model);

            var result = JsonConvert.DeserializeObject(text, settings);
            var resultModel = result as T;

            if (copyEnabled && model != null && resultModel != null && model.GetType().Equals(resultModel.GetType()))
            {
                using (model.BeginRecall())
                {
                    model.CopyFrom(resultModel);
                }
            }

            return resultModel;
        }

        /// <summary>
        /// This is a special converter that keeps the existing value when an enum value cannot be read.
        /// </summary>
        public class MyStringEnumConverter : Newtonsoft.Json.Converters.StringEnumConverter
        {
            /// <summary>
            /// Any failure reading the enum leaves the property's existing value in place instead
            /// of failing the whole document.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var text = reader.Value;
                try
                {
                    return base.ReadJson(reader, objectType, existingValue, serializer);
                }
                catch(Exception)
                {
                }

                return existingValue;
            }
        }

        private static JsonSerializerSettings CreateSerializerSettings<T>(T model) where T : ModelBase
        {
            // The binder admits only types related to IModel, ModelBase or T, or types defined in
            // their assemblies.
            var settings = new JsonSerializerSettings()
            {
                ContractResolver = new DynamicContractResolver(),
                TypeNameHandling = TypeNameHandling.Auto,
                Binder = new Binder(new[] { typeof(IModel), typeof(ModelBase), typeof(T) }),
                Error = (sender, e) =>
                {
                    // Errors are logged on the selected application of a manager, on the model if
                    // it is an application, or on its application ancestor; otherwise they are
                    // traced. Marking them handled lets reading continue past the faulty member.
                    var app = model as ApplicationBase;
                    ApplicationManager manager = model as ApplicationManager;
                    if (manager != null)
                    {
                        app = manager.SelectedApplication;
                    }
                    if (app == null)
                    {
                        app = model.Ancestor<ApplicationBase>();
                    }
                    if (app != null)
                    {
                        app.Log.Error(e.ErrorContext.Error);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(e.ErrorContext.Error);
                    }
                    e.ErrorContext.Handled = true;
                }
            };

            settings.Converters.Add(new MyStringEnumConverter());

            return settings;
        }

        /// <summary>
        /// Trims from the end, then appends default-constructed items until Count equals size; a
        /// negative size empties the collection.
        /// </summary>
        public static void Resize<T>(this ModelCollection<T> collection, int size) where T : ModelBase, new()
        {
            while (collection.Count > size)
            {
                collection.RemoveAt(collection.Count - 1);
            }

            while (collection.Count < size)
            {
                collection.Add(new T());
            }
        }
    }
}
