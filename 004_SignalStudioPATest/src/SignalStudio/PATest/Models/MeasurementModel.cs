/*
 * Holds the settings for a power-amplifier measurement: general switches, AM/AM and AM/PM fit
 * orders, ACP and EVM-vs-power options. It also exports the results that the ancestor
 * PATestApplication keeps for the run without DPD, the final DPD run and the dynamic EVM sweep, as
 * a combined text report plus separate CSV files. Each setting lives in a Setting object that a
 * property reads and writes through Value. Hidden flags that are set elsewhere decide which
 * results the report includes. Couple reacts to a changed setting by reconfiguring ACP, toggling
 * which settings are visible and refitting the AM/AM and AM/PM curves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using SignalStudio.Models;

using System.Linq;
using System.Text;
using System.Numerics;
using SignalStudio;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Measurement.ACP;
using SignalStudio.PATest.Measurement.EVM;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The results this model exports and refits are not stored here; every method that needs them
    /// reaches the PATestApplication above it through Ancestor&lt;PATestApplication&gt;().
    /// </summary>
    [Obfuscation(Exclude=true)]
    public class MeasurementModel : ModelBase
    {
        #region Private members

        #region AM/AM & AM/PM parameters
        /// <summary>
        /// Category strings group the settings. Several ACP settings and the WLAN radio standard
        /// repeat the literal text instead of the constant, so renaming a constant alone would
        /// split its group.
        /// </summary>
        private const string genneralCat = "1. General";
        private const string amamCat = "2. AM/AM & AM/PM";
        #endregion

        #region ACP parameters
        private const string cat = "3. ACP";
        #endregion

        #region EVM parameters
        private const string catEvm = "4. EVM vs. Power";
        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Every setting is built by a field initializer, and those run before this empty body, so
        /// the model is fully populated once construction returns.
        /// </summary>
        public MeasurementModel()
        {

        }

        #endregion

        #region Public members

        #region AM/AM & AM/PM parameters

        /// <summary>
        /// The public Setting field and the wrapping property share one store: the property only
        /// forwards to Value, so a change made through either is seen by both.
        /// </summary>
        public BoolSetting EnabledSetting = new BoolSetting("Enabled").Text("Measurement Enabled", genneralCat, "").Init(true).DisplayIndex(10).Converter(BoolOnOffConverter.Instance);
        public bool Enabled
        {
            get { return EnabledSetting.Value; }
            set { EnabledSetting.Value = value; }
        }

        public BoolSetting IntermediateResultsSetting = new BoolSetting("IntermediateResults").Text("Intermediate Results", genneralCat, "").Init(false).DisplayIndex(30).Converter(BoolOnOffConverter.Instance);
        public bool IntermediateResults
        {
            get { return IntermediateResultsSetting.Value; }
            set { IntermediateResultsSetting.Value = value; }
        }

        /// <summary>
        /// JsonIgnore here marks the private Setting object; the public Traces property that
        /// forwards to it carries no such attribute. The default is ShowBoth.
        /// </summary>
        [JsonIgnore]
        private EnumSetting<MeasurementDisplayOption> DisplayOptionSetting = new EnumSetting<MeasurementDisplayOption>("Traces").Text("Traces", genneralCat, "").Init(MeasurementDisplayOption.ShowBoth).DisplayIndex(40);
        public MeasurementDisplayOption Traces
        {
            get { return DisplayOptionSetting.Value; }
            set { DisplayOptionSetting.Value = value; }
        }

        /// <summary>
        /// The hidden Is*Available flags start true and the *TraceValid flags start false.
        /// JsonIgnore keeps these runtime flags out of JSON output, and Visible(false) keeps them
        /// out of the settings display. They must be set before the export and refit code relies on
        /// them.
        /// </summary>
        private BoolSetting IsAmamAvailableSetting = new BoolSetting("IsAmamAvailable").Init(true).Text("Is AM-AM Available", "", "").Visible(false);
        [JsonIgnore]
        public bool IsAmamAvailable
        {
            get { return IsAmamAvailableSetting.Value; }
            set { IsAmamAvailableSetting.Value = value; }
        }

        /// <summary>
        /// Read by BuildAmAmPmTrace to decide whether to pull the run without DPD. When this flag
        /// and the matching AM/PM flag are both true, Couple refits that run's curves whenever
        /// either flag is the changed setting.
        /// </summary>
        private BoolSetting AmamNoneDpdTraceValidSetting = new BoolSetting("AmamNoneDpdTraceValid").Init(false).Text("AM-AM None DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AmamNoneDpdTraceValid
        {
            get { return AmamNoneDpdTraceValidSetting.Value; }
            set { AmamNoneDpdTraceValidSetting.Value = value; }
        }

        private BoolSetting AmamFinalDpdTraceValidSetting = new BoolSetting("AmamFinalDpdTraceValid").Init(false).Text("AM-AM Final DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AmamFinalDpdTraceValid
        {
            get { return AmamFinalDpdTraceValidSetting.Value; }
            set { AmamFinalDpdTraceValidSetting.Value = value; }
        }

        private BoolSetting IsAmpmAvailableSetting = new BoolSetting("IsAmpmAvailable").Init(true).Text("Is AM-PM Available", "", "").Visible(false);
        [JsonIgnore]
        public bool IsAmpmAvailable
        {
            get { return IsAmpmAvailableSetting.Value; }
            set { IsAmpmAvailableSetting.Value = value; }
        }

        private BoolSetting AmpmNoneDpdTraceValidSetting = new BoolSetting("AmpmNoneDpdTraceValid").Init(false).Text("AM-PM None DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AmpmNoneDpdTraceValid
        {
            get { return AmpmNoneDpdTraceValidSetting.Value; }
            set { AmpmNoneDpdTraceValidSetting.Value = value; }
        }

        private BoolSetting AmpmFinalDpdTraceValidSetting = new BoolSetting("AmpmFinalDpdTraceValid").Init(false).Text("AM-PM Final DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AmpmFinalDpdTraceValid
        {
            get { return AmpmFinalDpdTraceValidSetting.Value; }
            set { AmpmFinalDpdTraceValidSetting.Value = value; }
        }

        #endregion
        /// <summary>
        /// The two orders are passed unchanged to UpdateCurve as the fit orders for output
        /// amplitude and for phase. Changing either one on this model makes Couple refit every run
        /// whose two validity flags are true.
        /// </summary>
        public Int32Setting AmAmPolynomialOrderSetting = new Int32Setting("AmAmPolynomialOrder").Init(5, 3, 12, 0).Text("AM/AM Polynomial Order", amamCat, "").DisplayIndex(120);
        public Int32Setting AmPmPolynomialOrderSetting = new Int32Setting("AmPmPolynomialOrder").Init(5, 1, 12, 0).Text("AM/PM Polynomial Order", amamCat, "").DisplayIndex(130);
        public int AmAmPolynomialOrder
        {
            get { return AmAmPolynomialOrderSetting.Value; }
            set { AmAmPolynomialOrderSetting.Value = value; }
        }
        public int AmPmPolynomialOrder
        {
            get { return AmPmPolynomialOrderSetting.Value; }
            set { AmPmPolynomialOrderSetting.Value = value; }
        }
        #region ACP parameters
        /// <summary>
        /// None means no saved analyzer state is used. Couple then configures AcpSettings from the
        /// individual ACP fields and shows them; any other value hides those fields.
        /// </summary>
        public EnumSetting<InstrumentStateRegister> InstrumentStateRegisterSetting = new EnumSetting<InstrumentStateRegister>("SignalAnalyzerState").Text("Saved Instrument State", cat, "").Init(InstrumentStateRegister.None);
        public InstrumentStateRegister SignalAnalyzerState
        {
            get { return InstrumentStateRegisterSetting.Value; }
            set { InstrumentStateRegisterSetting.Value = value; }
        }

        private BoolSetting IsAcpAvailableSetting = new BoolSetting("IsAcpAvailable").Init(true).Text("Is ACP Available", "", "").Visible(false);
        [JsonIgnore]
        public bool IsAcpAvailable
        {
            get { return IsAcpAvailableSetting.Value; }
            set { IsAcpAvailableSetting.Value = value; }
        }

        /// <summary>
        /// Has no setter, so the same instance is kept. It is filled by Couple through Configure,
        /// and the GetOffset* methods below delegate to it.
        /// </summary>
        AcpMeasurmentSetting acpSettings = new AcpMeasurmentSetting();
        public AcpMeasurmentSetting AcpSettings { get { return acpSettings; } }
        public BoolSetting FastPowerSetting = new BoolSetting("FastPower").Init(false).DisplayIndex(0).Text("Fast Power", cat, "");
        public bool FastPower
        {
            get { return FastPowerSetting.Value; }
            set { FastPowerSetting.Value = value; }
        }
        /// <summary>
        /// Hidden from display and grouped through the literal "3. ACP" rather than the constant.
        /// </summary>
        private BoolSetting SpectrumStateSetting = new BoolSetting("SpectrumState").Init(true).DisplayIndex(1).Text("Spectrum State", "3. ACP", "").Visible(false);
        public bool SpectrumState
        {
            get { return SpectrumStateSetting.Value; }
            set { SpectrumStateSetting.Value = value; }
        }
        /// <summary>
        /// Passed to AcpSettings.Configure as the adjacent-channel count, alongside the in-channel
        /// bandwidth, carrier spacing, offset and integration bandwidth below.
        /// </summary>
        private Int32Setting AdjacentChannelCountSetting = new Int32Setting("AdjacentChannelCount").Init(1, 1, 6, 0).DisplayIndex(5).Text("Adjacent Channel Count", "3. ACP", "");
        public int AdjacentChannelCount
        {
            get { return AdjacentChannelCountSetting.Value; }
            set { AdjacentChannelCountSetting.Value = value; }
        }
        private DoubleSetting IntegBWSetting = new DoubleSetting("IntegBW").Init(5e6, 10, 5e9, 0).DisplayIndex(10).Text("Adjacent Channel BW", "3. ACP", "").Converter(new Frequency());
        public double IntegBW
        {
            get { return IntegBWSetting.Value; }
            set { IntegBWSetting.Value = value; }
        }
        private DoubleSetting FreqOffsetSetting = new DoubleSetting("FreqOffset").Init(5e6, 0, 5e9, 0).DisplayIndex(15).Text("Channel Offset", "3. ACP", "").Converter(new Frequency());
        public double FreqOffset
        {
            get { return FreqOffsetSetting.Value; }
            set { FreqOffsetSetting.Value = value; }
        }
        private DoubleSetting MeasureNoiseBandwidthSetting = new DoubleSetting("MeasureNoiseBandwidth").Init(5e6, 10, 5e9, 0).Text("In-Channel Bandwidth", "3. ACP", "").DisplayIndex(6).Converter(new Frequency());
        public double MeasureNoiseBandwidth
        {
            get { return MeasureNoiseBandwidthSetting.Value; }
            set { MeasureNoiseBandwidthSetting.Value = value; }
        }
        /// <summary>
        /// Unlike the other ACP values this one is hidden and kept out of JSON, yet Couple still
        /// passes it to Configure as the carrier spacing.
        /// </summary>
        private DoubleSetting CarrierSpacingSetting = new DoubleSetting("CarrierSpacing").Init(5e6, 0, 200e6, 0).Text("Carrier Spacing", "3. ACP", "").Visible(false);
        [JsonIgnore]
        public double CarrierSpacing
        {
            get { return CarrierSpacingSetting.Value; }
            set { CarrierSpacingSetting.Value = value; }
        }
        /// <summary>
        /// These two flags gate the two columns of BuildAcpTrace. Without the first, the ACP
        /// section prints only "Result not available.".
        /// </summary>
        private BoolSetting AcpNoneDpdTraceValidSetting = new BoolSetting("AcpNoneDpdTraceValid").Init(false).Text("ACP None DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AcpNoneDpdTraceValid
        {
            get { return AcpNoneDpdTraceValidSetting.Value; }
            set { AcpNoneDpdTraceValidSetting.Value = value; }
        }
        private BoolSetting AcpFinalDpdTraceValidSetting = new BoolSetting("AcpFinalDpdTraceValid").Init(false).Text("ACP Final DPD Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool AcpFinalDpdTraceValid
        {
            get { return AcpFinalDpdTraceValidSetting.Value; }
            set { AcpFinalDpdTraceValidSetting.Value = value; }
        }

        #endregion

        #region EVM parameters
        /// <summary>
        /// Hidden flag with an empty label and category.
        /// </summary>
        private BoolSetting DeltaEVMBeforeCFRSetting = new BoolSetting("DeltaEVMBeforeCFR").Init(false).Text("", "", "").Visible(false);
        [JsonIgnore]
        public bool DeltaEVMBeforeCFR
        {
            get { return DeltaEVMBeforeCFRSetting.Value; }
            set { DeltaEVMBeforeCFRSetting.Value = value; }
        }

        BoolSetting IsEvmAvailableSetting = new BoolSetting("IsEvmAvailable").Init(true).Text("Is EVM Available", "", "").Visible(false);
        [JsonIgnore]
        public bool IsEvmAvailable
        {
            get { return IsEvmAvailableSetting.Value; }
            set { IsEvmAvailableSetting.Value = value; }
        }

        /// <summary>
        /// Gates both the Power vs. EVM report section and ExportDynamicEvmTrace. While it is false
        /// neither reads the dynamic EVM result.
        /// </summary>
        BoolSetting EvmTraceValidSetting = new BoolSetting("EvmTraceValid").Init(false).Text("EVM Trace Valid", "", "").Visible(false);
        [JsonIgnore]
        public bool EvmTraceValid
        {
            get { return EvmTraceValidSetting.Value; }
            set { EvmTraceValidSetting.Value = value; }
        }

        BoolSetting EvmNewDataAppendedSetting = new BoolSetting("EvmNewDataAppended").Init(false).Text("EVM New Data Appended", "", "").Visible(false);
        [JsonIgnore]
        public bool EvmNewDataAppended
        {
            get { return EvmNewDataAppendedSetting.Value; }
            set { EvmNewDataAppendedSetting.Value = value; }
        }

        /// <summary>
        /// Couple uses this value to show the LTE settings only for LteFdd and the WLAN settings
        /// only for Wlan.
        /// </summary>
        private EnumSetting<WaveformFormat> WaveformFormatSetting = new EnumSetting<WaveformFormat>("WaveformFormat").Text("Format", catEvm, "").Init(WaveformFormat.Wlan);
        public WaveformFormat WaveformFormat
        {
            get { return WaveformFormatSetting.Value; }
            set { WaveformFormatSetting.Value = value; }
        }
        private EnumSetting<LteDirection> LteDirectionSetting = new EnumSetting<LteDirection>("LteDirection").Text("Direction", catEvm, "").Init(LteDirection.Downlink);
        public LteDirection LteDirection
        {
            get { return LteDirectionSetting.Value; }
            set { LteDirectionSetting.Value = value; }
        }
        private EnumSetting<LtePresetRadioStd> LtePresetRadioStdSetting = new EnumSetting<LtePresetRadioStd>("LtePresetRadioStd").Text("Preset Radio Std", catEvm, "").Init(LtePresetRadioStd.Bandwidth5M);
        public LtePresetRadioStd LtePresetRadioStd
        {
            get { return LtePresetRadioStdSetting.Value; }
            set { LtePresetRadioStdSetting.Value = value; }
        }
        private EnumSetting<WlanRadioStd> WlanRadioStdSetting = new EnumSetting<WlanRadioStd>("WlanRadioStd").Text("Radio Std", "4. EVM vs. Power", "").Init(WlanRadioStd.WLAN_AG_OFDM);
        public WlanRadioStd WlanRadioStd
        {
            get { return WlanRadioStdSetting.Value; }
            set { WlanRadioStdSetting.Value = value; }
        }

        private EnumSetting<WlanGuardInterval> WlanGuardIntervalSetting = new EnumSetting<WlanGuardInterval>("WlanGuardInterval").Text("Guard Interval", catEvm, "").Init(WlanGuardInterval.GuardInterval_1_4);
        public WlanGuardInterval WlanGuardInterval
        {
            get { return WlanGuardIntervalSetting.Value; }
            set { WlanGuardIntervalSetting.Value = value; }
        }
        private EnumSetting<WlanEqualizerTraining> WlanEqualizerTrainingSetting = new EnumSetting<WlanEqualizerTraining>("WlanEqualizerTraining").Text("Equalizer Training", catEvm, "").Init(WlanEqualizerTraining.PreambleOnly);
        public WlanEqualizerTraining WlanEqualizerTraining
        {
            get { return WlanEqualizerTrainingSetting.Value; }
            set { WlanEqualizerTrainingSetting.Value = value; }



        }

        #endregion

        #endregion

        /// <summary>
        /// Writes a three-section report (AM/AM &amp; AM/PM, ACP, Power vs. EVM) to fileName.
        /// Sibling CSV files with raw traces are written next to it. Returns true on success; any
        /// failure surfaces as InvalidOperationException rather than false.
        /// </summary>
        public bool ExportMeasurementTrace(string fileName)
        {
            try
            {
                StringBuilder text = new StringBuilder();

                // The first section overwrites the file and the next two append to it, so this
                // order fixes both the section order and the truncation of any earlier file.
                BuildAmAmPmTrace(ref text);
                Tools.WriteAllText(fileName, text.ToString());
                // Clearing the builder after each write keeps the next append from repeating the
                // previous section.
                text.Clear();

                BuildAcpTrace(ref text);
                Tools.AppendAllText(fileName, text.ToString());
                text.Clear();

                BuildPowervsEvmTrace(ref text);
                Tools.AppendAllText(fileName, text.ToString());

                // Each sibling file name is the report's name plus a suffix, keeping its
                // extension. For example, run.csv gives run_amam_ampm_no_dpd.csv in the same
                // folder.
                string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                string extention = Path.GetExtension(fileName);
                string filenameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

                // A missing ancestor or result object throws NullReferenceException here, and the
                // catch below turns it into InvalidOperationException.
                PATestApplication pa = this.Ancestor<PATestApplication>();

                //write csv file without dpd
                double[] withoutDpdPowerRef = pa.NoneDpdMeasureResult.AmResult.PowerRef;
                double[] withoutDpdPowerSig = pa.NoneDpdMeasureResult.AmResult.PowerSig;
                double[] withoutDpdPhase = pa.NoneDpdMeasureResult.AmResult.Phase;

                if (withoutDpdPowerRef != null && withoutDpdPowerSig != null && withoutDpdPhase != null)
                {
                    string fileAmAmAmPm = Path.Combine(directory, String.Format("{0}_amam_ampm_no_dpd{1}", filenameWithoutExt, extention));
                    // Ten samples are dropped at each end. With 100 samples, Range(10, 80) writes
                    // indices 10 to 89, each as a "ref, sig, phase" line. All three arrays are
                    // indexed together, so they must be at least as long as PowerRef.
                    Tools.Dump(fileAmAmAmPm, Enumerable.Range(10, withoutDpdPowerRef.Length - 20).Select(i => string.Format("{0}, {1}, {2}", withoutDpdPowerRef[i], withoutDpdPowerSig[i], withoutDpdPhase[i])));
                }

                AcpMeasurmentResult withoutDpdAcpResult = pa.NoneDpdMeasureResult.AcpResult;
                if (withoutDpdAcpResult != null && withoutDpdAcpResult.SpectrumTrace != null && withoutDpdAcpResult.SpectrumTrace.TraceData != null)
                {
                    string fileAcp = Path.Combine(directory, String.Format("{0}_acp_no_dpd{1}", filenameWithoutExt, extention));
                    // Only each trace point's Value is written; any other data on the trace points
                    // is left out.
                    Tools.Dump(fileAcp, withoutDpdAcpResult.SpectrumTrace.TraceData.Select(x => x.Value));
                }

                //write csv file with dpd
                double[] withDpdPowerRef = pa.FinalDpdMeasureResult.AmResult.PowerRef;
                double[] withDpdPowerSig = pa.FinalDpdMeasureResult.AmResult.PowerSig;
                double[] withDpdPhase = pa.FinalDpdMeasureResult.AmResult.Phase;
                if (withDpdPowerRef != null && withDpdPowerSig != null && withDpdPhase != null)
                {
                    string fileAmAmAmPm = Path.Combine(directory, String.Format("{0}_amam_ampm_dpd{1}", filenameWithoutExt, extention));
                    Tools.Dump(fileAmAmAmPm, Enumerable.Range(10, withDpdPowerRef.Length - 20).Select(i => string.Format("{0}, {1}, {2}", withDpdPowerRef[i], withDpdPowerSig[i], withDpdPhase[i])));
                }

                AcpMeasurmentResult withDpdAcpResult = pa.FinalDpdMeasureResult.AcpResult;
                if (withDpdAcpResult != null && withDpdAcpResult.SpectrumTrace != null && withDpdAcpResult.SpectrumTrace.TraceData != null)
                {
                    string fileAcp = Path.Combine(directory, String.Format("{0}_acp_dpd{1}", filenameWithoutExt, extention));
                    Tools.Dump(fileAcp, withDpdAcpResult.SpectrumTrace.TraceData.Select(x => x.Value));
                }

                // Here DynamicEvmMeasurementResult itself must exist; only its TraceData is
                // null-checked, and a null TraceData simply skips the power-vs-EVM file.
                var dynamicEvmResult = pa.DynamicEvmMeasurementResult.TraceData;
                if (dynamicEvmResult != null)
                {
                    string fileEvm = Path.Combine(directory, String.Format("{0}_power_evm{1}", filenameWithoutExt, extention));
                    Tools.WriteAllText(fileEvm, dynamicEvmResult.ToCsv());
                }

                return true;
            }
            catch (Exception ex)
            {
                // Wraps every failure, including the InvalidOperationException thrown by the Build
                // methods, adding this prefix and keeping the original as the inner exception.
                throw new InvalidOperationException("Failed to export measurement results. " + ex.Message, ex);
            }

        }

        // AM/AM & AM/PM
        #region private member funcitions
        private bool BuildAmAmPmTrace(ref StringBuilder text)
        {
            // Appends the AM/AM & AM/PM section. It has sample rows, four coefficient lists and a
            // delta-EVM line, with columns for the final DPD run only when that data is complete.
            // Returns false after a "Result not available." line when the run without DPD is
            // incomplete.
            try
            {
                text.AppendLine("AM/AM & AM/PM Result");

                double[] withoutDpdPowerRef = null;
                double[] withoutDpdPowerSig = null;
                double[] withoutDpdPhase = null;
                double[] withDpdPowerRef = null;
                double[] withDpdPowerSig = null;
                double[] withDpdPhase = null;
                double[] withoutDpdAmamPolys = null;
                double[] withoutDpdAmpmPolys = null;
                double[] withDpdAmamPolys = null;
                double[] withDpdAmpmPolys = null;
                double withoutDpDeltaEvm = 0;
                double withDpDeltaEvm = 0;
                PATestApplication pa = this.Ancestor<PATestApplication>();
                // A flag that is false leaves its arrays null, so that run fails the completeness
                // check below even if its results exist.
                if (AmamNoneDpdTraceValid)
                {
                    withoutDpdPowerRef = pa.NoneDpdMeasureResult.AmResult.PowerRef;
                    withoutDpdPowerSig = pa.NoneDpdMeasureResult.AmResult.PowerSig;
                    withoutDpdPhase = pa.NoneDpdMeasureResult.AmResult.Phase;
                    withoutDpdAmamPolys = pa.NoneDpdMeasureResult.AmResult.AmamPolys;
                    withoutDpdAmpmPolys = pa.NoneDpdMeasureResult.AmResult.AmpmPolys;
                    withoutDpDeltaEvm = pa.NoneDpdMeasureResult.AmResult.DeltaEvm;
                }
                if (AmamFinalDpdTraceValid)
                {
                    withDpdPowerRef = pa.FinalDpdMeasureResult.AmResult.PowerRef;
                    withDpdPowerSig = pa.FinalDpdMeasureResult.AmResult.PowerSig;
                    withDpdPhase = pa.FinalDpdMeasureResult.AmResult.Phase;
                    withDpdAmamPolys = pa.FinalDpdMeasureResult.AmResult.AmamPolys;
                    withDpdAmpmPolys = pa.FinalDpdMeasureResult.AmResult.AmpmPolys;
                    withDpDeltaEvm = pa.FinalDpdMeasureResult.AmResult.DeltaEvm;
                }
                // check valid
                bool withoutAmAmPmValid = false;
                bool withAmAmPmValid = false;
                // A run counts as complete only when its three sample arrays exist and have equal
                // lengths and both coefficient arrays exist.
                if (withoutDpdPowerRef != null && withoutDpdPowerSig != null && withoutDpdPhase != null && withoutDpdPowerRef.Length == withoutDpdPowerSig.Length && withoutDpdPowerRef.Length == withoutDpdPhase.Length && withoutDpdAmamPolys != null && withoutDpdAmpmPolys != null)
                {
                    withoutAmAmPmValid = true;
                }
                if (withDpdPowerRef != null && withDpdPowerSig != null && withDpdPhase != null && withDpdPowerRef.Length == withDpdPowerSig.Length && withDpdPowerRef.Length == withDpdPhase.Length && withDpdAmamPolys != null && withDpdAmpmPolys != null)
                {
                    withAmAmPmValid = true;
                }
                // The run without DPD is required: without it the section stops here, even when
                // the final DPD run is complete.
                if (withoutAmAmPmValid == false)
                {
                    text.AppendLine("Result not available.");
                    return false;
                }
                //write csv file without dpd
                text.Append("W/O PAin Amplitude, W/O PAout Amplitude, W/O Phase");
                if (withAmAmPmValid == true)
                {
                    text.Append(", With PAin Amplitude, With PAout Amplitude, With Phase");
                }
                text.AppendLine();
                // Rows are limited to the shorter run. For example, 500 samples without DPD and
                // 480 with DPD print 480 rows. When the DPD run is absent, int.MaxValue leaves the
                // first length unchanged.
                int sampleCount = Math.Min(withoutDpdPowerRef.Length, withAmAmPmValid ? withDpdPowerRef.Length : int.MaxValue);
                for (int i = 0; i < sampleCount; i++)
                {
                    text.Append(withoutDpdPowerRef[i].ToString() + ",");
                    text.Append(withoutDpdPowerSig[i].ToString() + ",");
                    text.Append(withoutDpdPhase[i].ToString());
                    if (withAmAmPmValid == true)
                    {
                        text.Append("," + withDpdPowerRef[i].ToString() + ",");
                        text.Append(withDpdPowerSig[i].ToString() + ",");
                        text.Append(withDpdPhase[i].ToString());
                    }
                    text.AppendLine();
                }

                // Each coefficient list is printed on its own line, comma-separated, with no
                // trailing comma. An empty array leaves a blank line.
                text.AppendLine("W/O AM/AM Polys: ");
                for (int i = 0; i < withoutDpdAmamPolys.Length; i++)
                {
                    if (i > 0)
                    {
                        text.Append(",");
                    }
                    text.Append(withoutDpdAmamPolys[i].ToString());

                }
                text.AppendLine();
                text.AppendLine("W/O AM/PM Polys: ");
                for (int i = 0; i < withoutDpdAmpmPolys.Length; i++)
                {
                    if (i > 0)
                    {
                        text.Append(",");
                    }
                    text.Append(withoutDpdAmpmPolys[i].ToString());
                }
                text.AppendLine();

                if (withAmAmPmValid == true)
                {
                    text.AppendLine("With AM/AM Polys: ");
                    for (int i = 0; i < withDpdAmamPolys.Length; i++)
                    {
                        if (i > 0)
                        {
                            text.Append(",");
                        }
                        text.Append(withDpdAmamPolys[i].ToString());
                    }
                    text.AppendLine();
                    text.AppendLine("With AM/PM Polys: ");
                    for (int i = 0; i < withDpdAmpmPolys.Length; i++)
                    {
                        if (i > 0)
                        {
                            text.Append(",");
                        }
                        text.Append(withDpdAmpmPolys[i].ToString());
                    }
                    text.AppendLine();
                }

                // A header line names one or two delta-EVM columns, then a second line holds the
                // value or values. An incomplete DPD run leaves only the first.
                text.Append("W/O Delta-EVM: ");
                if (withAmAmPmValid == true)
                {
                    text.Append(", With Delta-EVM: ");
                }
                text.AppendLine();
                text.Append(withoutDpDeltaEvm.ToString());
                if (withAmAmPmValid == true)
                {
                    text.Append(", ");
                    text.Append(withDpDeltaEvm.ToString());
                }
                text.AppendLine();
                return true;
            }
            catch (Exception ex)
            {
                // The error text is appended to the builder and then thrown. The new exception
                // carries the full exception text in its message but has no inner exception.
                string msg = "Build AM/AM & AM/PM trace ERROR. " + ex.ToString();
                text.AppendLine(msg);
                throw new InvalidOperationException(msg);
            }

        }
        private bool BuildAcpTrace(ref StringBuilder text)
        {
            // Appends the ACP section: carrier power, then one row per offset with lower and upper
            // relative and absolute powers. A second set of columns is added for the final DPD run
            // when its results are present.
            try
            {
                text.AppendLine("ACP Result");
                PATestApplication pa = this.Ancestor<PATestApplication>();
                AcpChannelResult[] withoutDpdfChannelResult = null;
                AcpChannelResult[] withDpdChannelResult = null;
                AcpOffsetResult[] withoutDpdOffsetResult = null;
                AcpOffsetResult[] withDpdOffsetResult = null;

                if (AcpNoneDpdTraceValid)
                {
                    withoutDpdfChannelResult = pa.NoneDpdMeasureResult.AcpResult.ChannelResult;
                    withoutDpdOffsetResult = pa.NoneDpdMeasureResult.AcpResult.Offset;
                }
                if (AcpFinalDpdTraceValid)
                {
                    withDpdChannelResult = pa.FinalDpdMeasureResult.AcpResult.ChannelResult;
                    withDpdOffsetResult = pa.FinalDpdMeasureResult.AcpResult.Offset;
                }

                // check valid
                bool withoutAcpValid = (withoutDpdfChannelResult != null && withoutDpdOffsetResult != null);
                bool withAcpValid = (withDpdChannelResult != null && withDpdOffsetResult != null);
                if (withoutAcpValid == false)
                {
                    text.AppendLine("Result not available.");
                    return false;
                }
                //write csv file without dpd
                text.Append("W/O Carrier Power");
                if (withAcpValid == true)
                {
                    text.Append(", With Carrier Power");
                }
                text.AppendLine();

                // Only the first channel's absolute power is printed as the carrier power, so an
                // empty channel array throws and reaches the catch.
                text.Append(withoutDpdfChannelResult[0].ChannelAbsolutePower.ToString());
                if (withAcpValid == true)
                {
                    text.Append(", ");
                    text.Append(withDpdChannelResult[0].ChannelAbsolutePower.ToString());
                }
                text.AppendLine();

                text.Append("W/O Lower(dBc), W/O Lower(dBm), W/O Upper(dBc), W/O Upper(dBm)");
                if (withAcpValid == true)
                {
                    text.Append(", With Lower(dBc), With Lower(dBm), With Upper(dBc), With Upper(dBm)");
                }
                text.AppendLine();

                // The row count follows the run without DPD, and the same index reads the DPD
                // offsets. Fewer DPD offsets would throw into the catch.
                for (int i = 0; i < withoutDpdOffsetResult.Length; i++)
                {
                    text.Append(withoutDpdOffsetResult[i].LowerOffsetRelativePower.ToString() + ",");
                    text.Append(withoutDpdOffsetResult[i].LowerOffsetAbsolutePower.ToString() + ",");
                    text.Append(withoutDpdOffsetResult[i].UpperOffsetRelativePower.ToString() + ",");
                    text.Append(withoutDpdOffsetResult[i].UpperOffsetAbsolutePower.ToString());
                    if (withAcpValid == true)
                    {
                        text.Append(", ");
                        text.Append(withDpdOffsetResult[i].LowerOffsetRelativePower.ToString() + ",");
                        text.Append(withDpdOffsetResult[i].LowerOffsetAbsolutePower.ToString() + ",");
                        text.Append(withDpdOffsetResult[i].UpperOffsetRelativePower.ToString() + ",");
                        text.Append(withDpdOffsetResult[i].UpperOffsetAbsolutePower.ToString());
                    }
                    text.AppendLine();
                }
                return true;
            }
            catch (Exception ex)
            {
                string msg = "Build ACP trace ERROR. " + ex.ToString();
                text.AppendLine(msg);
                throw new InvalidOperationException(msg);
            }
        }
        private bool BuildPowervsEvmTrace(ref StringBuilder text)
        {
            // Appends a "PAin, PAout, EVM" table with one row per dynamic EVM point, taking input
            // power, channel power and average RMS EVM. If EvmTraceValid is false it writes
            // "Result not available." and returns false.
            try
            {
                text.AppendLine("Power vs. EVM Result");

                if (EvmTraceValid)
                {
                    PATestApplication pa = this.Ancestor<PATestApplication>();
                    // Unlike ExportDynamicEvmTrace, nothing here checks pa or the trace for null.
                    // A null throws into the catch, which rethrows it as
                    // InvalidOperationException.
                    DynamicEvmPoint[] traceData = pa.DynamicEvmMeasurementResult.TraceData.ToArray();

                    text.AppendLine("PAin, PAout, EVM");

                    foreach (DynamicEvmPoint dynamicEvmPoint in traceData)
                    {
                        var Pin_avg = dynamicEvmPoint.InputPower;
                        var Pout_avg = dynamicEvmPoint.ChannelPower;
                        var EVM = dynamicEvmPoint.RMS_EVM_Avg;

                        text.Append(dynamicEvmPoint.InputPower.ToString() + ",");
                        text.Append(dynamicEvmPoint.ChannelPower.ToString() + ",");
                        text.AppendLine(dynamicEvmPoint.RMS_EVM_Avg.ToString());
                    }
                    return true;
                }
                else
                {
                    text.AppendLine("Result not available.");
                    return false;
                }

            }
            catch (Exception ex)
            {
                string msg = "Build Power vs. EVM trace ERROR. " + ex.ToString();
                text.AppendLine(msg);
                throw new InvalidOperationException(msg);
            }

        }

        // === EVM Measure ===
        public bool MeasureExportEVM(string filename)
        {
            // Makes one EVM measurement and writes it as a single "burst power,RMS EVM" line to
            // filename. Returns false when there is no application or measurement manager, when
            // the application is not Ready, or when the measurement returns null.
            try
            {
                PATestApplication pa = this.Ancestor<PATestApplication>();
                if ((null == pa) || (null == pa.MeasurementManager))
                {
                    return false;
                }
                if (pa.ApplicationState != ApplicationState.Ready)
                {
                    return false;
                }
                // The current capture model is cast to CaptureModel, so another model type throws
                // InvalidCastException here. The using block disposes the connection after the
                // measurement and the file write.
                SignalStudio.Hardware.Capture.CaptureModel captureModel = ((SignalStudio.Hardware.Capture.CaptureModel)pa.CaptureManager.CurrentModel);
                using (Connection connection = captureModel.Build(null))
                {
                    // The model passed in is the application's MeasurementModel property rather
                    // than this instance.
                    EvmMeasurementResult evmResult = pa.MeasurementManager.MeasureEvm(connection, pa.MeasurementModel);
                    if (evmResult == null)
                    {
                        return false;
                    }

                    StringBuilder text = new StringBuilder();
                    text.Append(evmResult.Avg_Burst_Power_Avg.ToString() + ",");
                    text.AppendLine(evmResult.RMS_EVM_Avg.ToString());

                    Tools.WriteAllText(filename, text.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures come back with this prefix and the full exception text in the message,
                // but without an inner exception.
                throw new InvalidOperationException("Measure and Export current EVM ERROR. " + ex.ToString());
            }
        }
        #endregion
        #region over-ride functions
        /// <summary>
        /// Runs after a setting changes, with that setting as the argument. It pushes the ACP
        /// fields into AcpSettings, updates which settings are visible, refits the AM/AM and AM/PM
        /// curves when asked, and resets the saved analyzer state when the analyzer is not in use.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            PATestApplication pa = this.Ancestor<PATestApplication>();

            // Configure is skipped while a saved instrument state is selected, so AcpSettings
            // keeps its last configuration until the state returns to None.
            if (SignalAnalyzerState == InstrumentStateRegister.None)
            {
                AcpSettings.Configure(1, MeasureNoiseBandwidth, CarrierSpacing, AdjacentChannelCount, FreqOffset, IntegBW);
            }

            // Everything about analyzer use hinges on the current capture model's Name being
            // exactly "RFSignalAnalyzer".
            var analyzerModel = pa.CaptureManager.CurrentModel;
            bool analyzerFlag = (analyzerModel.Name == "RFSignalAnalyzer");
            WaveformFormatSetting.Visible = analyzerFlag;
            LteDirectionSetting.Visible = analyzerFlag;
            LtePresetRadioStdSetting.Visible = analyzerFlag;
            WlanRadioStdSetting.Visible = analyzerFlag;
            WlanGuardIntervalSetting.Visible = analyzerFlag;
            WlanEqualizerTrainingSetting.Visible = analyzerFlag;
            InstrumentStateRegisterSetting.Visible = analyzerFlag;
            FastPowerSetting.Visible = analyzerFlag;
            // These later assignments overwrite the analyzer-based ones, so the LTE and WLAN
            // settings end up visible according to WaveformFormat alone.
            LteDirectionSetting.Visible = (WaveformFormat == WaveformFormat.LteFdd);
            LtePresetRadioStdSetting.Visible = (WaveformFormat == WaveformFormat.LteFdd);
            WlanEqualizerTrainingSetting.Visible = (WaveformFormat == WaveformFormat.Wlan);
            WlanGuardIntervalSetting.Visible = (WaveformFormat == WaveformFormat.Wlan);
            WlanRadioStdSetting.Visible = (WaveformFormat == WaveformFormat.Wlan);

            // Because && binds tighter than ||, the owner check applies only to the
            // polynomial-order names. Either flag name triggers a refit, whatever its owner. The
            // refit runs only while both flags of that run are true.
            if (AmamFinalDpdTraceValid && AmpmFinalDpdTraceValid)
            {
                if ((currentSetting.Name == "AmamFinalDpdTraceValid") || (currentSetting.Name == "AmpmFinalDpdTraceValid")
                    || ((currentSetting.Name == "AmAmPolynomialOrder") || (currentSetting.Name == "AmPmPolynomialOrder")) && (currentSetting.Owner == this))
                {
                    UpdateCurve(ref pa.FinalDpdMeasureResult.AmResult, AmAmPolynomialOrder, AmPmPolynomialOrder);
                }
            }
            if (AmamNoneDpdTraceValid && AmpmNoneDpdTraceValid)
            {
                if ((currentSetting.Name == "AmamNoneDpdTraceValid") || (currentSetting.Name == "AmpmNoneDpdTraceValid")
                    || ((currentSetting.Name == "AmAmPolynomialOrder") || (currentSetting.Name == "AmPmPolynomialOrder")) && (currentSetting.Owner == this))
                {
                    UpdateCurve(ref pa.NoneDpdMeasureResult.AmResult, AmAmPolynomialOrder, AmPmPolynomialOrder);
                }
            }

            // With the analyzer in use, the individual ACP fields and Fast Power are shown only
            // while no saved state is selected.
            if (analyzerFlag == true)
            {
                if (SignalAnalyzerState == InstrumentStateRegister.None)
                {
                    AdjacentChannelCountSetting.Visible = true;
                    IntegBWSetting.Visible = true;
                    FreqOffsetSetting.Visible = true;
                    MeasureNoiseBandwidthSetting.Visible = true;
                    FastPowerSetting.Visible = true;
                }
                else
                {
                    AdjacentChannelCountSetting.Visible = false;
                    IntegBWSetting.Visible = false;
                    FreqOffsetSetting.Visible = false;
                    MeasureNoiseBandwidthSetting.Visible = false;
                    FastPowerSetting.Visible = false;
                }
            }
            else
            {
                // Without the analyzer the saved state is forced back to None. A later Couple call
                // then configures ACP from the individual fields again.
                SignalAnalyzerState = InstrumentStateRegister.None;
            }
        }
        #endregion
        #region GetSettingStates
        /// <summary>
        /// The offset accessors below forward to AcpSettings and return "", null or 0 when it is
        /// null.
        /// </summary>
        public string GetOffsetStates()
        {
            if (AcpSettings == null)
            {
                return "";
            }
            return AcpSettings.GetOffsetStates();
        }
        public string GetOffsetBWs()
        {
            if (AcpSettings == null)
            {
                return "";
            }
            return AcpSettings.GetOffsetBWs();
        }
        public string GetOffsetFreq()
        {
            if (AcpSettings == null)
            {
                return "";
            }
            return AcpSettings.GetOffsetFreq();
        }
        public double[] GetOffsetsFreqs()
        {
            if (AcpSettings == null)
            {
                return null;
            }
            return AcpSettings.GetOffsetsFreqs();
        }
        public double[] GetOffsetsBWs()
        {
            if (AcpSettings == null)
            {
                return null;
            }
            return AcpSettings.GetOffsetsBWs();
        }
        public double GetCarriersBW()
        {
            if (AcpSettings == null)
            {
                return 0;
            }
            return AcpSettings.GetCarriersBW();
        }
        #endregion
        #region Export dynamic EVM trace
        public bool ExportDynamicEvmTrace(string filename)
        {
            // Writes "channel power,RMS EVM" lines for each dynamic EVM point, with no header and
            // no input-power column. Returns false when EvmTraceValid is false, when the
            // application, result or trace is missing, or when the trace is empty.
            try
            {
                if (EvmTraceValid)
                {
                    PATestApplication pa = this.Ancestor<PATestApplication>();
                    if (pa == null || pa.DynamicEvmMeasurementResult == null || pa.DynamicEvmMeasurementResult.TraceData == null)
                    {
                        return false;
                    }
                    DynamicEvmPoint[] traceData = pa.DynamicEvmMeasurementResult.TraceData.ToArray();
                    // An empty trace returns false instead of writing an empty file.
                    if (traceData == null || traceData.Length == 0)
                    {
                        return false;
                    }

                    var text = new StringBuilder();

                    foreach (DynamicEvmPoint dynamicEvmPoint in traceData)
                    {
                        var Pout_avg = dynamicEvmPoint.ChannelPower;
                        var EVM = dynamicEvmPoint.RMS_EVM_Avg;
                        text.Append(dynamicEvmPoint.ChannelPower.ToString() + ",");
                        text.AppendLine(dynamicEvmPoint.RMS_EVM_Avg.ToString());
                    }

                    Tools.WriteAllText(filename, text.ToString());
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Failures come back with this prefix and the full exception text in the message,
                // without an inner exception.
                throw new InvalidOperationException("Envelope File exporting ERROR. " + ex.ToString());
            }

        }
        #endregion
        #region Curve Arithmetic
        /// <summary>
        /// Evaluates the polynomial with coef[i] as the coefficient of x to the power i, so coef[0]
        /// is the constant term. For example, {0, 2} at x = 0.5 gives 1. An empty array gives 0.
        /// </summary>
        private double poly(double[] coef, double x)
        {
            double pdiff = 0;
            for (int i = 0; i < coef.Length; i++)
            {
                pdiff += (coef[i] * Math.Pow(x, i));
            }
            return pdiff;
        }
        /// <summary>
        /// Fits a polynomial of the given order to y against x with PolyDataFit. Any exception,
        /// including the one thrown here for null or mismatched arrays, ends with polys null and a
        /// false return.
        /// </summary>
        private bool CaculatePolys(float[] xData, float[] yData, int order, out double[] polys)
        {
            bool flag = false;
            try
            {
                if (xData == null || yData == null || xData.Length != yData.Length)
                {
                    throw new ArgumentNullException();
                }
                int lenw = xData.Length;

                SignalStudio.Engine.Numerics.PolyDataFit(out polys, order, xData, yData, lenw);

                flag = true;
            }
            catch
            {
                polys = null;
                flag = false;
            }
            return flag;
        }
        /// <summary>
        /// Samples the fitted AM/AM and AM/PM polynomials at 1000 input amplitudes. From them it
        /// builds input power, output power, gain and phase curves, then stores the coefficients on
        /// amamResult. Returns false if any step throws.
        /// </summary>
        private bool CaculateCurve(double[] amamPolys, double[] ampmPolys, ref AmamAmpmDeltaEvmResult amamResult)
        {

            bool flag = false;
            try
            {
                double minPower = amamResult.PowerRef.Min();
                double maxPower = amamResult.PowerRef.Max();
                //max power amp, 30dB, assume R=50
                double maxAmp = Math.Sqrt(Math.Pow(10, (maxPower - 30) / 10) * 100);
                // The sweep starts at 0.5% of the largest amplitude.
                double minAmp = minAmp = maxAmp * 0.005;
                int intervalCount = 1000;
                // With maxAmp 1 and minAmp 0.005, the step is 0.000995. The last of the 1000
                // points is minAmp + 999 steps, one step below maxAmp.
                double interval = (maxAmp - minAmp) / intervalCount;
                amamResult.CurvePowerRef = new double[intervalCount];
                amamResult.CurvePowerSig = new double[intervalCount];
                amamResult.CurvePowerSigOverPowerRef = new double[intervalCount];
                amamResult.CurvePhase = new double[intervalCount];
                for (int i = 0; i < intervalCount; i++)
                {
                    double amp = minAmp + i * interval;
                    amamResult.CurvePowerRef[i] = amp;
                    amamResult.CurvePowerSig[i] = poly(amamPolys, amp);
                    amamResult.CurvePhase[i] = poly(ampmPolys, amp);
                    // Gain in dB, 10·log10(sig²/ref²), is computed while both curves still hold
                    // amplitudes, so it must come before the two conversions below.
                    amamResult.CurvePowerSigOverPowerRef[i] = 10 * Math.Log10(amamResult.CurvePowerSig[i] * amamResult.CurvePowerSig[i] / (amamResult.CurvePowerRef[i] * amamResult.CurvePowerRef[i]));
                    // Converts amplitude back to dBm as 30 + 10·log10(amp²/100), the inverse of
                    // the conversion above. Amplitude 1 gives 30 − 20 = 10 dBm.
                    amamResult.CurvePowerRef[i] = 30 + 10 * Math.Log10(amamResult.CurvePowerRef[i] * amamResult.CurvePowerRef[i] / 100);
                    amamResult.CurvePowerSig[i] = 30 + 10 * Math.Log10(amamResult.CurvePowerSig[i] * amamResult.CurvePowerSig[i] / 100);
                }
                amamResult.IsCurveAvailable = true;
                // The coefficients are stored only when sampling succeeds, so the report prints
                // the coefficients behind the current curves.
                amamResult.AmamPolys = amamPolys;
                amamResult.AmpmPolys = ampmPolys;
                flag = true;

            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Refits one run's curves. It converts the stored dBm samples to amplitudes, fits output
        /// amplitude and then phase against input amplitude, and samples the curves. Each failure
        /// logs a warning and returns early; success notifies the application through
        /// UpdateMeasureResult.
        /// </summary>
        public void UpdateCurve(ref AmamAmpmDeltaEvmResult result, int amorder, int pmorder)
        {
            PATestApplication pa = this.Ancestor<PATestApplication>();
            // Cleared first so that any early return leaves the curve marked unavailable.
            // CaculateCurve sets it true itself on success.
            result.IsCurveAvailable = false;
            double[] amamPolys = null;
            float[] powerRef = new float[result.PowerRef.Length];
            float[] powerSig = new float[result.PowerRef.Length];
            float[] phase = new float[result.PowerRef.Length];
            for (int i = 0; i < result.PowerRef.Length; i++)
            {
                // Input and output powers go from dBm to amplitude using the same formula as
                // CaculateCurve. Phase is copied unchanged, and the values are narrowed to float
                // for the fit.
                powerRef[i] = (float)Math.Sqrt(Math.Pow(10, (result.PowerRef[i] - 30) / 10) * 100);
                powerSig[i] = (float)Math.Sqrt(Math.Pow(10, (result.PowerSig[i] - 30) / 10) * 100);
                phase[i] = (float)result.Phase[i];
            }
            // AM/AM fits output amplitude against input amplitude using amorder. AM/PM below fits
            // phase against the same input using pmorder.
            if (!CaculatePolys(powerRef, powerSig, amorder, out amamPolys))
            {
                pa.Log.Warning("AM/AM polynomial coefficients caculate error.");
                return;
            }
            double[] ampmPolys = null;
            if (!CaculatePolys(powerRef, phase, pmorder, out ampmPolys))
            {
                pa.Log.Warning("AM/PM polynomial coefficients caculate error.");
                return;
            }
            if (!CaculateCurve(amamPolys, ampmPolys, ref result))
            {
                pa.Log.Warning("AM/AM AM/PM curves caculate error.");
                return;
            }
            result.IsCurveAvailable = true;
            // Runs only after both fits and the curve sampling succeed.
            pa.UpdateMeasureResult();
        }
        #endregion
    }
}
