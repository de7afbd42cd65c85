using System.Collections.Generic;
using SignalStudio.PATest.Engine;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Peak cancellation CFR: band limited cancellation pulses, shaped by a frequency mask, are taken away
    /// from the peaks above the target PAPR (<see cref="PeakCancellation"/>).
    /// </summary>
    public class PeakCancellationCfr : Cfr
    {
        private readonly int maxIteration;
        private readonly double targetPapr;
        /// <summary>
        /// The list is held by reference, so changes the caller makes to it reach the next Reduce.
        /// </summary>
        private readonly List<FrequencyFilterPoint> frequencyMask;
        private readonly double sampleFrequency;
        private readonly double cancellingPercent;
        private readonly int blockSize;

        /// <summary>
        /// Initializes an instance of the PeakCancellationCfr class.
        /// </summary>
        /// <param name="maxIteration">The largest number of cancellation passes.</param>
        /// <param name="targetPapr">The target PAPR in dB.</param>
        /// <param name="frequencyMask">The mask of the cancellation pulse: normalized frequencies and linear amplitudes.</param>
        /// <param name="sampleFrequency">The sample rate of the waveform in Hz.</param>
        /// <param name="cancellingPercent">The part of the excess of a peak cancelled in a pass (0 to 1).</param>
        /// <param name="blockSize">The number of samples whose peaks are cancelled together.</param>
        public PeakCancellationCfr(int maxIteration, double targetPapr, List<FrequencyFilterPoint> frequencyMask,
                                   double sampleFrequency, double cancellingPercent, int blockSize)
        {
            // None of the values is checked here; they reach PeakCancellation.Run as given.
            this.maxIteration = maxIteration;
            this.targetPapr = targetPapr;
            this.frequencyMask = frequencyMask;
            this.sampleFrequency = sampleFrequency;
            this.cancellingPercent = cancellingPercent;
            this.blockSize = blockSize;
        }

        /// <summary>
        /// Cancels the peaks of the waveform.
        /// </summary>
        protected override Complex[] Reduce(Complex[] iq, byte[] active)
        {
            // A new algorithm object is made for every waveform, so nothing carries over between
            // calls, and it writes to this CFR's log.
            var algorithm = new PeakCancellation(this.Log);
            return algorithm.Run(this.maxIteration, this.targetPapr, iq, active, true, this.frequencyMask,
                                 this.sampleFrequency, this.cancellingPercent, this.blockSize);
        }
    }
}
