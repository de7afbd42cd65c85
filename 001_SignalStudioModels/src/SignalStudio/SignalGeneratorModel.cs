/*
 * Holds a signal generator's configurable state as public setting fields. Each field is built by
 * one fluent chain that fixes its name, default, limits, display text, category, converter and
 * display order. A typed property then exposes each setting again by reading and writing its
 * Value. Field initializers all run before the constructor body, which then sets the identity and
 * attaches the driver. DisplayIndex values follow the categories by hundreds, from the 200s for
 * basic settings to the 900s for the reference group, and the class declares no state of its own
 * besides these settings.
 */
using System.Collections.Generic;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// The configurable state of an RF signal generator (MXG, EXG, ESG, PSG) that plays waveforms from its ARB.
    /// The <see cref="SignalGenerator"/> driver couples these settings and moves them to and from the instrument.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class SignalGeneratorModel : InstrumentModel
    {
        /// <summary>
        /// Each category name starts with a digit and a period, so sorting the names as text keeps
        /// this order. A name starting with "10." would sort before "2.".
        /// </summary>
        private const string catBasic = "2. Basic";
        private const string catIQ = "3. I/Q";
        private const string catAlc = "4. ALC";
        private const string catBaseband = "5. Baseband";
        private const string catMarker = "6. Dual ARB Marker Utilities";
        private const string catTrig = "7. Trigger";
        private const string catNoise = "8. Real-time Noise Setup";
        private const string catReference = "9. Reference";

        #region Settings

        /// <summary>
        /// This setting uses the catConfiguration group instead of one of this class's own
        /// categories. Its index of 30 places it before every other setting here, since those start
        /// at 200.
        /// </summary>
        public BoolSetting DCCalibrationEnabledSetting = new BoolSetting("DCCalibrationEnabled").Init(false).Text("DC Calibration", catConfiguration).DisplayIndex(30);

        /// <summary>
        /// Numeric chains read Init(default, minimum, maximum): here the default is 6e9 and the
        /// limits are 9000 and 80e9, with Step left at 0. The expression new Frequency() names a
        /// converter type, not the Frequency property below, because C# looks up only types in that
        /// position.
        /// </summary>
        public DoubleSetting FrequencySetting = new DoubleSetting("Frequency").Init(6e9, 9000.0, 80e9).Text("Frequency", catBasic).Converter(new Frequency()).DisplayIndex(200);
        /// <summary>
        /// Defaults to -30 with limits -144 and 30, and is shown through the DBm converter.
        /// </summary>
        public DoubleSetting AmplitudeSetting = new DoubleSetting("Amplitude").Init(-30.0, -144.0, 30.0).Text("Amplitude", catBasic).Converter(new DBm()).DisplayIndex(210);
        /// <summary>
        /// Bool and enum settings pass only a default to Init, so their Min, Max and Step are never
        /// set by these chains.
        /// </summary>
        public BoolSetting RFOutputEnabledSetting = new BoolSetting("RFOutputEnabled").Init(true).Text("RF Output", catBasic).DisplayIndex(220);

        /// <summary>
        /// The I/Q group runs from index 300 to 390 in steps of 10. The gaps leave room to insert a
        /// setting without renumbering the others.
        /// </summary>
        public BoolSetting IQAdjustmentsEnabledSetting = new BoolSetting("IQAdjustmentsEnabled").Init(false).Text("I/Q Adjustments", catIQ).DisplayIndex(300);
        public DoubleSetting IOffsetSetting = new DoubleSetting("IOffset").Init(0.0, -20.0, 20.0).Text("I Offset", catIQ).Converter(new Percent()).DisplayIndex(310);
        public DoubleSetting QOffsetSetting = new DoubleSetting("QOffset").Init(0.0, -20.0, 20.0).Text("Q Offset", catIQ).Converter(new Percent()).DisplayIndex(320);
        public DoubleSetting IQGainBalanceSetting = new DoubleSetting("IQGainBalance").Init(0.0, -1.0, 1.0).Text("I/Q Gain Balance", catIQ).Converter(new DB()).DisplayIndex(330);
        public DoubleSetting QuadratureAngleAdjustmentSetting = new DoubleSetting("QuadratureAngleAdjustment").Init(0.0, -10.0, 10.0).Text("Quadrature Angle Adjustment", catIQ).Converter(new Degree<Digit.D2>()).DisplayIndex(340);
        public EnumSetting<IQTimingSkewPath> IQTimingSkewPathSetting = new EnumSetting<IQTimingSkewPath>("IQTimingSkewPath").Init(IQTimingSkewPath.RF).Text("I/Q Timing Skew Path", catIQ).DisplayIndex(350);
        /// <summary>
        /// IQSkew and IQDelay both default to 0 but have different limits: plus or minus 500e-9 for
        /// the skew and plus or minus 4e-7 for the delay.
        /// </summary>
        public DoubleSetting IQSkewSetting = new DoubleSetting("IQSkew").Init(0.0, -500e-9, 500e-9).Text("I/Q Skew", catIQ).Converter(new ShortTime()).DisplayIndex(360);
        public DoubleSetting IQDelaySetting = new DoubleSetting("IQDelay").Init(0.0, -4e-7, 4e-7).Text("I/Q Delay", catIQ).Converter(new ShortTime()).DisplayIndex(370);
        public EnumSetting<IQCorrectionOptimizedPath> IQCorrectionOptimizedPathSetting = new EnumSetting<IQCorrectionOptimizedPath>("IQCorrectionOptimizedPath").Init(IQCorrectionOptimizedPath.RFOutput).Text("I/Q Correction Optimized Path", catIQ).DisplayIndex(380);
        public BoolSetting IntChannelCorrectionSetting = new BoolSetting("IntChannelCorrection").Init(false).Text("Internal Channel Correction", catIQ).DisplayIndex(390);

        /// <summary>
        /// The ALC group runs from index 400 to 440.
        /// </summary>
        public BoolSetting AlcEnabledSetting = new BoolSetting("AlcEnabled").Init(true).Text("ALC", catAlc).DisplayIndex(400);
        public EnumSetting<AlcBandwidth> AlcBandwidthSetting = new EnumSetting<AlcBandwidth>("AlcBandwidth").Init(AlcBandwidth.BwAuto).Text("ALC Bandwidth", catAlc).DisplayIndex(410);
        /// <summary>
        /// This is the only ALC setting hidden with Visible(false). It keeps its Manual default
        /// unless something assigns it.
        /// </summary>
        public EnumSetting<PowerSearchMode> PowerSearchModeSetting = new EnumSetting<PowerSearchMode>("PowerSearchMode").Init(PowerSearchMode.Manual).Text("Power Search Mode", catAlc).DisplayIndex(420).Visible(false);
        public EnumSetting<PowerSearchReference> PowerSearchReferenceSetting = new EnumSetting<PowerSearchReference>("PowerSearchReference").Init(PowerSearchReference.Fixed).Text("Power Search Reference", catAlc).DisplayIndex(430);
        public EnumSetting<RFDuringPowerSearch> RFDuringPowerSearchSetting = new EnumSetting<RFDuringPowerSearch>("RFDuringPowerSearch").Init(RFDuringPowerSearch.Normal).Text("RF During Power Search", catAlc).DisplayIndex(440);

        /// <summary>
        /// Defaults to 1e8 with limits 0.1 and 20e9. As with Frequency, new SampleClock() refers to
        /// the converter type, not the property of the same name.
        /// </summary>
        public DoubleSetting SampleClockSetting = new DoubleSetting("SampleClock").Init(1e8, 0.1, 20e9).Text("Sample Clock", catBaseband).Converter(new SampleClock()).DisplayIndex(500);
        /// <summary>
        /// Defaults to 70 and is limited to 1 through 100, shown as percent.
        /// </summary>
        public DoubleSetting RuntimeScalingSetting = new DoubleSetting("RuntimeScaling").Init(70.0, 1.0, 100.0).Text("Waveform Runtime Scaling", catBaseband).Converter(new Percent()).DisplayIndex(510);
        public EnumSetting<IQModFilter> IQModFilterSetting = new EnumSetting<IQModFilter>("IQModFilter").Init(IQModFilter.Auto).Text("I/Q Modulation Filter", catBaseband).DisplayIndex(520);
        public EnumSetting<IQOutputFilter> IQOutputFilterSetting = new EnumSetting<IQOutputFilter>("IQOutputFilter").Init(IQOutputFilter.Auto).Text("I/Q Output Filter", catBaseband).DisplayIndex(530);
        public BoolSetting HighCrestEnabledSetting = new BoolSetting("HighCrestEnabled").Init(false).Text("High Crest Mode", catBaseband).DisplayIndex(540);
        public EnumSetting<ModulationAttenuationMode> ModulationAttenuationModeSetting = new EnumSetting<ModulationAttenuationMode>("ModulationAttenuationMode").Init(ModulationAttenuationMode.Auto).Text("Modulator Attenuation Mode", catBaseband).DisplayIndex(550);
        /// <summary>
        /// The lower limit equals the default, 0, and the upper limit is 50.
        /// ModulationAttenuationMode is a separate setting and is not tied to this value here.
        /// </summary>
        public DoubleSetting ModulationAttenuationSetting = new DoubleSetting("ModulationAttenuation").Init(0.0, 0.0, 50.0).Text("Modulator Attenuation", catBaseband).Converter(new DB()).DisplayIndex(560);
        public BoolSetting ModulationFilterEnabledSetting = new BoolSetting("ModulationFilterEnabled").Init(false).Text("Modulation Filter", catBaseband).DisplayIndex(570);
        public EnumSetting<ModulationFilter> ModulationFilterSetting = new EnumSetting<ModulationFilter>("ModulationFilter").Init(ModulationFilter.RootNyquist).Text("Modulation Filter Type", catBaseband).DisplayIndex(580);
        /// <summary>
        /// No Converter call is made here, so how the value is displayed is left to the setting's
        /// own default. The default is 0.35, between 0 and 1.
        /// </summary>
        public DoubleSetting ModulationFilterFactorSetting = new DoubleSetting("ModulationFilterFactor").Init(0.35, 0.0, 1.0).Text("Modulation Filter Alpha", catBaseband).DisplayIndex(590);

        /// <summary>
        /// The three marker functions are separate settings, and each starts at MarkerRouting.None.
        /// </summary>
        public EnumSetting<MarkerRouting> MarkerRoutingPulseSetting = new EnumSetting<MarkerRouting>("MarkerRoutingPulse").Init(MarkerRouting.None).Text("Pulse/RF Blanking", catMarker).DisplayIndex(600);
        public EnumSetting<MarkerRouting> MarkerRoutingAlcHoldSetting = new EnumSetting<MarkerRouting>("MarkerRoutingAlcHold").Init(MarkerRouting.None).Text("ALC Hold", catMarker).DisplayIndex(610);
        public EnumSetting<MarkerRouting> MarkerRoutingAlternateAmplitudeSetting = new EnumSetting<MarkerRouting>("MarkerRoutingAlternateAmplitude").Init(MarkerRouting.None).Text("Alternate Amplitude", catMarker).DisplayIndex(620);
        /// <summary>
        /// There is one polarity setting per marker, and all default to Positive. Because Normal
        /// has the same value as Positive in Polarity, a setting holding Normal compares equal to
        /// Positive.
        /// </summary>
        public EnumSetting<Polarity> Marker1PolaritySetting = new EnumSetting<Polarity>("Marker1Polarity").Init(Polarity.Positive).Text("Marker1 Polarity", catMarker).DisplayIndex(630);
        public EnumSetting<Polarity> Marker2PolaritySetting = new EnumSetting<Polarity>("Marker2Polarity").Init(Polarity.Positive).Text("Marker2 Polarity", catMarker).DisplayIndex(640);
        public EnumSetting<Polarity> Marker3PolaritySetting = new EnumSetting<Polarity>("Marker3Polarity").Init(Polarity.Positive).Text("Marker3 Polarity", catMarker).DisplayIndex(650);
        public EnumSetting<Polarity> Marker4PolaritySetting = new EnumSetting<Polarity>("Marker4Polarity").Init(Polarity.Positive).Text("Marker4 Polarity", catMarker).DisplayIndex(660);

        /// <summary>
        /// Trigger settings run from 700 to 790. Continuous, SingleTrigger, SegmentAdvance and
        /// Gated are named like the Continuous, Single, SegmentAdvance and Gated members of
        /// TriggerType.
        /// </summary>
        public EnumSetting<TriggerType> TriggerTypeSetting = new EnumSetting<TriggerType>("TriggerType").Init(TriggerType.Continuous).Text("Trigger Type", catTrig).DisplayIndex(700);
        public EnumSetting<Continuous> ContinuousSetting = new EnumSetting<Continuous>("Continuous").Init(Continuous.FreeRun).Text("Continuous", catTrig).DisplayIndex(710);
        public EnumSetting<SingleTrigger> SingleTriggerSetting = new EnumSetting<SingleTrigger>("SingleTrigger").Init(SingleTrigger.BufferedTrigger).Text("Single", catTrig).DisplayIndex(720);
        public EnumSetting<SegmentAdvance> SegmentAdvanceSetting = new EnumSetting<SegmentAdvance>("SegmentAdvance").Init(SegmentAdvance.Continuous).Text("Segment Advance", catTrig).DisplayIndex(730);
        public EnumSetting<Gated> GatedSetting = new EnumSetting<Gated>("Gated").Init(Gated.ActiveHigh).Text("Gated", catTrig).DisplayIndex(740);
        public EnumSetting<TriggerSource> TriggerSourceSetting = new EnumSetting<TriggerSource>("TriggerSource").Init(TriggerSource.External).Text("Trigger Source", catTrig).DisplayIndex(750);
        public EnumSetting<ExternalSource> ExternalSourceSetting = new EnumSetting<ExternalSource>("ExternalSource").Init(ExternalSource.PatternTriggerIn1).Text("External Source", catTrig).DisplayIndex(760);
        /// <summary>
        /// Defaults to Negative, unlike the marker polarities and the hidden IQExternalPolarity,
        /// which start at Positive.
        /// </summary>
        public EnumSetting<Polarity> ExternalPolaritySetting = new EnumSetting<Polarity>("ExternalPolarity").Init(Polarity.Negative).Text("External Polarity", catTrig).DisplayIndex(770);
        public BoolSetting ExternalDelayEnabledSetting = new BoolSetting("ExternalDelayEnabled").Init(false).Text("External Delay", catTrig).DisplayIndex(780);
        /// <summary>
        /// Defaults to 0.001 with limits 0 and 41. ExternalDelayEnabled is a separate setting, so
        /// this time keeps its value while the delay switch is off.
        /// </summary>
        public DoubleSetting ExternalDelayTimeSetting = new DoubleSetting("ExternalDelayTime").Init(0.001, 0.0, 41.0).Text("External Delay Time", catTrig).Converter(new ShortTime()).DisplayIndex(790);
        /// <summary>
        /// The IQ-prefixed trigger settings are all hidden and reuse display indexes 710, 750, 760,
        /// 770 and 790 of the visible trigger settings. This one shows the text "Trigger Type",
        /// while its visible counterpart ContinuousSetting shows "Continuous". The group has no
        /// delay enable switch of its own.
        /// </summary>
        public EnumSetting<Continuous> IQContinuousSetting = new EnumSetting<Continuous>("IQContinuous").Init(Continuous.FreeRun).Text("Trigger Type", catTrig).DisplayIndex(710).Visible(false);
        public EnumSetting<TriggerSource> IQTriggerSourceSetting = new EnumSetting<TriggerSource>("IQTriggerSource").Init(TriggerSource.External).Text("Trigger Source", catTrig).DisplayIndex(750).Visible(false);
        public EnumSetting<ExternalSource> IQExternalSourceSetting = new EnumSetting<ExternalSource>("IQExternalSource").Init(ExternalSource.PatternTriggerIn1).Text("External Source", catTrig).DisplayIndex(760).Visible(false);
        public EnumSetting<Polarity> IQExternalPolaritySetting = new EnumSetting<Polarity>("IQExternalPolarity").Init(Polarity.Positive).Text("External Polarity", catTrig).DisplayIndex(770).Visible(false);
        /// <summary>
        /// Shares the 0 to 41 limits of ExternalDelayTime but starts at 0 instead of 0.001.
        /// </summary>
        public DoubleSetting IQExternalDelayTimeSetting = new DoubleSetting("IQExternalDelayTime").Init(0.0, 0.0, 41.0).Text("External Delay Time", catTrig).Converter(new ShortTime()).DisplayIndex(790).Visible(false);

        /// <summary>
        /// The noise group runs from index 800 to 840, and real-time noise starts switched off.
        /// </summary>
        public BoolSetting RealtimeAwgnEnabledSetting = new BoolSetting("RealtimeAwgnEnabled").Init(false).Text("Real-time AWGN", catNoise).DisplayIndex(800);
        /// <summary>
        /// The carrier to noise ratio defaults to 0 with limits of -100 and 100, shown in dB.
        /// </summary>
        public DoubleSetting CarrierToNoiseRatioSetting = new DoubleSetting("CarrierToNoiseRatio").Init(0.0, -100.0, 100.0).Text("Carrier to Noise Ratio", catNoise).Converter(new DB()).DisplayIndex(810);
        /// <summary>
        /// Carrier and noise bandwidth share the limits 1 and 200e6, and both start at that minimum
        /// of 1.
        /// </summary>
        public DoubleSetting CarrierBandwidthSetting = new DoubleSetting("CarrierBandwidth").Init(1.0, 1.0, 200e6).Text("Carrier Bandwidth", catNoise).Converter(new Frequency()).DisplayIndex(820);
        /// <summary>
        /// Ranges from 1 to 2 and defaults to 1. No link between this factor and NoiseBandwidth is
        /// declared in this class.
        /// </summary>
        public DoubleSetting NoiseBandFactorSetting = new DoubleSetting("NoiseBandFactor").Init(1.0, 1.0, 2.0).Text("Noise Bandwidth Factor", catNoise).DisplayIndex(830);
        public DoubleSetting NoiseBandwidthSetting = new DoubleSetting("NoiseBandwidth").Init(1.0, 1.0, 200e6).Text("Noise Bandwidth", catNoise).Converter(new Frequency()).DisplayIndex(840);

        /// <summary>
        /// Both reference settings are hidden. The frequency defaults to 10e6, with limits of 1e6
        /// and 110e6.
        /// </summary>
        public BoolSetting ExternalReferenceEnabledSetting = new BoolSetting("ExternalReferenceEnabled").Init(false).Text("External Reference Enabled", catReference).DisplayIndex(900).Visible(false);
        public DoubleSetting ExternalReferenceFrequencySetting = new DoubleSetting("ExternalReferenceFrequency").Init(10e6, 1e6, 110e6).Text("External Reference Frequency", catReference).Converter(new Frequency()).DisplayIndex(910).Visible(false);

        #endregion

        /// <summary>
        /// Reports four model strings. A new array is built on every read, so a caller that changes
        /// the returned array does not affect later reads.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                return new string[] { "N5182B", "N5182A", "E4438C", "E8267D" };
            }
        }

        /// <summary>
        /// By the time this body runs, every setting field above has already been built by its
        /// initializer.
        /// </summary>
        public SignalGeneratorModel()
        {
            // Init sets the identity string as both the default and the stored value of
            // IdentitySetting, as it does for the fields.
            IdentitySetting.Init("Keysight, N5182B");
            // The driver is assigned last, once every setting and the identity are in place.
            Driver = new SignalGenerator();
        }

        #region Accessors

        /// <summary>
        /// Each accessor forwards to its setting's Value and stores nothing itself. Reading a
        /// property always matches the setting, and assigning one goes through the setting's Value
        /// setter.
        /// </summary>
        public bool DCCalibrationEnabled
        {
            get { return DCCalibrationEnabledSetting.Value; }
            set { DCCalibrationEnabledSetting.Value = value; }
        }

        /// <summary>
        /// This property shares its name with the Frequency converter type; that type is still what
        /// new Frequency() creates in the field initializer.
        /// </summary>
        public double Frequency
        {
            get { return FrequencySetting.Value; }
            set { FrequencySetting.Value = value; }
        }

        public double Amplitude
        {
            get { return AmplitudeSetting.Value; }
            set { AmplitudeSetting.Value = value; }
        }

        public bool RFOutputEnabled
        {
            get { return RFOutputEnabledSetting.Value; }
            set { RFOutputEnabledSetting.Value = value; }
        }

        public bool IQAdjustmentsEnabled
        {
            get { return IQAdjustmentsEnabledSetting.Value; }
            set { IQAdjustmentsEnabledSetting.Value = value; }
        }

        public double IOffset
        {
            get { return IOffsetSetting.Value; }
            set { IOffsetSetting.Value = value; }
        }

        public double QOffset
        {
            get { return QOffsetSetting.Value; }
            set { QOffsetSetting.Value = value; }
        }

        public double IQGainBalance
        {
            get { return IQGainBalanceSetting.Value; }
            set { IQGainBalanceSetting.Value = value; }
        }

        public double QuadratureAngleAdjustment
        {
            get { return QuadratureAngleAdjustmentSetting.Value; }
            set { QuadratureAngleAdjustmentSetting.Value = value; }
        }

        /// <summary>
        /// The property has the same name as its enum type, which C# allows. IQTimingSkewPath.RF in
        /// the initializer above still reaches the enum member, because a same-named property of
        /// that type permits access to the type.
        /// </summary>
        public IQTimingSkewPath IQTimingSkewPath
        {
            get { return IQTimingSkewPathSetting.Value; }
            set { IQTimingSkewPathSetting.Value = value; }
        }

        public double IQSkew
        {
            get { return IQSkewSetting.Value; }
            set { IQSkewSetting.Value = value; }
        }

        public double IQDelay
        {
            get { return IQDelaySetting.Value; }
            set { IQDelaySetting.Value = value; }
        }

        public IQCorrectionOptimizedPath IQCorrectionOptimizedPath
        {
            get { return IQCorrectionOptimizedPathSetting.Value; }
            set { IQCorrectionOptimizedPathSetting.Value = value; }
        }

        public bool IntChannelCorrection
        {
            get { return IntChannelCorrectionSetting.Value; }
            set { IntChannelCorrectionSetting.Value = value; }
        }

        public bool AlcEnabled
        {
            get { return AlcEnabledSetting.Value; }
            set { AlcEnabledSetting.Value = value; }
        }

        /// <summary>
        /// This follows the same name-equals-type pattern, so AlcBandwidth.BwAuto in the field
        /// initializer resolves to the enum member.
        /// </summary>
        public AlcBandwidth AlcBandwidth
        {
            get { return AlcBandwidthSetting.Value; }
            set { AlcBandwidthSetting.Value = value; }
        }

        public PowerSearchMode PowerSearchMode
        {
            get { return PowerSearchModeSetting.Value; }
            set { PowerSearchModeSetting.Value = value; }
        }

        public PowerSearchReference PowerSearchReference
        {
            get { return PowerSearchReferenceSetting.Value; }
            set { PowerSearchReferenceSetting.Value = value; }
        }

        public RFDuringPowerSearch RFDuringPowerSearch
        {
            get { return RFDuringPowerSearchSetting.Value; }
            set { RFDuringPowerSearchSetting.Value = value; }
        }

        /// <summary>
        /// This reads and writes the setting value, not the converter type of the same name used in
        /// the declaration.
        /// </summary>
        public double SampleClock
        {
            get { return SampleClockSetting.Value; }
            set { SampleClockSetting.Value = value; }
        }

        public double RuntimeScaling
        {
            get { return RuntimeScalingSetting.Value; }
            set { RuntimeScalingSetting.Value = value; }
        }

        public IQModFilter IQModFilter
        {
            get { return IQModFilterSetting.Value; }
            set { IQModFilterSetting.Value = value; }
        }

        public IQOutputFilter IQOutputFilter
        {
            get { return IQOutputFilterSetting.Value; }
            set { IQOutputFilterSetting.Value = value; }
        }

        public bool HighCrestEnabled
        {
            get { return HighCrestEnabledSetting.Value; }
            set { HighCrestEnabledSetting.Value = value; }
        }

        public ModulationAttenuationMode ModulationAttenuationMode
        {
            get { return ModulationAttenuationModeSetting.Value; }
            set { ModulationAttenuationModeSetting.Value = value; }
        }

        public double ModulationAttenuation
        {
            get { return ModulationAttenuationSetting.Value; }
            set { ModulationAttenuationSetting.Value = value; }
        }

        public bool ModulationFilterEnabled
        {
            get { return ModulationFilterEnabledSetting.Value; }
            set { ModulationFilterEnabledSetting.Value = value; }
        }

        public ModulationFilter ModulationFilter
        {
            get { return ModulationFilterSetting.Value; }
            set { ModulationFilterSetting.Value = value; }
        }

        public double ModulationFilterFactor
        {
            get { return ModulationFilterFactorSetting.Value; }
            set { ModulationFilterFactorSetting.Value = value; }
        }

        public MarkerRouting MarkerRoutingPulse
        {
            get { return MarkerRoutingPulseSetting.Value; }
            set { MarkerRoutingPulseSetting.Value = value; }
        }

        public MarkerRouting MarkerRoutingAlcHold
        {
            get { return MarkerRoutingAlcHoldSetting.Value; }
            set { MarkerRoutingAlcHoldSetting.Value = value; }
        }

        public MarkerRouting MarkerRoutingAlternateAmplitude
        {
            get { return MarkerRoutingAlternateAmplitudeSetting.Value; }
            set { MarkerRoutingAlternateAmplitudeSetting.Value = value; }
        }

        public Polarity Marker1Polarity
        {
            get { return Marker1PolaritySetting.Value; }
            set { Marker1PolaritySetting.Value = value; }
        }

        public Polarity Marker2Polarity
        {
            get { return Marker2PolaritySetting.Value; }
            set { Marker2PolaritySetting.Value = value; }
        }

        public Polarity Marker3Polarity
        {
            get { return Marker3PolaritySetting.Value; }
            set { Marker3PolaritySetting.Value = value; }
        }

        public Polarity Marker4Polarity
        {
            get { return Marker4PolaritySetting.Value; }
            set { Marker4PolaritySetting.Value = value; }
        }

        public TriggerType TriggerType
        {
            get { return TriggerTypeSetting.Value; }
            set { TriggerTypeSetting.Value = value; }
        }

        /// <summary>
        /// Continuous is a property, an enum and a member of that enum. In initializers such as
        /// Continuous.FreeRun, the name resolves to the enum type, and Continuous.Continuous would
        /// name the enum member.
        /// </summary>
        public Continuous Continuous
        {
            get { return ContinuousSetting.Value; }
            set { ContinuousSetting.Value = value; }
        }

        public SingleTrigger SingleTrigger
        {
            get { return SingleTriggerSetting.Value; }
            set { SingleTriggerSetting.Value = value; }
        }

        public SegmentAdvance SegmentAdvance
        {
            get { return SegmentAdvanceSetting.Value; }
            set { SegmentAdvanceSetting.Value = value; }
        }

        public Gated Gated
        {
            get { return GatedSetting.Value; }
            set { GatedSetting.Value = value; }
        }

        public TriggerSource TriggerSource
        {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }

        public ExternalSource ExternalSource
        {
            get { return ExternalSourceSetting.Value; }
            set { ExternalSourceSetting.Value = value; }
        }

        /// <summary>
        /// The setter accepts any Polarity, including Normal, Inverted and Reverse, which hold the
        /// same values as Positive and Negative.
        /// </summary>
        public Polarity ExternalPolarity
        {
            get { return ExternalPolaritySetting.Value; }
            set { ExternalPolaritySetting.Value = value; }
        }

        public bool ExternalDelayEnabled
        {
            get { return ExternalDelayEnabledSetting.Value; }
            set { ExternalDelayEnabledSetting.Value = value; }
        }

        public double ExternalDelayTime
        {
            get { return ExternalDelayTimeSetting.Value; }
            set { ExternalDelayTimeSetting.Value = value; }
        }

        /// <summary>
        /// This uses the Continuous enum like the visible Continuous property but is backed by its
        /// own hidden setting, so the two can hold different values.
        /// </summary>
        public Continuous IQContinuous
        {
            get { return IQContinuousSetting.Value; }
            set { IQContinuousSetting.Value = value; }
        }

        public TriggerSource IQTriggerSource
        {
            get { return IQTriggerSourceSetting.Value; }
            set { IQTriggerSourceSetting.Value = value; }
        }

        public ExternalSource IQExternalSource
        {
            get { return IQExternalSourceSetting.Value; }
            set { IQExternalSourceSetting.Value = value; }
        }

        public Polarity IQExternalPolarity
        {
            get { return IQExternalPolaritySetting.Value; }
            set { IQExternalPolaritySetting.Value = value; }
        }

        /// <summary>
        /// This reaches the hidden delay setting, whose default is 0 rather than the 0.001 of
        /// ExternalDelayTime.
        /// </summary>
        public double IQExternalDelayTime
        {
            get { return IQExternalDelayTimeSetting.Value; }
            set { IQExternalDelayTimeSetting.Value = value; }
        }

        public bool RealtimeAwgnEnabled
        {
            get { return RealtimeAwgnEnabledSetting.Value; }
            set { RealtimeAwgnEnabledSetting.Value = value; }
        }

        public double CarrierToNoiseRatio
        {
            get { return CarrierToNoiseRatioSetting.Value; }
            set { CarrierToNoiseRatioSetting.Value = value; }
        }

        public double CarrierBandwidth
        {
            get { return CarrierBandwidthSetting.Value; }
            set { CarrierBandwidthSetting.Value = value; }
        }

        public double NoiseBandFactor
        {
            get { return NoiseBandFactorSetting.Value; }
            set { NoiseBandFactorSetting.Value = value; }
        }

        /// <summary>
        /// This is independent of NoiseBandFactor and CarrierBandwidth here; assigning one does not
        /// assign the others in this class.
        /// </summary>
        public double NoiseBandwidth
        {
            get { return NoiseBandwidthSetting.Value; }
            set { NoiseBandwidthSetting.Value = value; }
        }

        public bool ExternalReferenceEnabled
        {
            get { return ExternalReferenceEnabledSetting.Value; }
            set { ExternalReferenceEnabledSetting.Value = value; }
        }

        /// <summary>
        /// The property stays readable and writable although its setting is hidden, because
        /// Visible(false) on the setting does not affect these accessors.
        /// </summary>
        public double ExternalReferenceFrequency
        {
            get { return ExternalReferenceFrequencySetting.Value; }
            set { ExternalReferenceFrequencySetting.Value = value; }
        }

        #endregion
    }
}
