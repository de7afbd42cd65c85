/*
 * Holds the upconverter's user-facing configuration as Setting objects grouped under category
 * labels with display indices. Each setting is exposed through a property that reads or writes its
 * Value. The constructor sets the identity string and creates an Upconverter driver;
 * Upconverter.UpdateModelToInstrument and DoPowerSearch read these properties. Couple recomputes
 * read-only and visible flags from the ALC, power search reference and mixer adjustment values.
 * The quadrature angle setting registers a callback that applies a low-frequency rule through the
 * connected driver.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class UpconverterModel : InstrumentModel
    {
        /// <summary>
        /// A new one-element array is returned on each read; Upconverter.IsMatch requires the
        /// hardware model number to equal this entry.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                return new string[] { "E8267D" };
            }
        }

        private const string catBasic = "2. Basic";

        public BoolSetting DCCalibrationEnabledSetting = new BoolSetting("DCCalibrationEnabled").Text("DC Calibration", "1. Configuration").Init(false).DisplayIndex(30);

        public DoubleSetting FrequencySetting = new DoubleSetting("Frequency")
            .Text("Frequency", catBasic).Init(5.18E9, 9000.0, 80E9).Converter(new Frequency()).DisplayIndex(210);

        public DoubleSetting AmplitudeSetting = new DoubleSetting("Amplitude")
            .Text("Amplitude", catBasic).Init(-10, -144, 30).Converter(new DBm()).DisplayIndex(220);

        public BoolSetting RFOutputEnabledSetting = new BoolSetting("RFOutputEnabled").Text("RF Output", catBasic).Init(true).DisplayIndex(230);

        public EnumSetting<LowBandRFPath> LowBandRFPathSetting = new EnumSetting<LowBandRFPath>("LowBandRFPath").Text("RF Path", catBasic).Init(LowBandRFPath.Normal).DisplayIndex(240);

        private const string catIQ = "3. I/Q";

        /// <summary>
        /// Read-only and starting at Wide, so Upconverter.UpdateModelToInstrument takes its wide
        /// I/Q branch unless code assigns IQPath.
        /// </summary>
        public EnumSetting<IQPath> IQPathSetting = new EnumSetting<IQPath>("IQPath")
            .Init(IQPath.Wide)
            .ReadOnly(true)
            .Text("I/Q Path", catIQ)
            .DisplayIndex(310);

        public BoolSetting WideIQEnabledSetting = new BoolSetting("WideIQEnabled").Init(true).Text("I/Q Enabled", catIQ).DisplayIndex(320);

        /// <summary>
        /// When true, UpdateModelToInstrument writes the three wide offsets. When false, it still
        /// sends the disabled state but leaves the instrument's offsets as they were.
        /// </summary>
        public BoolSetting WideIQAdjustmentsEnabledSetting = new BoolSetting("WideIQAdjustmentsEnabled").Init(true).Text("I/Q Adjustments", catIQ).DisplayIndex(330);

        public DoubleSetting WideIOffsetSetting = new DoubleSetting("WideIOffset").Init(0, -1, 1).Text("I Offset", catIQ).Converter(new Voltage<Digit.D3>()).DisplayIndex(340);

        public DoubleSetting WideQOffsetSetting = new DoubleSetting("WideQOffset").Init(0, -1, 1).Text("Q Offset", catIQ).Converter(new Voltage<Digit.D3>()).DisplayIndex(350);

        /// <summary>
        /// The registered callback acts only when the model is connected, IsEsgPsg accepts the
        /// model number and Frequency is below 3.2e9. With the option code present, it switches the
        /// hardware low-band path from NORM to WIDE through a cloned driver. Without it, a nonzero
        /// angle raises InvalidSettingException while an angle of 0 passes.
        /// </summary>
        public DoubleSetting WideQuadratureAngleAdjustmentSetting = new DoubleSetting("WideQuadratureAngleAdjustment").Init(0.0, -10, 10).Text("Quadrature Angle Adjustment", catIQ)
            .Converter(new Degree<Digit.D2>()).Register<UpconverterModel>(model =>
            {
                //Below 3.2G, Keysight does not recommend setting any nonzero Quadrature Angle Adjustment
                if (model.IsConnected)
                {
                    if (ModelNumberInfo.IsEsgPsg(model.ModelNumber) && model.Frequency < 3.2E9)
                    {
                        if (model.Driver.HardwareResource.Has("H18"))
                        {
                            // The using block disposes the clone right after the path is checked
                            // and changed, so the exchange goes through the clone rather than
                            // model.Driver itself.
                            using (Upconverter clonedUpconverter = model.Driver.Clone() as Upconverter)
                            {
                                string lbpath = clonedUpconverter.Query("SOURce:FREQuency:LBPath?");

                                // The reply is trimmed and upper-cased, so a reply such as norm
                                // followed by a newline still counts as NORM. The model's
                                // LowBandRFPath setting is not updated by this switch.
                                if (lbpath.Trim().ToUpper() == "NORM")
                                {
                                    clonedUpconverter.Send("SOURce:FREQuency:LBPath WIDE");
                                }
                            }
                        }
                        else if (model.WideQuadratureAngleAdjustment != 0)
                        {
                            throw new InvalidSettingException("Below 3.2G, Quadrature Angle Adjustment won't work without option H18!");
                        }
                    }                    
                }
            })
            .DisplayIndex(360);

        /// <summary>
        /// Turning this off makes UpdateModelToInstrument write a mixer level of 0 instead of
        /// IQMixerLevel, and Couple hides the level.
        /// </summary>
        public BoolSetting IQMixerLevelAdjustmentEnabledSetting = new BoolSetting("IQMixerLevelAdjustmentEnabled").Text("Mixer Level Adjustment", catIQ).Init(false).DisplayIndex(370);

        public DoubleSetting IQMixerLevelSetting = new DoubleSetting("IQMixerLevel").Init(0.0, 0.0, 26.67).Text("Mix Level", catIQ).Converter(new DB<Digit.D3>()).DisplayIndex(371);

        private const string catAlc = "4. ALC";

        public BoolSetting AlcEnabledSetting = new BoolSetting("AlcEnabled").Text("ALC", catAlc).Init(false).DisplayIndex(410);

        /// <summary>
        /// Hidden; Upconverter.UpdateModelToInstrument sends it only when ALC is on.
        /// </summary>
        public EnumSetting<AlcBandwidth> AlcBandwidthSetting = new EnumSetting<AlcBandwidth>("AlcBandwidth").Text("ALC Bandwidth", catAlc).Init(AlcBandwidth.BwAuto).DisplayIndex(420).Visible(false);

        public EnumSetting<PowerSearchMode> PowerSearchModeSetting = new EnumSetting<PowerSearchMode>("PowerSearchMode").Text("Power Search Mode", catAlc).Init(PowerSearchMode.Manual).DisplayIndex(430);

        public EnumSetting<PowerSearchReference> PowerSearchReferenceSetting = new EnumSetting<PowerSearchReference>("PowerSearchReference").Text("Power Search Reference", catAlc).Init(PowerSearchReference.Rms).DisplayIndex(440);

        /// <summary>
        /// Sent to the instrument only for a Manual reference; for a Peak reference, DoPowerSearch
        /// overwrites it with the computed peak voltage.
        /// </summary>
        public DoubleSetting PowerSearchManualLevelSetting = new DoubleSetting("PowerSearchManualLevel").Init(0, 0, 1.414).Text("Power Search Manual Level", catAlc).Converter(new Voltage<Digit.D3>()).DisplayIndex(450);

        /// <summary>
        /// Hidden, but UpdateModelToInstrument still copies it after the ALC block regardless of
        /// ALC state.
        /// </summary>
        public EnumSetting<RFDuringPowerSearch> RFDuringPowerSearchSetting = new EnumSetting<RFDuringPowerSearch>("RFDuringPowerSearch").Text("RF During Power Search", catAlc).Init(RFDuringPowerSearch.Normal).DisplayIndex(460).Visible(false);

        /// <summary>
        /// Each model gets its own new driver instance, which the quadrature angle callback reaches
        /// through model.Driver.
        /// </summary>
        public UpconverterModel()
        {
            IdentitySetting.Init("Keysight, E8267D");
            Driver = new Upconverter();
        }

        protected override void DoConnect(Instrument instrument)
        {
            base.DoConnect(instrument);
        }

        public bool DCCalibrationEnabled
        {
            get { return DCCalibrationEnabledSetting.Value; }
            set { DCCalibrationEnabledSetting.Value = value; }
        }        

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

        /// <summary>
        /// UpdateModelToInstrument does not read this value; it ends by turning RF output off.
        /// </summary>
        public bool RFOutputEnabled
        {
            get { return RFOutputEnabledSetting.Value; }
            set { RFOutputEnabledSetting.Value = value; }
        }

        /// <summary>
        /// Written to the instrument only in the wide I/Q branch of UpdateModelToInstrument.
        /// </summary>
        public LowBandRFPath LowBandRFPath
        {
            get { return LowBandRFPathSetting.Value; }
            set { LowBandRFPathSetting.Value = value; }
        }

        public virtual IQPath IQPath
        {
            get { return IQPathSetting.Value; }
            set { IQPathSetting.Value = value; }
        }

        public virtual bool WideIQEnabled
        {
            get { return WideIQEnabledSetting.Value; }
            set { WideIQEnabledSetting.Value = value; }
        }

        public virtual bool WideIQAdjustmentsEnabled
        {
            get { return WideIQAdjustmentsEnabledSetting.Value; }
            set { WideIQAdjustmentsEnabledSetting.Value = value; }
        }

        public virtual double WideIOffset
        {
            get { return WideIOffsetSetting.Value; }
            set { WideIOffsetSetting.Value = value; }
        }

        public virtual double WideQOffset
        {
            get { return WideQOffsetSetting.Value; }
            set { WideQOffsetSetting.Value = value; }
        }

        public virtual double WideQuadratureAngleAdjustment
        {
            get { return WideQuadratureAngleAdjustmentSetting.Value; }
            set { WideQuadratureAngleAdjustmentSetting.Value = value; }
        }

        public virtual bool IQMixerLevelAdjustmentEnabled
        {
            get { return IQMixerLevelAdjustmentEnabledSetting.Value; }
            set { IQMixerLevelAdjustmentEnabledSetting.Value = value; }
        }

        public virtual double IQMixerLevel
        {
            get { return IQMixerLevelSetting.Value; }
            set { IQMixerLevelSetting.Value = value; }
        }

        //ALC and Power Search

        public virtual bool AlcEnabled
        {
            get { return AlcEnabledSetting.Value; }
            set { AlcEnabledSetting.Value = value; }
        }

        public virtual AlcBandwidth AlcBandwidth
        {
            get { return AlcBandwidthSetting.Value; }
            set { AlcBandwidthSetting.Value = value; }
        }

        public virtual PowerSearchMode PowerSearchMode
        {
            get { return PowerSearchModeSetting.Value; }
            set { PowerSearchModeSetting.Value = value; }
        }

        public virtual PowerSearchReference PowerSearchReference
        {
            get { return PowerSearchReferenceSetting.Value; }
            set { PowerSearchReferenceSetting.Value = value; }
        }

        public virtual double PowerSearchManualLevel
        {
            get { return PowerSearchManualLevelSetting.Value; }
            set { PowerSearchManualLevelSetting.Value = value; }
        }

        public virtual RFDuringPowerSearch RFDuringPowerSearch
        {
            get { return RFDuringPowerSearchSetting.Value; }
            set { RFDuringPowerSearchSetting.Value = value; }
        }

        /// <summary>
        /// Runs the base coupling first, then derives flags. With ALC on, the power search mode and
        /// reference become read-only and the ALC bandwidth editable; with ALC off it is the
        /// reverse. The manual level is visible only for a Manual reference, not for Peak. The
        /// mixer level is visible only while mixer adjustment is enabled.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            PowerSearchModeSetting.ReadOnly = AlcEnabled;

            PowerSearchReferenceSetting.ReadOnly = AlcEnabled;

            PowerSearchManualLevelSetting.Visible = (PowerSearchReference == PowerSearchReference.Manual);

            AlcBandwidthSetting.ReadOnly = !AlcEnabled;

            IQMixerLevelSetting.Visible = IQMixerLevelAdjustmentEnabledSetting.Value;            
        }
    }
}
