/*
 * Converts models to and from JSON in one of two ways. With UseNewtonSoft set, Json.NET does the
 * work using embedded type names, a custom contract resolver and a string enum converter, plus the
 * known-types binder when reading. Otherwise the class builds the JSON tree itself: each object
 * gets a "$type" name from the activator, model settings and plain properties become members, and
 * lists become "$values" arrays. Reading looks up "$type" and creates or reuses the object,
 * updating nested objects and list elements in place when the existing instance has exactly the
 * recorded type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SignalStudio.Models
{
    public class JsonSerializer
    {
        /// <summary>
        /// The binder is built around the activator present at construction, so assigning Activator
        /// later does not change the binder.
        /// </summary>
        public KnownTypesBinder Binder { get; private set; }
        public ModelActivator Activator { get; set; }
        /// <summary>
        /// When true, leaf settings are written only if their BuildTree flag is set, and leaf
        /// properties of plain objects are not written at all. Nested objects are written either
        /// way.
        /// </summary>
        public bool TreeMode { get; set; }
        public bool UseNewtonSoft { get; set; }
        public bool NotifyEnabled { get; set; }

        public JsonSerializer()
        {
            this.Activator = new ModelActivator();
            this.Binder = new KnownTypesBinder(this.Activator);
        }

        public virtual string Serialize(object model)
        {
            if (this.UseNewtonSoft)
            {
                // TypeNameHandling.All writes a type name for every object and collection,
                // including the root.
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    ContractResolver = new DynamicContractResolver(),
                    TypeNameHandling = TypeNameHandling.All
                };
                settings.Converters.Add(new Extensions.MyStringEnumConverter());
                string text = JsonConvert.SerializeObject(model, Formatting.Indented, settings);
                return text;
            }
            var jObject = this.SerializeObject(model);
            return jObject.ToString();
        }

        public virtual JObject SerializeObject(object value)
        {
            if (this.UseNewtonSoft)
            {
                // In Json.NET mode the tree is made by writing text and parsing it back, so the
                // root must serialize to a JSON object for JObject.Parse to accept it.
                var f = this.Serialize(value);
                var tmp = JObject.Parse(f);
                return tmp;
            }
            JObject jObject = null;

            // Lists are checked first, so an object that is both a model and an IList is written
            // as a collection. Null input yields null.
            var collection = value as IList;
            if (collection != null)
            {
                jObject = DoSerializeCollection(collection);
                return jObject;
            }
            var model = value as object;
            if (model != null)
            {
                jObject = DoSerializeModel(model);
                return jObject;
            }
            return null;
        }

        protected virtual JObject DoSerializeModel(object model)
        {
            JObject jObject = new JObject();
            // The type name is written so the reading side can create the right instance before it
            // fills the members.
            jObject["$type"] = this.Activator.BindToName(model);
            var modelbase = model as ModelBase;
            if (modelbase != null)
            {
                var settings = modelbase.GetSettings();
                for (int i = 0; i < settings.Count; i++)
                {
                    var setting = settings[i];
                    var opt = this.TreeMode;
                    // Settings not marked Serializable are skipped entirely.
                    if (setting.Serializable == true)
                    {
                        if (setting.IsLeaf == true)
                        {
                            if (opt == false || setting.BuildTree == true)
                            {
                                // The visitor is given jObject and writes the leaf setting's value
                                // into it itself.
                                var visitor = new GetValueVisitor(jObject);
                                setting.Visit(visitor);
                            }
                        }
                        else
                        {
                            // Non-leaf settings hold objects or lists and are written recursively
                            // under the setting name, whatever TreeMode says.
                            jObject[setting.Name] = SerializeObject(setting.CommonValue);
                        }
                    }
                }
            }
            else
            {
                // Plain objects are described by the cached property list of the type that
                // ModelActivator.GetOriginType returns.
                var item = TypeCache.GetItem(ModelActivator.GetOriginType(model.GetType()));
                foreach (var prop in item.PropertyItems)
                {
                    var opt = this.TreeMode;
                    if (prop.IsIndexer)
                    {
                        // Indexers need arguments to read, so they are skipped.
                        continue;
                    }
                    if (prop.IsLeaf == true)
                    {
                        if (opt == false)
                        {
                            var type = prop.Property.PropertyType;
                            var value = prop.GetValue(model);
                            // Null values are left out instead of being written as JSON null.
                            if (value != null)
                            {
                                var key = prop.Property.Name;
                                if (type == typeof(bool))
                                {
                                    jObject[key] = (bool)value;
                                }
                                else if (type.IsEnum)
                                {
                                    // Enums are written by name. Types not listed here fall back
                                    // to ToString, and the reading side does not parse those back.
                                    jObject[key] = value.ToString();
                                }
                                else if (type == typeof(string))
                                {
                                    jObject[key] = (string)value;
                                }
                                else if (type == typeof(int))
                                {
                                    jObject[key] = (int)value;
                                }
                                else if (type == typeof(long))
                                {
                                    jObject[key] = (long)value;
                                }
                                else if (type == typeof(double))
                                {
                                    jObject[key] = (double)value;
                                }
                                else
                                {
                                    jObject[key] = value.ToString();
                                }
                            }
                        }
                    }
                    else
                    {
                        var value = prop.GetValue(model);
                        jObject[prop.Property.Name] = this.SerializeObject(value);
                    }
                }
            }
            return jObject;
        }

        protected virtual JObject DoSerializeCollection(IList collection)
        {
            JObject k = new JObject();
            k["$type"] = this.Activator.BindToName(collection);
            JArray jArray = new JArray();
            k["$values"] = jArray;
            for (int i = 0; i < collection.Count; i++)
            {
                var item = collection[i];
                // Null elements are left out, so the array can be shorter than the list, with
                // later elements moved up. Index-based reading keeps that shifted order.
                var model = item as object;
                if (model != null)
                {
                    var objectJson = this.SerializeObject(model);
                    jArray.Add(objectJson);
                }
            }
            return k;
        }

        public virtual object Deserialize(string text, object target = null)
        {
            if (this.UseNewtonSoft)
            {
                // The error handler in these settings logs and suppresses member errors, so partly
                // broken text still yields an object.
                var settings = CreateSerializerSettings(this.Binder, target);
                var tmp = JsonConvert.DeserializeObject(text, settings);
                var model = target as ModelBase;
                // When target is a model of the same runtime type, the newly read model is copied
                // into it inside a BeginRecall scope. The return value is still the new instance,
                // not target.
                if (model != null && tmp != null && model.GetType().Equals(tmp.GetType()))
                {
                    var stepmodel = tmp as ModelBase;
                    using (model.BeginRecall())
                    {
                        model.CopyFrom(stepmodel);
                    }
                }
                return tmp;
            }
            // This path ignores target. It returns a new object, or null when the root has no
            // usable "$type".
            var jObject = JObject.Parse(text);
            return this.DeserializeObject(jObject);

        }

        private static JsonSerializerSettings CreateSerializerSettings(KnownTypesBinder binder, object model)
        {
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new DynamicContractResolver(),
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = binder,
                Error = delegate (object sender, ErrorEventArgs e)
                {
                    // The log is searched for in this order: the target if it is an application,
                    // the selected application of an application manager, then the nearest
                    // application ancestor of a model.
                    var app = (model as ApplicationBase);
                    var appman = model as ApplicationManager;
                    if (appman != null)
                    {
                        app = appman.SelectedApplication;
                    }
                    var mobel = model as ModelBase;
                    if (app == null && mobel != null)
                    {
                        app = mobel.Ancestor<ApplicationBase>();
                    }
                    if (app != null)
                    {
                        app.Log.Error(e.ErrorContext.Error);
                    }
                    // Marking the error handled lets Json.NET skip the failing member and carry
                    // on, whether or not it was logged.
                    e.ErrorContext.Handled = true;
                }
            };
            jsonSerializerSettings.Converters.Add(new Extensions.MyStringEnumConverter());
            return jsonSerializerSettings;
        }

        public object DeserializeObject(JToken jObject)
        {
            if (jObject == null)
            {
                return null;
            }
            // A token with no "$type" value token cannot be typed, so it gives null instead of an
            // object.
            var jType = jObject["$type"];
            var jValue = jType as JValue;
            if (jValue == null)
            {
                return null;
            }
            var typeName = jValue.Value as string;
            var instance = this.Activator.CreateInstance(typeName);

            // Collections are filled by DoDeserializeCollection and every other instance by
            // DoDeserializeModel. A null instance gives null.
            var collection = instance as IList;
            if (collection != null)
            {
                DoDeserializeCollection(collection, jObject);
                return instance;
            }
            var model = instance as object;
            if (model != null)
            {
                DoDeserializeModel(model, jObject);
                return instance;
            }
            return null;
        }

        public virtual bool DeserializeToExistObject(JToken jObject, object existObject)
        {
            bool b = false;
            if (existObject != null)
            {
                var jType = jObject["$type"];
                var jValue = jType as JValue;
                if (jValue != null)
                {
                    var typeName = jValue.Value as string;
                    var type = this.Activator.BindToType(typeName);
                    // Only an exact type match counts. A subclass or a different type returns
                    // false, so the caller creates a new instance instead.
                    if (existObject.GetType() == type)
                    {
                        var collection = existObject as IList;
                        var model = existObject as object;
                        if (collection != null)
                        {
                            this.DoDeserializeCollection(collection, jObject);
                            b = true;
                        }
                        else
                        {
                            if (model != null)
                            {
                                this.DoDeserializeModel(model, jObject);
                                b = true;
                            }
                        }
                    }
                }
            }
            return b;
        }

        public virtual void DoDeserializeModel(object model, JToken jObject)
        {
            SignalStudio.ModelBase modelbase = model as SignalStudio.ModelBase;
            if (modelbase != null)
            {
                var item = TypeCache.GetItem(model.GetType());
                // Members are applied in document order, and names with no matching setting are
                // ignored.
                var jPropertys = jObject.Children();
                foreach (var jValue in jPropertys)
                {
                    var jItem = jValue as JProperty;
                    SignalStudio.Setting setting;
                    if (modelbase.SettingDictionary().TryGetValue(jItem.Name, out setting))
                    {
                        this.UpdateSetting(jItem.Value, setting);
                    }
                }
            }
            else if (model != null)
            {
                var item = TypeCache.GetItem(model.GetType());
                var jPropertys = jObject.Children();
                foreach (var jValue in jPropertys)
                {
                    var jProperty = jValue as JProperty;
                    // For plain objects, JSON members are matched to cached properties by name,
                    // and unmatched names are ignored.
                    var pi = item.GetPropertyItem(jProperty.Name);
                    if (pi != null)
                    {
                        this.UpdateSetting(jProperty.Value, model, pi);
                    }
                }
            }
        }

        protected virtual void UpdateSetting(JToken token, object model, PropertyItem setting)
        {
            if (setting.IsLeaf == true)
            {
                if (setting.Property.PropertyType.IsEnum)
                {
                    // An unknown enum name is swallowed and the property keeps its old value.
                    var text = token.Value<string>();
                    var type = setting.Property.PropertyType;
                    try
                    {
                        setting.SetValue(model, Enum.Parse(type, text));
                    }
                    catch (System.Exception)
                    { }
                }
                else if (setting.Property.PropertyType == typeof(bool))
                {
                    setting.SetValue(model, token.Value<bool>());
                    return;
                }
                else if (setting.Property.PropertyType == typeof(string))
                {
                    setting.SetValue(model, token.Value<string>());
                    return;
                }
                else if (setting.Property.PropertyType == typeof(int))
                {
                    setting.SetValue(model, token.Value<int>());
                    return;
                }
                else if (setting.Property.PropertyType == typeof(long))
                {
                    setting.SetValue(model, token.Value<long>());
                    return;
                }
                else if (setting.Property.PropertyType == typeof(double))
                {
                    // Leaf types other than enum, bool, string, int, long and double are not read
                    // back.
                    setting.SetValue(model, token.Value<double>());
                    return;
                }
            }
            else
            {
                // A token that is not an object, such as JSON null, leaves the nested value
                // unchanged.
                var jObject = token as JObject;
                if (jObject != null)
                {
                    var value = setting.GetValue(model);
                    // The existing nested object is updated in place when its type matches.
                    // Otherwise a new one is created from the token and assigned, and it is null
                    // if the token has no usable "$type".
                    bool b = DeserializeToExistObject(jObject, value);
                    if (b == false)
                    {
                        setting.SetValue(model, DeserializeObject(jObject));
                    }
                }
            }
        }

        protected virtual void UpdateSetting(JToken token, Setting setting)
        {
            if (setting.IsLeaf == true)
            {
                // The visitor reads the token into the leaf setting according to the setting's
                // value type.
                var visitor = new SetValueVisitor(token);
                setting.Visit(visitor);
            }
            else
            {
                var jObject = token as JObject;
                if (jObject != null)
                {
                    var value = setting.CommonValue;
                    var exist = this.DeserializeToExistObject(jObject, value);
                    if (exist == false)
                    {
                        // The value is replaced only when it could not be updated in place.
                        setting.CommonValue = this.DeserializeObject(jObject);
                    }
                }
            }
        }

        public virtual void DoDeserializeCollection(System.Collections.IList collection, JToken jObject)
        {
            // Without "$values", the collection is left as it is.
            var jArray = jObject["$values"] as JArray;
            if (jArray == null)
            {
                return;
            }
            // Example: a list of 5 with an array of 3 updates items 0 to 2 and then removes the
            // last 2. A list of 3 with an array of 5 updates all 3 and appends 2.
            int j = Math.Min(jArray.Count, collection.Count);
            int i = 0;
            for (; i < j; i++)
            {
                var jValue = jArray[i] as JObject;
                var item = collection[i];
                var b = this.DeserializeToExistObject(jValue, item);
                if (b == false)
                {
                    // An element of a different type is replaced at the same index by a newly
                    // created one.
                    collection[i] = this.DeserializeObject(jValue);
                }
            }
            for (; i < jArray.Count; i++)
            {
                collection.Add(this.DeserializeObject(jArray[i] as JObject));
            }
            while (i < collection.Count)
            {
                // Here i equals the array length, so trailing items are removed from the end until
                // the counts match.
                collection.RemoveAt(collection.Count - 1);
            }
        }
    }
}
