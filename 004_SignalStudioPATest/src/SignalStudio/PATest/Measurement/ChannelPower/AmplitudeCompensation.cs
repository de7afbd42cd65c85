using System;

namespace SignalStudio.PATest.Measurement.ChannelPower
{
    /// <summary>
    /// Brings the captured PA output to the level of the reference (PA input) before AM/AM, AM/PM and delta EVM
    /// are calculated from the two aligned signals: the output is scaled by one real factor, so that its mean power
    /// over the samples both signals hold equals the reference's. The phase of each sample is kept (AM/PM).
    /// The measurement adds the PA gain back afterwards (the amplitude gain the synchronization found and the
    /// output loss), so AM/AM is the output power against the input power.
    /// </summary>
    public static class AmplitudeCompensation
    {
        /// <summary>
        /// Scales the signal to the mean power of the reference.
        /// </summary>
        /// <param name="iqSig">captured signal, aligned with the reference; replaced by the scaled signal</param>
        /// <param name="iqRef">reference signal</param>
        public static void Run(ref Complex[] iqSig, Complex[] iqRef)
        {
            // Power is summed only over the samples both signals hold, but the scaling below
            // covers every sample of iqSig.
            int sampleCount = Math.Min(iqSig.Length, iqRef.Length);

            double sigPowerSum = 0;
            double refPowerSum = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                sigPowerSum += iqSig[i].Real * iqSig[i].Real + iqSig[i].Imaginary * iqSig[i].Imaginary;
                refPowerSum += iqRef[i].Real * iqRef[i].Real + iqRef[i].Imaginary * iqRef[i].Imaginary;
            }

            // no signal power: nothing to scale it by
            if (sigPowerSum <= 0)
            {
                // Empty input also ends here, and iqSig keeps its original array.
                return;
            }

            // A signal power sum of 4 against a reference sum of 1 gives 0.5: each amplitude is
            // halved and the power quartered. A silent reference gives 0, so the output is all
            // zeros.
            double amplitudeRatio = Math.Sqrt(refPowerSum / sigPowerSum);

            Complex[] compensated = new Complex[iqSig.Length];
            for (int i = 0; i < iqSig.Length; i++)
            {
                compensated[i].Real = iqSig[i].Real * amplitudeRatio;
                compensated[i].Imaginary = iqSig[i].Imaginary * amplitudeRatio;
            }
            // The caller's variable gets a new array. Other references to the old array still see
            // the unscaled samples.
            iqSig = compensated;
        }
    }
}
