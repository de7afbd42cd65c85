/*
 * Describes a two-input baseband capture plus an RF capture as a set of typed, UI-bound settings,
 * and turns them into Measurement objects. The constructor creates every setting with its initial
 * value, range, display text and order. Couple adjusts dependent values: it snaps the sample rate
 * to a multiple of 1.28, derives both measurement bandwidths from it, and narrows the second
 * channel's choices. BuildMeasurements and BuildMeasurements2 copy the current values, plus gain
 * and offset from a ConnectionModel, into a list holding a zero-frequency measurement followed by
 * an RF one, so Couple should run first if the bandwidths are to match the current rate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Hardware;

namespace SignalStudio.PAE
{
    [Obfuscation(Exclude = true)]
    public class Vsa_BBA_SA_PAEModel : InstrumentModel
    {
        const string catBasic = "2. Basic";
        const string catMisc = "3. Advanced";

        private VsaSaBbaDriver vsaSaBbaDriver;
        public VsaSaBbaDriver VsaSaBbaDriver
        {
            get { return vsaSaBbaDriver; }
            set { vsaSaBbaDriver = value; }
        }

        /// <summary>
        /// Free-text identity shown grayed in the configuration category; unlike the inherited
        /// IdentitySetting, it is not hidden by Couple.
        /// </summary>
        public StringSetting NewIdentitySetting;
        public string NewIdentity
        {
            get { return NewIdentitySetting.Value; }
            set { NewIdentitySetting.Value = value; }
        }

        /// <summary>
        /// Selects which input feeds each baseband channel. BuildMeasurements converts the enum's
        /// underlying value into MeasurementChannel.channelNumber, so the numeric enum values are
        /// what the measurement carries.
        /// </summary>
        public EnumSetting<BBAChannelEnum> MeasurementChannel1Setting;
        public virtual BBAChannelEnum MeasurementChannel1
        {
            get { return MeasurementChannel1Setting.Value; }
            set { MeasurementChannel1Setting.Value = value; }
        }

        public EnumSetting<InputImpedanceEnum> MeasurementChannel1ImpedanceSetting;
        public virtual InputImpedanceEnum MeasurementChannel1Impedance
        {
            get { return MeasurementChannel1ImpedanceSetting.Value; }
            set { MeasurementChannel1ImpedanceSetting.Value = value; }
        }

        public EnumSetting<BBAChannelEnum> MeasurementChannel2Setting;
        public virtual BBAChannelEnum MeasurementChannel2
        {
            get { return MeasurementChannel2Setting.Value; }
            set { MeasurementChannel2Setting.Value = value; }
        }
        public EnumSetting<InputImpedanceEnum> MeasurementChannel2ImpedanceSetting;
        public virtual InputImpedanceEnum MeasurementChannel2Impedance
        {
            get { return MeasurementChannel2ImpedanceSetting.Value; }
            set { MeasurementChannel2ImpedanceSetting.Value = value; }
        }

        public DoubleSetting FrequencySetting;
        public virtual double Frequency
        {
            get { return FrequencySetting.Value; }
            set { FrequencySetting.Value = value; }
        }

        /// <summary>
        /// Hidden from the UI but still writable; Couple rewrites it on each call, and both
        /// measurements copy it.
        /// </summary>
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

        /// <summary>
        /// Hidden sample count copied unchanged into both measurements; nothing here derives it
        /// from CaptureTimeLength or SampleRate.
        /// </summary>
        public Int64Setting CaptureLengthSetting;
        public Int64 CaptureLength
        {
            get { return CaptureLengthSetting.Value; }
            set { CaptureLengthSetting.Value = value; }
        }

        public DoubleSetting CaptureTimeLengthSetting;
        public double CaptureTimeLength
        {
            get { return CaptureTimeLengthSetting.Value; }
            set { CaptureTimeLengthSetting.Value = value; }
        }

        /// <summary>
        /// Both bandwidths are hidden and overwritten by Couple with SampleRate / 1.28, so a value
        /// set elsewhere lasts only until the next Couple.
        /// </summary>
        public DoubleSetting PowerSupplySignalMeasurementBandwidthSetting;
        public double PowerSupplySignalMeasurementBandwidth
        {
            get { return PowerSupplySignalMeasurementBandwidthSetting.Value; }
            set { PowerSupplySignalMeasurementBandwidthSetting.Value = value; }
        }

        public DoubleSetting RFSignalMeasurementBandwidthSetting;
        public double RFSignalMeasurementBandwidth
        {
            get { return RFSignalMeasurementBandwidthSetting.Value; }
            set { RFSignalMeasurementBandwidthSetting.Value = value; }
        }

        public BoolSetting DebuggingEnabledSetting;
        public bool DebuggingEnabled
        {
            get { return DebuggingEnabledSetting.Value; }
            set { DebuggingEnabledSetting.Value = value; }
        }

        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                 return new[] { "Scope", "MXA/PXA+Option BBA " };
            }
        }

        public Vsa_BBA_SA_PAEModel()
        {
            
            // Each setting is built with a fluent chain. Init gives the starting value followed,
            // for numeric settings, by lower and upper bounds. Text gives the label and category,
            // and DisplayIndex the position within that category.
            NewIdentitySetting = new StringSetting("NewIdentity")
                .Init(string.Empty)
                .Text("Instrument", "1. Configuration", "")
                .Gray()
                .DisplayIndex(20);

            // Channel 1 is fixed to ChannelI by ReadOnly, while channel 2 stays editable and
            // starts at ChannelQ.
            MeasurementChannel1Setting = new EnumSetting<BBAChannelEnum>("MeasurementChannel1")
                .Init(BBAChannelEnum.ChannelI)
                .Text("Measurement Channel 1", catBasic, "")
                .ReadOnly(true)
                .DisplayIndex(10)
                ;
            MeasurementChannel1ImpedanceSetting = new EnumSetting<InputImpedanceEnum>("MeasurementChannel1Impedance")
                .Init(InputImpedanceEnum._50_Ohms)
                .Text("Measurement Channel 1 Impedance", catBasic, "")
                .DisplayIndex(20)
                ;
            MeasurementChannel2Setting = new EnumSetting<BBAChannelEnum>("MeasurementChannel2")
               .Init(BBAChannelEnum.ChannelQ)
               .Text("Measurement Channel 2", catBasic, "")
               .DisplayIndex(30)
               ;
            MeasurementChannel2ImpedanceSetting = new EnumSetting<InputImpedanceEnum>("MeasurementChannel2Impedance")
                .Init(InputImpedanceEnum._50_Ohms)
                .Text("Measurement Channel 2 Impedance", catBasic, "")
                .DisplayIndex(40)
                ;

            // Starts at 1 GHz within ±80 GHz; only the RF measurement uses it, since the baseband
            // one is pinned to 0.
            FrequencySetting = new DoubleSetting("Frequency")
                .Init(1000000000.0, -80e9, 80e9,0)
                .Text("Frequency Center", catBasic, "")
                .Converter(new Frequency<Digit.D0>())
                .DisplayIndex(50)
                ;

            SampleRateSetting = new DoubleSetting("Sample Rate")
                .Init(5000000.0, 0, 8e9)
                .Text("Sample Rate", catBasic, "")
                .Converter(new SampleClock())
                .ReadOnly(false)
                .Hidden()
                .DisplayIndex(60)
                ;

            // Read-only and starting at Video, with seven sources listed as its valid values.
            TriggerSourceSetting = new EnumSetting<SATriggerSource>("TriggerSource")
                .Init(SATriggerSource.TriggerSourceVideo)
                .Text("Trigger Source", catBasic, "")
                .ReadOnly(true)
                .ValidValues(SATriggerSource.TriggerSourceIF
                , SATriggerSource.TriggerSourceIFPowerLevel400Mv
                , SATriggerSource.TriggerSourceVideo
                , SATriggerSource.TriggerSourceVideoPowerLevel400Mv
                , SATriggerSource.TriggerSourceExternal
                , SATriggerSource.TriggerSourceExternal2
                , SATriggerSource.TriggerSourceTriggerPort
                )
                .DisplayIndex(70)
                ;
            // Starts at 0 with bounds of -0.15 to 0.1; the same delay goes to both measurements.
            TriggerDelaySetting = new DoubleSetting("TriggerDelay")
              .Init(0.0000000, -0.15, 0.1,0)
              .Text("Trigger Delay", catBasic, "")
              .Converter(new ShortTime())
              .DisplayIndex(80)
              ;

            // Starts at 50000 samples, with a floor of 1000 and Int64.MaxValue as its ceiling.
            CaptureLengthSetting = new Int64Setting("CaptureLength")
                .Init(50000, 1000, Int64.MaxValue,2)
                .Text("Capture Sample Length", catBasic, "")
                .Converter(new Samples())
                .Hidden()
                .DisplayIndex(90)
                ;
            // Starts at 1e-4 within 1e-5 to 5e-4, and is visible in the Basic category, unlike the
            // hidden sample-count length.
            CaptureTimeLengthSetting = new DoubleSetting("CaptureTimeLength")
                .Init(0.0001, 0.00001, 0.0005,0)
                .Text("Capture Time Length", catBasic, "")
                .Converter(new ShortTime())
                .DisplayIndex(130)
                ;
            PowerSupplySignalMeasurementBandwidthSetting = new DoubleSetting("PowerSupplySignalMeasurementBandwidth")
                .Init(50000.0, 10000.0, 1e11,0)
                .Text("Power Supply Signal Measurement Bandwidth", catBasic, "")
                .Hidden()
                .DisplayIndex(131)
                ;
            RFSignalMeasurementBandwidthSetting = new DoubleSetting("RFSignalMeasurementBandwidth")
                .Init(50000.0, 10000.0, 1e11, 0)
                .Text("RF Signal Measurement Bandwidth", catBasic, "")
                .Hidden()
                .DisplayIndex(132)
                ;

            DebuggingEnabledSetting = new BoolSetting("DebuggingEnabled")
               .Init(false)
               .Text("Intermediate Results", catMisc, "")
               .DisplayIndex(0)
               ;

            // Gives the inherited identity setting its initial value; Couple hides it on every
            // call.
            IdentitySetting.Init("Keysight, Vsa");

        }

        public override void Couple(Setting currentSetting)
        {
             // Every step below runs on each call, whatever setting currentSetting names.
             IdentitySetting.Visible(false);

             

             // Truncating SampleRate / 1.28 to a whole number and multiplying back rounds the rate
             // down to a multiple of 1.28. For example, a rate of 1000 gives 781.25, which
             // truncates to 781, and 781 times 1.28 is about 999.68. The cast to long truncates
             // toward zero.
             double captureSampleLengthtemp = (long)(SampleRate / 1.28) * 1.28;
            SampleRate = captureSampleLengthtemp;

             // These are written after SampleRate so they use the snapped value; with 999.68, each
             // bandwidth becomes about 781.
             PowerSupplySignalMeasurementBandwidth = SampleRate/1.28;
             RFSignalMeasurementBandwidth = SampleRate/1.28;

             // Limits the second channel's choices to ChannelQ and ChannelI_Bar; its starting
             // value, ChannelQ, is one of them.
             MeasurementChannel2Setting.ValidValues(BBAChannelEnum.ChannelQ
                , BBAChannelEnum.ChannelI_Bar
                 );
        }


        public void BuildMeasurements(List<Measurement> measurements, ConnectionModel connectionModel)
       {
           // The caller's list is emptied and refilled, so afterwards it holds exactly two
           // entries: index 0 for the power-supply signal and index 1 for the RF signal.
           measurements.Clear();

           Measurement measurement = new Measurement();
           measurement.CaptureLength = this.CaptureLength;
           measurement.SampleRate = this.SampleRate;
           // The baseband measurement is taken at frequency 0 and carries the power-supply
           // bandwidth. Capture length, sample rate and trigger settings are copied as they stand
           // now.
           measurement.Frequency = 0;
           measurement.TriggerDelay = TriggerDelay;
           measurement.TriggerSource = TriggerSource;

           List<MeasurementChannel> measurementChannels = new List<MeasurementChannel>();

           MeasurementChannel measurementChannel = new MeasurementChannel();
           // Channel 1 pairs with Gain1 and Offset1, and channel 2 below pairs with Gain2 and
           // Offset2.
           measurementChannel.ExternalCircuitsGain = connectionModel.Gain1;
           measurementChannel.ExternalCircuitsOffset = connectionModel.Offset1;
               
           // Convert.ToInt32 on an enum yields its underlying value, so the selected
           // BBAChannelEnum member's number becomes the channel number.
           measurementChannel.channelNumber = Convert.ToInt32(MeasurementChannel1);
           measurementChannel.inputImpedance = this.MeasurementChannel1Impedance;
           measurementChannels.Add(measurementChannel);



           // A new object is assigned rather than the old one reused, because the first channel is
           // already in the list and changing it would alter that entry.
           measurementChannel = new MeasurementChannel();
           measurementChannel.ExternalCircuitsGain = connectionModel.Gain2;
           measurementChannel.ExternalCircuitsOffset = connectionModel.Offset2;

           measurementChannel.channelNumber = Convert.ToInt32(MeasurementChannel2);
           measurementChannel.inputImpedance = this.MeasurementChannel2Impedance;

           measurementChannels.Add(measurementChannel);
          

           measurement.Channels = measurementChannels;
           measurement.BandWidth = PowerSupplySignalMeasurementBandwidth;
           measurement.CaptureTimeLength = CaptureTimeLength;
           measurements.Add(measurement);
           
           
           // The RF measurement copies the same capture settings, but uses the center Frequency
           // and the RF bandwidth.
           measurement = new Measurement();
           measurement.CaptureLength = this.CaptureLength;
           measurement.SampleRate = this.SampleRate;
           measurement.Frequency = Frequency;
           measurement.TriggerDelay = TriggerDelay;
           measurement.TriggerSource = TriggerSource;

           measurementChannels = new List<MeasurementChannel>();

           // A single channel, number 0 at 50 ohms, independent of the channel settings above; its
           // gain and offset stay at MeasurementChannel's defaults.
           measurementChannel = new MeasurementChannel();
           measurementChannel.channelNumber =0;
           measurementChannel.inputImpedance = InputImpedanceEnum._50_Ohms;

           measurementChannels.Add(measurementChannel);

           measurement.Channels = measurementChannels;
           measurement.BandWidth = RFSignalMeasurementBandwidth;
           measurement.CaptureTimeLength = CaptureTimeLength;
           measurements.Add(measurement);
           
       }

        //一组测量同时采集多通道的一个信号，目前只能真的实现采集一个信号

        public void BuildMeasurements2(List<Measurement> measurements, ConnectionModel connectionModel)
        {
            // Produces the same two-entry list as BuildMeasurements, with an identical RF
            // measurement; only the baseband channels differ.
            measurements.Clear();

            Measurement measurement = new Measurement();
            measurement.CaptureLength = this.CaptureLength;
            measurement.SampleRate = this.SampleRate;
            measurement.Frequency = 0;
            measurement.TriggerDelay = TriggerDelay;
            measurement.TriggerSource = TriggerSource;

            List<MeasurementChannel> measurementChannels = new List<MeasurementChannel>();

            // Both baseband channels take channel 1's gain, offset and impedance. Neither assigns
            // channelNumber, so each keeps whatever value a new MeasurementChannel starts with.
            MeasurementChannel measurementChannel = new MeasurementChannel();
            measurementChannel.ExternalCircuitsGain = connectionModel.Gain1;
            measurementChannel.ExternalCircuitsOffset = connectionModel.Offset1;
            measurementChannel.inputImpedance = this.MeasurementChannel1Impedance;
            measurementChannels.Add(measurementChannel);


            measurementChannel = new MeasurementChannel();
            measurementChannel.ExternalCircuitsGain = connectionModel.Gain1;
            measurementChannel.ExternalCircuitsOffset = connectionModel.Offset1;
            measurementChannel.inputImpedance = this.MeasurementChannel1Impedance;
            measurementChannels.Add(measurementChannel);


            measurement.Channels = measurementChannels;
            measurement.BandWidth = PowerSupplySignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);


            measurement = new Measurement();
            measurement.CaptureLength = this.CaptureLength;
            measurement.SampleRate = this.SampleRate;
            measurement.Frequency = Frequency;
            measurement.TriggerDelay = TriggerDelay;
            measurement.TriggerSource = TriggerSource;

            measurementChannels = new List<MeasurementChannel>();

            measurementChannel = new MeasurementChannel();
            measurementChannel.channelNumber = 0;
            measurementChannel.inputImpedance = InputImpedanceEnum._50_Ohms;

            measurementChannels.Add(measurementChannel);

            measurement.Channels = measurementChannels;
            measurement.BandWidth = RFSignalMeasurementBandwidth;
            measurement.CaptureTimeLength = CaptureTimeLength;
            measurements.Add(measurement);

        }
    }
}
