using System;

namespace SignalStudio
{
    /// <summary>
    /// The exception that is thrown when the coarse (sample) synchronization of a captured
    /// waveform to its reference finds no clear correlation peak.
    /// </summary>
    [Serializable]
    public class CoarseSyncFailException : Exception
    {
        /// <summary>
        /// Initializes an instance of the CoarseSyncFailException class with a message.
        /// </summary>
        /// <param name="message">The message that describes the failure.</param>
        public CoarseSyncFailException(string message)
            : base(message)
        {
        }
    }
}
