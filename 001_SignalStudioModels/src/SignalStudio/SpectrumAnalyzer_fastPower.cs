/*
 * Plain settings holder for a fast power measurement on a spectrum analyzer, grouped into general,
 * acquisition, channel, measurement and trigger settings. Each DefaultValue attribute is metadata
 * for designers and serializers only and does not assign the property. A new instance therefore
 * holds zero, false or null in every property until something applies these values.
 */
using System.ComponentModel;
#pragma warning disable 1591

namespace SignalStudio
{
    public class FastPower
    {
        // General
        [DefaultValue(false)]
        public bool DCCoupled { get; set; }

        /// <summary>
        /// ElecAttBypass is the only boolean whose declared default is true, yet a new instance
        /// still starts at false.
        /// </summary>
        [DefaultValue(true)]
        public bool ElecAttBypass { get; set; }

        [DefaultValue(0)]
        public int ElecAttenuation { get; set; }

        [DefaultValue(0)]
        public int IFGain { get; set; }

        [DefaultValue(0)]
        public int MechAttenuation { get; set; }

        /// <summary>
        /// Enum-typed settings start at the member whose value is 0, which need not match the
        /// declared default.
        /// </summary>
        [DefaultValue(OnOffChoices.Off)]
        public OnOffChoices PreAmpMode { get; set; }

        [DefaultValue(0)]
        public int PreSelectorOffset { get; set; }

        [DefaultValue(false)]
        public bool UsePreSelector { get; set; }

        [DefaultValue(10000000)]
        public int ExternalReferenceFrequency { get; set; }

        [DefaultValue(FrequencyReferenceSourceChoices.AutoExternalFrequencyReference)]
        public FrequencyReferenceSourceChoices FrequencyReferenceSource { get; set; }

        [DefaultValue(IFTypeChoices.B40M)]
        public IFTypeChoices IFType { get; set; }

        [DefaultValue(LOModeChoices.SLW)]
        public LOModeChoices LOMode { get; set; }

        [DefaultValue(SignalInputChoices.FpMainRf)]
        public SignalInputChoices SignalInput { get; set; }


        // Acquisition
        [DefaultValue(0.001)]
        public double AcquisitionTime { get; set; }

        /// <summary>
        /// CenterFrequency, AcquisitionTime and the trigger doubles likewise start at 0 on
        /// construction, despite their declared defaults.
        /// </summary>
        [DefaultValue(1e9)]
        public double CenterFrequency { get; set; }

        [DefaultValue(0)]
        public int ResolutionBW { get; set; }

        [DefaultValue(ResolutionBWModeChoices.BestSpeed)]
        public ResolutionBWModeChoices ResolutionBWMode { get; set; }


        // Channels
        [DefaultValue(DetectorTypeChoices.RmsAverage)]
        public DetectorTypeChoices DetectorType { get; set; }

        /// <summary>
        /// The channel and measurement settings from here on are strings in square brackets rather
        /// than numbers; each declared default holds one bracketed value.
        /// </summary>
        [DefaultValue("[1000000]")]
        public string Bandwidth { get; set; }

        [DefaultValue("[0]")]
        public string OffsetFrequency { get; set; }


        // Measurement
        [DefaultValue("[BandPower]")]
        public string Function { get; set; }

        [DefaultValue("[IBW]")]
        public string FilterType { get; set; }

        [DefaultValue("[0.22]")]
        public string FilterAlpha { get; set; }

        [DefaultValue("[0.99]")]
        public string OccupiedBandwidthPercent { get; set; }

        [DefaultValue("[-3.01]")]
        public string XdBBandwidth { get; set; }

        [DefaultValue(false)]
        public bool DoNoiseCorrection { get; set; }

        [DefaultValue(false)]
        public bool DoSpurSuppression { get; set; }

        [DefaultValue(MeasurementMethodChoices.HardwareFFT)]
        public MeasurementMethodChoices MeasurementMethod { get; set; }

        [DefaultValue(false)]
        public bool IncludePowerSpectrum { get; set; }


        // Trigger
        [DefaultValue(0.0)]
        public double TriggerDelay { get; set; }

        [DefaultValue(1.2)]
        public double TriggerLevel { get; set; }

        [DefaultValue(TriggerSlopeChoices.Positive)]
        public TriggerSlopeChoices TriggerSlope { get; set; }

        [DefaultValue(TriggerSourceChoices.Free)]
        public TriggerSourceChoices TriggerSource { get; set; }

        [DefaultValue(1.0)]
        public double TriggerTimeout { get; set; }
    }
}
#pragma warning restore 1591
