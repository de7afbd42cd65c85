/*
 * Holds the editable ACP settings for one measurement and pushes them into an AcpSettings object.
 * Each value lives in a Setting field built fluently with a name, starting value, label under the
 * "3. ACP" category and display options, and the matching property reads and writes that setting's
 * Value. Couple is called by the owning MeasurementModel for each of its ACP children. It
 * reconfigures AcpSettings from the four channel values only while the saved instrument state is
 * Current, and shows those four settings in that case and hides them otherwise.
 */
using Caliburn.Micro;
using System;
using System.Linq.Expressions;
using System.Reflection;
using SignalStudio.Measurements.ACP;
using AcpSettings = SignalStudio.PATest.Measurement.ACP.AcpMeasurmentSetting;

namespace SignalStudio.MultiBandPATest.Models
{
    [Obfuscation(Exclude = true)]
    public class AcpMeasurementModel : ModelBase
    {
        // Settings ...................................................

        private const string cat = "3. ACP";

        /// <summary>
        /// Couple compares this against Current to decide whether the channel values feed
        /// AcpSettings and whether they are shown.
        /// </summary>
        public EnumSetting<InstrumentStateRegister> InstrumentStateRegisterSetting = 
            new EnumSetting<InstrumentStateRegister>("SignalAnalyzerState")
            .Init(InstrumentStateRegister.Current)
            .Text("Saved Instrument State", cat)
            .Visible(false);
        /// <summary>
        /// This setting and SpectrumStateSetting start hidden, Couple never changes their
        /// visibility, and neither is passed to Configure.
        /// </summary>
        public BoolSetting FastPowerSetting = 
            new BoolSetting("FastPower")
            .Init(false)
            .DisplayIndex(0)
            .Text("Fast Power", cat)
            .Visible(false);
        public BoolSetting SpectrumStateSetting = 
            new BoolSetting("SpectrumState")
            .Init(true)
            .DisplayIndex(1)
            .Text("Spectrum State", cat)
            .Visible(false);

        /// <summary>
        /// Starts at 1, with 1 and 6 as the other two Init arguments.
        /// </summary>
        public Int32Setting AdjacentChannelCountSetting = 
            new Int32Setting("AdjacentChannelCount")
            .Init(1, 1, 6)
            .DisplayIndex(5)
            .Text("Adjacent Channel Count", cat);
        /// <summary>
        /// Starts at 5e6 and is shown through the Frequency converter; Configure receives it as its
        /// last argument.
        /// </summary>
        public DoubleSetting IntegBWSetting = 
            new DoubleSetting("IntegBW")
            .Init(5e6, 10, 200e6)
            .DisplayIndex(10)
            .Text("Adjacent Channel BW", cat)
            .Converter(new Frequency());
        public DoubleSetting FreqOffsetSetting = 
            new DoubleSetting("FreqOffset")
            .Init(5e6, 0, 200e6)
            .DisplayIndex(15)
            .Text("Channel Offset", cat)
            .Converter(new Frequency());
        /// <summary>
        /// Declared last, but its DisplayIndex of 6 falls between the channel count (5) and the
        /// channel bandwidth (10).
        /// </summary>
        public DoubleSetting MeasureNoiseBandwidthSetting = 
            new DoubleSetting("MeasureNoiseBandwidth")
            .Init(5e6, 10, 200e6)
            .Text("In-Channel Bandwidth", cat)
            .DisplayIndex(6)
            .Converter(new Frequency());

        /// <summary>
        /// The AcpSettings property returns this same instance, and Couple configures it.
        /// </summary>
        public AcpSettings acpSettings = new AcpSettings();

        public AcpMeasurementModel()
        {
        }

        /// <summary>
        /// Each property below passes straight through to its setting's Value, so writing the
        /// property and editing the setting change the same value.
        /// </summary>
        public InstrumentStateRegister SignalAnalyzerState
        {
            get { return InstrumentStateRegisterSetting.Value; }
            set { InstrumentStateRegisterSetting.Value = value; }
        }
        public bool FastPower
        {
            get { return FastPowerSetting.Value; }
            set { FastPowerSetting.Value = value; }
        }
        public bool SpectrumState
        {
            get { return SpectrumStateSetting.Value; }
            set { SpectrumStateSetting.Value = value; }
        }

        public int AdjacentChannelCount
        {
            get { return AdjacentChannelCountSetting.Value; }
            set { AdjacentChannelCountSetting.Value = value; }
        }
        public double IntegBW
        {
            get { return IntegBWSetting.Value; }
            set { IntegBWSetting.Value = value; }
        }
        public double FreqOffset
        {
            get { return FreqOffsetSetting.Value; }
            set { FreqOffsetSetting.Value = value; }
        }
        public double MeasureNoiseBandwidth
        {
            get { return MeasureNoiseBandwidthSetting.Value; }
            set { MeasureNoiseBandwidthSetting.Value = value; }
        }

        public AcpSettings AcpSettings { get { return acpSettings; } }

        /// <summary>
        /// currentSetting is not read, so every call redoes the whole update whichever setting
        /// changed. With state Current, Configure gets 1, the in-channel bandwidth, 0, the channel
        /// count, the offset and the channel bandwidth, in that order. With any other state,
        /// AcpSettings keeps what it was last configured with.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            MultiBandPATestApplication multiBandPATestModel = this.Ancestor<MultiBandPATestApplication>();

            if (SignalAnalyzerState == InstrumentStateRegister.Current)
            {
                AcpSettings.Configure(1, MeasureNoiseBandwidth, 0, AdjacentChannelCount, FreqOffset, IntegBW);
            }

            // Visibility follows the same test as Configure, so the four channel fields are shown
            // exactly when they feed AcpSettings, and they return on the next Couple once the
            // state is Current again.
            if (SignalAnalyzerState != InstrumentStateRegister.Current)
            {
                AdjacentChannelCountSetting.Visible = false;
                IntegBWSetting.Visible = false;
                FreqOffsetSetting.Visible = false;
                MeasureNoiseBandwidthSetting.Visible = false;
            }
            else
            {
                AdjacentChannelCountSetting.Visible = true;
                IntegBWSetting.Visible = true;
                FreqOffsetSetting.Visible = true;
                MeasureNoiseBandwidthSetting.Visible = true;
            }
        }
    }
}
