namespace SignalStudio.Engine
{
    /// <summary>
    /// Extension methods of the engines and of the I/Q arrays they work on.
    /// </summary>
    public static class EngineExtensions
    {
        /// <summary>
        /// Runs an engine and returns it, so that its output can be taken in the same expression.
        /// </summary>
        /// <typeparam name="T">The type of the engine.</typeparam>
        /// <param name="engine">The engine.</param>
        /// <param name="connection">The connection to the instruments, if the engine needs one.</param>
        /// <returns>Returns the engine.</returns>
        public static T Go<T>(this T engine, Connection connection = null) where T : EngineBase
        {
            // Allows, for example, new Filter(taps, true, false) { Input = w }.Go().Output.
            engine.Run(connection);
            return engine;
        }

        /// <summary>
        /// Shifts the frequency of I/Q data in place.
        /// </summary>
        /// <param name="data">The I/Q data.</param>
        /// <param name="sampleRate">The sample rate in Hz.</param>
        /// <param name="frequencyOffset">The frequency offset in Hz.</param>
        public static void ApplyFrequencyOffset(this Complex[] data, double sampleRate, double frequencyOffset)
        {
            // Changes data itself, so copy it first if the unshifted samples are still needed.
            DspMethods.ApplyFrequencyOffset(data, sampleRate, frequencyOffset);
        }

        /// <summary>
        /// Finds the delay in whole samples of a captured waveform against its reference
        /// (<see cref="WaveformSync.RawSync"/>): captured[n + delay] matches reference[n].
        /// </summary>
        /// <param name="captured">The captured waveform.</param>
        /// <param name="reference">The reference waveform.</param>
        /// <returns>Returns the delay in samples.</returns>
        public static int RawSync(this Complex[] captured, Complex[] reference)
        {
            return WaveformSync.RawSync(captured, reference, 0, false);
        }
    }
}
