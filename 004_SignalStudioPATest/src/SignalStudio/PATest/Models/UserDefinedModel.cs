/*
 * Holds the persistent settings for a user-defined step that works with files: a hidden
 * command-line string edited through a file-open editor, the file format, and three waveform
 * names. Each setting is exposed through a property that reads and writes its Value. The visible
 * settings share one category and are ordered by their display indices.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using c = SignalStudio.Constants;


namespace SignalStudio.PATest.Models
{
    public class UserDefinedModel : ModelBase
    {
        const string cat = "Input and Output Files";

        #region Setting 

        public StringSetting CommandLineSetting = new StringSetting("CommandLine").Init(string.Empty).Text("CommandLine", "").Editor(new OpenFileEditor()).DisplayIndex(10).Visible(false);
        public string CommandLine
        {
            get { return CommandLineSetting.Value; }
            set { CommandLineSetting.Value = value; }
        }

        /// <summary>
        /// ValidValues limits the choice to CsvOrText, Double and Single, with CsvOrText as the
        /// default.
        /// </summary>
        EnumSetting<FileTypeEnum> FileTypeSetting = new EnumSetting<FileTypeEnum>("FileType").Init(FileTypeEnum.CsvOrText).ValidValues(FileTypeEnum.CsvOrText, FileTypeEnum.Double, FileTypeEnum.Single).Text("File Type", cat, "").DisplayIndex(20);
        public FileTypeEnum FileType
        {
            get { return FileTypeSetting.Value; }
            set { FileTypeSetting.Value = value; }
        }

        /// <summary>
        /// The three waveform names default to "Captured", "Reference" and "Predistorted". Their
        /// property names match constants in VariableInfo.
        /// </summary>
        public StringSetting CapturedWaveformSetting = new StringSetting("CapturedWaveform").Init("Captured").Text("Captured", cat, "").DisplayIndex(30);
        public string CapturedWaveform
        {
            get { return CapturedWaveformSetting.Value; }
            set { CapturedWaveformSetting.Value = value; }
        }

        public StringSetting ReferenceWaveformSetting = new StringSetting("ReferenceWaveform").Init("Reference").Text("Reference", cat, "").DisplayIndex(40);
        public string ReferenceWaveform
        {
            get { return ReferenceWaveformSetting.Value; }
            set { ReferenceWaveformSetting.Value = value; }
        }

        public StringSetting PredistortedWaveformSetting = new StringSetting("PredistortedWaveform").Init("Predistorted").Text("Predistorted", cat, "").DisplayIndex(50);
        public string PredistortedWaveform
        {
            get { return PredistortedWaveformSetting.Value; }
            set { PredistortedWaveformSetting.Value = value; }
        }
        #endregion
    }
}
