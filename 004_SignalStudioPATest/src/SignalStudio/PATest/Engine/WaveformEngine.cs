using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Represents the waveform engine.
    /// </summary>
    public class WaveformEngine : EngineBase
    {
        #region Public Methods

        /// <summary>
        /// Runs the engine.
        /// </summary>
        /// <param name="connection">A test measurement connection.</param>
        public override void Run(Connection connection = null)
        {
        }

        #endregion Public Methods
    }
}
