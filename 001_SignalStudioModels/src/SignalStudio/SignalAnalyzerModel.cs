/*
 * Describes a signal analyzer as a set of typed settings, each exposed again through a plain
 * property that reads and writes the setting's Value, so callers and any settings-driven display
 * work on the same stored state. Settings are built either from a literal string key or through
 * ModelBase.CreateSetting with a lambda naming the matching property. Chained calls then attach
 * text, a category, a converter, Init arguments and visibility. The constructor fills the identity
 * text and attaches a default driver, while AdjustRange opens a separate driver on the model's
 * address for a one-off range adjustment. A small class of string constants with descriptions
 * names configuration kinds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalStudio
{
	/// <summary>
	/// Fields hold the state and the properties below are thin wrappers over them, so a subclass
	/// that overrides a virtual accessor changes what callers of that property see, while the
	/// setting itself is unchanged.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
    public class SignalAnalyzerModel : InstrumentModel
    {
        /// <summary>
        /// Category text shared by the basic settings; the leading number is part of the string, in
        /// the same way as "8. Reference" further down.
        /// </summary>
        const string catBasic = "2. Basic";

        #region Settings

        /// <summary>
        /// Created from a literal string key rather than through CreateSetting, so renaming the
        /// Frequency property does not change the key this setting carries.
        /// </summary>
        public DoubleSetting FrequencySetting = new DoubleSetting("Frequency")
            .Text("Frequency Center", catBasic)
            .Converter<DoubleSetting>(new Frequency<Digit.D0>())
            .Init(1e9, -80e9, 80e9)
            .DisplayIndex(0);
        /// <summary>
        /// Only the seven listed trigger sources are given as valid values, and the initial choice,
        /// External1, is one of them.
        /// </summary>
        public EnumSetting<SATriggerSource> TriggerSourceSetting = new EnumSetting<SATriggerSource>("TriggerSource")
            .Text("Trigger Source", catBasic)
            .Init(SATriggerSource.External1)
            .DisplayIndex(10)
            .ValidValues(SATriggerSource.Immediate, SATriggerSource.Video, SATriggerSource.Line,
                SATriggerSource.External1, SATriggerSource.External2, SATriggerSource.External3, SATriggerSource.RFBurst);
        public DoubleSetting TriggerDelaySetting = new DoubleSetting("TriggerDelay")
            .Text("Trigger Delay", catBasic)
            .Converter<DoubleSetting>(new ShortTime())
            .DisplayIndex(20)
            .Init(0.0, -0.15, 0.1);
        /// <summary>
        /// Unlike the other trigger settings, this one is hidden through Visible(false).
        /// </summary>
        public DoubleSetting TriggerLevelSetting = new DoubleSetting("TriggerLevel")
            .Init(0.8, 0.1, 5.0)
            .Text("Trigger Level", catBasic)
            .Converter<DoubleSetting>(new Voltage())
            .DisplayIndex(25)
            .Visible(false);
        /// <summary>
        /// Kept as a 64-bit integer with long.MaxValue passed to Init, so capture lengths beyond
        /// the int range can be held.
        /// </summary>
        public Int64Setting CaptureLengthSetting = new Int64Setting("CaptureLength")
            .Text("Capture Sample Length", catBasic)
            .DisplayIndex(60)
            .Init(50000L, 1000L, long.MaxValue, 2L)
            .Converter<Int64Setting>(new Samples());

        /// <summary>
        /// The settings from here through WaveformIFGainSetting are created through CreateSetting
        /// with a lambda naming the matching accessor property, instead of with a literal key
        /// string.
        /// </summary>
        public BoolSetting AttenuationAutoSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.AttenuationAuto)
            .Init(true)
            .Text("Attenuation Auto")
            .Visible(false);
        public BoolSetting ElectronicAttenuationEnabledSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.ElectronicAttenuationEnabled)
            .Init(true)
            .Text("Electronic Attenuation Enabled")
            .Visible(false);
        public Int32Setting ElectronicAttenuationSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.ElectronicAttenuation)
            .Init(0, 0, 24)
            .Text("Electronic Attenuation")
            .Visible(false);
        public Int32Setting MechanicalAttenuationSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.MechanicalAttenuation)
            .Init(6, 0, 70, 2)
            .Text("Mechanical Attenuation")
            .Visible(false);
        /// <summary>
        /// Only the values 2 and 10 are listed as valid.
        /// </summary>
        public Int32Setting MechanicalAttenuationStepSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.MechanicalAttenuationStep)
            .Init(2)
            .ValidValues(2, 10)
            .Text("Mechanical Attenuation Step")
            .Visible(false);
        public BoolSetting PreamplifierEnabledSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.PreamplifierEnabled)
            .Init(true)
            .Text("Preamplifier Enabled")
            .Visible(false);
        public EnumSetting<Preamplifier> PreamplifierSetting = ModelBase.CreateSetting<SignalAnalyzerModel, Preamplifier>(x => x.Preamplifier)
            .Text("Internal Preamplifier", catBasic)
            .Init(SignalStudio.Preamplifier.Off)
            .Visible(false);
        /// <summary>
        /// ReadOnly(false) is set explicitly, keeping sample rate editable alongside the other
        /// visible basic settings.
        /// </summary>
        public DoubleSetting SampleRateSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.SampleRate)
            .Text("Sample Rate", catBasic)
            .Converter<DoubleSetting>(new SampleClock())
            .Init(5e6, 0.0, 200e9)
            .DisplayIndex(50)
            .ReadOnly(false);
        public EnumSetting<IFGain> SpectrumIFGainSetting = ModelBase.CreateSetting<SignalAnalyzerModel, IFGain>(x => x.SpectrumIFGain)
            .Text("Spectrum IF Gain", catBasic)
            .Init(IFGain.Auto)
            .Visible(false);
        public EnumSetting<IFGain> WaveformIFGainSetting = ModelBase.CreateSetting<SignalAnalyzerModel, IFGain>(x => x.WaveformIFGain)
            .Text("Waveform IF Gain", catBasic)
            .Init(IFGain.Auto)
            .Visible(false);
        public EnumSetting<AutoManual> RefPowerModeSetting = new EnumSetting<AutoManual>("RefPowerMode")
            .Text("Ref Power Mode", catBasic)
            .Init(AutoManual.Auto);
        /// <summary>
        /// Stored as an Int32Setting behind an int accessor, so a reference power with a fractional
        /// dB part cannot be held.
        /// </summary>
        public Int32Setting RefPowerSetting = new Int32Setting("RefPower")
            .Text("Ref Power", catBasic)
            .Converter<Int32Setting>(new Int32DBm())
            .Init(-10, -100, 30)
            .Visible(false);
        public BoolSetting MirrorSpectrumEnabledSetting = new BoolSetting("MirrorSpectrumEnabled")
            .Init(false)
            .DisplayIndex(70)
            .Text("Mirror Spectrum", catBasic);
        public BoolSetting FastCaptureEnabledSetting = new BoolSetting("FastCaptureEnabled")
            .Init(true)
            .Text("Fast Capture", catBasic)
            .DisplayIndex(80)
            .Visible(false);
        /// <summary>
        /// The two reference settings use their own category string instead of catBasic.
        /// </summary>
        public BoolSetting ExternalReferenceEnabledSetting = new BoolSetting("ExternalReferenceEnabled")
            .Init(false)
            .Visible(false)
            .Text("External Reference Enabled", "8. Reference");
        public DoubleSetting ExternalReferenceFrequencySetting = new DoubleSetting("ExternalReferenceFrequency")
            .Text("External Reference Frequency", "8. Reference")
            .Visible(false)
            .Init(10e6, 1e6, 110e6);

        #endregion

        /// <summary>
        /// A new array is built on every read, so a caller changing the array it received does not
        /// affect later reads; it holds five model identifiers.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get { return new string[] {"N9020A", "N9030A", "N9040B", "M9391", "M9393"}; }
        }

        /// <summary>
        /// Starts with a fixed identity string and a driver built without an address; AdjustRange
        /// does not use this driver and opens its own on Address.
        /// </summary>
        public SignalAnalyzerModel()
        {
            IdentitySetting.Init("Keysight, N9020A");
            Driver = new SignalAnalyzer();
        }

        #region Accessors

        /// <summary>
        /// Each accessor below only forwards to its setting's Value, so writes go through whatever
        /// checking the setting performs and reads show the setting's current value.
        /// </summary>
        public virtual double Frequency
        {
            get { return FrequencySetting.Value; }
            set { FrequencySetting.Value = value; }
        }
        public virtual SATriggerSource TriggerSource
        {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }
        public virtual double TriggerDelay
        {
            get { return TriggerDelaySetting.Value; }
            set { TriggerDelaySetting.Value = value; }
        }
        public virtual double TriggerLevel
        {
            get { return TriggerLevelSetting.Value; }
            set { TriggerLevelSetting.Value = value; }
        }
        /// <summary>
        /// Not virtual, unlike most accessors here, so a subclass cannot override it.
        /// </summary>
        public long CaptureLength
		{
            get { return CaptureLengthSetting.Value; }
            set { CaptureLengthSetting.Value = value; }
		}
        public virtual bool AttenuationAuto
        {
            get { return AttenuationAutoSetting.Value; }
            set { AttenuationAutoSetting.Value = value; }
        }
        public bool ElectronicAttenuationEnabled
        {
            get { return ElectronicAttenuationEnabledSetting.Value; }
            set { ElectronicAttenuationEnabledSetting.Value = value; }
        }
        public int ElectronicAttenuation
        {
            get { return ElectronicAttenuationSetting.Value; }
            set { ElectronicAttenuationSetting.Value = value; }
        }
        public int MechanicalAttenuation
        {
            get { return MechanicalAttenuationSetting.Value; }
            set { MechanicalAttenuationSetting.Value = value; }
        }
        public int MechanicalAttenuationStep
        {
            get { return MechanicalAttenuationStepSetting.Value; }
            set { MechanicalAttenuationStepSetting.Value = value; }
        }
        public bool PreamplifierEnabled
        {
            get { return PreamplifierEnabledSetting.Value; }
            set { PreamplifierEnabledSetting.Value = value; }
        }
        public virtual Preamplifier Preamplifier
        {
            get { return PreamplifierSetting.Value; }
            set { PreamplifierSetting.Value = value; }
        }
        public virtual double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }
        public virtual IFGain SpectrumIFGain
        {
            get { return SpectrumIFGainSetting.Value; }
            set { SpectrumIFGainSetting.Value = value; }
        }
        public virtual IFGain WaveformIFGain
        {
            get { return WaveformIFGainSetting.Value; }
            set { WaveformIFGainSetting.Value = value; }
        }
        public AutoManual RefPowerMode
        {
            get { return RefPowerModeSetting.Value; }
            set { RefPowerModeSetting.Value = value; }
        }
        public virtual int RefPower
        {
            get { return RefPowerSetting.Value; }
            set { RefPowerSetting.Value = value; }
        }
        public virtual bool MirrorSpectrumEnabled
        {
            get { return MirrorSpectrumEnabledSetting.Value; }
            set { MirrorSpectrumEnabledSetting.Value = value; }
        }
        public virtual bool FastCaptureEnabled
        {
            get { return FastCaptureEnabledSetting.Value; }
            set { FastCaptureEnabledSetting.Value = value; }
        }
        public virtual bool ExternalReferenceEnabled
        {
            get { return ExternalReferenceEnabledSetting.Value; }
            set { ExternalReferenceEnabledSetting.Value = value; }
        }
        public double ExternalReferenceFrequency
        {
            get { return ExternalReferenceFrequencySetting.Value; }
            set { ExternalReferenceFrequencySetting.Value = value; }
        }

        #endregion

        /// <summary>
        /// Sends peakPower to a freshly opened driver on the model's Address and returns true, or
        /// returns false without touching the instrument when Address is null or empty. The edit
        /// transaction from BeginEdit and the driver are both disposed by using blocks, on early
        /// return and on exception alike; an exception from the driver is not caught and reaches
        /// the caller.
        /// </summary>
        public virtual bool AdjustRange(int peakPower)
        {
            using (var transaction = BeginEdit())
            {
                if (string.IsNullOrEmpty(Address))
                    return false;
                using (var driver = new SignalAnalyzer(Address))
                    driver.AdjustRange(peakPower);
                return true;
            }
        }

        /// <summary>
        /// Does nothing in this class; being virtual, it lets a subclass supply its own behaviour.
        /// </summary>
        public virtual void CalibrationOff()
        {
        }
    }

    /// <summary>
    /// Configuration kind names as string constants whose values equal their own names; the
    /// Description attribute on each carries the longer display text.
    /// </summary>
    public class RFSignalAnalyzerConfigurationType
    {
        [System.ComponentModel.Description("RF Signal Analyzer")]
        public const string RFSignalAnalyzer = "RFSignalAnalyzer";
        [System.ComponentModel.Description("M9391 PXI VSA")]
        public const string M9391 = "M9391";
        [System.ComponentModel.Description("M9393 PXI VSA")]
        public const string M9393 = "M9393";
    }
}
