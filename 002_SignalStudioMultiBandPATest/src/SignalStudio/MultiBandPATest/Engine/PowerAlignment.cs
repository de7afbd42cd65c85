/*
 * Engine that scales Input to unit RMS. Run sums |x|² over all samples, zeros included, takes the
 * square root of the mean, stores that RMS in Gain and writes each sample divided by it into a new
 * Output array. Input must be set before Run, and any Gain set beforehand is overwritten.
 */
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Power Alignment
    /// </summary>
    public class PowerAlignment : EngineBase
    {
        /// <summary>
        /// Input waveform
        /// </summary>
        public Complex[] Input { get; set; }

        /// <summary>
        /// Output waveform
        /// </summary>
        public Complex[] Output { get; protected set; }

        /// <summary>
        /// Gain
        /// </summary>
        public double Gain { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerAlignment()
        {
        }

        /// <summary>
        /// Run engine
        /// </summary>
        public override void Run(Connection connection = null)
        {
            Output = new Complex[Input.Length];

            double gain = 0;
            for (int i = 0; i < Input.Length; i++)
            {
                gain += Input[i].MagnitudeSquared;
            }

            double average = Math.Sqrt(gain / Input.Length);
            Gain = average;

            for (int i = 0; i < Input.Length; i++)
            {
                // Example: two samples of magnitude 2 give Gain 2 and output magnitudes of 1.
                Output[i] = Input[i] / average;
            }
        }
    }
}
