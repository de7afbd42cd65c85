namespace SignalStudio.Engine
{
    /// <summary>
    /// Represents a base class for readers that produce a waveform.
    /// </summary>
    public abstract class WaveformReader : EngineBase
    {
        /// <summary>
        /// Gets or sets the output waveform.
        /// </summary>
        /// <value>The output waveform.</value>
        public SmallWaveform64 Output { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformReader"/> class.
        /// </summary>
        protected WaveformReader()
        {
        }
    }
}
