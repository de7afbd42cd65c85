namespace SignalStudio.Measurements
{
    /// <summary>
    /// The signal analyzer settings that a measurement runs with: center frequency, reference power,
    /// trigger, sampling rate and the loss between the PA output and the analyzer.
    /// </summary>
    public class SignalAnalyzerSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignalAnalyzerSettings"/> class.
        /// </summary>
        /// <param name="frequency">The center frequency (Hz).</param>
        /// <param name="refPower">The reference power (dBm).</param>
        /// <param name="triggerSource">The trigger source.</param>
        /// <param name="triggerDelay">The trigger delay (s).</param>
        /// <param name="sampleRate">The sampling rate (Hz).</param>
        /// <param name="lossOut">The loss between the PA output and the analyzer (dB), used as reference level offset.</param>
        public SignalAnalyzerSettings(double frequency, int refPower, SATriggerSource triggerSource, double triggerDelay, double sampleRate, double lossOut)
        {
            // Values are stored as given, with no range checks, and every property can still be
            // set afterwards.
            Frequency = frequency;
            RefPower = refPower;
            TriggerSource = triggerSource;
            TriggerDelay = triggerDelay;
            SampleRate = sampleRate;
            LossOut = lossOut;
        }

        public double Frequency { get; set; }

        /// <summary>
        /// This holds whole dBm only.
        /// </summary>
        public int RefPower { get; set; }

        public SATriggerSource TriggerSource { get; set; }

        public double TriggerDelay { get; set; }

        public double SampleRate { get; set; }

        public double LossOut { get; set; }
    }
}
