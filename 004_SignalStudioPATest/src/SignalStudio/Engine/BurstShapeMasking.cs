using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Makes a burst of a waveform: a lead interval (T1) of zeros, the waveform interval (T2), a lag interval (T3)
    /// of zeros and an idle interval (T4) of zeros. The markers that are high all through the waveform (the enable
    /// and control markers) stay high in the lead and lag intervals, so the PA is on from T1 to T3; in the idle
    /// interval all markers are low.
    /// </summary>
    public class BurstShapeMasking : EngineBase
    {
        private readonly double leadInterval;
        private readonly double waveformInterval;
        private readonly double lagInterval;
        private readonly double idleInterval;

        /// <summary>
        /// Gets or sets the input waveform.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output waveform (the burst).
        /// </summary>
        public SmallWaveform64 Output { get; private set; }

        /// <summary>
        /// Initializes an instance of the BurstShapeMasking class.
        /// </summary>
        /// <param name="leadInterval">The lead interval T1 in seconds.</param>
        /// <param name="waveformInterval">The waveform interval T2 in seconds.</param>
        /// <param name="lagInterval">The lag interval T3 in seconds.</param>
        /// <param name="idleInterval">The idle interval T4 in seconds.</param>
        public BurstShapeMasking(double leadInterval, double waveformInterval, double lagInterval, double idleInterval)
        {
            this.leadInterval = leadInterval;
            this.waveformInterval = waveformInterval;
            this.lagInterval = lagInterval;
            this.idleInterval = idleInterval;
        }

        /// <summary>
        /// Builds the burst of the input waveform at its sample rate.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        public override void Run(Connection connection = null)
        {
            double sampleRate = this.Input.SampleRate;
            Complex[] iq = this.Input.IQArray();
            byte[] inputMarkers = this.Input.MarkerArray() ?? new byte[iq.Length];

            // Truncates, then rounds up to even: 2.5 samples give 2, and 3.7 samples give 4. Lead,
            // lag and idle are therefore always even.
            int lead = EvenLength(this.leadInterval * sampleRate);
            int waveform = (int)Math.Round(this.waveformInterval * sampleRate);
            // A waveform interval of zero or less uses the whole input once. A longer interval
            // repeats the input, and a shorter one cuts it.
            if (waveform <= 0)
            {
                waveform = iq.Length;
            }

            int lag = EvenLength(this.lagInterval * sampleRate);
            int idle = EvenLength(this.idleInterval * sampleRate);

            // The markers high on every sample of the waveform.
            byte enableMarkers = 0x0F;
            // Starts from the four low marker bits and ANDs every input sample into them. Only the
            // bits that are high on every sample survive. With no input markers, the array is all
            // zeros, so no marker stays high.
            for (int i = 0; i < inputMarkers.Length; i++)
            {
                enableMarkers &= inputMarkers[i];
            }

            int length = lead + waveform + lag + idle;
            // Lead, lag and idle are even, so only an odd waveform count makes the total odd. For
            // example, 101 waveform samples add one idle sample.
            if (length % 2 != 0)
            {
                length++;
                idle++;
            }

            Complex[] output = new Complex[length];
            byte[] markers = new byte[length];
            for (int i = 0; i < lead; i++)
            {
                markers[i] = enableMarkers;
            }

            for (int i = 0; i < waveform; i++)
            {
                output[lead + i] = iq[i % iq.Length];
                // The markers repeat with the same index as the I/Q, so each sample keeps its own
                // marker.
                markers[lead + i] = inputMarkers[i % inputMarkers.Length];
            }

            for (int i = 0; i < lag; i++)
            {
                markers[lead + waveform + i] = enableMarkers;
            }

            // The I/Q of the lead, lag and idle intervals stays at the default zero. Only the
            // markers are set there.
            this.Output = new SmallWaveform64(output, markers);
            this.Output.CopyHeaderFrom(this.Input);
            this.Output.Feature = this.Input.Feature;
            this.Output.SampleRate = sampleRate;

            this.Log.Info("Burst: lead {0}, waveform {1}, lag {2}, idle {3} samples.", lead, waveform, lag, idle);
        }

        private static int EvenLength(double samples)
        {
            int length = (int)samples;
            return length + (length % 2 == 0 ? 0 : 1);
        }
    }
}
