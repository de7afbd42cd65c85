/*
 * Carries a call as JSON bytes: a path, an argument list, the argument type names and a return
 * value, all written and read by one shared DataContractJsonSerializer. Before writing,
 * OnSerializing records each argument's runtime type name. After reading, OnDeserialized uses
 * those names to turn int or Decimal arguments back into double. Serialize and Deserialize convert
 * between an instance and a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace SignalStudio
{
    /// <summary>
    /// Lets DataHandle and ArrayWrapper values appear in the object-typed ArgumentList and
    /// ReturnValue and be read back as those types.
    /// </summary>
    [KnownType(typeof(DataHandle))]
    [KnownType(typeof(ArrayWrapper))]
    [DataContract(Namespace = "http://schemas.keysight.example/signalstudio")]
    internal class MarshaledData
    {
        /// <summary>
        /// Created once for the type and shared by every instance.
        /// </summary>
        static DataContractJsonSerializer serializer =
            new DataContractJsonSerializer(typeof(MarshaledData));

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public List<object> ArgumentList { get; set; }

        [DataMember]
        public List<string> TypeNames { get; set; }

        [DataMember]
        public object ReturnValue { get; set; }
        
        public MarshaledData()
        {
            Path = string.Empty;
            ArgumentList = new List<object>();
        }
        
        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            if (ArgumentList != null)
            {
                // Each position matches ArgumentList, with "null" recorded for null entries.
                TypeNames = ArgumentList.Select(x => x == null ? "null" : x.GetType().FullName).ToList();
            }
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (ArgumentList == null || TypeNames == null)
            {
                return;
            }

            // If the two lists differ in length, positions can't be matched, so no argument is
            // converted.
            if (ArgumentList.Count != TypeNames.Count)
            {
                return;
            }

            for (int i = 0; i < ArgumentList.Count; i++)
            {
                if (ArgumentList[i] != null)
                {
                    var type = ArgumentList[i].GetType();

                    // Only conversion to double happens here. For example, an argument 3.0 read
                    // back as int 3 becomes 3.0 again when "System.Double" was recorded.
                    // ReturnValue gets no such conversion.
                    if (type == typeof(int) || type == typeof(Decimal))
                    {
                        if (TypeNames[i] == "System.Double")
                        {
                            var value = Convert.ToDouble(ArgumentList[i]);
                            ArgumentList[i] = value;
                        }
                    }
                }
            }
        }

        public byte[] Serialize()
        {
            var array = default(byte[]);

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);

                stream.Flush();

                array = stream.ToArray();
            }
            
            return array;
        }

        public static MarshaledData Deserialize(byte[] array)
        {
            if (array == null || array.Length == 0)
            {
                // Null or empty input yields a fresh instance with an empty path and argument list
                // rather than null.
                return new MarshaledData();
            }

            using (var stream = new MemoryStream(array))
            {
                var data = serializer.ReadObject(stream) as MarshaledData;

                return data;
            }
        }
    }
}
