/*
 * Provides a string-keyed object bag and the per-user application settings model with its file
 * storage. Storage returns null for a missing key and overwrites on assignment. Data exposes the
 * same dictionary, so changes made through it are seen by the indexer. LocalSettings keeps each
 * option in a Setting object behind a plain property, and Save and Recall move the whole model to
 * and from a JSON text file under the user's local application data folder.
 */
using System;
using System.Collections.Generic;

namespace SignalStudio
{
    public class Storage
    {
        public Storage()
        {
        }

        public IDictionary<string, object> Data
        {
            get { return dict; }
        }

        private Dictionary<string, object> dict = new Dictionary<string, object>();

        /// <summary>
        /// A missing key and a key stored with null both read as null. A null key throws from the
        /// dictionary.
        /// </summary>
        public virtual object this[string key]
        {
            get
            {
                object value;
                if (!dict.TryGetValue(key, out value))
                {
                    return null;
                }
                return value;
            }
            set
            {
                dict[key] = value;
            }
        }
    }

    public class LocalSettings : ModelBase
    {
        /// <summary>
        /// The working directory is captured once, at construction. The file sits in a fixed
        /// subfolder under local application data, in a folder named by the ModelNumber application
        /// setting, or by a default when that setting is absent. The file is named after the
        /// runtime type, so a derived class gets its own file.
        /// </summary>
        public LocalSettings()
        {
            WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
            string FolderName = System.Configuration.ConfigurationManager.AppSettings.Get("ModelNumber");    
            FolderName = FolderName ?? "N7614B";
            FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                string.Format("Keysight\\Signal Studio\\{0}\\{1}.txt", FolderName, GetType().Name));
        }


        [Newtonsoft.Json.JsonIgnore]
        public string FileName { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string WorkingDirectory { get; private set; }

        /// <summary>
        /// Each Setting field carries the stored value under its name, starting at the default
        /// shown. The property next to it only reads and writes that Setting's Value.
        /// </summary>
        public StringSetting SettingsFileDirectorySetting = new StringSetting("SettingsFileDirectory").Init(string.Empty);
        public string SettingsFileDirectory
        {
            get { return SettingsFileDirectorySetting.Value; }
            set { SettingsFileDirectorySetting.Value = value; }
        }


        public StringSetting WavefomrFileDirectorySetting = new StringSetting("WavefomrFileDirectory").Init(string.Empty);
        public string WavefomrFileDirectory
        {
            get { return WavefomrFileDirectorySetting.Value; }
            set { WavefomrFileDirectorySetting.Value = value; }
        }

        public StringSetting DumpFileDiretorySetting = new StringSetting("DumpFileDiretory").Init(".\\Dump\\");
        public string DumpFileDiretory
        {
            get { return DumpFileDiretorySetting.Value; }
            set { DumpFileDiretorySetting.Value = value; }
        }

        public StringSetting MatlabStartupDiretorySetting = new StringSetting("MatlabStartupDiretory").Init(string.Empty);
        public string MatlabStartupDiretory
        {
            get { return MatlabStartupDiretorySetting.Value; }
            set { MatlabStartupDiretorySetting.Value = value; }
        }

        public StringSetting MatlabCurrentFolderSetting = new StringSetting("MatlabCurrentFolder").Init(string.Empty);
        public string MatlabCurrentFolder
        {
            get { return MatlabCurrentFolderSetting.Value; }
            set { MatlabCurrentFolderSetting.Value = value; }
        }

        public DoubleSetting TimeoutSetting = new DoubleSetting("Timeout").Init(12.0);
        public double Timeout
        {
            get { return TimeoutSetting.Value; }
            set { TimeoutSetting.Value = value; }
        }

        public Int32Setting MatlabProcessIdSetting = new Int32Setting("MatlabProcessId").Init(0);
        public int MatlabProcessId
        {
            get { return MatlabProcessIdSetting.Value; }
            set { MatlabProcessIdSetting.Value = value; }
        }

        private const int MAX_COUNT = 10;


        /// <summary>
        /// Creates the folder if needed and writes the serialized model. Any exception is
        /// swallowed, so a failed save is silent.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(FileName))
            {
                return;
            }
            try
            {
                StaticMethods.CreateDirectory(System.IO.Path.GetDirectoryName(FileName));
                string text = this.JsonSerialize<LocalSettings>();
                System.IO.File.WriteAllText(FileName, text);
            }
            catch
            { }
        }

        /// <summary>
        /// Does nothing when there is no file name or file. Otherwise it reads the file and
        /// deserializes it into this instance, passing true as the second argument, and swallows
        /// any read or parse exception.
        /// </summary>
        public void Recall()
        {
            if (string.IsNullOrEmpty(FileName) || !System.IO.File.Exists(FileName))
            {
                return;
            }
            try
            {
                string text = System.IO.File.ReadAllText(FileName);
                this.JsonDeserialize<LocalSettings>(text, true);
            }
            catch
            { }
        }

        /// <summary>
        /// Left empty, so a change to one of these settings adjusts no other setting here.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
        }
    }
}
