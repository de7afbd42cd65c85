/*
 * Engine that rescales a SmallWaveform64. Run splits Input into I/Q samples and marker bytes,
 * stores Data.Power() in InputPower and divides each sample by its square root. It then builds
 * Output from the scaled samples and the original markers and copies Input's header onto it.
 */
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class PowerAlignmentWaveform : EngineBase
    {
        /// <summary>
        /// Input waveform
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Output waveform
        /// </summary>
        public SmallWaveform64 Output { get; protected set; }

        /// <summary>
        /// power of input waveform
        /// </summary>
        public double InputPower { get; protected set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerAlignmentWaveform()
        {
        }

        /// <summary>
        /// Run engine
        /// </summary>
        public override void Run(Connection connection = null)
        {
            Complex[] Data = Input.IQArray();
            byte[] marker = Input.MarkerArray();

            Complex[] OutputData = new Complex[Data.Length];
            InputPower = Data.Power();

            double gain = Math.Sqrt(InputPower);

            for (int i = 0; i < Data.Length; i++)
            {
                OutputData[i] = Data[i] / gain;
            }

            // Only the I/Q values are scaled; the marker bytes pass into Output unchanged.
            Output = new SmallWaveform64(OutputData, marker);
            Output.CopyHeaderFrom(Input);
        }
    }
}
