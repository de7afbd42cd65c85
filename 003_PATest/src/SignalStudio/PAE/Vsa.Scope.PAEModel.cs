/*
 * Holds the user-editable settings for a PAE measurement taken with a multichannel scope: an
 * analyzer address, the scope channel and input impedance for the Vcc, Icc and RF signals, and the
 * center frequency, sample rate, trigger and capture parameters. The constructor builds every
 * setting object with its label, category, display order, initial value and, where given, bounds,
 * converter or editor. Each public property only reads or writes its setting's Value, so the
 * Setting objects hold all of the model's state. Couple ties the two hidden measurement bandwidths
 * to the sample rate whenever the sample-rate setting is the one passed in.
 */
using System;
using System.Collections.Generic;

namespace SignalStudio.PAE
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class Vsa_Scope_PAEModel : InstrumentModel
    {
        #region Constructors

        /// <summary>
        /// Category label shared by every setting except the address, which alone sits under the
        /// configuration category, so the rest group under one heading.
        /// </summary>
        private const string catBasic = "2. Basic";

        /// <summary>
        /// Each setting is built by chaining calls on a new Setting object. The address takes
        /// DisplayIndex 1, and the rest rise in steps of ten from 10 to 110, then capture time and
        /// the two bandwidths follow at 130 to 132, which fixes their display order.
        /// </summary>
        public Vsa_Scope_PAEModel()
        {
            // Starts as an empty string, and it is the only setting here marked Resettable.
            PAEAnalyzer1AddressSetting = new StringSetting(nameof(PAEAnalyzer1Address)).Resettable().Init(string.Empty).Text("PAEAnalyzer1 Address", "1. Configuration").Converter(new AddressConverter()).Editor(new AddressEditor()).DisplayIndex(1);

            // The defaults put voltage, current and RF on Channel1, Channel2 and Channel3. Nothing
            // in this model stops two signals from being set to the same channel.
            PowerSupplyVoltageMeasurementChannelSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum>(nameof(PowerSupplyVoltageMeasurementChannel)).Text("Vcc Measurement Channel", catBasic).Init(Hardware.MultiChannelAnalyzer.ScopeChannelEnum.Channel1).DisplayIndex(10);

            PowerSupplyVoltageMeasurementImpedanceSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum>(nameof(PowerSupplyVoltageMeasurementImpedance)).Text("Vcc Measurement Channel Impedance", catBasic).Init(Hardware.MultiChannelAnalyzer.InputImpedanceEnum._1_MOhms).DisplayIndex(20);

            PowerSupplyCurrentMeasurementChannelSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum>(nameof(PowerSupplyCurrentMeasurementChannel)).Text("IccMeasurementChannel", catBasic).Init(Hardware.MultiChannelAnalyzer.ScopeChannelEnum.Channel2).DisplayIndex(30);

            PowerSupplyCurrentMeasurementImpedanceSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum>(nameof(PowerSupplyCurrentMeasurementImpedance)).Text("Icc Measurement Channel Impedance", catBasic).Init(Hardware.MultiChannelAnalyzer.InputImpedanceEnum._1_MOhms).DisplayIndex(40);

            RFMeasurementChannelSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum>(nameof(RFMeasurementChannel)).Text("RFMeasurementChannel",catBasic).Init(Hardware.MultiChannelAnalyzer.ScopeChannelEnum.Channel3).DisplayIndex(50);

            // Starts at 50 ohms and is read-only, unlike the voltage and current impedances, which
            // start at 1 MOhm and stay editable.
            RFMeasurementImpedanceSetting = new EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum>(nameof(RFMeasurementImpedance)).Text("RF Measurement Impedance", catBasic).Init(Hardware.MultiChannelAnalyzer.InputImpedanceEnum._50_Ohms).DisplayIndex(60).ReadOnly();

            // Init takes the initial value followed by the bounds: here 1 GHz within -80 GHz to 80
            // GHz.
            FrequencySetting = new DoubleSetting(nameof(Frequency)).Text("Frequency Center", catBasic).Converter(new Frequency<Digit.D0>()).Init(1.0e9, -80.0e9, 80.0e9).DisplayIndex(70);

            // Starts at 5 MHz within 0 to 8 GHz. ReadOnly(false) keeps it editable, and changes to
            // it drive Couple.
            SampleRateSetting = ModelBase.CreateSetting<SignalAnalyzerModel>(x => x.SampleRate).Text("Sample Rate", catBasic).Converter(new SampleClock()).Init(5.0e6, 0, 8.0e9).ReadOnly(false).DisplayIndex(80);

            // Starts at IqHs and is read-only. ValidValues limits the choice to the seven listed
            // sources.
            TriggerSourceSetting = new EnumSetting<SATriggerSource>(nameof(TriggerSource)).Text("Trigger Source", catBasic)
                .Init(SATriggerSource.IqHs).DisplayIndex(90).ReadOnly().ValidValues(SATriggerSource.None, SATriggerSource.External1,
                    SATriggerSource.External2, SATriggerSource.IqHs, SATriggerSource.IFNotch, SATriggerSource.Video, SATriggerSource.RFBurst);
            // Starts at zero within -0.15 s to 0.1 s, so a negative delay is accepted.
            TriggerDelaySetting = new DoubleSetting(nameof(TriggerDelay)).Text("Trigger Delay", catBasic).Converter(new ShortTime()).Init(0.0, -0.15, 0.100).DisplayIndex(100);
            // Starts at 50,000 samples with a minimum of 1,000 and no practical upper bound.
            CaptureLengthSetting = new Int64Setting(nameof(CaptureLength)).Text("Capture Sample Length", catBasic).Converter(new Samples()).Init(50000, 1000, Int64.MaxValue, 2).DisplayIndex(110);
            // Starts at 0.1 ms, which is also its lower bound, with 0.5 ms as the upper bound.
            CaptureTimeLengthSetting = new DoubleSetting(nameof(CaptureTimeLength)).Text("Capture Time Length", catBasic).Converter(new ShortTime()).Init(0.1e-3, 0.1e-3, 0.5e-3).Visible(true).DisplayIndex(130);
            // Hidden and starting at 50 kHz. Once the sample-rate setting is coupled, Couple
            // overwrites this value with SampleRate / 1.28.
            PowerSupplySignalMeasurementBandwidthSetting = new DoubleSetting(nameof(PowerSupplySignalMeasurementBandwidth)).Text("Power Supply Signal Measurement Bandwidth", catBasic).Init(50.0e3, 10.0e3, 100e9).Visible(false).DisplayIndex(131);
            RFSignalMeasurementBandwidthSetting = new DoubleSetting(nameof(RFSignalMeasurementBandwidth)).Text("RF Signal Measurement Bandwidth", catBasic).Init(50.0e3, 10.0e3, 100e9).Visible(false).DisplayIndex(132);


            IdentitySetting.Init("Keysight, Vsa");
        }
        #endregion

        #region Instrument
        /// <summary>
        /// Returns a new two-element array on each call.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                return new[] { "Scope", "MXA/PXA+Option BBA " };
            }
        }
        #endregion

        #region Settings
        /// <summary>
        /// Each setting is exposed twice. The public field gives access to the Setting object
        /// itself, which Couple compares by reference. The property beneath it reads or writes only
        /// the setting's Value.
        /// </summary>
        public StringSetting PAEAnalyzer1AddressSetting;
        public string PAEAnalyzer1Address
        {
            get { return PAEAnalyzer1AddressSetting.Value; }
            set { PAEAnalyzer1AddressSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum> PowerSupplyVoltageMeasurementChannelSetting;
        /// <summary>
        /// The channel, impedance, frequency, sample-rate and trigger properties are virtual, so a
        /// derived model can override them.
        /// </summary>
        public virtual Hardware.MultiChannelAnalyzer.ScopeChannelEnum PowerSupplyVoltageMeasurementChannel
        {
            get { return PowerSupplyVoltageMeasurementChannelSetting.Value; }
            set { PowerSupplyVoltageMeasurementChannelSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum> PowerSupplyVoltageMeasurementImpedanceSetting;
        public virtual Hardware.MultiChannelAnalyzer.InputImpedanceEnum PowerSupplyVoltageMeasurementImpedance
        {
            get { return PowerSupplyVoltageMeasurementImpedanceSetting.Value; }
            set { PowerSupplyVoltageMeasurementImpedanceSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum> PowerSupplyCurrentMeasurementChannelSetting;
        public virtual Hardware.MultiChannelAnalyzer.ScopeChannelEnum PowerSupplyCurrentMeasurementChannel
        {
            get { return PowerSupplyCurrentMeasurementChannelSetting.Value; }
            set { PowerSupplyCurrentMeasurementChannelSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum> PowerSupplyCurrentMeasurementImpedanceSetting;
        public virtual Hardware.MultiChannelAnalyzer.InputImpedanceEnum PowerSupplyCurrentMeasurementImpedance
        {
            get { return PowerSupplyCurrentMeasurementImpedanceSetting.Value; }
            set { PowerSupplyCurrentMeasurementImpedanceSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.ScopeChannelEnum> RFMeasurementChannelSetting;
        public virtual Hardware.MultiChannelAnalyzer.ScopeChannelEnum RFMeasurementChannel
        {
            get { return RFMeasurementChannelSetting.Value; }
            set { RFMeasurementChannelSetting.Value = value; }
        }

        public EnumSetting<Hardware.MultiChannelAnalyzer.InputImpedanceEnum> RFMeasurementImpedanceSetting;
        public virtual Hardware.MultiChannelAnalyzer.InputImpedanceEnum RFMeasurementImpedance
        {
            get { return RFMeasurementImpedanceSetting.Value; }
            set { RFMeasurementImpedanceSetting.Value = value; }
        }

        public DoubleSetting FrequencySetting;
        public virtual double Frequency
        {
            get { return FrequencySetting.Value; }
            set { FrequencySetting.Value = value; }
        }

        public DoubleSetting SampleRateSetting;
        public virtual double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }

        public EnumSetting<SATriggerSource> TriggerSourceSetting;
        public virtual SATriggerSource TriggerSource
        {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }

        public DoubleSetting TriggerDelaySetting;
        public virtual double TriggerDelay
        {
            get { return TriggerDelaySetting.Value; }
            set { TriggerDelaySetting.Value = value; }
        }

        public Int64Setting CaptureLengthSetting;
        /// <summary>
        /// Unlike the properties above, this one and the three below are not virtual.
        /// </summary>
        public Int64 CaptureLength
        {
            get { return CaptureLengthSetting.Value; }
            set { CaptureLengthSetting.Value = value; }
        }

        public DoubleSetting CaptureTimeLengthSetting;
        public Double CaptureTimeLength
        {
            get { return CaptureTimeLengthSetting.Value; }
            set { CaptureTimeLengthSetting.Value = value; }
        }

        public DoubleSetting PowerSupplySignalMeasurementBandwidthSetting;
        public Double PowerSupplySignalMeasurementBandwidth
        {
            get { return PowerSupplySignalMeasurementBandwidthSetting.Value; }
            set { PowerSupplySignalMeasurementBandwidthSetting.Value = value; }
        }

        public DoubleSetting RFSignalMeasurementBandwidthSetting;
        public Double RFSignalMeasurementBandwidth
        {
            get { return RFSignalMeasurementBandwidthSetting.Value; }
            set { RFSignalMeasurementBandwidthSetting.Value = value; }
        }

        /// <summary>
        /// Acts only when the setting passed in is SampleRateSetting; any other setting leaves the
        /// model unchanged. For example, the default 5 MHz gives 5e6 / 1.28 = 3,906,250 Hz for both
        /// bandwidths. A sample rate under 12.8 kHz yields a bandwidth below the 10 kHz lower bound
        /// declared for these settings.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            if (currentSetting == SampleRateSetting)
            {
                // Assigns through the properties, so each value lands in the bandwidth setting's
                // Value just like any other write.
                PowerSupplySignalMeasurementBandwidth = SampleRate / 1.28;
                RFSignalMeasurementBandwidth = SampleRate / 1.28;
            }
        }


        #endregion

        public void BuildMeasurements(List<Hardware.MultiChannelAnalyzer.Measurement> measurements)
        {
        }


    }
}
