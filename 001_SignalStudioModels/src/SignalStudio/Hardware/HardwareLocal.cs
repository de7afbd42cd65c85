/*
 * Keeps a local address table and persists it as JSON at FileName. Save creates the target
 * directory, serializes the model and writes the file; Recall reads the file back and deserializes
 * it into this instance. Both do nothing when FileName is empty, and both discard any exception,
 * so a failed save or load leaves no trace.
 */
namespace SignalStudio.Hardware
{
    using System.IO;
    using Newtonsoft.Json;

    [System.Reflection.Obfuscation(Exclude = true)]
    public class HardwareLocalSettings : ModelBase
    {
        #region Settings
        /// <summary>
        /// Excluded from JSON, so the path is not written into the file it names and must be set
        /// again on a new instance before Recall.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }

        public Setting<ModelCollection<ListModel<TextModel>>> AddressTableSetting = 
            CreateModelSetting<HardwareLocalSettings, ModelCollection<ListModel<TextModel>>>(x => x.AddressTable)
            .Init(new ModelCollection<ListModel<TextModel>>());
        public ModelCollection<ListModel<TextModel>> AddressTable
        {
            get { return AddressTableSetting.Value; }
            set { AddressTableSetting.Value = value; }
        }
        #endregion
        public HardwareLocalSettings()
        {
            this.ToRoot();
        }
        public void Save()
        {
            if (string.IsNullOrEmpty(FileName))
                return;

            try
            {
                // create directory if not exist
                StaticMethods.CreateDirectory(Path.GetDirectoryName(FileName));
                var json = this.JsonSerialize();
                File.WriteAllText(FileName, json);
            }
            catch
            {
            }
        }
        public void Recall()
        {
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                return;

            try
            {
                var json = File.ReadAllText(FileName);
                this.JsonDeserialize(json, true);
            }
            catch
            { }
        }
    }
}
