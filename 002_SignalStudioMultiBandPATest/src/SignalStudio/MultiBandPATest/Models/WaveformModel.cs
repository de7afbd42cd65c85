/*
 * Holds the waveform-source settings of the multi-band PA test application and keeps them
 * consistent with each other. The constructor builds every setting with its default, display text,
 * converter and editor, and fills the shared table of preloaded waveform files once. Each public
 * property only forwards to its setting's Value, so the settings are the single store of state.
 * Couple runs after a setting changes or during a recall. It resets read-only flags, visibility,
 * file dialogs and marker choices for the current waveform type, loads the chosen file through
 * CoupleFile or ReadUserDefinedWaveform, and ends by deriving the time duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms.Design;
using Caliburn.Micro;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio.Engine;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// Couple overrides the base method and receives the setting that triggered it. It compares
    /// that setting by reference against the fields below to decide which steps to run.
    /// </summary>
    public class WaveformModel : ModelBase
    {
        #region Categories
        private const string catWaveform = "1. Basic";
        private const string catPP = "2. Processing";
        private const string catMarker = "3. Marker";
        #endregion

        #region Default Values
        /// <summary>
        /// The default sample rate is 5 MHz. It is also used as the default Bandwidth.
        /// </summary>
        private const double DefaultSampleRate = 5e6;
        private const long DefaultWaveformLength = 10000;
        /// <summary>
        /// This equals DefaultWaveformLength / DefaultSampleRate, so 10000 / 5e6 = 2e-3 s. It is
        /// the same quotient Couple computes at its end.
        /// </summary>
        private const double DefaultTimeInterval = 2e-3;
        #endregion

        #region Settings
        /// <summary>
        /// Public setting objects carry the value, display text and editor. The matching properties
        /// further down only forward to their Value.
        /// </summary>
        public EnumSetting<WaveformType> WaveformTypeSetting;
        public EnumSetting<FileTypeEnum> FileTypeSetting;
        public StringSetting FileNameSetting;

        public DoubleSetting SampleRateSetting;
        public Int64Setting WaveformLengthSetting;
        public DoubleSetting TimeIntervalSetting;

        public DoubleSetting BandwidthSetting;

        public DoubleSetting ResamplingRatioSetting;
        public Int64Setting ResampledWaveformLengthSetting;
        public Setting<FilterModel> FilterModelSetting;

        /// <summary>
        /// Each marker has a mapping enum and a bit string. The mapping's valid values are set
        /// again on every Couple. A User mapping is checked against one character per waveform
        /// sample.
        /// </summary>
        public EnumSetting<MarkerMappingEnum> Marker1MappingSetting;
        public StringSetting Marker1BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker2MappingSetting;
        public StringSetting Marker2BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker3MappingSetting;
        public StringSetting Marker3BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker4MappingSetting;
        public StringSetting Marker4BitsSetting;
        #endregion

        #region Constructor
        public WaveformModel()
        {
            // Defaults to a .wfm file. Couple later derives file type visibility, the sample rate
            // read-only flag and the file dialog from this value.
            WaveformTypeSetting = new EnumSetting<WaveformType>("WaveformType")
                .Init(WaveformType.SignalStudioFile).Text("Waveform Type", catWaveform)
                .DisplayIndex(0)
                .ValidValues(WaveformType.Burst, WaveformType.SignalStudioFile, WaveformType.UserFile);

            FileTypeSetting = new EnumSetting<FileTypeEnum>("FileType")
                .Init(FileTypeEnum.CsvOrText).Text("File Type", catWaveform)
                .ValidValues(FileTypeEnum.BigEndian16bit, FileTypeEnum.CsvOrText, FileTypeEnum.Matlab)
                    .DisplayIndex(10);

            // The converter shows only the file-name part, while Value keeps the full path. Couple
            // replaces this editor with one whose filter fits the waveform type.
            FileNameSetting = new StringSetting("FileName")
                .Init(String.Empty).Text("File Name", catWaveform)
                .Editor(new OpenFileEditor())
                .Converter(new FileNameConverter())
                .DisplayIndex(20);


            // Starts editable here, but Couple makes it read-only for every type except UserFile.
            SampleRateSetting = new DoubleSetting("SampleRate")
                .Init(DefaultSampleRate, 1e6, 8e9).Text("Sample Rate", catWaveform)
                .Converter(new Frequency<Digit.D0>())
                .DisplayIndex(40);

            // Read-only because it is derived. CoupleFile sets it from the .wfm file and
            // ReadUserDefinedWaveform from the number of samples read.
            WaveformLengthSetting = new Int64Setting("WaveformLength")
                .Init(DefaultWaveformLength, 0L, 1024L * 1024 * 1024).Text("Waveform Length", catWaveform)
                .Converter(new Samples())
                .DisplayIndex(50)
                .ReadOnly(true);

            // Read-only because it is overwritten at the end of every Couple as WaveformLength /
            // SampleRate.
            TimeIntervalSetting = new DoubleSetting("TimeInterval")
                .Init(DefaultTimeInterval, 1e-9, 10).Text("Time Duration", catWaveform)
                .Converter(new ShortTime())
                .DisplayIndex(60)
                .ReadOnly(true);

            // In this class only ReadUserDefinedWaveform writes it, as SampleRate / 1.28, when the
            // file supplies a positive sample spacing.
            BandwidthSetting = new DoubleSetting("Bandwidth")
                .Init(DefaultSampleRate, 1e6, 200e6).Text("Bandwidth", catWaveform)
                .Converter(new Frequency<Digit.D0>())
                .DisplayIndex(60)
                .Visible(true);

            ResamplingRatioSetting = new DoubleSetting("ResamplingRatio")
                .Init(1, 0.1, 20).Text("Resampling Ratio", catPP)
                .DisplayIndex(10)
                .ReadOnly(false);

            ResampledWaveformLengthSetting = new Int64Setting("ResampledWaveformLength")
                .Init(50000L, 1L, Int32.MaxValue).Text("Resampled Waveform Length", catPP)
                .Converter(new Samples())
                .DisplayIndex(20)
                .ReadOnly(true);

            // Each WaveformModel gets its own FilterModel instance, shown as an expandable item
            // through ExpandConverter.
            FilterModelSetting = new Setting<FilterModel>("FilterModel").Init(new FilterModel())
                .Text("Filter", catPP)
                .Converter(new ExpandConverter()).Visible(true)
                .ReadOnly(true)
                .DisplayIndex(40);

            Marker1MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker1Mapping")
                .Init(MarkerMappingEnum.Pulse).Text("Marker1 Source", catMarker)
                .ValidValues(MarkerMappingEnum.ALCHold, MarkerMappingEnum.Pulse, MarkerMappingEnum.Trigger, MarkerMappingEnum.User)
                .DisplayIndex(10).Visible(false);

            // The bit string starts as eight zeros. The editor and converter are told which marker
            // they serve through MarkerIndex.
            Marker1BitsSetting = new StringSetting("Marker1Bits")
                .Init("")
                .Text("Marker 1 Source", catMarker)
                .DisplayIndex(10)
                .Init("00000000")
                .Editor(new MarkerSourceUIEditor {MarkerIndex = MarkerRouting.Marker1})
                .Converter(new MarkerMappingConverter {MarkerIndex = MarkerRouting.Marker1});


            Marker2MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker2Mapping")
               .Init(MarkerMappingEnum.ALCHold).Text("Marker2 Source", catMarker)
               .ValidValues(MarkerMappingEnum.ALCHold, MarkerMappingEnum.Pulse, MarkerMappingEnum.Trigger, MarkerMappingEnum.User)
               .DisplayIndex(20).Visible(false);

            Marker2BitsSetting = new StringSetting("Marker2Bits")
                .Init("")
                .Text("Marker 2 Source", catMarker)
                .DisplayIndex(20)
                .Init("00000000")
                .Editor(new MarkerSourceUIEditor { MarkerIndex = MarkerRouting.Marker2 })
                .Converter(new MarkerMappingConverter { MarkerIndex = MarkerRouting.Marker2 });


            // Markers 3 and 4 start on their fixed I/Q choices. Couple adds User to them only for
            // user files.
            Marker3MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker3Mapping")
               .Init(MarkerMappingEnum.I120MHz).Text("Marker3 Source", catMarker)
               .ValidValues(MarkerMappingEnum.I120MHz, MarkerMappingEnum.User)
               .DisplayIndex(30).Visible(false);

            Marker3BitsSetting = new StringSetting("Marker3Bits")
                .Init("")
                .Text("Marker 3 Source", catMarker)
                .DisplayIndex(30)
                .Init("00000000")
                .Editor(new MarkerSourceUIEditor { MarkerIndex = MarkerRouting.Marker3 })
                .Converter(new MarkerMappingConverter { MarkerIndex = MarkerRouting.Marker3 });


            Marker4MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker4Mapping")
               .Init(MarkerMappingEnum.Q120MHz).Text("Marker4 Source", catMarker)
               .ValidValues(MarkerMappingEnum.Q120MHz, MarkerMappingEnum.User)
               .DisplayIndex(40).Visible(false);

            Marker4BitsSetting = new StringSetting("Marker4Bits")
                .Init("")
                .Text("Marker 4 Source", catMarker)
                .DisplayIndex(40)
                .Init("00000000")
                .Editor(new MarkerSourceUIEditor { MarkerIndex = MarkerRouting.Marker4 })
                .Converter(new MarkerMappingConverter { MarkerIndex = MarkerRouting.Marker4 });

            // The table is static, so only the first WaveformModel constructed fills it and later
            // instances reuse it.
            if (PreLoadedFileDataBase == null)
            {
                // Each entry records a file's bandwidth, format and OSR, plus the presets for that
                // format. WLAN entries set a guard interval and WLAN standard, while LTE entries
                // set the LTE preset.
                var preLoadedFiles = new PreLoadedFileConfiguration[]
                {
                    // Define WLAN Preload Wfm file
                    new PreLoadedFileConfiguration(){FileName = "802.11ac_160M_MCS9.wfm",       BandWidth = 160e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AC_160MHz },
                    new PreLoadedFileConfiguration(){FileName = "802.11ac_40M_MCS9.wfm",        BandWidth =  40e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AC_40MHz  },
                    new PreLoadedFileConfiguration(){FileName = "802.11ac_80M_MCS9.wfm",        BandWidth =  80e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AC_80MHz  },
                    new PreLoadedFileConfiguration(){FileName = "802.11g_20M_64QAM.wfm",        BandWidth =  20e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AG_OFDM },
                    new PreLoadedFileConfiguration(){FileName = "802.11n_20M_MCS7.wfm",         BandWidth =  20e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_N_20MHz  },
                    new PreLoadedFileConfiguration(){FileName = "802.11n_40M_MCS7.wfm",         BandWidth =  40e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AC_40MHz },
                    // LTE FDD Wfm file 
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_10M_QPSK_PartialRB.wfm",     BandWidth = 10e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth10M },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_10M_QPSK_PartialRB_1ms.wfm", BandWidth = 10e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth10M },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_20M_16QAM_FullRB.wfm",       BandWidth = 20e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth20M },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_20M_16QAM_FullRB_1ms.wfm",   BandWidth = 20e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth20M },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_5M_QPSK_FullRB.wfm",         BandWidth =  5e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth5M  },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_5M_QPSK_FullRB_1ms.wfm",     BandWidth =  5e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth5M  },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_5M_QPSK_PartialRB.wfm",      BandWidth =  5e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth5M  },
                    new PreLoadedFileConfiguration(){FileName = "LTE_FDD_5M_QPSK_PartialRB_1ms.wfm",  BandWidth =  5e6, WaveformFormat = WaveformFormat.LteFdd, OSR = 1, LtePresetRadioStd = LtePresetRadioStd.Bandwidth5M  },
                    // WLAN Wfm
                    new PreLoadedFileConfiguration(){FileName = "802.11g_64QAM_54Mbps_Burst.wfm",    BandWidth = 54e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AG_OFDM },
                    new PreLoadedFileConfiguration(){FileName = "802.11n_20M_MCS7_Burst.wfm",        BandWidth = 20e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_N_20MHz  },
                    new PreLoadedFileConfiguration(){FileName = "802.11n_40M_MCS7_Burst.wfm",        BandWidth = 40e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_N_40MHz },
                    new PreLoadedFileConfiguration(){FileName = "802.11ac_40M_MCS9_Burst.wfm",       BandWidth = 40e6, WaveformFormat = WaveformFormat.Wlan,   OSR = 2.0, WlanGuardInterval = WlanGuardInterval.GuardInterval_1_4, WlanRadioStd = WlanRadioStd.WLAN_AC_40MHz  },
                };

                // The table is keyed by bare file name with no directory.
                PreLoadedFileDataBase = new Dictionary<string, PreLoadedFileConfiguration>();

                // Dictionary.Add throws on a repeated key, so every FileName in the array must be
                // unique.
                foreach (var config in preLoadedFiles)
                    PreLoadedFileDataBase.Add(config.FileName, config);
            }
        }
        #endregion

        #region Parameters
        public WaveformType WaveformType
        {
            get { return WaveformTypeSetting.Value; }
            set { WaveformTypeSetting.Value = value; }
        }

        public FileTypeEnum FileType
        {
            get { return FileTypeSetting.Value; }
            set { FileTypeSetting.Value = value; }
        }

        public string FileName
        {
            get { return FileNameSetting.Value; }
            set { FileNameSetting.Value = value; }
        }

        public double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }

        public long WaveformLength
        {
            get { return (long)WaveformLengthSetting.Value; }
            set { WaveformLengthSetting.Value = value; }
        }

        public double TimeInterval
        {
            get { return TimeIntervalSetting.Value; }
            set { TimeIntervalSetting.Value = value; }
        }

        public double Bandwidth
        {
            get { return BandwidthSetting.Value; }
            set { BandwidthSetting.Value = value; }
        }

        public double ResamplingRatio
        {
            get { return ResamplingRatioSetting.Value; }
            set { ResamplingRatioSetting.Value = value; }
        }

        public long ResampledWaveformLength
        {
            get { return ResampledWaveformLengthSetting.Value; }
            set { ResampledWaveformLengthSetting.Value = value; }
        }

        [DefaultString("On")]
        public FilterModel FilterModel
        {
            get { return FilterModelSetting.Value; }
            set { FilterModelSetting.Value = value; }
        }

        public MarkerMappingEnum Marker1Mapping
        {
            get { return Marker1MappingSetting.Value; }
            set { Marker1MappingSetting.Value = value; }
        }

        public string Marker1Bits
        {
            get { return Marker1BitsSetting.Value; }
            set { Marker1BitsSetting.Value = value; }
        }

        public MarkerMappingEnum Marker2Mapping
        {
            get { return Marker2MappingSetting.Value; }
            set { Marker2MappingSetting.Value = value; }
        }

        public string Marker2Bits
        {
            get { return Marker2BitsSetting.Value; }
            set { Marker2BitsSetting.Value = value; }
        }

        public MarkerMappingEnum Marker3Mapping
        {
            get { return Marker3MappingSetting.Value; }
            set { Marker3MappingSetting.Value = value; }
        }

        public string Marker3Bits
        {
            get { return Marker3BitsSetting.Value; }
            set { Marker3BitsSetting.Value = value; }
        }

        public MarkerMappingEnum Marker4Mapping
        {
            get { return Marker4MappingSetting.Value; }
            set { Marker4MappingSetting.Value = value; }
        }

        public string Marker4Bits
        {
            get { return Marker4BitsSetting.Value; }
            set { Marker4BitsSetting.Value = value; }
        }

        #endregion

        #region Create/Clear/Launch/Couple/Recall
        /// <summary>
        /// Steps tied to a particular setting run only when that setting, or a recall, triggered
        /// the call. Flags, editors and marker choices are applied on every call. Order matters:
        /// the file name is settled and the file loaded before the marker length check and the
        /// final TimeInterval, because both use the WaveformLength that loading sets.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            
            // app supplies the log and the recall flag, and CoupleFile uses it to reach the
            // playback managers.
            var app = this.Ancestor<MultiBandPATestApplication>();
            bool bUserFile = (WaveformType == WaveformType.UserFile);

            // For .wfm sources CoupleFile takes the sample rate from the file header, so only user
            // files leave it editable.
            SampleRateSetting.ReadOnly = !bUserFile;

            FileTypeSetting.Visible = bUserFile;

            // This may be null. Each later use checks it, for example the Burst dialog then starts
            // in ./Waveforms and no directory is remembered.
            var localSettings = this.Ancestor<MultiBandPATestApplication>().Return(x => x.Get<LocalSettings>() as MultiBandPATestLocalSettings, null);

            // Changing the type or file type invalidates the current name. Burst picks a .wfm from
            // the working directory's Waveforms folder, and any other type clears the name. Burst
            // without local settings also clears it, and a missing Waveforms folder leaves the
            // name as it was.
            if (currentSetting == FileTypeSetting || currentSetting == WaveformTypeSetting)
            {
                if (WaveformType == WaveformType.Burst && localSettings != null)
                {
                    var di = new DirectoryInfo(Path.Combine(localSettings.WorkingDirectory, "Waveforms"));

                    if (di.Exists)
                    {
                        var files = di.GetFiles("*.wfm");

                        // An empty Waveforms folder logs an error and clears the name rather than
                        // keeping a stale path.
                        if (files == null || files.Length < 1)
                        {
                            app.Log.WriteLine(System.Diagnostics.TraceLevel.Error, String.Format("No predefined waveforms are found under {0}", di.FullName));

                            FileNameSetting.Reset();
                        }
                        else
                        {
                            if (files.Length < 2)
                                FileName = files[0].FullName;
                            else
                                FileName = files[1].FullName;
                        }
                    }
                }
                else
                    FileNameSetting.Reset();
            }

            // The editor is rebuilt on every call so its filter always matches the current type
            // and file type.
            if (WaveformType == WaveformType.Burst)
            {
                FileNameSetting.Editor(new OpenFileEditor
                {
                    Filter = "Signal Studio Waveform Files(*.wfm)|*.wfm",
                    InitialDirectory = localSettings == null ? "./Waveforms" : Path.Combine(localSettings.WorkingDirectory,"Waveforms")
                });
            }
            else
            {
                var oe = new OpenFileEditor();

                if (WaveformType == WaveformType.SignalStudioFile)
                {
                    oe.Filter = "Signal Studio Waveform (*.wfm)|*.wfm";
                }
                else if (WaveformType == WaveformType.UserFile)
                {
                    // Single and Double share the CSV/TXT filter, and a FileType not listed gets
                    // an empty filter.
                    switch (FileType)
                    {
                        case FileTypeEnum.BigEndian16bit:
                            oe.Filter = "Big Endian 16 Bits (*.bin)|*.bin";
                            break;
                        case FileTypeEnum.CsvOrText:
                        case FileTypeEnum.Single:
                        case FileTypeEnum.Double:
                            oe.Filter = "CSV (*.csv)|*.csv|TXT (*.txt)|*.txt";
                            break;
                        case FileTypeEnum.Matlab:
                            oe.Filter = "MAT (*.mat)|*.mat";
                            break;
                        default:
                            oe.Filter = "";
                            break;
                    }
                }

                // Before the dialog opens, start in the directory remembered from the last
                // selection, but only if that directory still exists.
                oe.PreDialog += (sender, e) =>
                {
                    var s = sender as OpenFileEditor;

                    if (localSettings != null && !string.IsNullOrEmpty(localSettings.WavefomrFileDirectory) && Directory.Exists(localSettings.WavefomrFileDirectory))
                    {
                        s.InitialDirectory = localSettings.WavefomrFileDirectory;
                    }
                };

                // After the dialog closes, the editor's InitialDirectory is stored in local
                // settings and saved, so the next PreDialog reopens there. Nothing is saved when
                // the directory is empty or missing.
                oe.PostDialog += (sender, e) =>
                {
                    var s = sender as OpenFileEditor;

                    if (localSettings != null && !string.IsNullOrEmpty(s.InitialDirectory) && Directory.Exists(s.InitialDirectory))
                    {
                        localSettings.WavefomrFileDirectory = s.InitialDirectory;
                        localSettings.Save();
                    }
                };

                FileNameSetting.Editor(oe);
            }

            // File loading runs when the file name or type changed, or during a recall, so
            // restored settings pick up the file's values again.
            if (currentSetting == FileNameSetting || currentSetting == WaveformTypeSetting || app.IsRecall)
            {
                if (WaveformType == WaveformType.SignalStudioFile || WaveformType == WaveformType.Burst)
                {
                    if (string.IsNullOrEmpty(FileName))
                        this.Get<Log>().WriteLine(TraceLevel.Warning, "The file name is empty. Please select a waveform file.");
                    else
                    {
                        // For Burst, a stored path that does not exist is searched again by bare
                        // file name. The search tries the working directory first, then the fixed
                        // install Waveforms folder under both Program Files directories.
                        if (WaveformType == WaveformType.Burst && !File.Exists(FileName))
                        {
                            var fileName = Path.GetFileName(FileName);

                            var foundName = string.Empty;

                            if (localSettings != null)
                            {
                                var finalName = string.Empty;

                                // Only the working directory itself is tried here, not its
                                // Waveforms subfolder.
                                finalName = Path.Combine(localSettings.WorkingDirectory, fileName);

                                if (File.Exists(finalName))
                                {
                                    foundName = finalName;
                                }
                            }

                            var pf32 = "\\Program Files\\";
                            var pf64 = "\\Program Files (x86)\\";

                            if (foundName.Length == 0 && fileName.Length > 0)
                            {
                                // Only drive C is probed, and the loop stops at the first path
                                // that exists.
                                var allDrives = new string[] {"C"};

                                foreach (var eachDriver in allDrives)
                                {
                                    var format = "{0}:\\{1}\\Keysight\\Signal Studio\\PA Test\\Waveforms\\{2}";
                                    var testPath = String.Format(format, eachDriver, pf32, fileName);

                                    if (File.Exists(testPath))
                                    {
                                        foundName = testPath;
                                        break;
                                    }

                                    var testPath64 = String.Format(format, eachDriver, pf64, fileName);

                                    if (File.Exists(testPath64))
                                    {
                                        foundName = testPath64;
                                        break;
                                    }
                                }
                            }


                            // Only a located file replaces FileName. Otherwise the missing path
                            // goes on to CoupleFile, which logs the not-found warning.
                            if (File.Exists(foundName))
                                FileName = foundName;
                        }


                        CoupleFile(app, FileName);
                    }
                }
                else if (WaveformType == WaveformType.UserFile)
                {
                    // Only an existing user file is parsed. An empty or missing name just logs a
                    // warning and leaves the previous length and rate.
                    if (string.IsNullOrEmpty(FileName))
                        app.Log.WriteLine(TraceLevel.Warning, "The file name is empty. Please select a file");
                    else if (File.Exists(FileName))
                        ReadUserDefinedWaveform(FileName);
                    else
                        app.Log.WriteLine(TraceLevel.Warning,
                            "The specified file is not found. Please select a waveform file.");
                }
            }

            // User files allow User on all four markers but no Trigger on markers 1 and 2. Other
            // sources allow Trigger on markers 1 and 2 and fix markers 3 and 4 to their I/Q choice
            // alone.
            if (bUserFile)
            {
                Marker1MappingSetting.ValidValues(MarkerMappingEnum.ALCHold, MarkerMappingEnum.Pulse, MarkerMappingEnum.User);
                Marker2MappingSetting.ValidValues(MarkerMappingEnum.ALCHold, MarkerMappingEnum.Pulse, MarkerMappingEnum.User);
                Marker3MappingSetting.ValidValues(MarkerMappingEnum.I120MHz, MarkerMappingEnum.User);
                Marker4MappingSetting.ValidValues(MarkerMappingEnum.Q120MHz, MarkerMappingEnum.User);
            }
            else
            {
                Marker1MappingSetting.ValidValues(MarkerMappingEnum.ALCHold,MarkerMappingEnum.Pulse, MarkerMappingEnum.User,
                    MarkerMappingEnum.Trigger);
                Marker2MappingSetting.ValidValues(MarkerMappingEnum.ALCHold, MarkerMappingEnum.Pulse, MarkerMappingEnum.User,
                    MarkerMappingEnum.Trigger);
                Marker3MappingSetting.ValidValues(MarkerMappingEnum.I120MHz);
                Marker4MappingSetting.ValidValues(MarkerMappingEnum.Q120MHz);
            }

            // Marker 3 and 4 bits are editable only for user files.
            Marker3BitsSetting.ReadOnly = !bUserFile;
            Marker4BitsSetting.ReadOnly = !bUserFile;

            // This check runs only when a mapping changed or during a recall.
            if (currentSetting == Marker1MappingSetting || currentSetting == Marker2MappingSetting || currentSetting == Marker3MappingSetting ||
                currentSetting == Marker4MappingSetting || app.IsRecall)
            {
                // A mismatch only produces a verbose log entry; the bit strings are not changed
                // here. For example, WaveformLength 10000 with the default eight-character string
                // and a User mapping triggers the message.
                if ((Marker1Mapping == MarkerMappingEnum.User &&
                    Marker1Bits.Length != WaveformLength) ||
                    (Marker2Mapping == MarkerMappingEnum.User &&
                    Marker2Bits.Length != WaveformLength) ||
                    (Marker3Mapping == MarkerMappingEnum.User &&
                    Marker3Bits.Length != WaveformLength) ||
                    (Marker4Mapping == MarkerMappingEnum.User &&
                    Marker4Bits.Length != WaveformLength))
                {
                    app.Log.WriteLine(TraceLevel.Verbose, "The length of marker trace is not equal to the length of waveform. It will be extended or truncated.");
                }
            }
        
            // This is recomputed on every call after any file load. A long divided by a double
            // gives double division, so 10000 / 5e6 = 2e-3 s.
            TimeInterval = WaveformLength / SampleRate;
        }

        /// <summary>
        /// Derives a short name from a PC path. It drops the directory, strips a three-character
        /// extension, replaces spaces with underscores and appends one suffix character. For
        /// example, "dir\\my wave.wfm" becomes "my_wave" and the method returns "my_wave1".
        /// </summary>
        string BuildValidWaveformName(MultiBandPATestApplication app,string pcFileName)
        {
            if (string.IsNullOrWhiteSpace(pcFileName))
            {
                return string.Empty;
            }

            var baseFileName = Path.GetFileName(pcFileName);

            int maxFileNameLen = 15;

            // The name counts as having an extension only when its last dot is fourth from the
            // end, as in ".wfm", ".mat" or ".bin". Longer extensions stay in the name.
            var hasExtension = (baseFileName.LastIndexOf('.') == (baseFileName.Length - 4));

            var fileNameReplaped = (hasExtension ? baseFileName.Substring(0, baseFileName.Length - 4) : baseFileName).Replace(" ", "_");

            // Past 15 characters, the Clip(maxFileNameLen) part is followed by a suffix built from
            // the character at index 15. A digit becomes the next character code, and anything
            // else becomes '1'. For "waveform_number5" that character is '5', so the suffix is
            // '6'.
            if (fileNameReplaped.Length > maxFileNameLen)
            {
                var nLastBit = fileNameReplaped[maxFileNameLen];

                return fileNameReplaped.Clip(maxFileNameLen) +
                       (Char.IsDigit(nLastBit) ? (char)(nLastBit + 1) : '1');
            }
            else
            {
                // Names of 15 characters or fewer always get '1' appended.
                return fileNameReplaped + "1";
            }
        }

        /// <summary>
        /// Copies header data from a .wfm file into this model and into the signal generator model
        /// of this model's playback manager. A missing file or unreadable header only logs a
        /// message and changes nothing.
        /// </summary>
        void CoupleFile(MultiBandPATestApplication app, string filename)
        {
            if (!File.Exists(filename))
            {
                app.Log.WriteLine(TraceLevel.Warning,
                    "The specified file is not found. Please select a waveform file.");
                return;
            }

            // A null header means the loader could not read the file, so no value is taken from
            // it.
            var header = SignalStudio.Engine.WaveformLoader.GetWaveformHeader(filename);

            if (header == null)
            {
                app.Log.WriteLine(TraceLevel.Verbose, "Error! " + string.Format("{0} is invalid.", filename));

                return;
            }

            SampleRate = header.Platform_SampleRate;
            // The length comes from a separate loader call rather than from the header object.
            WaveformLength = WaveformLoader.GetWaveformLength(filename);

            // SelfIndex() selects which playback manager's current model receives the header's
            // scaling and polarity values.
            var siggenModel = app.PlaybackManagers[SelfIndex()].CurrentModel.GetSubModel<SignalGeneratorModel>();

            // A zero routing means no marker drives ALC hold. This is only reported, and the
            // values below are still applied.
            if (header.Platform_AlcHoldRouting == 0)
            {
                app.Log.WriteLine("The imported file doesn't assign a marker for ALC. In this case, when playing this waveform, ALC will be performed on the entire waveform. It would cause a problem if your waveform is a burst signal.");
            }

            if (header.Platform_PulseRouting == 0)
            {
                app.Log.WriteLine("The imported file doesn't assign a marker for Pulse/RF Blank. In this case, when playing this waveform, RF will be turned on for the entire waveform. It would cause a problem if your waveform is a burst signal.");
            }

            // Runtime scaling is copied from the header as it stands.
            siggenModel.RuntimeScaling = header.Platform_RuntimeScaling;
            // Bits 0 to 3 of Platform_MarkerPolarity map to markers 1 to 4, and a set bit means
            // Inverted. For example, 0x05 inverts markers 1 and 3 and leaves markers 2 and 4
            // Normal.
            siggenModel.Marker1Polarity = (header.Platform_MarkerPolarity & 0x01) == 0 ? Polarity.Normal : Polarity.Inverted;
            siggenModel.Marker2Polarity = (header.Platform_MarkerPolarity & 0x02) == 0 ? Polarity.Normal : Polarity.Inverted;
            siggenModel.Marker3Polarity = (header.Platform_MarkerPolarity & 0x04) == 0 ? Polarity.Normal : Polarity.Inverted;
            siggenModel.Marker4Polarity = (header.Platform_MarkerPolarity & 0x08) == 0 ? Polarity.Normal : Polarity.Inverted;
        }

        /// <summary>
        /// Parses a user I/Q file, with the reader chosen by FileType, to set WaveformLength. When
        /// the file supplies a sample spacing it also sets SampleRate and Bandwidth.
        /// </summary>
        void ReadUserDefinedWaveform(string fileName)
        {
            IQFile file = null;

            if (FileType == FileTypeEnum.CsvOrText)
            {
                // A comma anywhere in the file name selects IQTwoTextFiles; otherwise IQTextFile
                // reads a single file.
                if (fileName.IndexOf(',') < 0)
                    file = new IQTextFile(fileName);
                else
                    file = new IQTwoTextFiles(fileName);
            }
            else if (FileType == FileTypeEnum.BigEndian16bit)
            {
                file = new IQUserFile(fileName);
            }
            else if (FileType == FileTypeEnum.Matlab)
            {
                file = new IQMatlabFile(fileName, "");
            }

            // Reading is capped at 100 * 1024 * 1024 = 104,857,600 samples.
            file.MaxNumberOfSamples = 100 * 1024 * 1024;

            try
            {
                // The length is the number of complex samples in the array that was read.
                WaveformLength = file.ReadComplex64().DirectToArray().Length;

                var XDelta = file.Data.Item<double>("XDelta", 0);

                // Only a positive XDelta changes the rate. For example, XDelta 1e-8 s gives
                // SampleRate 1e8 Hz and Bandwidth 1e8 / 1.28 = 78.125e6 Hz.
                if (XDelta > 0)
                {
                    SampleRate = 1 / XDelta;
                    Bandwidth = SampleRate / 1.28;
                }
            }
            catch
            {
                // Any exception sets the length to 0, while SampleRate and Bandwidth keep whatever
                // they held.
                WaveformLength = 0;
            }
        }
        #endregion

        #region Converters
        /// <summary>
        /// Offers the three waveform types as a fixed list when the model has no application
        /// ancestor. Inside an application the base converter's list is used.
        /// </summary>
        class WaveformTypeConverter : EnumSettingConverter
        {
            public WaveformTypeConverter(Type type) : base(type) { }

            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                var app = PropertyGridExtensions.Model<WaveformModel>(context).Ancestor<MultiBandPATestApplication>();
                if (app == null)
                    return new StandardValuesCollection((ICollection)new[] { WaveformType.Burst, WaveformType.SignalStudioFile, WaveformType.UserFile });
                else
                    return base.GetStandardValues(context);
            }
        }

        class FileNameConverter : StringConverter
        {
            /// <summary>
            /// Displays only the file name of a stored path, so "dir\\a.wfm" shows as "a.wfm".
            /// Null, empty or non-string values fall through to the base StringConverter.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                var s = value as string;

                if (!String.IsNullOrEmpty(s))
                    return Path.GetFileName(s);

                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
        #endregion

        #region Default File Dictionary
        /// <summary>
        /// Shared by all instances, filled by the first constructor call and keyed by bare file
        /// name.
        /// </summary>
        public static Dictionary<string, PreLoadedFileConfiguration> PreLoadedFileDataBase;
        #endregion
    }
}
