/*
 * Limits JSON serialization to writable properties whose type is a value type, string or IModel,
 * and skips any property whose type derives from Setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class DynamicContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = base.CreateProperties(type, memberSerialization);
            // A read-only int property is dropped, and so is a writable List<int> property, since
            // it is neither a value type, a string nor an IModel.
            var item = (from p in props
                        where p.Writable && !p.PropertyType.IsSubclassOf(typeof(Setting)) && (p.PropertyType.IsValueType || (p.PropertyType == typeof(string)) || typeof(IModel).IsAssignableFrom(p.PropertyType))
                        select p).ToList();
            return item;
        }
    }
}
