namespace SignalStudio.Engine
{
    /// <summary>
    /// A point of a frequency mask: a frequency normalized to the sample rate (-0.5 to 0.5)
    /// and the linear amplitude that the mask allows there.
    /// </summary>
    public class FrequencyFilterPoint
    {
        /// <summary>
        /// Initializes an instance of the FrequencyFilterPoint class.
        /// </summary>
        /// <param name="frequency">The frequency normalized to the sample rate.</param>
        /// <param name="amplitude">The linear amplitude.</param>
        public FrequencyFilterPoint(double frequency, double amplitude)
        {
            // No range check is made. At a 100 MHz sample rate, a frequency of 0.25 is 25 MHz and
            // -0.5 is -50 MHz.
            this.Frequency = frequency;
            this.Amplitude = amplitude;
        }

        /// <summary>
        /// Gets the frequency normalized to the sample rate.
        /// </summary>
        public double Frequency { get; private set; }

        /// <summary>
        /// Gets the linear amplitude.
        /// </summary>
        public double Amplitude { get; private set; }
    }
}
