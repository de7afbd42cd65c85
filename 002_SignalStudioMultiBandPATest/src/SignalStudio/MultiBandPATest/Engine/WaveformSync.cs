using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// The fine time synchronization of one band: it lines the captured waveform (PA output) up with its
    /// reference (PA input), first by the coarse delay in whole samples (cross-correlation) and then by the
    /// fractional delay.
    /// </summary>
    public class WaveformSync : EngineBase
    {
        private readonly bool bypassSync;

        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformSync"/> class.
        /// </summary>
        /// <param name="serviceProvider">The application, which provides the log.</param>
        /// <param name="bypassSync">If true, no coarse delay is searched (the waveforms are taken as lined up in whole samples).</param>
        public WaveformSync(IServiceProvider serviceProvider, bool bypassSync)
            : base(serviceProvider)
        {
            this.bypassSync = bypassSync;
        }

        /// <summary>
        /// Gets or sets the reference waveform (PA input).
        /// </summary>
        public Complex[] Reference { get; set; }

        /// <summary>
        /// Gets or sets the captured waveform (PA output).
        /// </summary>
        public Complex[] Captured { get; set; }

        /// <summary>
        /// Gets the captured waveform lined up with the reference, as long as both overlap.
        /// </summary>
        public Complex[] Output { get; private set; }

        /// <summary>
        /// Gets the delay of the captured waveform against the reference (samples).
        /// </summary>
        public double Delay { get; private set; }

        public override void Run(Connection connection = null)
        {
            if (Reference == null || Captured == null)
                throw new ArgumentNullException(Reference == null ? "Reference" : "Captured");

            // Coarse delay in whole samples. Captured[n + coarse] lines up with Reference[n], so a
            // positive value means the captured waveform lags the reference. With bypassSync set,
            // no coarse search is made.
            int coarse = SignalStudio.Engine.WaveformSync.RawSync(Captured, Reference, 0, bypassSync);

            // Captured[n + coarse] lines up with Reference[n].
            int start = Math.Max(0, coarse);
            int offset = Math.Max(0, -coarse);
            // The overlap window. With 1000 samples in each array and coarse = 3: start 3, offset
            // 0, length min(997, 1000) = 997. With coarse = -2: start 0, offset 2, length
            // min(1000, 998) = 998.
            int length = Math.Min(Captured.Length - start, Reference.Length - offset);
            // Zero or negative when the coarse delay is at least as long as one of the arrays, so
            // nothing is left to compare.
            if (length <= 0)
                throw new CoarseSyncFailException("Synchronization failed! The captured waveform does not overlap its reference.");

            // Trimmed copies of equal length are passed on, and Reference and Captured themselves
            // are not written to here.
            var reference = new Complex[length];
            var output = new Complex[length];
            Array.Copy(Reference, offset, reference, 0, length);
            Array.Copy(Captured, start, output, 0, length);

            double fine = SignalStudio.Engine.WaveformSync.DelayAdjust(length, reference, output);

            Output = output;
            // Total delay, e.g. coarse 3 plus fine 0.25 gives 3.25 samples. Output is only the
            // whole-sample alignment.
            Delay = coarse + fine;
            if (Log != null)
                Log.WriteLine(string.Format("Waveform synchronization of band {0}: delay {1:F3} samples", Index + 1, Delay));
        }
    }
}
