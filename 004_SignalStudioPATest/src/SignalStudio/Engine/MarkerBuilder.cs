using System;
using System.Linq;
using SignalStudio.PATest.Models;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Builds the four markers of a waveform from their mappings: markers kept from the waveform file,
    /// user patterns, pulse (active samples) markers, trigger and enable markers.
    /// </summary>
    public class MarkerBuilder : EngineBase
    {
        /// <summary>
        /// The number of samples that a trigger marker is high at the start of the waveform.
        /// </summary>
        private const int TriggerLength = 10;

        /// <summary>
        /// The number of samples that an enable marker is high at the start of the waveform.
        /// </summary>
        private const int EnableLength = 50;

        /// <summary>
        /// The shortest run of zero samples that counts as an idle part of the waveform.
        /// </summary>
        private const int MinimumIdleLength = 10;

        private readonly WaveformType waveformType;
        private readonly MarkerMappingEnum[] mappings;
        private readonly string[] bits;

        /// <summary>
        /// Gets or sets the input waveform.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output waveform: the I/Q data of the input with the markers built.
        /// </summary>
        public SmallWaveform64 Output { get; private set; }

        /// <summary>
        /// Initializes an instance of the MarkerBuilder class.
        /// </summary>
        /// <param name="waveformType">The type of the waveform source; markers are kept only from waveform files.</param>
        /// <param name="mappings">The mappings of the markers 1 to 4.</param>
        /// <param name="bits">The user patterns of the markers 1 to 4.</param>
        public MarkerBuilder(WaveformType waveformType, MarkerMappingEnum[] mappings, string[] bits)
        {
            this.waveformType = waveformType;
            this.mappings = mappings;
            this.bits = bits;
        }

        /// <summary>
        /// Builds the markers of the input waveform.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            Complex[] iq = this.Input.IQArray();
            int length = iq.Length;
            byte[] original = this.Input.MarkerArray();
            // File markers are kept only when there is one marker byte per sample and the source
            // is a waveform file; otherwise markers mapped to the file stay low.
            bool fileMarkers = original != null && original.Length == length &&
                               (this.waveformType == WaveformType.SignalStudio ||
                                this.waveformType == WaveformType.InstrumentWaveform ||
                                this.waveformType == WaveformType.Wfm);

            byte[] active = null;
            byte[] markers = new byte[length];
            // Marker n lives in bit n-1 of each byte, so only four markers fit; any mapping after
            // the fourth is ignored.
            for (int index = 0; index < this.mappings.Length && index < 4; index++)
            {
                // For example, index 2 (marker 3) gives mask 0x04.
                byte mask = (byte)(1 << index);
                switch (this.mappings[index])
                {
                    case MarkerMappingEnum.None:
                        break;

                    case MarkerMappingEnum.FromWaveformFile:
                    case MarkerMappingEnum.I120MHz:
                    case MarkerMappingEnum.Q120MHz:
                        if (fileMarkers)
                        {
                            for (int i = 0; i < length; i++)
                            {
                                // Only this marker's bit is taken from the file, so the file's
                                // other bits cannot leak into markers mapped otherwise.
                                markers[i] |= (byte)(original[i] & mask);
                            }
                        }

                        break;

                    case MarkerMappingEnum.User:
                    case MarkerMappingEnum.USER:
                    case MarkerMappingEnum.Pattern:
                        // A missing pattern leaves this marker low, because BuildBits clears the
                        // bit first.
                        BuildBits(markers, this.bits != null && index < this.bits.Length ? this.bits[index] : null, index);
                        break;

                    case MarkerMappingEnum.Trigger:
                    case MarkerMappingEnum.WaveformStart:
                    case MarkerMappingEnum.PaEnvelopDelayCorrection_AwgAndUpConverter:
                        // The length is capped for short waveforms: with 6 samples, the trigger is
                        // high on all 6.
                        markers.SetBits(index, 0, Math.Min(TriggerLength, length), 1);
                        break;

                    case MarkerMappingEnum.Enable:
                        markers.SetBits(index, 0, Math.Min(EnableLength, length), 1);
                        break;

                    case MarkerMappingEnum.WaveformLength:
                        markers.SetBits(index, 0, length, 1);
                        break;

                    default:
                        // Pulse, RF blanking, ALC hold, PA enable and the like: high on the active samples.
                        if (active == null)
                        {
                            // This is computed once and shared by every pulse-like marker.
                            active = ActiveSamplesIndication(iq, 0, length, MinimumIdleLength);
                        }

                        for (int i = 0; i < length; i++)
                        {
                            if (active[i] > 0)
                            {
                                markers[i] |= mask;
                            }
                        }

                        break;
                }
            }

            // The I/Q data goes into a new array, so the output does not share the array that
            // IQArray returned.
            Complex[] data = new Complex[length];
            Array.Copy(iq, data, length);
            this.Output = new SmallWaveform64(data, markers);
            // The I/Q data is unchanged, so the header, feature, peak and RMS of the input still
            // hold.
            this.Output.CopyHeaderFrom(this.Input);
            this.Output.Feature = this.Input.Feature;
            this.Output.PeakValue = this.Input.PeakValue;
            this.Output.Rms = this.Input.Rms;
        }

        /// <summary>
        /// Indicates the active samples of a waveform: 1 for the samples of the signal, 0 for the samples of
        /// the idle parts, which are runs of zero (below one step of a 16 bit DAC) samples at least as long as given.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        /// <param name="offset">The first sample looked at.</param>
        /// <param name="length">The number of samples looked at.</param>
        /// <param name="minimumIdleLength">The shortest run of zero samples that is idle.</param>
        /// <returns>Returns the indication of the samples looked at.</returns>
        public static byte[] ActiveSamplesIndication(Complex[] waveform, int offset, int length, int minimumIdleLength)
        {
            byte[] active = new byte[length];
            double peak = 0;
            for (int i = 0; i < length; i++)
            {
                peak = Math.Max(peak, waveform[offset + i].MagnitudeSquared);
            }

            // The threshold is one 16 bit step below the peak, in power terms. A peak magnitude
            // squared of 1.0 gives about 9.3e-10. An all-zero input gives 0, so every sample
            // counts as zero.
            double threshold = peak / (32767.0 * 32767.0);
            int zeroRun = 0;
            for (int i = 0; i < length; i++)
            {
                if (waveform[offset + i].MagnitudeSquared <= threshold)
                {
                    zeroRun++;
                    // Zero samples are marked active for now. A run is cleared only once it proves
                    // at least minimumIdleLength long, so short gaps inside the signal stay
                    // active.
                    active[i] = 1;
                    continue;
                }

                if (zeroRun >= minimumIdleLength)
                {
                    // This clears the run that ended just before sample i, from i - zeroRun to i -
                    // 1.
                    Array.Clear(active, i - zeroRun, zeroRun);
                }

                zeroRun = 0;
                active[i] = 1;
            }

            // A run that reaches the end has no nonzero sample to close it, so it is handled here.
            // An all-zero input shorter than the minimum is also idle; for example, 5 zero samples
            // with a minimum of 10 give all zeros.
            if (zeroRun >= minimumIdleLength || zeroRun == length)
            {
                Array.Clear(active, length - zeroRun, zeroRun);
            }

            return active;
        }

        /// <summary>
        /// Sets one marker from a user pattern: either a string of 0 and 1 (the last bit lasts to the end),
        /// or pairs of first and last samples (counted from 1) of the high parts, separated by commas.
        /// </summary>
        private static void BuildBits(byte[] markers, string pattern, int index)
        {
            // The bit is cleared first so that the pattern replaces this marker instead of adding
            // to it.
            markers.SetBits(index, 0, markers.Length, 0);
            if (string.IsNullOrEmpty(pattern))
            {
                return;
            }

            // Range form is used only when a comma appears after the first character. Semicolons
            // separate pairs only in range form.
            if (pattern.IndexOf(',') > 0)
            {
                int[] limits = pattern.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(x => x.Trim().ToInt32(-1)).ToArray();
                // A negative value or an odd count of values throws; nothing is set for this
                // marker.
                if (limits.Any(x => x < 0) || limits.Length % 2 != 0)
                {
                    throw new InvalidOperationException("Invalid marker pattern: " + pattern);
                }

                for (int i = 0; i < limits.Length; i += 2)
                {
                    // Pairs are first and last samples counted from 1, inclusive. "3,5" sets
                    // 0-based samples 2 to 4. Ranges are clipped to the waveform, and a pair that
                    // ends up empty is skipped.
                    int start = Math.Max(0, limits[i] - 1);
                    int stop = Math.Min(markers.Length, limits[i + 1]);
                    if (stop > start)
                    {
                        markers.SetBits(index, start, stop - start, 1);
                    }
                }

                return;
            }

            for (int i = 0; i < markers.Length; i++)
            {
                // The last character repeats to the end: on 4 samples, "01" gives 0,1,1,1. Any
                // character other than '1' is low.
                char bit = i < pattern.Length ? pattern[i] : pattern[pattern.Length - 1];
                if (bit == '1')
                {
                    markers[i] |= (byte)(1 << index);
                }
            }
        }
    }
}
