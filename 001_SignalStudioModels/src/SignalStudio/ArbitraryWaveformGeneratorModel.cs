/*
 * Holds the generator's settings as setting objects, each with a default, a range, a label, a
 * category and a display order. Each setting is exposed through a virtual property that reads and
 * writes the setting's Value. The constructor gives the identity a default and attaches the driver
 * whose type Download needs. Download connects first and then hands the bytes and the name to that
 * driver.
 */
using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// The configurable state of an arbitrary waveform generator (33500B/33600A) that plays a waveform on its channels.
    /// The <see cref="ArbitraryWaveformGenerator"/> driver moves these settings to the instrument.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ArbitraryWaveformGeneratorModel : InstrumentModel
    {
        /// <summary>
        /// A new array is built on every read; the default identity set in the constructor names
        /// the first of these model strings.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                return new[] { "33522B", "33622A" };
            }
        }

        // Setting
        public DoubleSetting SampleRateSetting = new DoubleSetting("SampleRate").Init(defaultValue: 250e6, minimum: 1.0, maximum: 1e9, resolution: 0.0).Text("Sample Rate", "2. Basic").Converter(new SampleClock()).DisplayIndex(10);
        /// <summary>
        /// Each setting is built by one chain. The constructor takes the name, Init the default
        /// (doubles also take minimum, maximum and resolution, with resolution 0.0 throughout
        /// here), and Text the label and category. Converter adds an optional value converter, and
        /// DisplayIndex a number that rises from 10 to 120 in declaration order.
        /// </summary>
        public EnumSetting<AwgFilter> FilterSetting = new EnumSetting<AwgFilter>("Filter").Init(AwgFilter.Normal).Text("Filter", "2. Basic").DisplayIndex(20);
        public EnumSetting<AwgTriggerSource> TriggerSourceSetting = new EnumSetting<AwgTriggerSource>("TriggerSource").Init(AwgTriggerSource.External).Text("Trigger Source", "2. Basic").DisplayIndex(25);
        /// <summary>
        /// The delay may not be negative: its range is 0 to 1000, shown through the ShortTime
        /// converter.
        /// </summary>
        public DoubleSetting TriggerDelaySetting = new DoubleSetting("TriggerDelay").Init(defaultValue: 0.0, minimum: 0.0, maximum: 1000.0, resolution: 0.0).Text("Trigger Delay", "2. Basic").Converter(new ShortTime()).DisplayIndex(30);
        public EnumSetting<AwgTriggerSlope> TriggerSlopeSetting = new EnumSetting<AwgTriggerSlope>("TriggerSlope").Init(AwgTriggerSlope.Positive).Text("Trigger Slope", "2. Basic").DisplayIndex(35);
        public DoubleSetting TriggerLevelSetting = new DoubleSetting("TriggerLevel").Init(defaultValue: 1.0, minimum: -5.0, maximum: 5.0, resolution: 0.0).Text("Trigger Level", "2. Basic").Converter(new Voltage()).DisplayIndex(38);
        public EnumSetting<AwgTrack> TrackSetting = new EnumSetting<AwgTrack>("Track").Init(AwgTrack.Off).Text("Track", "3. Output").DisplayIndex(45);
        public BoolSetting OutputEnabledSetting = new BoolSetting("OutputEnabled").Init(true).Text("Output", "3. Output").DisplayIndex(50);
        /// <summary>
        /// Unlike the voltage settings, the load has no converter; its range runs from 1 to 10e3,
        /// that is 10000, with 50 as default.
        /// </summary>
        public DoubleSetting OutputLoadSetting = new DoubleSetting("OutputLoad").Init(defaultValue: 50.0, minimum: 1.0, maximum: 10e3, resolution: 0.0).Text("Output Load", "3. Output").DisplayIndex(55);
        /// <summary>
        /// Amplitude must lie between 0.001 and 10. The offset below has its own -5 to 5 range, and
        /// this class sets no rule tying the two together.
        /// </summary>
        public DoubleSetting VoltageSetting = new DoubleSetting("Voltage").Init(defaultValue: 0.1, minimum: 0.001, maximum: 10.0, resolution: 0.0).Text("Voltage", "3. Output").Converter(new Voltage()).DisplayIndex(80);
        public DoubleSetting VoltageOffsetSetting = new DoubleSetting("VoltageOffset").Init(defaultValue: 0.0, minimum: -5.0, maximum: 5.0, resolution: 0.0).Text("Voltage Offset", "3. Output").Converter(new Voltage()).DisplayIndex(90);
        public BoolSetting VoltageLimitStateSetting = new BoolSetting("VoltageLimitState").Init(false).Text("Voltage Limit", "3. Output").DisplayIndex(100);
        /// <summary>
        /// Each limit bound has its own -10 to 10 range; this class keeps no rule that High stays
        /// above Low.
        /// </summary>
        public DoubleSetting VoltageLimitHighSetting = new DoubleSetting("VoltageLimitHigh").Init(defaultValue: 5.0, minimum: -10.0, maximum: 10.0, resolution: 0.0).Text("Voltage Limit High", "3. Output").Converter(new Voltage()).DisplayIndex(110);
        public DoubleSetting VoltageLimitLowSetting = new DoubleSetting("VoltageLimitLow").Init(defaultValue: -5.0, minimum: -10.0, maximum: 10.0, resolution: 0.0).Text("Voltage Limit Low", "3. Output").Converter(new Voltage()).DisplayIndex(120);

        public ArbitraryWaveformGeneratorModel()
        {
            // IdentitySetting comes from the base model; this gives it a default naming the first
            // supported model. Assigning the driver here is what lets Download's cast succeed
            // unless Driver is later replaced.
            IdentitySetting.Init("Keysight, 33522B");
            Driver = new ArbitraryWaveformGenerator();
        }

        // Virtual Setting Methods
        public virtual double SampleRate { get { return SampleRateSetting.Value; } set { SampleRateSetting.Value = value; } }
        /// <summary>
        /// The properties hold no state: each reads or writes its setting's Value, so the property
        /// and the field show one value unless a subclass overrides the property.
        /// </summary>
        public virtual AwgFilter Filter { get { return FilterSetting.Value; } set { FilterSetting.Value = value; } }
        public virtual AwgTriggerSource TriggerSource { get { return TriggerSourceSetting.Value; } set { TriggerSourceSetting.Value = value; } }
        public virtual double TriggerDelay { get { return TriggerDelaySetting.Value; } set { TriggerDelaySetting.Value = value; } }
        public virtual AwgTriggerSlope TriggerSlope { get { return TriggerSlopeSetting.Value; } set { TriggerSlopeSetting.Value = value; } }
        public virtual double TriggerLevel { get { return TriggerLevelSetting.Value; } set { TriggerLevelSetting.Value = value; } }
        public virtual AwgTrack Track { get { return TrackSetting.Value; } set { TrackSetting.Value = value; } }
        public virtual bool OutputEnabled { get { return OutputEnabledSetting.Value; } set { OutputEnabledSetting.Value = value; } }
        public virtual double OutputLoad { get { return OutputLoadSetting.Value; } set { OutputLoadSetting.Value = value; } }
        public virtual double Voltage { get { return VoltageSetting.Value; } set { VoltageSetting.Value = value; } }
        public virtual double VoltageOffset { get { return VoltageOffsetSetting.Value; } set { VoltageOffsetSetting.Value = value; } }
        public virtual bool VoltageLimitState { get { return VoltageLimitStateSetting.Value; } set { VoltageLimitStateSetting.Value = value; } }
        public virtual double VoltageLimitHigh { get { return VoltageLimitHighSetting.Value; } set { VoltageLimitHighSetting.Value = value; } }
        public virtual double VoltageLimitLow { get { return VoltageLimitLowSetting.Value; } set { VoltageLimitLowSetting.Value = value; } }

        /// <summary>
        /// Connects the instrument and downloads a waveform to it, selecting it for playback.
        /// </summary>
        /// <param name="array">The waveform as the instrument's DAC values.</param>
        /// <param name="instrumentFileName">The waveform name on the instrument.</param>
        /// <returns>true if the waveform was downloaded; false when no arbitrary waveform generator is connected.</returns>
        public virtual bool Download(byte[] array, string instrumentFileName)
        {
            // Connect runs on every call, and IsConnected is still checked afterwards. If the
            // model is not connected, or Driver is not this driver type, nothing is sent and false
            // comes back.
            Connect();
            var awgDriver = Driver as ArbitraryWaveformGenerator;
            if (IsConnected && awgDriver != null)
            {
                awgDriver.Download(array, instrumentFileName, true);
                return true;
            }
            return false;
        }
    }
}
