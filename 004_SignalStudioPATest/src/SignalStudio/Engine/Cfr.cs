using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Provides the crest factor reduction (CFR) of a waveform. This base reduces nothing: its output is
    /// a copy of its input (CFR off); the CFR algorithms derive from it.
    /// </summary>
    public class Cfr : EngineBase
    {
        /// <summary>
        /// The shortest run of zero samples that counts as an idle part of a burst waveform.
        /// </summary>
        private const int MinimumIdleLength = 10;

        /// <summary>
        /// Gets or sets the input waveform.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output waveform, with its peaks reduced.
        /// </summary>
        public SmallWaveform64 Output { get; protected set; }

        /// <summary>
        /// Gets the error vector magnitude of the output against the input in percent.
        /// </summary>
        public double DeltaEvm { get; protected set; }

        /// <summary>
        /// Initializes an instance of the Cfr class.
        /// </summary>
        public Cfr()
        {
        }

        /// <summary>
        /// Runs the CFR on the input waveform. The markers and the header of the input go to the output.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            Complex[] iq = this.Input.IQArray();
            byte[] markers = this.Input.MarkerArray() ?? new byte[iq.Length];
            // Idle parts are runs of zeros at least MinimumIdleLength long. Shorter runs of zeros
            // count as active.
            byte[] active = MarkerBuilder.ActiveSamplesIndication(iq, 0, iq.Length, MinimumIdleLength);

            // The base Reduce returns an unchanged copy, so with CFR off the delta EVM and the
            // PAPR before and after compare equal waveforms.
            Complex[] reduced = this.Reduce(iq, active);

            // The markers are cloned so that the output never shares the input's marker array.
            this.Output = new SmallWaveform64(reduced, (byte[])markers.Clone());
            this.Output.CopyHeaderFrom(this.Input);
            this.Output.Feature = this.Input.Feature;
            this.DeltaEvm = StaticMethods.CalculateDeltaEvm(iq, reduced);

            double paprBefore, averageBefore, paprAfter, averageAfter;
            // Both PAPR values use the same active mask, so before and after are measured over the
            // same samples.
            StaticMethods.CalculatePAPR(iq, active, out paprBefore, out averageBefore);
            StaticMethods.CalculatePAPR(reduced, active, out paprAfter, out averageAfter);
            this.Log.Info("{0}: PAPR {1:F3} dB before, {2:F3} dB after, delta EVM {3:F3} %.",
                          this.Name, paprBefore, paprAfter, this.DeltaEvm);
        }

        /// <summary>
        /// Reduces the peaks of a waveform.
        /// </summary>
        /// <param name="iq">The waveform.</param>
        /// <param name="active">Non-zero for the active samples (outside the idle parts of a burst).</param>
        /// <returns>Returns the waveform with its peaks reduced; here an unchanged copy.</returns>
        protected virtual Complex[] Reduce(Complex[] iq, byte[] active)
        {
            // A copy, not the input array, so that later changes to the output never reach the
            // input.
            Complex[] output = new Complex[iq.Length];
            Array.Copy(iq, output, iq.Length);
            return output;
        }
    }
}
