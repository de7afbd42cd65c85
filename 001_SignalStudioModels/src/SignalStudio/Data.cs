/*
 * Wraps a signal array or a protected waveform file in a handle that can be serialized as a data
 * contract, carrying an id, a name, a file name and a dictionary of metadata. Before writing, the
 * serialization hooks record each metadata value's runtime type name. After reading, they turn
 * numbers that came back as int or Decimal into double or float again when the recorded name says
 * so. CopyFrom fills one handle from another. The Save methods check the DataFormat metadata entry
 * first: protected handles are copied from their source file, and unprotected CSV handles are
 * written from the in-memory array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;

namespace SignalStudio
{
    [DataContract(Namespace = "http://schemas.keysight.example/signalstudio")]
    public class DataHandle : IDataHandle
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsByRef { get; set; }

        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Only code in this assembly can set this, and it decides which save is allowed: protected
        /// handles go through SaveChiperFile, unprotected ones only through SaveToCsvFile.
        /// </summary>
        [DataMember]
        public bool IsProtected { get; internal set; }

        /// <summary>
        /// This is not a data member, so the array itself is never serialized; it only moves
        /// through CopyFrom or assignment inside this assembly.
        /// </summary>
        internal Array InternalData { get; set; }

        [DataMember]
        public Dictionary<string, object> MetaData { get; private set; }

        /// <summary>
        /// OnSerializing rebuilds this from MetaData and OnDeserialized reads it back, so any value
        /// set here before serializing is overwritten.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> TypeNames { get; set; }
        
        public DataHandle()
        {
            // Data contract deserialization doesn't run this constructor, which is why the hooks
            // and GetDataFormat still check MetaData for null.
            MetaData = new Dictionary<string, object>();
        }

        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            if (MetaData != null)
            {
                // A null value is recorded as the text "null"; for example, {"Rate": 1.5} gives
                // {"Rate": "System.Double"}.
                TypeNames = MetaData.ToDictionary(x => x.Key,
                    x => x.Value == null ? "null" : x.Value.GetType().FullName);
            }
        }
        
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (MetaData == null || TypeNames == null)
            {
                return;
            }

            // Changes are gathered here and applied after the loop, because assigning to a
            // dictionary while enumerating it throws.
            var temporaryList = new List<KeyValuePair<string, object>>();

            foreach (var pair in MetaData)
            {
                string typeName;

                if (pair.Value != null && TypeNames.TryGetValue(pair.Key, out typeName))
                {
                    var type = pair.Value.GetType();

                    // Only int and Decimal values are re-typed. For example, a double 2.0 that was
                    // read back as int 2 becomes 2.0 again when "System.Double" was recorded.
                    // Other recorded names leave the value as read.
                    if (type == typeof(int) || type == typeof(Decimal))
                    {
                        if (typeName == "System.Double")
                        {
                            var value = Convert.ToDouble(pair.Value);
                            temporaryList.Add(new KeyValuePair<string, object>(pair.Key, value));
                        }

                        if (typeName == "System.Single")
                        {
                            var value = Convert.ToSingle(pair.Value);
                            temporaryList.Add(new KeyValuePair<string, object>(pair.Key, value));
                        }
                    }
                }
            }

            foreach (var pair in temporaryList)
            {
                MetaData[pair.Key] = pair.Value;
            }
        }
        
        public Array GetDataArray()
        {
            return InternalData;
        }

        public void CopyFrom(IDataHandle dataHandle)
        {
            // wrapper is null when the source is another IDataHandle implementation. In that case
            // only Id, IsProtected, the array and the metadata are taken, and Name, IsByRef and
            // FileName keep their current values.
            var wrapper = dataHandle as DataHandle;

            Id = dataHandle.Id;
            IsProtected = dataHandle.IsProtected;
            InternalData = dataHandle.GetDataArray();

            if (wrapper != null)
            {
                InternalData = wrapper.InternalData;

                Name = wrapper.Name;
                IsByRef = wrapper.IsByRef;
                FileName = wrapper.FileName;
            }

            // Existing metadata is discarded first. Only non-null strings and primitive values are
            // copied; Decimal is not primitive, so an entry holding 1.5m is dropped, as are nulls
            // and other objects.
            MetaData.Clear();

            foreach (var pair in dataHandle.MetaData)
            {
                if (pair.Value != null)
                {
                    if (pair.Value.GetType() == typeof(string) ||
                        pair.Value.GetType().IsPrimitive)
                    {
                        MetaData[pair.Key] = pair.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Each Load method throws NotImplementedException whatever path it is given.
        /// </summary>
        public void LoadFromWfmFile(string filePath)
        {
            throw new NotImplementedException("LoadFromWfmFile not support.");
        }

        public void LoadFromCsvxFile(string filePath)
        {
            throw new NotImplementedException("LoadFromCsvxFile not support.");
        }

        public void LoadFromBinxFile(string filePath)
        {
            throw new NotImplementedException("LoadFromBinxFile not support.");
        }

        public void LoadFromCsvFile(string filePath)
        {
            throw new NotImplementedException("LoadFromCsvFile not support.");
        }

        /// <summary>
        /// These are the accepted values of the "DataFormat" metadata entry, one per save method.
        /// The comparison is case-sensitive, so "wfm" is rejected.
        /// </summary>
        class ConstantKeys
        {
            public const string WfmFormat = "WFM";

            public const string BinxFormat = "BINX";

            public const string CsvxFormat = "CSVX";

            public const string CsvFormat = "CSV";
        }

        private string GetDataFormat()
        {
            var value = default(object);

            // Returns the empty string when the entry is missing or isn't a string, and every save
            // method treats that as unsupported.
            if (MetaData != null && MetaData.TryGetValue("DataFormat", out value) && value is string)
            {
                return value as string;
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Saves a protected handle by copying its source file rather than writing InternalData.
        /// </summary>
        private void SaveChiperFile(string filePath)
        {
            if (!IsProtected)
            {
                throw new NotSupportedException("Not protected file can not be saved by current method. ");
            }

            // If the source file doesn't exist, nothing is written and no error is raised.
            if (System.IO.File.Exists(FileName))
            {
                // Both paths are resolved to full paths and compared ignoring case, so saving onto
                // the source file itself does nothing instead of deleting it before the copy.
                if (string.Equals(System.IO.Path.GetFullPath(FileName), System.IO.Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // File.Copy without overwrite throws when the target exists, so the target is
                // deleted first.
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }

                System.IO.File.Copy(FileName, filePath);
            }
        }
        
        public void SaveToWfmFile(string filePath)
        {
            var dataFormat = GetDataFormat();

            // The Wfm, Csvx and Binx saves differ only in the format they accept; each then goes
            // through SaveChiperFile, which also rejects unprotected handles.
            if (string.IsNullOrEmpty(dataFormat) || string.Compare(dataFormat, ConstantKeys.WfmFormat) != 0)
            {
                throw new NotImplementedException("SaveToWfmFile not support.");
            }

            SaveChiperFile(filePath);
        }

        public void SaveToCsvxFile(string filePath)
        {
            var dataFormat = GetDataFormat();

            if (string.IsNullOrEmpty(dataFormat) || string.Compare(dataFormat, ConstantKeys.CsvxFormat) != 0)
            {
                throw new NotImplementedException("SaveToCsvxFile not support.");
            }

            SaveChiperFile(filePath);
        }

        public void SaveToBinxFile(string filePath)
        {
            var dataFormat = GetDataFormat();

            if (string.IsNullOrEmpty(dataFormat) || string.Compare(dataFormat, ConstantKeys.BinxFormat) != 0)
            {
                throw new NotImplementedException("SaveToBinxFile not support.");
            }

            SaveChiperFile(filePath);
        }

        public void SaveToCsvFile(string filePath)
        {
            // This is the only save that accepts an unprotected handle and the only one that
            // refuses a protected one.
            if (IsProtected)
            {
                throw new NotSupportedException("Protected file can not be saved by SaveToCsvFile. ");
            }

            var dataFormat = GetDataFormat();

            if (string.IsNullOrEmpty(dataFormat) || string.Compare(dataFormat, ConstantKeys.CsvFormat) != 0)
            {
                throw new NotImplementedException("SaveToCsvFile not support.");
            }

            var text = string.Empty;

            // The checks don't stop at a match, so the last matching element type decides. An
            // array of any other element type, or a null array, leaves text empty, and an empty
            // file is written.
            if (InternalData is IEnumerable<double>)
            {
                var source = (InternalData as IEnumerable<double>);
                text = source.ToCsv();
            }

            if (InternalData is IEnumerable<float>)
            {
                var source = (InternalData as IEnumerable<float>);
                text = source.ToCsv();
            }

            if (InternalData is IEnumerable<int>)
            {
                var source = (InternalData as IEnumerable<int>);
                text = source.ToCsv();
            }

            if (InternalData is IEnumerable<Complex>)
            {
                var source = (InternalData as IEnumerable<Complex>);
                text = source.ToCsv();
            }

            if (InternalData is IEnumerable<ComplexF>)
            {
                var source = (InternalData as IEnumerable<ComplexF>);
                text = source.ToCsv();
            }

            // With no path, the text is built but nothing is written and no error is raised.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }

            System.IO.File.WriteAllText(filePath, text);
        }
    }
}
