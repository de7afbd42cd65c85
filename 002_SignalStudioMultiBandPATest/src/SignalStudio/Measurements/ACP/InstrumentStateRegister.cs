namespace SignalStudio.Measurements.ACP
{
    /// <summary>
    /// The signal analyzer state that an ACP measurement runs with: the application's current ACP settings,
    /// or the ACP setup that the analyzer holds (set up on the analyzer itself), which is read back.
    /// </summary>
    public enum InstrumentStateRegister
    {
        /// <summary>
        /// Only Current sends the application's settings, and only it allows fast power.
        /// </summary>
        Current,
        Spectrogram
    }
}
