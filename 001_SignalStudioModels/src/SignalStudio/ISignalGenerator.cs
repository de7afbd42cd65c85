namespace SignalStudio
{
    /// <summary>
    /// A signal generator that waveform files are downloaded to and played from.
    /// </summary>
    public interface ISignalGenerator
    {
        /// <summary>
        /// Downloads a waveform file from the PC to the instrument and selects it for playback.
        /// </summary>
        /// <param name="pcFileName">The waveform file on the PC.</param>
        /// <param name="instrumentFileName">The file name on the instrument.</param>
        void Download(string pcFileName, string instrumentFileName);

        /// <summary>
        /// Selects a waveform on the instrument for playback.
        /// </summary>
        /// <param name="waveformName">The file name on the instrument.</param>
        /// <returns>true if the instrument plays the waveform.</returns>
        bool SelectWaveform(string waveformName);
    }
}
