namespace SignalStudio.Measurements
{
    /// <summary>
    /// The settings of the measured waveform that a measurement needs: whether the alternate channels are measured
    /// for each carrier, the time length of the waveform and the part of it that is measured (gate).
    /// </summary>
    public class WaveformSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformSettings"/> class.
        /// </summary>
        /// <param name="altMeasEnabled">Whether the alternate channels are measured for each carrier.</param>
        /// <param name="timeInterval">The time length of the waveform (s).</param>
        /// <param name="gateRatio">The part (0 to 1) of the waveform that the measurement gates on.</param>
        public WaveformSettings(bool altMeasEnabled, double timeInterval, double gateRatio)
        {
            // Values are stored as given. A gate ratio outside 0 to 1 is not clamped and flows
            // straight into MeasureTime.
            AltMeasEnabled = altMeasEnabled;
            TimeInterval = timeInterval;
            GateRatio = gateRatio;
        }

        public bool AltMeasEnabled { get; set; }

        public double TimeInterval { get; set; }

        public double GateRatio { get; set; }

        /// <summary>
        /// Gets the time length that the measurement covers (s).
        /// </summary>
        public double MeasureTime
        {
            // This is computed on each read, so it follows later changes. For example, 10 ms at a
            // gate ratio of 0.8 gives 8 ms.
            get { return TimeInterval * GateRatio; }
        }
    }
}
