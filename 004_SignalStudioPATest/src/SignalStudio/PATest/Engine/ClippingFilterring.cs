using System;
using SignalStudio.Engine;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Clipping and filtering CFR: the samples above the target PAPR are clipped to it (keeping their phase),
    /// and the filter takes the spectral regrowth of the clipping out again; this is repeated, as the
    /// filtering brings part of the peaks back.
    /// </summary>
    public class ClippingFilterring
    {
        private readonly Log m_Log;

        public ClippingFilterring(Log log)
        {
            m_Log = log;
        }

        /// <summary>
        /// Reduces the peaks of a waveform.
        /// </summary>
        /// <param name="maxIteration">The largest number of clipping and filtering passes.</param>
        /// <param name="targetPapr">The target PAPR in dB.</param>
        /// <param name="waveform">The waveform.</param>
        /// <param name="marker">Non-zero for the active samples; null if all samples are active.</param>
        /// <param name="restorePower">If true, the output has the average power of the input.</param>
        /// <param name="filter">The filter that keeps the signal in its band.</param>
        /// <returns>Returns the waveform with its peaks reduced.</returns>
        public Complex[] Run(int maxIteration, double targetPapr, Complex[] waveform, byte[] marker,
                             bool restorePower, ComplexFilter filter)
        {
            // An empty waveform is reported with the same ArgumentNullException as a null one.
            if (waveform == null || waveform.Length < 1)
            {
                throw new ArgumentNullException("waveform");
            }

            Complex[] current = new Complex[waveform.Length];
            Array.Copy(waveform, current, waveform.Length);
            // Input power is measured before any pass, so restorePower brings back the original
            // level and not that of some later pass.
            double inputPower = CfrStatistics.ActivePower(waveform, marker);
            // Converts dB to an amplitude ratio, so it divides by 20. For example, 8 dB gives
            // 10^0.4 ≈ 2.512 times the RMS.
            double ratio = Math.Pow(10, targetPapr / 20);

            for (int iteration = 0; iteration < maxIteration; iteration++)
            {
                // The limit is recomputed on each pass from the current RMS, because clipping and
                // filtering lower the average power. For example, RMS 1.0 at 8 dB gives a limit of
                // ≈ 2.512.
                double limit = Math.Sqrt(CfrStatistics.ActivePower(current, marker)) * ratio;
                for (int i = 0; i < current.Length; i++)
                {
                    // Inactive samples are neither clipped nor counted in the power.
                    if (marker != null && marker[i] == 0)
                    {
                        continue;
                    }

                    double magnitude = current[i].Magnitude;
                    if (magnitude > limit)
                    {
                        // Both parts get the same factor, so the phase is kept and the magnitude
                        // lands exactly on the limit.
                        double scale = limit / magnitude;
                        current[i].Real *= scale;
                        current[i].Imaginary *= scale;
                    }
                }

                Complex[] filtered = new Complex[current.Length];
                // The next pass clips the filtered output and not the clipped one.
                filter.Do(current, filtered);
                current = filtered;

                double papr = CfrStatistics.Papr(current, marker);
                m_Log.Info("Clipping and filtering, iteration {0}: PAPR = {1:F3} dB", iteration + 1, papr);
                // Stops as soon as the PAPR after filtering meets the target. If maxIteration is 0
                // or less, the input copy is returned unchanged apart from restorePower.
                if (papr <= targetPapr)
                {
                    break;
                }
            }

            if (restorePower)
            {
                // One factor for all samples, so the PAPR reached above is kept.
                CfrStatistics.ScaleToPower(current, marker, inputPower);
            }

            return current;
        }
    }
}
