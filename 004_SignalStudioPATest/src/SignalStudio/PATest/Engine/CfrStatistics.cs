using System;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// The statistics of the active samples that the CFR algorithms share.
    /// </summary>
    internal static class CfrStatistics
    {
        /// <summary>
        /// Gets the average power of the active samples.
        /// </summary>
        public static double ActivePower(Complex[] waveform, byte[] marker)
        {
            // Sums squared magnitudes, so the result is a mean power in the waveform's own units
            // and not an RMS amplitude.
            double sum = 0;
            int count = 0;
            for (int i = 0; i < waveform.Length; i++)
            {
                // A null marker counts every sample as active. Otherwise the marker must be at
                // least as long as the waveform.
                if (marker == null || marker[i] > 0)
                {
                    sum += waveform[i].MagnitudeSquared;
                    count++;
                }
            }

            // With no active samples this returns 0 instead of dividing by zero.
            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// Gets the PAPR of the active samples in dB.
        /// </summary>
        public static double Papr(Complex[] waveform, byte[] marker)
        {
            double peak = 0;
            for (int i = 0; i < waveform.Length; i++)
            {
                if (marker == null || marker[i] > 0)
                {
                    // The peak is kept as squared magnitude so that peak over average is a power
                    // ratio. For example, peak 4 and average 1 give 10·log10(4) ≈ 6.02 dB.
                    peak = Math.Max(peak, waveform[i].MagnitudeSquared);
                }
            }

            double average = ActivePower(waveform, marker);
            // An all-zero waveform, or one with no active samples, reports 0 dB.
            return average > 0 ? 10 * Math.Log10(peak / average) : 0;
        }

        /// <summary>
        /// Scales a waveform so that the average power of its active samples is the one given.
        /// </summary>
        public static void ScaleToPower(Complex[] waveform, byte[] marker, double power)
        {
            double current = ActivePower(waveform, marker);
            // Returns with nothing scaled when there is no active power or the target is not
            // positive, so sqrt never sees a zero divisor or a negative ratio.
            if (current <= 0 || power <= 0)
            {
                return;
            }

            // Amplitude scales as the square root of the power ratio. For example, current 4 and
            // target 1 give a scale of 0.5. Inactive samples are scaled too.
            double scale = Math.Sqrt(power / current);
            for (int i = 0; i < waveform.Length; i++)
            {
                waveform[i].Real *= scale;
                waveform[i].Imaginary *= scale;
            }
        }
    }
}
