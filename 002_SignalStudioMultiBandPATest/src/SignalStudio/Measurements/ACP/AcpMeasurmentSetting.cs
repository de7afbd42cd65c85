using AcpSettings = SignalStudio.PATest.Measurement.ACP.AcpMeasurmentSetting;

namespace SignalStudio.Measurements.ACP
{
    /// <summary>
    /// The settings of one ACP measurement: the analyzer and waveform settings, the channel settings
    /// of the measurement model and the carrier and offset setup sent to the analyzer.
    /// </summary>
    public class AcpMeasurmentSetting
    {
        /// <summary>
        /// Defaults: the application's current state, one adjacent channel pair and range search
        /// on. SignalAnalyzer and WaveformSettings stay null until set, and the measurement checks
        /// them for null.
        /// </summary>
        public AcpMeasurmentSetting()
        {
            AcpSettings = new AcpSettings();
            SignalAnalyzerState = InstrumentStateRegister.Current;
            AdjacentChannelCount = 1;
            DoAutoRange = true;
        }

        /// <summary>
        /// Gets or sets the signal analyzer settings.
        /// </summary>
        public SignalAnalyzerSettings SignalAnalyzer { get; set; }

        /// <summary>
        /// Gets or sets the settings of the measured waveform.
        /// </summary>
        public WaveformSettings WaveformSettings { get; set; }

        /// <summary>
        /// Gets or sets the analyzer state that the measurement runs with.
        /// </summary>
        public InstrumentStateRegister SignalAnalyzerState { get; set; }

        /// <summary>
        /// Gets or sets whether the fast power measurement is used where the analyzer has it.
        /// </summary>
        public bool FastPowerState { get; set; }

        /// <summary>
        /// The number of adjacent channels on each side of the carrier. Fast power measures 2n + 1
        /// channels. When the setup is read from the analyzer, this becomes one plus the index of
        /// the last enabled offset.
        /// </summary>
        public int AdjacentChannelCount { get; set; }

        /// <summary>
        /// Gets or sets the in-channel (carrier) bandwidth (Hz).
        /// </summary>
        public double MeasureNoiseBandwidth { get; set; }

        /// <summary>
        /// Gets or sets the adjacent channel bandwidth (Hz).
        /// </summary>
        public double IntegBW { get; set; }

        /// <summary>
        /// Gets or sets the offset between adjacent channels (Hz).
        /// </summary>
        public double FreqOffset { get; set; }

        /// <summary>
        /// Gets the carrier and offset setup.
        /// </summary>
        public AcpSettings AcpSettings { get; private set; }

        /// <summary>
        /// Gets or sets whether the analyzer's range is searched (raised until the ADC is not overranged) before the measurement.
        /// </summary>
        public bool DoAutoRange { get; set; }

        /// <summary>
        /// Gets or sets the number of averages; 1 or less switches averaging off.
        /// </summary>
        public int AvgCount { get; set; }
    }
}
