/*
 * Adapts the model activator to Json.NET's type binding. On reading, the type and assembly names
 * are joined as "type, assembly" and resolved by the activator. On writing, it gives the short
 * assembly name and the full type name of the runtime type.
 */
using Newtonsoft.Json.Serialization;
using System;

namespace SignalStudio.Models
{
    public class KnownTypesBinder : ISerializationBinder
    {
        public bool TreeMode { get; set; }
        public ModelActivator Activator { get; private set; }

        public KnownTypesBinder(ModelActivator activator)
        {
            this.Activator = activator;
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            var fullname = string.Format("{0}, {1}", typeName, assemblyName);
            return this.Activator.BindToType(fullname);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.GetName().Name;
            typeName = serializedType.FullName;
        }
    }
}
