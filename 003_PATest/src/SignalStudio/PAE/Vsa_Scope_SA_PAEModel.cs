/*
 * Describes one power-amplifier measurement setup that pairs a scope with a signal analyzer,
 * exposing each parameter as a Setting object with display text, converter, category and display
 * order, wrapped by a plain property. Couple keeps the two sample rates related: it snaps the
 * analyzer rate, then makes the scope rate a rational multiple of it and derives both measurement
 * bandwidths from the rates. BuildMeasurements and BuildMeasurements2 read the current property
 * values and refill a caller's list with Measurement records, grouping the scope channels
 * differently.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;

using Caliburn.Micro;
using SignalStudio.Hardware.MultiChannelAnalyzer;


namespace SignalStudio.PAE
{
    [Obfuscation(Exclude = true)]
    public class Vsa_Scope_SA_PAEModel : InstrumentModel
    {
        #region Constants
        /// <summary>
        /// Category labels group the settings into scope, analyzer and shared sections; the numeric
        /// prefixes set the order in which those sections are listed.
        /// </summary>
        const string catScope = "1. Scope";
        const string catSA = "2. SA";
        const string catCommon = "3. Common";
        #endregion

        #region Members
        /// <summary>
        /// Backing fields for the two public driver properties; the constructor assigns the
        /// inherited Driver, not these fields, so both stay null until set from outside.
        /// </summary>
        VsaScopeSaDriver vsaScopeSa_Driver;
        VsaScopeSaDriver2 vsaScopeSa_Driver2;
        public VsaScopeSaDriver VsaScopeSaDriver { get { return vsaScopeSa_Driver;} set { vsaScopeSa_Driver = value;} }
        public VsaScopeSaDriver2 VsaScopeSaDriver2 { get { return vsaScopeSa_Driver2; } set { vsaScopeSa_Driver2 = value; } }

        #region setting variables
        /// <summary>
        /// Each Setting holds the live value and its UI metadata; the matching properties further
        /// down only read and write Setting.Value.
        /// </summary>
        public StringSetting ScopeAddressSetting;
        public StringSetting SaAddressSetting;
        public StringSetting NewIdentitySetting;

        public EnumSetting<ScopeChannelEnum> PowerSupplyVoltageMeasurementChannelSetting;
        public EnumSetting<InputImpedanceEnum> PowerSupplyVoltageMeasurementImpedanceSetting;
        public EnumSetting<ScopeChannelEnum> PowerSupplyCurrentMeasurementChannelSetting;
        public EnumSetting<InputImpedanceEnum> PowerSupplyCurrentMeasurementImpedanceSetting;

        public DoubleSetting ScopeSampleRateSetting;
        public DoubleSetting ScopeTriggerDelaySetting;
        public DoubleSetting FrequencySetting;
        public DoubleSetting SaSampleRateSetting;

        public Int64Setting ScopeCaptureLengthSetting;
        public Int64Setting SaCaptureLengthSetting;

        public DoubleSetting SaTriggerDelaySetting;
        public EnumSetting<SATriggerSource> TriggerSourceSetting;
        public DoubleSetting CaptureTimeLengthSetting;

        public DoubleSetting PowerSupplySignalMeasurementBandwidthSetting;
        public DoubleSetting RFSignalMeasurementBandwidthSetting;

        #endregion

        /// <summary>
        /// Scope rate divided by analyzer rate, recomputed in Couple before the scope rate is
        /// adjusted; starts at 1 from the constructor.
        /// </summary>
        public double ScopeVsSaSamplingRateRatio;

        #endregion

        /// <summary>
        /// Lists the instrument names this model reports, in a fixed order, as a lazily evaluated
        /// sequence.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                yield return "Scope";
                yield return "MXA/PXA+Option BBA ";
            }
        }

        /// <summary>
        /// Creates every setting with its starting value, then adjusts inherited settings so the
        /// model starts disabled and hides the single-address field in favour of separate scope and
        /// analyzer addresses.
        /// </summary>
        public Vsa_Scope_SA_PAEModel()
        {
            // Addresses are not resettable and start empty, so they keep whatever the user
            // entered.
            ScopeAddressSetting = new StringSetting("ScopeAddress").Resettable(false).Init(string.Empty).
                Text("Scope Address", "1. Configuration").Converter(new AddressConverter()).Editor(new AddressEditor()).DisplayIndex(1);
            SaAddressSetting = new StringSetting("SaAddress").Resettable(false).Init(string.Empty).Text("Signal Analyzer Address", "1. Configuration").
                Converter(new AddressConverter()).Editor(new AddressEditor()).DisplayIndex(2);
            NewIdentitySetting = new StringSetting("NewIdentity").Init(string.Empty).Text("Instrument", "1. Configuration").Gray(true).DisplayIndex(20);

            PowerSupplyVoltageMeasurementChannelSetting = new EnumSetting<ScopeChannelEnum>("PowerSupplyVoltageMeasurementChannel").Init<ScopeChannelEnum>(ScopeChannelEnum.Channel1).
                Text("Measurement Channel 1", catScope).DisplayIndex(10);
            PowerSupplyVoltageMeasurementImpedanceSetting = new EnumSetting<InputImpedanceEnum>("PowerSupplyVoltageMeasurementImpedance").
                Init<InputImpedanceEnum>(InputImpedanceEnum._1_MOhms).Text("Measurement Channel 1 Impedance", catScope).DisplayIndex(20);

            PowerSupplyCurrentMeasurementChannelSetting = new EnumSetting<ScopeChannelEnum>("PowerSupplyCurrentMeasurementChannel").Init<ScopeChannelEnum>(ScopeChannelEnum.Channel2).
                Text("Measurement Channel 2", catScope).DisplayIndex(30);
            PowerSupplyCurrentMeasurementImpedanceSetting = new EnumSetting<InputImpedanceEnum>("PowerSupplyCurrentMeasurementImpedance").
                Init<InputImpedanceEnum>(InputImpedanceEnum._1_MOhms).Text("Measurement Channel 2 Impedance", catScope).DisplayIndex(40);



            // The sample rates are built from a property lambda instead of a name string, tying
            // the setting to the ScopeSampleRate and SaSampleRate properties that Couple rewrites.
            ScopeSampleRateSetting = CreateSetting<Vsa_Scope_SA_PAEModel>(x => x.ScopeSampleRate).
                Text("Sample Rate", catScope).Converter(new SampleClock()).Visible(true).ReadOnly(false).Init(5e6, 0, 8e9).DisplayIndex(50);
            ScopeTriggerDelaySetting = new DoubleSetting("ScopeTriggerDelay").Converter(new ShortTime()).
                Text("Trigger Delay", catScope).DisplayIndex(70).Init(0,  -.15, .1);

            FrequencySetting = new DoubleSetting("Frequency").Text("Frequency Center", catSA).Converter(new Frequency<Digit.D0>()).DisplayIndex(80).Init(1e9, -80e9, 80e9);
            SaSampleRateSetting = CreateSetting<Vsa_Scope_SA_PAEModel>(x => x.SaSampleRate).
                Text("Sample Rate", catSA).Converter(new SampleClock()).ReadOnly(false).Init(5e6, 0, 8e9).DisplayIndex(90);

            // Both capture lengths are hidden from the user but still copied into every
            // Measurement by the build methods.
            ScopeCaptureLengthSetting = new Int64Setting("ScopeCaptureLength").Text("Capture Sample Length", catScope).
                DisplayIndex(130).Converter(new Samples()).Init(50000, 1000, Int64.MaxValue, 2).Visible(false);
            SaCaptureLengthSetting = new Int64Setting("SaCaptureLength").Text("Capture Sample Length", catSA).
                DisplayIndex(100).Converter(new Samples()).Init(50000, 1000, Int64.MaxValue, 2).Visible(false);

            SaTriggerDelaySetting = new DoubleSetting("SaTriggerDelay").Text("Trigger Delay", catSA).Converter(new ShortTime()).DisplayIndex(110).Init(0,  -.15, .1);
            // Trigger source is read-only and restricted to External, so both the scope and
            // analyzer measurements always share that trigger.
            TriggerSourceSetting = new EnumSetting<SATriggerSource>("TriggerSource").Text("Trigger Source", catCommon).Init(SATriggerSource.External).
                ReadOnly(true).ValidValues(SATriggerSource.External).DisplayIndex(120);

            CaptureTimeLengthSetting = new DoubleSetting("CaptureTimeLength").Text("Capture Time Length", catCommon).Converter(new ShortTime()).
                Init(1e-5, 1e-5, 500e-6).Visible(true).DisplayIndex(130);

            // These two bandwidths are hidden because Couple overwrites them from the sample
            // rates; the values given here only hold until Couple first runs.
            PowerSupplySignalMeasurementBandwidthSetting = new DoubleSetting("PowerSupplySignalMeasurementBandwidth").Text("Power Supply Signal Measurement Bandwidth", catCommon).
                Init(50000, 10000,100e9).Visible(false).DisplayIndex(131);

            RFSignalMeasurementBandwidthSetting = new DoubleSetting("RFSignalMeasurementBandwidth").Text("RF Signal Measurement Bandwidth", catCommon).
                Init(50000, 10000, 100e9).Visible(false).DisplayIndex(132);
            // Start with equal rates so the ratio is defined before Couple first runs.
            ScopeVsSaSamplingRateRatio = 1;
            // Inherited settings: the identity is fixed and hidden, and the model is created
            // disabled.
            IdentitySetting.Init("Vsa").Visible(false);
            Driver = new VsaScopeSaDriver();
            AddressSetting.Visible = false;
            IsEnabledSetting.Init(false);
        }

        #region properties
        /// <summary>
        /// Thin wrappers: every get and set goes straight to the matching Setting.Value, so the
        /// setting and property never disagree.
        /// </summary>
        public string ScopeAddress { get { return ScopeAddressSetting.Value; } set { ScopeAddressSetting.Value = value; } } 
        public string SaAddress { get { return SaAddressSetting.Value; } set { SaAddressSetting.Value = value; } }
        public string NewIdentity { get { return NewIdentitySetting.Value; } set { NewIdentitySetting.Value = value; } }

        /// <summary>
        /// The channel and impedance properties are virtual, so a derived model can change which
        /// inputs the build methods put into a Measurement.
        /// </summary>
        public virtual ScopeChannelEnum PowerSupplyVoltageMeasurementChannel { get { return PowerSupplyVoltageMeasurementChannelSetting.Value; } set { PowerSupplyVoltageMeasurementChannelSetting.Value = value; } }
        public virtual InputImpedanceEnum PowerSupplyVoltageMeasurementImpedance { get { return PowerSupplyVoltageMeasurementImpedanceSetting.Value; } set { PowerSupplyVoltageMeasurementImpedanceSetting.Value = value; } }
        public virtual ScopeChannelEnum PowerSupplyCurrentMeasurementChannel { get { return PowerSupplyCurrentMeasurementChannelSetting.Value; } set { PowerSupplyCurrentMeasurementChannelSetting.Value = value; } }
        public virtual InputImpedanceEnum PowerSupplyCurrentMeasurementImpedance { get { return PowerSupplyCurrentMeasurementImpedanceSetting.Value; } set { PowerSupplyCurrentMeasurementImpedanceSetting.Value = value; } }


        public virtual double ScopeSampleRate { get { return ScopeSampleRateSetting.Value; } set { ScopeSampleRateSetting.Value = value; } }
        public double ScopeTriggerDelay { get { return ScopeTriggerDelaySetting.Value; } set { ScopeTriggerDelaySetting.Value = value; } }
        public double Frequency { get { return FrequencySetting.Value; } set { FrequencySetting.Value = value; } }
        public double SaSampleRate { get { return SaSampleRateSetting.Value; } set { SaSampleRateSetting.Value = value; } }

        public long ScopeCaptureLength { get { return ScopeCaptureLengthSetting.Value; } set { ScopeCaptureLengthSetting.Value = value; } }
        public long SaCaptureLength { get { return SaCaptureLengthSetting.Value; } set { SaCaptureLengthSetting.Value = value; } }
        public double SaTriggerDelay { get { return SaTriggerDelaySetting.Value; } set { SaTriggerDelaySetting.Value = value; } }
        public SATriggerSource TriggerSource { get { return TriggerSourceSetting.Value; } set { TriggerSourceSetting.Value = value; } }
        public double CaptureTimeLength { get { return CaptureTimeLengthSetting.Value; } set { CaptureTimeLengthSetting.Value = value; } }
        public double PowerSupplySignalMeasurementBandwidth { get { return PowerSupplySignalMeasurementBandwidthSetting.Value; } set { PowerSupplySignalMeasurementBandwidthSetting.Value = value; } }
        public double RFSignalMeasurementBandwidth { get { return RFSignalMeasurementBandwidthSetting.Value; } set { RFSignalMeasurementBandwidthSetting.Value = value; } }
     
        #endregion


        /// <summary>
        /// Runs after a setting changes and ignores which one it was; the order matters because
        /// each step reads the value the previous step wrote. The analyzer rate is snapped first,
        /// the ratio and scope rate follow from it, and both bandwidths come last from the final
        /// rates.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            // Truncates the analyzer rate down to a whole multiple of 1.28, e.g. 5,000,001 / 1.28
            // = 3,906,250.78, truncated to 3,906,250, times 1.28 gives about 5,000,000.
            double saSampleRate = (long)(SaSampleRate / 1.28) * 1.28;
            this.SaSampleRate = saSampleRate;
            // Ratio uses the snapped analyzer rate written just above, not the value the user
            // entered.
            ScopeVsSaSamplingRateRatio = ScopeSampleRate / SaSampleRate;
            // GetFraction turns the ratio into an integer pair; Item1 is used as numerator and
            // Item2 as denominator below.
            var fraction = Engine.Resampler.GetFraction(ScopeVsSaSamplingRateRatio);
            // Rewrites the scope rate as SaSampleRate × Item1 / Item2, so it becomes an exact
            // rational multiple of the analyzer rate, replacing the user's scope rate.
            ScopeSampleRate = SaSampleRate * fraction.Item1 / fraction.Item2;
            // Each bandwidth is its sample rate divided by 1.28; for an analyzer rate of 5,000,000
            // the RF bandwidth becomes 3,906,250.
            PowerSupplySignalMeasurementBandwidth = ScopeSampleRate / 1.28;
            RFSignalMeasurementBandwidth = SaSampleRate / 1.28;      
        }

        /// <summary>
        /// Clears the caller's list and adds exactly two entries: first a scope measurement holding
        /// both supply channels, then an analyzer measurement holding one RF channel.
        /// </summary>
        public void BuildMeasurements(List<Measurement> measurements)
        {
            measurements.Clear();

            // The scope entry uses Frequency 0, while only the analyzer entry takes the user's
            // center frequency.
            Measurement measurement = new Measurement();
            measurement.CaptureLength = ScopeCaptureLength;
            measurement.SampleRate = ScopeSampleRate;
            measurement.Frequency = 0;
            measurement.TriggerDelay = ScopeTriggerDelay;
            measurement.TriggerSource = TriggerSource;

            List<MeasurementChannel> channelList = new List<MeasurementChannel>();
            MeasurementChannel measuredChannel = new MeasurementChannel();
            // Convert.ToInt32 on the enum yields its underlying integer, so the channel number
            // sent depends on how ScopeChannelEnum values are numbered.
            measuredChannel.channelNumber = Convert.ToInt32(PowerSupplyVoltageMeasurementChannel);
            measuredChannel.inputImpedance = PowerSupplyVoltageMeasurementImpedance;
            channelList.Add(measuredChannel);
            // A new MeasurementChannel is created before the second channel is filled in, so the
            // first entry keeps its own values.
            measuredChannel = new MeasurementChannel();
            measuredChannel.channelNumber = Convert.ToInt32(PowerSupplyCurrentMeasurementChannel);
            measuredChannel.inputImpedance = PowerSupplyCurrentMeasurementImpedance;
            channelList.Add(measuredChannel);

            measurement.Channels = channelList;
            // The scope entry takes the supply bandwidth and the analyzer entry the RF bandwidth,
            // both as last computed by Couple.
            measurement.BandWidth = PowerSupplySignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);

            measurement = new Measurement();
            measurement.CaptureLength = SaCaptureLength;
            measurement.SampleRate = SaSampleRate;
            measurement.Frequency = Frequency;
            measurement.TriggerDelay = SaTriggerDelay;
            measurement.TriggerSource = TriggerSource;

            channelList = new List<MeasurementChannel>();
            measuredChannel = new MeasurementChannel();
            // The analyzer entry always has one channel, numbered 0 with 50 Ω input, whatever the
            // scope channel settings are.
            measuredChannel.channelNumber = 0;//always channel 0 in port1
            measuredChannel.inputImpedance = InputImpedanceEnum._50_Ohms;
            channelList.Add(measuredChannel);

            measurement.Channels = channelList;
            measurement.BandWidth = RFSignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);
        }

        /// <summary>
        /// Same values as BuildMeasurements, but the voltage and current channels go into separate
        /// scope entries, giving three entries in order: voltage, current, analyzer.
        /// </summary>
        public void BuildMeasurements2(List<Measurement> measurements)
        {
            measurements.Clear();

            Measurement measurement = new Measurement();
            measurement.CaptureLength = ScopeCaptureLength;
            measurement.SampleRate = ScopeSampleRate;
            measurement.Frequency = 0;
            measurement.TriggerDelay = ScopeTriggerDelay;
            measurement.TriggerSource = TriggerSource;

            List<MeasurementChannel> channelList = new List<MeasurementChannel>();
            MeasurementChannel measuredChannel = new MeasurementChannel();
            measuredChannel.channelNumber = Convert.ToInt32(PowerSupplyVoltageMeasurementChannel);
            measuredChannel.inputImpedance = PowerSupplyVoltageMeasurementImpedance;
            channelList.Add(measuredChannel);

            measurement.Channels = channelList;
            measurement.BandWidth = PowerSupplySignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);

            // Second scope entry repeats the first entry's rate, length, delay and bandwidth and
            // differs only in carrying the current channel.
            measurement = new Measurement();
            measurement.CaptureLength = ScopeCaptureLength;
            measurement.SampleRate = ScopeSampleRate;
            measurement.Frequency = 0;
            measurement.TriggerDelay = ScopeTriggerDelay;
            measurement.TriggerSource = TriggerSource;

            channelList = new List<MeasurementChannel>();
            measuredChannel = new MeasurementChannel();
            measuredChannel.channelNumber = Convert.ToInt32(PowerSupplyCurrentMeasurementChannel);
            measuredChannel.inputImpedance = PowerSupplyCurrentMeasurementImpedance;
            channelList.Add(measuredChannel);

            measurement.Channels = channelList;
            measurement.BandWidth = PowerSupplySignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);


            // Analyzer entry is added last, matching the last entry in BuildMeasurements.
            measurement = new Measurement();
            measurement.CaptureLength = SaCaptureLength;
            measurement.SampleRate = SaSampleRate;
            measurement.Frequency = Frequency;
            measurement.TriggerDelay = SaTriggerDelay;
            measurement.TriggerSource = TriggerSource;

            channelList = new List<MeasurementChannel>();
            measuredChannel = new MeasurementChannel();
            measuredChannel.channelNumber = 0;//always channel 0 in port1
            measuredChannel.inputImpedance = InputImpedanceEnum._50_Ohms;
            channelList.Add(measuredChannel);

            measurement.Channels = channelList;
            measurement.BandWidth = RFSignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);
        }
    }
}
