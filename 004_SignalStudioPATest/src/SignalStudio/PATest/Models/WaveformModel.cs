/*
 * Holds the waveform settings of the PA test application, from the source file and sample rate
 * through resampling, PAPR, burst timing and marker sources, and keeps them consistent with one
 * another. The constructor builds every setting with its default, editor and converter, and fills
 * a static table of preloaded waveform files when the first instance is created. Couple is the
 * hub: for the current setting it toggles visibility and read-only state, resolves and reads the
 * chosen file through CoupleFile or ReadUserDefinedWaveform, then recomputes the resampled length,
 * burst intervals, duty cycle and allowed marker mappings. Nested converters and a drop-down
 * editor control how values appear in the grid, and the drop-down is fed by a cached background
 * query of the signal generator's file catalog. GetProcessedWaveform and CalculateRmsAndPapr run
 * the processing engines on the current settings, either to build a data handle or to write RMS
 * and PAPR back into the model.
 */
using SignalStudio.PATest.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// Each public property forwards to the Value of its matching setting field. The fields also
    /// carry the grid metadata (editor, converter, visibility, read-only) that Couple changes at
    /// run time, so code that needs that metadata must go through the field and not the property.
    /// </summary>
    public class WaveformModel : ModelBase
    {
        /// <summary>
        /// Category labels passed to Text() together with each setting's display name; the numbered
        /// prefixes give the groups a fixed 1 to 5 sequence in their text.
        /// </summary>
        private const string catWaveform = "1. Basic";
        private const string catPP = "2. Processing";
        private const string catBurst = "3. Burst Formation and Mask";
        private const string catMarker = "4. Marker";
        private const string catCorrection = "5. Channel Flatness Correction";
        /// <summary>
        /// Initial value of both SampleRateSetting and BandwidthSetting (5e6).
        /// </summary>
        private const double DefaultSampleRate = 5e6;
        /// <summary>
        /// MaxLength for every MarkerNBits string: 10 * 1024 * 1024 = 10,485,760 characters.
        /// </summary>
        private const int MaxMarkerLength = 10 * 1024 * 1024;
        #region Settings
        public EnumSetting<WaveformType> WaveformTypeSetting;
        public EnumSetting<WaveformLocation> WaveformLocationSetting;
        public EnumSetting<FileTypeEnum> FileTypeSetting;
        public StringSetting IQVariableNameSetting;
        public StringSetting FileNameSetting;
        public StringSetting InstrumentFileNameSetting;
        public StringSetting WaveformNameSetting;
        public DoubleSetting SampleRateSetting;
        /// <summary>
        /// Read-only in the grid. CoupleFile and ReadUserDefinedWaveform fill it from the loaded
        /// file, and Couple fills it from the Matlab variable size for RandomData_QAM256.
        /// </summary>
        public Int64Setting WaveformLengthSetting;
        public DoubleSetting BandwidthSetting;
        public DoubleSetting ResamplingRatioSetting;
        /// <summary>
        /// Derived by Couple from ResamplingRatio and WaveformLength on every pass, which is why
        /// the setting is read-only.
        /// </summary>
        public Int64Setting ResampledWaveformLengthSetting;
        public Setting<FilterModel> FilterModelSetting;
        public Int64Setting CircularShiftSetting;
        public EnumSetting<AutoManual> PaprCalculationSetting;
        public DoubleSetting PaprSetting;
        public DoubleSetting RmsSetting;
        public BoolSetting BurstShapeMaskSetting;
        /// <summary>
        /// Computed by Couple from the four burst intervals; only shown while BurstShapeMask is on.
        /// </summary>
        public DoubleSetting RFDutyCycleSetting;
        public DoubleSetting T1LeadIntervalSetting;
        /// <summary>
        /// Always overwritten by Couple with WaveformLength / SampleRate, so user input here would
        /// not persist.
        /// </summary>
        public DoubleSetting T2WaveformIntervalSetting;
        public DoubleSetting T3LagIntervalSetting;
        public DoubleSetting T4IdleIntervalSetting;
        public EnumSetting<MarkerMappingEnum> Marker1MappingSetting;
        /// <summary>
        /// Per-marker bit strings. When the matching mapping is User, Couple compares their length
        /// with WaveformLength and logs a verbose note if they differ.
        /// </summary>
        public StringSetting Marker1BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker2MappingSetting;
        public StringSetting Marker2BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker3MappingSetting;
        public StringSetting Marker3BitsSetting;
        public EnumSetting<MarkerMappingEnum> Marker4MappingSetting;
        public StringSetting Marker4BitsSetting;
        #endregion
        #region Properties

        /// <summary>
        /// Each property in this region is a plain pass-through to Setting.Value with no logic of
        /// its own.
        /// </summary>
        public WaveformType WaveformType
        {
            get => WaveformTypeSetting.Value;
            set => WaveformTypeSetting.Value = value;
        }

        public WaveformLocation WaveformLocation
        {
            get => WaveformLocationSetting.Value;
            set => WaveformLocationSetting.Value = value;
        }

        public FileTypeEnum FileType
        {
            get => FileTypeSetting.Value;
            set => FileTypeSetting.Value = value;
        }

        public string IQVariableName
        {
            get => IQVariableNameSetting.Value;
            set => IQVariableNameSetting.Value = value;
        }

        public string FileName
        {
            get => FileNameSetting.Value;
            set => FileNameSetting.Value = value;
        }

        public string InstrumentFileName
        {
            get => InstrumentFileNameSetting.Value;
            set => InstrumentFileNameSetting.Value = value;
        }

        public string WaveformName
        {
            get => WaveformNameSetting.Value;
            set => WaveformNameSetting.Value = value;
        }

        public double SampleRate
        {
            get => SampleRateSetting.Value;
            set => SampleRateSetting.Value = value;
        }

        public long WaveformLength
        {
            get => WaveformLengthSetting.Value;
            set => WaveformLengthSetting.Value = value;
        }

        public double Bandwidth
        {
            get => BandwidthSetting.Value;
            set => BandwidthSetting.Value = value;
        }

        public double ResamplingRatio
        {
            get => ResamplingRatioSetting.Value;
            set => ResamplingRatioSetting.Value = value;
        }

        public long ResampledWaveformLength
        {
            get => ResampledWaveformLengthSetting.Value;
            set => ResampledWaveformLengthSetting.Value = value;
        }

        [DefaultString("On")]
        public FilterModel FilterModel
        {
            get { return FilterModelSetting.Value; }
            set { FilterModelSetting.Value = value; }
        }

        public long CircularShift
        {
            get => CircularShiftSetting.Value;
            set => CircularShiftSetting.Value = value;
        }

        public AutoManual PaprCalculation
        {
            get => PaprCalculationSetting.Value;
            set => PaprCalculationSetting.Value = value;
        }

        public double Papr
        {
            get => PaprSetting.Value;
            set => PaprSetting.Value = value;
        }

        public double Rms
        {
            get => RmsSetting.Value;
            set => RmsSetting.Value = value;
        }

        public bool BurstShapeMask
        {
            get => BurstShapeMaskSetting.Value;
            set => BurstShapeMaskSetting.Value = value;
        }

        public double RFDutyCycle
        {
            get => RFDutyCycleSetting.Value;
            set => RFDutyCycleSetting.Value = value;
        }

        public double T1LeadInterval
        {
            get => T1LeadIntervalSetting.Value;
            set => T1LeadIntervalSetting.Value = value;
        }

        public double T2WaveformInterval
        {
            get => T2WaveformIntervalSetting.Value;
            set => T2WaveformIntervalSetting.Value = value;
        }

        public double T3LagInterval
        {
            get => T3LagIntervalSetting.Value;
            set => T3LagIntervalSetting.Value = value;
        }

        public double T4IdleInterval
        {
            get => T4IdleIntervalSetting.Value;
            set => T4IdleIntervalSetting.Value = value;
        }

        public MarkerMappingEnum Marker1Mapping
        {
            get => Marker1MappingSetting.Value;
            set => Marker1MappingSetting.Value = value;
        }

        public string Marker1Bits
        {
            get => Marker1BitsSetting.Value;
            set => Marker1BitsSetting.Value = value;
        }

        public MarkerMappingEnum Marker2Mapping
        {
            get => Marker2MappingSetting.Value;
            set => Marker2MappingSetting.Value = value;
        }

        public string Marker2Bits
        {
            get => Marker2BitsSetting.Value;
            set => Marker2BitsSetting.Value = value;
        }

        public MarkerMappingEnum Marker3Mapping
        {
            get => Marker3MappingSetting.Value;
            set => Marker3MappingSetting.Value = value;
        }

        public string Marker3Bits
        {
            get => Marker3BitsSetting.Value;
            set => Marker3BitsSetting.Value = value;
        }

        public MarkerMappingEnum Marker4Mapping
        {
            get => Marker4MappingSetting.Value;
            set => Marker4MappingSetting.Value = value;
        }

        public string Marker4Bits
        {
            get => Marker4BitsSetting.Value;
            set => Marker4BitsSetting.Value = value;
        }

        #endregion


        /// <summary>
        /// Static and shared by every WaveformModel. It is keyed by the bare file name (no
        /// directory) with the default case-sensitive comparer, and it is filled once by the
        /// constructor.
        /// </summary>
        public static Dictionary<string, PreLoadedFileConfiguration> PreLoadedFileDataBase;

        /// <summary>
        /// Builds every setting in a fluent chain. DisplayIndex orders entries inside a category,
        /// and Couple later changes Visible, ReadOnly, Editor and ValidValues on these same
        /// objects.
        /// </summary>
        public WaveformModel()
        {
            WaveformTypeSetting = new EnumSetting<WaveformType>("WaveformType")
                .Init(WaveformType.SignalStudioWaveform)
                .Text("Waveform Type", catWaveform)
                .DisplayIndex(0);
            WaveformLocationSetting = new EnumSetting<WaveformLocation>("WaveformLocation")
                .Init(WaveformLocation.PC)
                .Text("Waveform Location", catWaveform)
                .DisplayIndex(5);
            // ValidValues lists BigEndian16bit, CsvOrText and Matlab, which are exactly the three
            // formats ReadUserDefinedWaveform creates a reader for.
            FileTypeSetting = new EnumSetting<FileTypeEnum>("FileType")
                .Init(FileTypeEnum.CsvOrText)
                .ValidValues(FileTypeEnum.BigEndian16bit, FileTypeEnum.CsvOrText, FileTypeEnum.Matlab)
                .Text("File Type", catWaveform)
                .DisplayIndex(10);
            // Shares DisplayIndex 20 with FileName. Couple shows IQVariableName only for
            // RandomData_QAM256 and hides FileName in that case, so the two never appear together.
            IQVariableNameSetting = new StringSetting("IQVariableName")
                .Init(string.Empty)
                .Text("I/Q Variable Name", catWaveform)
                .DisplayIndex(20);
            // This OpenFileEditor is only the starting editor, because Couple installs a new one
            // on each pass. FileNameConverter displays just the file part of the stored full path
            // or paths.
            FileNameSetting = new StringSetting("FileName")
                .Init(string.Empty)
                .Editor(new OpenFileEditor())
                .Text("File Name", catWaveform)
                .Converter(new FileNameConverter())
                .DisplayIndex(20);
            // Filled from the drop-down list of files on the signal generator, and shown only when
            // WaveformLocation is RFSignalGenerator. Resettable(false) and MaxLength(23) are set
            // on the setting itself.
            InstrumentFileNameSetting = new StringSetting("InstrumentFileName")
                .Resettable(false)
                .Init(string.Empty)
                .MaxLength(23)
                .Editor(new InstrumentFileNameEditor())
                .Text("File Name", catWaveform)
                .DisplayIndex(25);
            // Hidden and read-only, so it keeps "IQWaveform" unless code assigns it.
            WaveformNameSetting = new StringSetting("WaveformName")
                .Init("IQWaveform")
                .MaxLength(20)
                .ReadOnly(true)
                .Visible(false)
                .Text("Waveform Name", catWaveform)
                .DisplayIndex(25);
            // Couple makes this read-only for PredefinedWaveforms. Loading a file overwrites it
            // from the file header or from the XDelta of the I/Q file.
            SampleRateSetting = new DoubleSetting("SampleRate")
                .Init(DefaultSampleRate, 1, 2e11, 0)
                .Text("Sample Rate", catWaveform)
                .DisplayIndex(40)
                .Converter(new Frequency<Digit.D0>());
            // Read-only in the grid, because it is always taken from the loaded data.
            WaveformLengthSetting = new Int64Setting("WaveformLength")
                .Init(10000, 0, 1024 * 1024 * 1024, 0)
                .Text("Waveform Length", catWaveform)
                .DisplayIndex(50)
                .Converter(new Samples())
                .ReadOnly(true);
            // ReadUserDefinedWaveform sets this to SampleRate / 1.28 whenever the imported file
            // supplies a positive XDelta.
            BandwidthSetting = new DoubleSetting("Bandwidth")
                .Init(DefaultSampleRate, 1, 2e11, 0)
                .Text("Bandwidth", catWaveform)
                .DisplayIndex(60)
                .Converter(new Frequency<Digit.D0>())
                .Visible(true);
            // ResamplingRatioConverter offers common fractional ratios in a drop-down and displays
            // non-decimal ratios as "n / d".
            ResamplingRatioSetting = new DoubleSetting("ResamplingRatio")
                .Init(1, 0.1, 20, 0)
                .Text("Resampling Ratio", catPP)
                .DisplayIndex(11)
                .Converter(new ResamplingRatioConverter());
            ResampledWaveformLengthSetting = new Int64Setting("ResampledWaveformLength")
                .Init(50000, 1, Int32.MaxValue, 0)
                .Text("Resampled Waveform Length", catPP)
                .DisplayIndex(20)
                .Converter(new Samples())
                .ReadOnly(true);
            // Holds a FilterModel instance created here; ExpandConverter and ReadOnly(true) are
            // applied to this setting.
            FilterModelSetting = new Setting<FilterModel>("FilterModel")
                .Text("Filter", catPP)
                .Converter(new ExpandConverter())
                .Visible(true)
                .ReadOnly(true)
                .DisplayIndex(40)
                .Init(new FilterModel());

            // Couple clips this to the range -ResampledWaveformLength to +ResampledWaveformLength
            // whenever the resampled length is positive.
            CircularShiftSetting = new Int64Setting("CircularShift")
                .Init(0, Int32.MinValue, Int32.MaxValue, 0)
                .Text("Circular Shift", catPP)
                .DisplayIndex(50)
                .Converter(new Samples());

            // With Auto, Couple hides Papr and Rms; only Manual shows them.
            PaprCalculationSetting = new EnumSetting<AutoManual>("PaprCalculation")
                .Init(AutoManual.Auto)
                .Text("PAPR Calculation", catPP)
                .DisplayIndex(60);

            // DoCalculateRmsAndPapr writes this value in dB. The DB converter controls how it is
            // displayed.
            PaprSetting = new DoubleSetting("Papr")
                .Init(10, 0, 30, 0)
                .Text("PAPR", catPP)
                .DisplayIndex(70)
                .Converter(new DB());

            RmsSetting = new DoubleSetting("Rms")
                .Init(0.3, 0.01, 2, 0)
                .Text("RMS", catPP)
                .DisplayIndex(80);

            // Turning this on shows T1 to T4 and the duty cycle and adds PaCurrent choices to the
            // marker mappings. Changing it also sets Marker2Mapping to PaCurrent or None.
            BurstShapeMaskSetting = new BoolSetting("BurstShapeMask")
                .Init(false)
                .Text("Burst Shape and Mask", catBurst)
                .Converter(BoolOnOffConverter.Instance)
                .DisplayIndex(10);

            // Read-only, because Couple computes it as a percentage from the burst intervals.
            RFDutyCycleSetting = new DoubleSetting("RFDutyCycle")
                .Init(50, 0, 100, 0)
                .Text("Duty Cycle", catBurst)
                .DisplayIndex(20)
                .Converter(new Percent<Digit.D3>())
                .ReadOnly(true);

            // Couple rounds this down to a whole number of samples at the interpolated sample rate
            // and writes the result back.
            T1LeadIntervalSetting = new DoubleSetting("T1LeadInterval")
                .Init(1e-6, 0.0, 0.001, 0)
                .Text("T1 (Lead Interval)", catBurst)
                .DisplayIndex(30)
                .Converter(new ShortTime());

            // Read-only, because Couple sets it to WaveformLength / SampleRate.
            T2WaveformIntervalSetting = new DoubleSetting("T2WaveformInterval")
                .Init(2e-3, 1e-6, 10, 0)
                .Text("T2 (Waveform Interval)", catBurst)
                .DisplayIndex(40)
                .Converter(new ShortTime())
                .ReadOnly(true);

            T3LagIntervalSetting = new DoubleSetting("T3LagInterval")
                .Init(1e-6, 0.0, 0.001, 0)
                .Text("T3 (Lag Interval)", catBurst)
                .DisplayIndex(50)
                .Converter(new ShortTime());
            // Couple raises this whenever T3 plus T4 would cover fewer than 60 samples at the
            // interpolated rate.
            T4IdleIntervalSetting = new DoubleSetting("T4IdleInterval")
                .Init(1e-3, 0.0, 60, 0)
                .Text("T4 (Idle Interval)", catBurst)
                .DisplayIndex(60)
                .Converter(new ShortTime());

            // Mapping settings stay hidden, and Couple narrows their ValidValues. The defaults
            // are: marker 1 Pulse, marker 2 None, marker 3 AlcHold and marker 4
            // PaEnvelopDelayCorrection.
            Marker1MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker1Mapping")
                .Init(MarkerMappingEnum.Pulse_AwgAndUpConverter)
                .Text("Marker1 Source", catMarker)
                .DisplayIndex(10)
                .Visible(false);    // hide it
            // The visible marker entry edits the bits string. The editor and converter are tied to
            // a marker through MarkerIndex, and markers 2 to 4 repeat this pattern with their own
            // routing value.
            Marker1BitsSetting = new StringSetting("Marker1Bits")
                .Init("00000000")
                .MaxLength(MaxMarkerLength)
                .Text("Marker 1 Source", catMarker)
                .DisplayIndex(10)
                .Editor(new MarkerSourceUIEditor() { MarkerIndex = MarkerRouting.Marker1 })
                .Converter(new MarkerMappingConverter() { MarkerIndex = MarkerRouting.Marker1 });

            Marker2MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker2Mapping")
                .Init(MarkerMappingEnum.None)
                .Text("Marker2 Source", catMarker)
                .DisplayIndex(20)
                .Visible(false);    // hide it
            Marker2BitsSetting = new StringSetting("Marker2Bits")
                .Init("00000000")
                .MaxLength(MaxMarkerLength)
                .Text("Marker 2 Source", catMarker)
                .DisplayIndex(20)
                .Editor(new MarkerSourceUIEditor() { MarkerIndex = MarkerRouting.Marker2 })
                .Converter(new MarkerMappingConverter() { MarkerIndex = MarkerRouting.Marker2 });

            Marker3MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker3Mapping")
                .Init(MarkerMappingEnum.AlcHold_AwgAndUpConverter)
                .Text("Marker3 Source", catMarker)
                .DisplayIndex(30)
                .Visible(false);    // hide it
            Marker3BitsSetting = new StringSetting("Marker3Bits")
                .Init("00000000")
                .MaxLength(MaxMarkerLength)
                .Text("Marker 3 Source", catMarker)
                .DisplayIndex(30)
                .Editor(new MarkerSourceUIEditor() { MarkerIndex = MarkerRouting.Marker3 })
                .Converter(new MarkerMappingConverter() { MarkerIndex = MarkerRouting.Marker3 });

            Marker4MappingSetting = new EnumSetting<MarkerMappingEnum>("Marker4Mapping")
                .Init(MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter)
                .Text("Marker4 Source", catMarker)
                .DisplayIndex(40)
                .Visible(false);    // hide it
            Marker4BitsSetting = new StringSetting("Marker4Bits")
                .Init("00000000")
                .MaxLength(MaxMarkerLength)
                .Text("Marker 4 Source", catMarker)
                .DisplayIndex(40)
                .Editor(new MarkerSourceUIEditor() { MarkerIndex = MarkerRouting.Marker4 })
                .Converter(new MarkerMappingConverter() { MarkerIndex = MarkerRouting.Marker4 });

            // Runs only while the static table is null, so only the first WaveformModel
            // constructed fills it and later instances reuse it.
            if (PreLoadedFileDataBase==null)
            {
               PreLoadedFileConfiguration[] PreloadedFileList = new PreLoadedFileConfiguration[]
               {
                new PreLoadedFileConfiguration()
                {FileName="802.11ac_160M_MCS9.wfm",BandWidth=160e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AC_160MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11ac_40M_MCS9.wfm",BandWidth=40e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AC_40MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11ac_80M_MCS9.wfm",BandWidth=80e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AC_80MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11g_20M_64QAM.wfm",BandWidth=20e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AG_OFDM},
                new PreLoadedFileConfiguration()
                {FileName="802.11n_20M_MCS7.wfm",BandWidth=20e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_N_20MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11n_40M_MCS7.wfm",BandWidth=40e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AC_40MHz},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_10M_QPSK_PartialRB.wfm",BandWidth=10e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth10M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_10M_QPSK_PartialRB_1ms.wfm",BandWidth=10e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth10M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_20M_16QAM_FullRB.wfm",BandWidth=20e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth20M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_20M_16QAM_FullRB_1ms.wfm",BandWidth=20e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth20M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_5M_QPSK_FullRB.wfm",BandWidth=5e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth5M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_5M_QPSK_FullRB_1ms.wfm",BandWidth=5e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth5M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_5M_QPSK_PartialRB.wfm",BandWidth=5e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth5M},
                new PreLoadedFileConfiguration()
                {FileName="LTE_FDD_5M_QPSK_PartialRB_1ms.wfm",BandWidth=5e6,WaveformFormat=WaveformFormat.LteFdd,OSR=1,LtePresetRadioStd=LtePresetRadioStd.Bandwidth5M},
                new PreLoadedFileConfiguration()
                {FileName="QAM16_OSR3_Alpha0p35.wfm",BandWidth=300e6,WaveformFormat=WaveformFormat.Raw,OSR=1},


                //Burst version, no need to do burst itself
                new PreLoadedFileConfiguration()
                {FileName="802.11g_64QAM_54Mbps_Burst.wfm",BandWidth=54e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AG_OFDM},
                new PreLoadedFileConfiguration()
                {FileName="802.11n_20M_MCS7_Burst.wfm",BandWidth=20e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_N_20MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11n_40M_MCS7_Burst.wfm",BandWidth=40e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_N_40MHz},
                new PreLoadedFileConfiguration()
                {FileName="802.11ac_40M_MCS9_Burst.wfm",BandWidth=40e6,WaveformFormat=WaveformFormat.Wlan,OSR=2,WlanGuardInterval=WlanGuardInterval.GuardInterval_1_4,WlanRadioStd=WlanRadioStd.WLAN_AC_40MHz}
               };

                // Dictionary.Add throws ArgumentException on a duplicate key, so every FileName in
                // the list above must be unique.
                PreLoadedFileDataBase = new Dictionary<string, PreLoadedFileConfiguration>();
                foreach (var preLoadedFile in PreloadedFileList)
                {
                    PreLoadedFileDataBase.Add(preLoadedFile.FileName, preLoadedFile);
                }
            }
        }

        /// <summary>
        /// Gives ResamplingRatio a drop-down of suggested ratios and prints ratios as fractions
        /// when they are not plain decimals.
        /// </summary>
        private class ResamplingRatioConverter : ClipDoubleConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

            /// <summary>
            /// Non-exclusive, so the user can still type a ratio that is not in the list.
            /// </summary>
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;

            /// <summary>
            /// Produces 3, 5 and 0.3, then every non-integer i/j with i from 1 to 4 and j from 1 to
            /// 3, in this order: 0.5, 1/3, 2/3, 1.5, 4/3. That makes 8 values in total.
            /// </summary>
            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                var values = new List<double> { 3.0, 5.0, 0.3 };
                for (int i = 1; i < 5; i++)
                {
                    for (int j = 1; j < 4; j++)
                    {
                        var value = 1.0 * i / j;
                        // A cast that leaves the value unchanged means the ratio is a whole number
                        // (for example 2/2 or 4/2), and those are skipped.
                        if ((int)value != value)
                        {
                            values.Add(value);
                        }
                    }
                }

                // Distinct drops repeats while keeping the first occurrence and the insertion
                // order.
                return new TypeConverter.StandardValuesCollection(values.Distinct().ToArray());
            }

            /// <summary>
            /// Chooses between a decimal and a fraction display based on the denominator returned
            /// by GetFraction.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
                object value, Type destinationType)
            {
                var doubleValue = (double)value;
                var fraction = SignalStudio.Engine.Resampler.GetFraction(doubleValue);
                // With a denominator of 1 or a multiple of 10 the value is shown as a decimal. A
                // pair such as (3, 10) therefore shows "0.3", while (3, 2) shows "3 / 2". Both
                // forms use the invariant culture.
                var text = fraction.Item2 == 1 || fraction.Item2 % 10 == 0 ?
                    doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0} / {1}", fraction.Item1, fraction.Item2);
                return text;
            }
        }

        /// <summary>
        /// Displays stored file paths by file name only, including comma-separated lists of paths.
        /// </summary>
        private class FileNameConverter : System.ComponentModel.StringConverter
        {
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
                object value, Type destinationType)
            {
                var text = value as string;
                // Null or empty values fall back to the base string conversion.
                if (string.IsNullOrEmpty(text))
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }

                // A comma means several paths, as stored by the multi-select CSV dialog. For
                // example, "C:\a\i.csv,C:\b\q.csv" is shown as "i.csv, q.csv".
                return text.IndexOf(",") >= 0 ?
                    String.Join(", ", text.SplitByComma().Select(x => System.IO.Path.GetFileName(x) ))
                    : System.IO.Path.GetFileName(text);
            }
        }

        /// <summary>
        /// Drop-down editor that lists the waveform files found on the connected signal generator.
        /// Each list entry has the form "name,samples".
        /// </summary>
        private class InstrumentFileNameEditor : UITypeEditor
        {
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.DropDown;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // Without the editor service no drop-down can be shown, so the base editor's
                // result is returned.
                var service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (service == null)
                {
                    return base.EditValue(context, provider, value);
                }

                var control = new InstrumentFilesDropDownControl();

                // The model's ancestor must be a PATestApplication, because the file query needs
                // its current playback model.
                var app = context.Model<WaveformModel>().Ancestor<ApplicationBase>() as PATestApplication;
                if(app == null)
                {
                    return Enumerable.Empty<string>();
                }

                // Do returns the cached list at once and may start a background query. When that
                // query finishes, this callback reconciles the open list with the fresh result on
                // the calling thread's context.
                var files = Singleton<InstrumentFileDiscovery>.Instance.Do(app.PlaybackManager.CurrentModel,
                    list => 
                    {
                        // Iterates from the end so that RemoveAt does not shift items that have
                        // not been checked yet. Names are matched ignoring case.
                        for (int i = control.ListView.Items.Count - 1; i >= 0; i--)
                        {
                            if (!list.Any(x => x.Equals(control.ListView.Items[i].Text, StringComparison.OrdinalIgnoreCase)))
                            {
                                control.ListView.Items.RemoveAt(i);
                            }
                        }

                        if (list == null)
                        {
                            return;
                        }

                        // Adds only names that are not already listed. This check uses exact,
                        // case-sensitive text.
                        foreach (var item in list)
                        {
                            if (!control.ListView.Items.Cast<ListViewItem>().Any(x => x.Text == item))
                            {
                                control.ListView.Items.Add(new ListViewItem(item, 1));
                            }
                        }

                        control.UpdateSize();
                    });

                // Fills the list from the cached result so the drop-down shows entries before the
                // refresh callback arrives.
                if (files != null)
                {
                    foreach (var host in files)
                    {
                        control.ListView.Items.Add(new ListViewItem(host, 1));
                    }
                }

                // A click on any entry closes the drop-down, and the selection is then read below.
                control.ListView.Click +=
                    delegate(object sender, EventArgs e)
                    {
                        service.CloseDropDown();
                    };

                // DropDownControl does not return until the drop-down is closed, either by the
                // click handler or by losing focus.
                service.DropDownControl(control);

                // Returns the selected entry's full text, including the ",samples" suffix. When
                // nothing is selected, the base editor's result is returned.
                if (control.ListView.SelectedItems.Count > 0)
                {
                    return control.ListView.SelectedItems[0].Text;
                }
                else
                {
                    return base.EditValue(context, provider, value);
                }
            }
        }
        
        /// <summary>
        /// Singleton that caches the generator's file list and refreshes it in the background at
        /// most once every intervalSeconds.
        /// </summary>
        private class InstrumentFileDiscovery : Singleton<InstrumentFileDiscovery>
        {
            /// <summary>
            /// Maximum age, in seconds, of lastSequence before Do starts another query.
            /// </summary>
            private const int intervalSeconds = 3;
            /// <summary>
            /// Updated only after a successful query, so a failing query is retried on the next Do
            /// call once runningFlag is clear.
            /// </summary>
            private DateTime lastAccessTime;
            /// <summary>
            /// 0 when idle and 1 while a query is running. It is set with
            /// Interlocked.CompareExchange and cleared in the continuation.
            /// </summary>
            private int runningFlag;
            /// <summary>
            /// Marks the first Do call, which may wait up to 5000 ms for the result instead of 50
            /// ms.
            /// </summary>
            private bool isFirst = true;
            /// <summary>
            /// The last list returned by GetFileList. It stays null until the first successful
            /// query, which forces a query on every Do call until then.
            /// </summary>
            private IEnumerable<string> lastSequence;

            private InstrumentFileDiscovery()
            {
            }

            /// <summary>
            /// Queries only when the playback model is named "RFSignalGenerator" and is connected.
            /// Otherwise lastSequence and lastAccessTime keep their old values. Errors are logged
            /// as warnings through the model's Log.
            /// </summary>
            private void QueryFilesFromSignalGenerator(SignalStudio.Hardware.Playback.PlaybackModel playbackModel)
            {
                try
                {
                    if (playbackModel.Name == "RFSignalGenerator" && playbackModel.IsConnected)
                    {
                        var files = GetFileList(playbackModel);
                        lastSequence = files;
                        lastAccessTime = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    playbackModel.Get<Log>().Warning(ex.Message);
                }

            }

            /// <summary>
            /// Sends the SCPI :MMEMory:CATalog? query for the WFM1 directory and turns the quoted
            /// reply into "name,samples" strings.
            /// </summary>
            private static List<string> GetFileList(SignalStudio.Hardware.Playback.PlaybackModel playbackModel)
            {
                List<string> items = new List<string>();
                string content = string.Empty;

                string mainDirectory = "WFM1";
                // The connection from Build is disposed as soon as the single query returns.
                using (var connect = playbackModel.Build())
                {
                    content = connect.SG.Query(string.Format(":MMEMory:CATalog? \"{0}\"", mainDirectory));
                }

                // An empty reply yields an empty list, because no quote is found, the parse block
                // below is skipped, and items stays empty.
                if (string.IsNullOrEmpty(content))
                {
                    items = new List<string>();
                }

                // The list part of the reply lies between the first and the last double quote.
                // Parsing runs only when the first quote comes after index 0 and a last quote
                // exists.
                int begin = content.IndexOf("\"", 0);
                int end = content.LastIndexOf("\"");
                if (begin > 0 && end > 0)
                {
                    int length = end - begin - 1;
                    content = content.Substring(begin + 1, length);
                    // Entries are separated by "," with quotes on both sides. For example, a reply
                    // of 3,4,"a,x,40","b,x,80" gives the segments a,x,40 and b,x,80.
                    string[] segments = content.Split(new string[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var segment in segments)
                    {
                        if (string.IsNullOrEmpty(segment))
                        {
                            continue;
                        }
                        string[] infos = segment.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                        // Only entries with exactly three comma-separated fields are kept. The
                        // third field is read as the size in bytes.
                        if (infos != null && infos.Length == 3)
                        {
                            //Size limitation (<100MB, wfm size=4*Nsamples)
                            long fileSize = 0;
                            // Files of 100 MiB or more are dropped. The size is divided by 4 to
                            // get samples, so "name,x,40000" becomes "name,10000".
                            if (long.TryParse(infos[2], out fileSize) && fileSize < (100 * 1024 * 1024))
                            {
                                string item = infos[0] + "," + (fileSize / 4).ToString();
                                items.Add(item);
                            }
                        }
                    }
                }
                return items;
            }

            /// <summary>
            /// Returns the cached list at once and starts a refresh when the cache is missing or
            /// older than intervalSeconds. The optional action is called with the refreshed list.
            /// This must be called on a thread that has a synchronization context, because
            /// FromCurrentSynchronizationContext throws InvalidOperationException when there is
            /// none.
            /// </summary>
            public IEnumerable<string> Do(SignalStudio.Hardware.Playback.PlaybackModel playbackModel, Action<IEnumerable<string>> action)
            {
                TimeSpan difference = DateTime.Now - lastAccessTime;
                if (lastSequence == null || difference.TotalSeconds > intervalSeconds)
                {
                    // Only the caller that changes runningFlag from 0 to 1 starts a query, so
                    // concurrent calls never run two queries at once.
                    if (Interlocked.CompareExchange(ref this.runningFlag, 1, 0)==0)
                    {
                        // Without a callback, the first call waits up to 5000 ms so its return
                        // value can already contain the fresh list. With a callback, or on later
                        // calls, the wait is 50 ms and the result arrives through the callback
                        // instead.
                        int totalMilliseconds = isFirst ? 5000 : 50;
                        if (action != null)
                        {
                            totalMilliseconds = 50;
                        }
                        // Exceptions from the query are swallowed here, so the continuation always
                        // runs and always clears runningFlag.
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                QueryFilesFromSignalGenerator(playbackModel);
                            }
                            catch { }
                        })
                        .ContinueWith(x => 
                        {
                            // Runs on the captured synchronization context, so the callback can
                            // safely touch the ListView. Clearing the flag here allows the next
                            // refresh.
                            runningFlag = 0;
                            if (action != null)
                            {
                                action(lastSequence);
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext())
                        .Wait(totalMilliseconds);
                    }
                }
                // Cleared on every call, even when no query was started.
                isFirst = false;

                // May be stale or empty if the background query has not finished within the wait.
                return lastSequence ?? Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Produces the fully processed waveform as a data handle; waveform is null when Owner is
        /// not a PATestApplication.
        /// </summary>
        public void GetProcessedWaveform(out IDataHandle waveform)
        {
            var app = Owner as PATestApplication;
            waveform = null;
            if (app == null)
            {
                return;
            }

            var dataHandleManager = app.Get<DataHandleManager>();
            // The engine reads the current model settings and generates the active waveform and
            // its marker data.
            var engine = IQProcessedWaveformEngine.CreateIQProcessedWaveformEngineForApi(app); 
            engine.Generate();
            var smallWaveform64 = new SmallWaveform64(engine.ActiveWaveform);
            // Markers are written starting at sample offset 0, so they line up with the start of
            // the waveform.
            smallWaveform64.WriteMarkers(0, engine.ActiveMarker);
            smallWaveform64.Feature = PATestFeatureMethods.CreateFeatureText(app, "N7614EMBC", engine.OriginalWfmLicense);
            waveform = dataHandleManager.WaveformToDataHandle(app,
                () => dataHandleManager.WaveformOutput, smallWaveform64);
            // Tags the handle as WFM data and stores the engine's PAPR for the active waveform
            // next to it.
            waveform.MetaData["DataFormat"] = "WFM";
            waveform.MetaData["PAPR"] = engine.ActiveWaveformPAPR;
        }

        /// <summary>
        /// Re-derives dependent settings after a change. currentSetting decides which file reads
        /// and resets run, and app.IsRecall forces the file and marker-length checks during recall.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            PATestApplication app = this.Ancestor<PATestApplication>();
            // The flags are captured before anything changes. opt drives burst visibility and
            // marker choices, flag means user-defined data, and flag2 means RandomData_QAM256.
            bool opt = BurstShapeMask;
            bool flag = WaveformType == WaveformType.UserDefinedWaveform;
            bool flag2 = WaveformType == WaveformType.RandomData_QAM256;

            SampleRateSetting.ReadOnly = (WaveformType == WaveformType.PredefinedWaveforms);
            FileTypeSetting.Visible = flag;
            IQVariableNameSetting.Visible = flag2;

            // WaveformLocation is editable only for Signal Studio waveforms played through an
            // SGPlaybackModel. In every other case it is forced back to PC and locked.
            if (WaveformType == WaveformType.SignalStudioWaveform
                && app.PlaybackManager.CurrentModel is SignalStudio.Hardware.Playback.SGPlaybackModel)
            {
                WaveformLocationSetting.ReadOnly = false;
            }
            else
            {
                WaveformLocation = WaveformLocation.PC;
                WaveformLocationSetting.ReadOnly = true;
            }

            InstrumentFileNameSetting.Visible = WaveformLocation == WaveformLocation.RFSignalGenerator;
            // FileName is hidden both for instrument-located files and for the QAM256 type, which
            // takes its data from IQVariableName instead.
            FileNameSetting.Visible = (WaveformLocation == WaveformLocation.PC && !flag2);

            // Reads the chosen file from the instrument only when InstrumentFileName is the
            // setting being handled and the current playback model is named "RFSignalGenerator".
            if (WaveformLocation == WaveformLocation.RFSignalGenerator
                && currentSetting == InstrumentFileNameSetting
                && app.PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
            {
                try
                {
                    if (app.PlaybackManager.CurrentModel.IsConnected
                       && !string.IsNullOrEmpty(InstrumentFileName))
                    {
                        // ReadFromInstrument returns a path that becomes FileName. CoupleFile then
                        // loads sample rate, length and marker polarities from it. Any failure is
                        // logged and Couple continues.
                        FileName = SignalStudio.Engine.InstrumentFileReader.ReadFromInstrument(
                            app.SignalGeneratorModel.Address, InstrumentFileName);

                        CoupleFile(app, FileName);
                    }
                }
                catch (Exception ex)
                {
                    app.Log.Error(ex);
                }
            }

            // localSettings is null when Owner is not a PATestApplication, and every later use
            // checks for that.
            var localSettings = NullChecks.Return(Owner as PATestApplication, x => x.Get<LocalSettings>() as PATestLocalSettings, null);

            // Picks a default file when the type or file type changes. PredefinedWaveforms takes a
            // *.wfm from the working directory's Waveforms folder, and every other type has its
            // FileName reset.
            if (currentSetting == FileTypeSetting || currentSetting == WaveformTypeSetting)
            {
                if (WaveformType == WaveformType.PredefinedWaveforms && localSettings != null)
                {
                    var directory = new DirectoryInfo(Path.Combine(localSettings.WorkingDirectory, "Waveforms"));
                    if (directory.Exists)
                    {
                        var files = directory.GetFiles("*.wfm");

                        // With no *.wfm files, an error is logged and FileName is reset.
                        if (files == null || files.Length<1)
                        {
                            app.Log.WriteLine(TraceLevel.Error, String.Format("No predefined waveforms are found under {0}", directory.FullName));
                            FileNameSetting.Reset();
                        }
                        else if(files.Length<2)
                        {
                            // With exactly one file, that file is chosen. With two or more, the
                            // entry at index 1 of the GetFiles result is chosen.
                            FileName = files[0].FullName;
                        }
                        else
                        {
                            FileName = files[1].FullName;
                        }
                    }
                }
                else
                {
                    FileNameSetting.Reset();
                }
            }


            // A new editor is installed on every Couple pass, so its filter always matches the
            // current WaveformType and FileType.
            if (WaveformType == WaveformType.PredefinedWaveforms)
            {
                FileNameSetting.Editor(new OpenFileEditor()
                {
                    Filter = "Signal Studio Waveform (*.wfm)|*.wfm",
                    InitialDirectory = localSettings == null ? "./Waveforms" : Path.Combine(localSettings.WorkingDirectory, "Waveforms")
                });
            }
            else
            {
                // The dialog filter follows the waveform type, and for user-defined data it also
                // follows the file type. RandomData_QAM256 keeps the editor's own default filter.
                var fileDialog = new OpenFileEditor();
                if (WaveformType == WaveformType.SignalStudioWaveform)
                {
                    fileDialog.Filter = "Signal Studio Waveform (*.wfm)|*.wfm";
                }
                else if (WaveformType == WaveformType.UserDefinedWaveform)
                {
                    switch (FileType)
                    {
                        case FileTypeEnum.BigEndian16bit:
                            fileDialog.Filter = "Big Endian 16 Bits (*.bin)|*.bin";
                            break;
                        case FileTypeEnum.CsvOrText:
                        case FileTypeEnum.Double:
                        case FileTypeEnum.Single:
                            fileDialog.Filter = "CSV (*.csv)|*.csv|TXT (*.txt)|*.txt";
                            break;
                        case FileTypeEnum.Matlab:
                            fileDialog.Filter = "MAT (*.mat)|*.mat";
                            break;
                        default:
                            fileDialog.Filter = "";
                            break;
                    }
                }

                // Before the dialog opens, it starts in the remembered waveform directory if that
                // directory still exists.
                fileDialog.PreDialog += delegate(Object sender, EventArgs e)
                {
                    var dialog = sender as OpenFileEditor;
                    if (localSettings != null && !string.IsNullOrEmpty(localSettings.WavefomrFileDirectory) && System.IO.Directory.Exists(localSettings.WavefomrFileDirectory))
                    {
                        dialog.InitialDirectory = localSettings.WavefomrFileDirectory;
                    }
                };

                // After the dialog closes, its directory is stored back into local settings and
                // saved, so the next dialog opens there.
                fileDialog.PostDialog += delegate(Object sender, EventArgs e)
                {
                    var dialog = sender as OpenFileEditor;
                    if (localSettings != null && !string.IsNullOrEmpty(dialog.InitialDirectory) && System.IO.Directory.Exists(dialog.InitialDirectory))
                    {
                        localSettings.WavefomrFileDirectory = dialog.InitialDirectory;
                        localSettings.Save();
                    }
                };

                FileNameSetting.Editor(fileDialog);

                if (WaveformType == WaveformType.UserDefinedWaveform
                    && FileType == FileTypeEnum.CsvOrText)
                {
                    // Multi-select lets CSV or text data come as two files. The comma-joined list
                    // is later read with IQTwoTextFiles.
                    fileDialog.MultiSelect = true;
                }
            }

            // The file is read or refreshed only when the file, the type or the variable name is
            // the setting being handled, or during recall.
            if (currentSetting == FileNameSetting
                || currentSetting == WaveformTypeSetting
                || currentSetting == IQVariableNameSetting
                || app.IsRecall)
            {
                if (WaveformType == WaveformType.SignalStudioWaveform || WaveformType == WaveformType.PredefinedWaveforms)
                {
                    if (string.IsNullOrEmpty(FileName))
                    {
                        app.Log.WriteLine(TraceLevel.Warning, "The file name is empty. Please select a waveform file.");
                    }
                    else
                    {
                        // A missing predefined file is looked for by name: first in the working
                        // directory, then in the install Waveforms folder under Program Files and
                        // under Program Files (x86) on drive C.
                        if (WaveformType == WaveformType.PredefinedWaveforms
                            && !File.Exists(FileName))
                        {
                            string fileName = Path.GetFileName(FileName);

                            string newFileName = string.Empty;
                            if (localSettings != null)
                            {
                                string localWavefomrFilePath = string.Empty;
                                localWavefomrFilePath = Path.Combine(localSettings.WorkingDirectory, fileName);
                                if (File.Exists(localWavefomrFilePath))
                                {
                                    newFileName = localWavefomrFilePath;
                                }
                            }

                            const string releasedWaveformDirectory = @"\Program Files\";
                            const string releasedWaveformDirectory64 = @"\Program Files (x86)\";
                            if(newFileName.Length == 0 && fileName.Length>0)
                            {
                                string[] disks = {"C"};
                                foreach (var disk in disks)
                                {
                                    string s = "{0}:\\{1}\\Keysight\\Signal Studio\\PA Test\\Waveforms\\{2}";

                                    var possibePath = string.Format(s, disk, releasedWaveformDirectory, fileName);
                                    if (File.Exists(possibePath))
                                    {
                                        newFileName = possibePath;
                                        break;
                                    }

                                    var possibePath64 = string.Format(s, disk, releasedWaveformDirectory64, fileName);
                                    if (File.Exists(possibePath64))
                                    {
                                        newFileName = possibePath64;
                                        break;
                                    }
                                }
                            }
                            

                            // FileName is replaced only when one of the candidates exists;
                            // otherwise the stored path is kept.
                            if (File.Exists(newFileName))
                            {
                                FileName = newFileName;
                            }
                        }

                        // During recall the header is not re-read, so recalled values such as
                        // SampleRate and WaveformLength are kept as they are.
                        if (!app.IsRecall)
                        {
                            CoupleFile(app, FileName);
                        }
                    }
                }
                else if (WaveformType == WaveformType.UserDefinedWaveform)
                {
                    // The empty-name and not-found warnings are logged only when FileName itself
                    // is being handled. Only the first of several comma-separated paths is checked
                    // for existence.
                    if (string.IsNullOrEmpty(FileName))
                    {
                        if (currentSetting == FileNameSetting)
                        {
                            app.Log.Warning("The file name is empty. Please select a file");
                        }
                    }
                    else if (File.Exists(FileName.SplitByComma()[0]))
                    {
                        ReadUserDefinedWaveform(app, FileName);
                    }
                    else
                    {
                        if (currentSetting == FileNameSetting)
                        {
                            app.Log.Warning("The specified file is not found. Please select a waveform file.");
                        }
                    }
                }
                else if (WaveformType == WaveformType.RandomData_QAM256)
                {
                    // WaveformLength is taken from a Matlab variable only if the service is
                    // running, the name is set, the variable exists and it is complex. A failure
                    // while listing variable names is ignored.
                    MatlabServiceBase MatlabService = this.Get<MatlabServiceBase>();
                    string iqVariableName = this.IQVariableName;
                    

                    if (MatlabService != null && MatlabService.Started
                        && !string.IsNullOrEmpty(iqVariableName))
                    {
                        IEnumerable<string> variableNames = null;

                        try
                        {
                            variableNames = MatlabService.GetVariableNames();
                        }
                        catch
                        {
                        }

                        if (variableNames != null && variableNames.Contains(iqVariableName))
                        {
                            if (MatlabService.IsComplex(iqVariableName))
                            {
                                this.WaveformLength = MatlabService.SizeOfArray(iqVariableName);
                            }
                        }
                    }
                    
                }
            }

            // Recomputed on every pass. WaveformLength is cast to int for the Resampler call.
            ResampledWaveformLength = SignalStudio.Engine.Resampler.GetOutputLength(ResamplingRatio, (int)WaveformLength);
            if (ResampledWaveformLength > 0)
            {
                // For example, with a resampled length of 50000, a shift of 70000 becomes 50000
                // and a shift of -60000 becomes -50000.
                CircularShift = Function.Clip(CircularShift, -ResampledWaveformLength, ResampledWaveformLength);
            }

            // T1, T3 and T4 are counted in samples at the resampled rate, while T2 uses the
            // original SampleRate.
            double interpolatedSampleRate = SampleRate * ResamplingRatio;

            T2WaveformInterval = WaveformLength / SampleRate;

            // For example, at 5e6 samples per second, a ratio of 1 and 10000 samples: T2 is 2e-3
            // s, T1 and T3 of 1e-6 s give about 5 samples each, and T4 of 1e-3 s gives about 5000.
            // The duty cycle is then about 10000 / 15010 ≈ 66.6%.
            int tOne = (int)Math.Floor(T1LeadInterval * interpolatedSampleRate);
            int tTwo = (int)(WaveformLength * ResamplingRatio);
            int tThree = (int)Math.Floor(T3LagInterval * interpolatedSampleRate);
            int tFour = (int)Math.Floor(T4IdleInterval * interpolatedSampleRate);
            // Keeps at least 60 samples of lag plus idle time. With T3 and T4 both 0, tFour
            // becomes 60. With non-negative T1 and waveform length, this also keeps the divisor
            // below at 60 or more.
            if (tFour + tThree < 60)
            {
                tFour = 60 - tThree;
            }

            RFDutyCycle = (double)tTwo / (tOne + tTwo + tThree + tFour) * 100;
            // Writing the intervals back snaps T1, T3 and T4 to whole samples, so the displayed
            // times match what the burst will actually use.
            T1LeadInterval = tOne / interpolatedSampleRate;
            T3LagInterval = tThree / interpolatedSampleRate;
            T4IdleInterval = tFour / interpolatedSampleRate;

            // Burst timing settings follow opt, the BurstShapeMask value captured at the start of
            // this pass.
            T1LeadIntervalSetting.Visible = opt;
            T2WaveformIntervalSetting.Visible = opt;
            T3LagIntervalSetting.Visible = opt;
            T4IdleIntervalSetting.Visible = opt;
            RFDutyCycleSetting.Visible = opt;

            // Marker choices depend on burst mode and data type. Burst mode adds PaCurrent
            // options. User-defined data allows User on markers 3 and 4. Other types allow
            // Pulse_SignalGenerator on markers 1 and 2.
            if (opt)
            {
                if (flag)
                {
                    Marker1MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter, MarkerMappingEnum.User);
                    Marker2MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.AlcHold_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter, MarkerMappingEnum.User);
                    Marker3MappingSetting.ValidValues(MarkerMappingEnum.AlcHold_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter, MarkerMappingEnum.User);
                    Marker4MappingSetting.ValidValues(MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter, MarkerMappingEnum.User);
                }
                else
                {
                    Marker1MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter, MarkerMappingEnum.User, MarkerMappingEnum.Pulse_SignalGenerator);
                    Marker2MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.AlcHold_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter, MarkerMappingEnum.User, MarkerMappingEnum.Pulse_SignalGenerator);
                    Marker3MappingSetting.ValidValues(MarkerMappingEnum.AlcHold_AwgAndUpConverter, MarkerMappingEnum.PaCurrent_AwgAndUpConverter);
                    Marker4MappingSetting.ValidValues(MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter);
                }
            }
            else if (flag)
            {
                Marker1MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.User);
                Marker2MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.User);
                Marker3MappingSetting.ValidValues(MarkerMappingEnum.AlcHold_AwgAndUpConverter, MarkerMappingEnum.User);
                Marker4MappingSetting.ValidValues(MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter, MarkerMappingEnum.User);
            }
            else
            {
                Marker1MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.User, MarkerMappingEnum.Pulse_SignalGenerator);
                Marker2MappingSetting.ValidValues(MarkerMappingEnum.None, MarkerMappingEnum.Pulse_AwgAndUpConverter, MarkerMappingEnum.User, MarkerMappingEnum.Pulse_SignalGenerator);
                Marker3MappingSetting.ValidValues(MarkerMappingEnum.AlcHold_AwgAndUpConverter);
                Marker4MappingSetting.ValidValues(MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter);
            }

            // Toggling burst mode sets marker 2 to PaCurrent when it turns on and to None when it
            // turns off. Other settings leave Marker2Mapping as it is.
            if (currentSetting == BurstShapeMaskSetting)
            {
                if (BurstShapeMask)
                {
                    Marker2Mapping = MarkerMappingEnum.PaCurrent_AwgAndUpConverter; //change to pacurrent
                }
                else
                {
                    Marker2Mapping = MarkerMappingEnum.None;
                }
            }

            // Marker 3 bits are editable for user-defined or QAM256 data, or when the playback
            // model is named "AwgAndUpConverter". Marker 4 bits are editable only for the first
            // two cases.
            Marker3BitsSetting.ReadOnly = !flag && !flag2 && (this.Ancestor<PATestApplication>().PlaybackManager.CurrentModel.Name != "AwgAndUpConverter");
            Marker4BitsSetting.ReadOnly = !flag && !flag2;

            if (currentSetting == Marker1MappingSetting
                || currentSetting == Marker2MappingSetting
                || currentSetting == Marker3MappingSetting
                || currentSetting == Marker4MappingSetting
                || app.IsRecall)
            {
                // Only markers mapped to User are checked. A bits string whose length differs from
                // WaveformLength causes a verbose log entry and nothing more.
                if ((Marker1Mapping == MarkerMappingEnum.User && Marker1Bits.Length != WaveformLength)
                    || (Marker2Mapping == MarkerMappingEnum.User && Marker2Bits.Length != WaveformLength)
                    || (Marker3Mapping == MarkerMappingEnum.User && Marker3Bits.Length != WaveformLength)
                    || (Marker4Mapping == MarkerMappingEnum.User && Marker4Bits.Length != WaveformLength)
                    )
                {
                    app.Log.WriteLine(TraceLevel.Verbose,
                    "The length of marker trace is not equal to the length of waveform. It will be extended or truncated.");
                }
            }

            // RMS and PAPR are shown only in Manual mode; in Auto mode they stay hidden.
            RmsSetting.Visible = PaprCalculation == AutoManual.Manual;
            PaprSetting.Visible = PaprCalculation == AutoManual.Manual;

        }

        /// <summary>
        /// Derives the name under which the waveform is stored on the instrument. For the original
        /// waveform it uses the instrument file name; otherwise it builds a name from the PC file
        /// name.
        /// </summary>
        private string BuildValidWaveformName(PATestApplication app, string pcFileName)
        {
            if (app.ShouldPlayOriginalWaveform())
            {
                if (string.IsNullOrWhiteSpace(InstrumentFileName))
                {
                    return string.Empty;
                }

                // The part before the first comma drops the ",samples" suffix added by
                // GetFileList.
                return InstrumentFileName.SplitByComma()[0];
            }
          

            if (string.IsNullOrWhiteSpace(pcFileName))
            {
                return string.Empty;
            }

            string str = System.IO.Path.GetFileName(pcFileName);
            const int MaxFileNameLength = 15;
            // A 3-character extension is removed only when the last dot is exactly four characters
            // from the end, and spaces become underscores. For example, "my wave.wfm" becomes
            // "my_wave", and since that is not over 15 characters the result is "my_wave1".
            string waveformName = str.LastIndexOf('.') == str.Length - 4 ? str.Substring(0, str.Length - 4) : str;
            waveformName = waveformName.Replace(" ", "_");
            string result;
            if (waveformName.Length > MaxFileNameLength)
            {
                // For names longer than 15 characters, the character at index 15 decides the
                // suffix. If it is a digit such as '3', the suffix is '4'; otherwise it is "1".
                // The suffix is appended to Clip(15) of the name.
                char last = waveformName[MaxFileNameLength];
                result = waveformName.Clip(MaxFileNameLength) + (char.IsDigit(last) ? ((char)(last + 1)).ToString() : "1");
            }
            else
            {
                result = waveformName + "1";
            }
            return result;
        }

        /// <summary>
        /// Loads SampleRate, WaveformLength and signal-generator marker settings from a waveform
        /// file's header. It returns early, without changing any setting, when the file is missing
        /// or the header cannot be read.
        /// </summary>
        private void CoupleFile(PATestApplication app, string filename)
        {
            if (!File.Exists(filename))
            {
                app.Log.WriteLine(TraceLevel.Warning, "The specified file is not found. Please select a waveform file.");
                return;
            }

            // read sample rate
            var header = SignalStudio.Engine.WaveformLoader.GetWaveformHeader(filename);
            if (header == null)
            {
                app.Log.Warning("{0} is invalid.", filename);
                return;
            }

            // A routing value of 0 only triggers an informational message; loading continues in
            // both cases.
            if (header.Platform_AlcHoldRouting == 0)
            {
                app.Log.Info("The imported file doesn't assign a marker for ALC. In this case, when playing this waveform, ALC will be performed on the entire waveform. It would cause a problem if your waveform is a burst signal.");
            }

            if (header.Platform_PulseRouting == 0)
            {
                app.Log.Info("The imported file doesn't assign a marker for Pulse/RF Blank. In this case, when playing this waveform, RF will be turned on for the entire waveform. It would cause a problem if your waveform is a burst signal.");
            }

            SampleRate = header.Platform_SampleRate;

            WaveformLength = SignalStudio.Engine.WaveformLoader.GetWaveformLength(filename);

            // Copies the header's runtime scaling and polarities to the signal-generator submodel
            // when the current playback model has one.
            var playback = this.Ancestor<PATestApplication>().PlaybackManager.CurrentModel;
            var sg = playback.GetSubModel<SignalGeneratorModel>();
            if (sg != null)
            {
                sg.RuntimeScaling = header.Platform_RuntimeScaling;
                // Bits 0 to 3 of the polarity mask map to markers 1 to 4, and a set bit means
                // Negative. For example, a mask of 5 makes markers 1 and 3 negative and markers 2
                // and 4 positive.
                sg.Marker1Polarity = ((header.Platform_MarkerPolarity & 1) == 0 ? Polarity.Positive : Polarity.Negative);
                sg.Marker2Polarity = ((header.Platform_MarkerPolarity & 2) == 0 ? Polarity.Positive : Polarity.Negative);
                sg.Marker3Polarity = ((header.Platform_MarkerPolarity & 4) == 0 ? Polarity.Positive : Polarity.Negative);
                sg.Marker4Polarity = ((header.Platform_MarkerPolarity & 8) == 0 ? Polarity.Positive : Polarity.Negative);
            }
        }

        /// <summary>
        /// Reads user-defined I/Q data to set WaveformLength, and SampleRate and Bandwidth when the
        /// file gives a sample spacing. The reader is chosen from FileType.
        /// </summary>
        private void ReadUserDefinedWaveform(PATestApplication app, string fileName)
        {
            IQFile iqFile = null;
            if (app.WaveformModel.FileType == FileTypeEnum.CsvOrText)
            {
                // A comma in the name means separate files joined by the multi-select dialog, and
                // these are read together with IQTwoTextFiles.
                if (fileName.IndexOf(",") < 0)
                {
                    iqFile = new SignalStudio.Engine.IQTextFile(fileName);
                }
                else
                {
                    iqFile = new SignalStudio.Engine.IQTwoTextFiles(fileName);
                }
            }
            else if (app.WaveformModel.FileType == FileTypeEnum.BigEndian16bit)
            {
                iqFile = new SignalStudio.Engine.IQUserFile(fileName);
            }
            else if (app.WaveformModel.FileType == FileTypeEnum.Matlab)
            {
                iqFile = new SignalStudio.Engine.IQMatlabFile(fileName);
            }

            // Caps the read at 100 * 1024 * 1024 samples.
            iqFile.MaxNumberOfSamples = 100 * 1024 * 1024;

            try
            {
                var complexArray = iqFile.ReadComplex64().ToArray();

                // A positive XDelta is the sample spacing. For example, 1e-7 gives SampleRate 1e7
                // and Bandwidth 1e7 / 1.28 = 7,812,500.
                var dx = iqFile.Data.Item("XDelta", 0.0);
                if (dx > 0)
                {
                    SampleRate = 1 / dx;
                    Bandwidth = SampleRate / 1.28;
                }

                WaveformLength = complexArray.Length;

                // Data shorter than 1000 samples is still accepted, but a warning is logged.
                if (WaveformLength < 1000)
                {
                    app.Log.WriteLine(TraceLevel.Warning, "The length of imported waveform is less than 1000 samples. It's too short to perform this measurement. ");
                }
            }
            catch (Exception)
            {
                // Any read failure logs a warning and sets WaveformLength to 0; SampleRate and
                // Bandwidth keep their previous values.
                app.Log.WriteLine(TraceLevel.Warning, "The file is too large or the file format is incorrect.");
                WaveformLength = 0;
            }
        }

        /// <summary>
        /// Measures RMS and PAPR of the processed waveform, oversampled by osr, and stores them in
        /// Rms and Papr. It throws InvalidOperationException when Owner is not a PATestApplication.
        /// </summary>
        public void CalculateRmsAndPapr(int osr)
        {
            var app = Owner as PATestApplication;
            if (app == null)
            {
                throw new InvalidOperationException();
            }
            // The work runs through the application's LockedInvoke and not directly on the caller.
            app.LockedInvoke(() => DoCalculateRmsAndPapr(app, osr), false);
        }

        private void DoCalculateRmsAndPapr(PATestApplication app, int osr)
        {
            // The I/Q processing engine runs first, and its active waveform then goes through the
            // crest factor reduction engine.
            var iqWaveformEngine = IQProcessedWaveformEngine.CreateIQProcessedWaveformEngine(app);
            iqWaveformEngine.Generate();
            var engine = CrestFactorReductionEngine.CreateCrestFactorReductionEngine(app);

            // Find out if CFR is turned on or off, and see which waveform should be performed measurement on.
            engine.Run(iqWaveformEngine.ActiveWaveform);
            // Interpolating by osr brings out peaks that fall between the original samples before
            // the peak is measured.
            ComplexF[] items = SignalStudio.Engine.DspMethods.Interpolate(engine.ActiveWaveform.ToComplexFArray(),
                                                       osr, -1);
            // RMS is the square root of the mean of |x|^2, and peak is the square root of the
            // largest |x|^2. For example, a peak of 1 with an RMS of 0.316 gives a ratio of about
            // 3.16, which is about 10 dB. An empty result makes Max throw
            // InvalidOperationException.
            var rms = Math.Sqrt(items.Sum(sample => sample.MagnitudeSquared) / items.Length);
            var peak = Math.Sqrt(items.Max(sample => sample.MagnitudeSquared));
            var ratio = peak / rms;
            var papr = 20 * Math.Log10(ratio);

            Rms = rms;
            Papr = papr;
        }

        /// <summary>
        /// Opens an edit scope with BeginEdit, keyed to this method, and disposes it when the using
        /// block ends.
        /// </summary>
        public void DrawIQData()
        {
            using (BeginEdit(System.Reflection.MethodBase.GetCurrentMethod()))
            {

            }
        }
    }
}
