/*
 * Carries an Array together with a name and a by-ref flag for data-contract serialization;
 * InternalData has no DataMember attribute, so the serializer leaves the array itself out.
 */
using System;
using System.Runtime.Serialization;

namespace SignalStudio
{
    [DataContract(Namespace = "http://schemas.keysight.com/signalstudio")]
    class ArrayWrapper
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsByRef { get; set; }

        public Array InternalData { get; set; }

        public ArrayWrapper()
        {
        }

        public ArrayWrapper(Array array)
        {
            this.InternalData = array;
        }
    }
}
