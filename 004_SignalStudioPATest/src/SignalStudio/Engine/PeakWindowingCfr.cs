using SignalStudio.PATest.Engine;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Peak windowing CFR: the peaks above the target PAPR are pulled down by a window around them
    /// (<see cref="PeakWindowingAlgNew"/>, which hands the windowing on to <see cref="PeakWindowingAlg"/>).
    /// </summary>
    public class PeakWindowingCfr : Cfr
    {
        private readonly double targetPapr;
        private readonly double beta;
        private readonly int maxWindowLength;
        private readonly int maxIteration;
        private readonly int frameLength;

        /// <summary>
        /// Initializes an instance of the PeakWindowingCfr class.
        /// </summary>
        /// <param name="targetPapr">The target PAPR in dB.</param>
        /// <param name="beta">The shape factor of the window.</param>
        /// <param name="maxWindowLength">The length of the window in samples.</param>
        /// <param name="maxIteration">The number of iterations.</param>
        /// <param name="frameLength">The length of the frames processed at a time; -1 for the whole waveform.</param>
        public PeakWindowingCfr(double targetPapr, double beta, int maxWindowLength, int maxIteration, int frameLength)
        {
            this.targetPapr = targetPapr;
            this.beta = beta;
            this.maxWindowLength = maxWindowLength;
            this.maxIteration = maxIteration;
            // -1 is kept as given; it selects processing of the whole waveform at once.
            this.frameLength = frameLength;
        }

        /// <summary>
        /// Windows the peaks of the waveform.
        /// </summary>
        protected override Complex[] Reduce(Complex[] iq, byte[] active)
        {
            // A new instance is made and initialized for every call, so no state carries over from
            // an earlier waveform.
            var algorithm = new PeakWindowingAlgNew();
            algorithm.Initialize(this.targetPapr, this.beta, this.maxWindowLength, this.maxIteration, this.frameLength);
            return algorithm.Run(iq, active);
        }
    }
}
