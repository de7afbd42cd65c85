using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Reads a waveform from a variable of the MATLAB workspace (complex, or real for I only).
    /// </summary>
    public class MatlabVariableReader : WaveformReader
    {
        private readonly MatlabServiceBase matlab;
        private readonly string variableName;
        private readonly double sampleRate;

        /// <summary>
        /// Initializes an instance of the MatlabVariableReader class.
        /// </summary>
        /// <param name="matlab">The MATLAB service.</param>
        /// <param name="variableName">The name of the I/Q variable.</param>
        /// <param name="sampleRate">The sample rate of the waveform in Hz.</param>
        public MatlabVariableReader(MatlabServiceBase matlab, string variableName, double sampleRate)
        {
            this.matlab = matlab;
            this.variableName = variableName;
            this.sampleRate = sampleRate;
        }

        /// <summary>
        /// Reads the variable.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            // The name is checked before any call to the MATLAB service, so an empty name never
            // reaches the workspace.
            if (string.IsNullOrEmpty(this.variableName))
            {
                throw new InvalidOperationException("Empty I/Q variable name.");
            }

            Complex[] iq;
            if (this.matlab.IsComplex(this.variableName))
            {
                iq = this.matlab.GetComplexArray(this.variableName);
            }
            else
            {
                double[] real = this.matlab.GetDoubleArray(this.variableName);
                iq = new Complex[real.Length];
                for (int i = 0; i < real.Length; i++)
                {
                    iq[i].Real = real[i];
                }
            }

            // Both branches end here, so an empty complex variable and an empty real variable give
            // the same error.
            if (iq == null || iq.Length == 0)
            {
                throw new InvalidFileException("The MATLAB variable " + this.variableName + " is empty.");
            }

            // The marker array gets one byte per sample, so its length always matches the I/Q
            // length.
            this.Output = new SmallWaveform64(iq, new byte[iq.Length]);
            this.Output.SampleRate = this.sampleRate;
            this.Output.WaveformName = this.variableName;
        }
    }
}
