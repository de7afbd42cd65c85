using SignalStudio.PATest.Engine;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Clipping and filtering CFR: the peaks are clipped to the target PAPR and a Parks-McClellan low pass
    /// filter takes the regrowth of the spectrum out, over several passes (<see cref="ClippingFilterring"/>).
    /// </summary>
    public class ClippingFilterringCfr : Cfr
    {
        private readonly int maxIteration;
        private readonly double targetPapr;
        private readonly ComplexFilter filter;

        /// <summary>
        /// Initializes an instance of the ClippingFilterringCfr class.
        /// </summary>
        /// <param name="maxIteration">The largest number of clipping and filtering passes.</param>
        /// <param name="targetPapr">The target PAPR in dB.</param>
        /// <param name="passFrequency">The edge of the pass band of the filter in Hz.</param>
        /// <param name="stopFrequency">The edge of the stop band of the filter in Hz.</param>
        /// <param name="passRipple">The pass band ripple of the filter in dB.</param>
        /// <param name="stopRipple">The stop band attenuation of the filter in dB.</param>
        /// <param name="sampleRate">The sample rate of the waveform in Hz.</param>
        /// <param name="maximumOrder">The highest order of the filter.</param>
        /// <param name="wrapped">If true, the waveform is periodic and the filter wraps around its ends.</param>
        public ClippingFilterringCfr(int maxIteration, double targetPapr, double passFrequency, double stopFrequency,
                                     double passRipple, double stopRipple, double sampleRate, int maximumOrder,
                                     bool wrapped)
        {
            this.maxIteration = maxIteration;
            this.targetPapr = targetPapr;
            // The filter is designed once here. Every Reduce call reuses the same taps and the
            // same wrapped setting.
            this.filter = ParksMcClellanLowPassFilterDesigner.CreateFilter(passFrequency, stopFrequency, passRipple,
                                                                          stopRipple, sampleRate, maximumOrder, wrapped);
        }

        /// <summary>
        /// Clips and filters the waveform.
        /// </summary>
        protected override Complex[] Reduce(Complex[] iq, byte[] active)
        {
            // A new ClippingFilterring is made for each call, with this engine's log, so no state
            // carries over between runs.
            var algorithm = new ClippingFilterring(this.Log);
            // Clips toward targetPapr and filters, with at most maxIteration passes, using the
            // active mask from Cfr.Run.
            return algorithm.Run(this.maxIteration, this.targetPapr, iq, active, true, this.filter);
        }
    }
}
