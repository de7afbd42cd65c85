using System;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Synchronizes a captured waveform to the waveform that was played (which repeats): it finds where in the
    /// played waveform the capture starts (circular cross-correlation), moves the played waveform by the fraction
    /// of a sample left, and turns it to the carrier phase of the capture. The captured samples are not changed,
    /// so their power stays the measured one.
    /// </summary>
    public class PulseSync : EngineBase
    {
        /// <summary>
        /// The normalized correlation below which the synchronization is taken as failed.
        /// </summary>
        private const double MinimumRho = 0.5;

        /// <summary>
        /// When set, the synced pair is cut to one period of the played waveform.
        /// </summary>
        private readonly bool captureLocked;

        /// <summary>
        /// Gets or sets the waveform that was played (one period).
        /// </summary>
        public SmallWaveform64 InputWaveform { get; set; }

        /// <summary>
        /// Gets or sets the captured waveform.
        /// </summary>
        public Complex[] InputCaptured { get; set; }

        /// <summary>
        /// Gets the played waveform lined up with the captured one.
        /// </summary>
        public Complex[] SyncedReference { get; private set; }

        /// <summary>
        /// Gets the captured waveform that goes with the synced reference.
        /// </summary>
        public Complex[] SyncedCaptured { get; private set; }

        /// <summary>
        /// Initializes an instance of the PulseSync class.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <param name="captureLocked">True if the capture is as long as the played waveform, so that the
        /// synced waveforms are one period of it.</param>
        public PulseSync(PATestApplication app, bool captureLocked)
            : base(app)
        {
            this.captureLocked = captureLocked;
        }

        /// <summary>
        /// Synchronizes the captured waveform to the played one.
        /// </summary>
        /// <param name="connection">The connection (not used).</param>
        /// <exception cref="CoarseSyncFailException">The capture does not correlate with the played waveform.</exception>
        public override void Run(Connection connection = null)
        {
            Complex[] reference = this.InputWaveform.IQArray();
            Complex[] captured = this.InputCaptured;
            int period = reference.Length;
            // A capture shorter than a period keeps its own length. An unlocked capture may be
            // longer than a period; Segment then wraps the reference, so a period of 1000 covers a
            // 2500-sample capture 2.5 times.
            int length = this.captureLocked ? Math.Min(captured.Length, period) : captured.Length;

            // The offset lies in [0, period).
            int offset = FindOffset(reference, captured);

            Complex[] syncedCaptured = new Complex[length];
            Array.Copy(captured, syncedCaptured, length);

            // The fraction of a sample, then the whole (periodic) reference moved by it.
            Complex[] coarse = Segment(reference, offset, length);
            // The fractional delay is measured against the coarse segment. The whole periodic
            // reference is then delayed cyclically and cut with the same offset, so the shift
            // wraps around instead of losing samples at the ends.
            double delay = WaveformSync.DelayAdjust(length, syncedCaptured, coarse);
            Complex[] moved = DspMethods.CyclicSignalDelay(reference, 1.0, -delay);
            Complex[] syncedReference = Segment(moved, offset, length);

            // The carrier phase of the capture.
            Complex sum = Complex.Zero;
            for (int i = 0; i < length; i++)
            {
                // The phase of this sum is the carrier phase of the capture relative to the
                // reference.
                sum += syncedCaptured[i] * syncedReference[i].Conjugate;
            }

            // A zero sum, as from a silent capture, leaves the reference unrotated and avoids
            // dividing by zero.
            if (sum.Magnitude > 0)
            {
                // Unit magnitude, so only the phase of the reference changes. For example, a sum
                // of 3+4j gives 0.6+0.8j, about 53.13°.
                Complex rotation = new Complex(sum.Real / sum.Magnitude, sum.Imaginary / sum.Magnitude);
                for (int i = 0; i < length; i++)
                {
                    syncedReference[i] *= rotation;
                }
            }

            this.SyncedReference = syncedReference;
            this.SyncedCaptured = syncedCaptured;

            this.Log.Info("Synchronization: the capture starts at sample {0} of the waveform, delay {1:F3} samples, phase {2:F2} degrees.",
                          offset, delay, sum.PhaseInDegree);
        }

        /// <summary>
        /// Finds the sample of the periodic reference where the capture starts, from the peak of their circular
        /// cross-correlation over one period (or the whole capture, if shorter).
        /// </summary>
        private static int FindOffset(Complex[] reference, Complex[] captured)
        {
            int period = reference.Length;
            int count = Math.Min(period, captured.Length);

            // The capture is zero-padded or truncated to one period. The inverse transform of
            // R·conj(C) gives corr[n] = Σ reference[(n+j) mod period]·conj(captured[j]), so the
            // peak n is where captured[0] sits in the reference.
            var dft = new Dft(period);
            Complex[] referenceFd = new Complex[period];
            Complex[] capturedFd = new Complex[period];
            Complex[] part = new Complex[period];
            Array.Copy(captured, part, count);
            dft.ForwardDFT(reference, referenceFd, period);
            dft.ForwardDFT(part, capturedFd, period);
            for (int i = 0; i < period; i++)
            {
                referenceFd[i] *= capturedFd[i].Conjugate;
            }

            Complex[] correlation = new Complex[period];
            dft.InverseDFT(referenceFd, correlation, period);
            int offset = correlation.MaxMagnitudeIndex();

            double referenceEnergy = 0;
            double capturedEnergy = 0;
            Complex sum = Complex.Zero;
            for (int i = 0; i < count; i++)
            {
                Complex r = reference[(offset + i) % period];
                referenceEnergy += r.MagnitudeSquared;
                capturedEnergy += captured[i].MagnitudeSquared;
                sum += r * captured[i].Conjugate;
            }

            // Rho lies in [0, 1] and reaches 1 when the capture is a scaled and rotated copy of
            // the reference. Zero energy on either side gives 0 and therefore a failure.
            double rho = (referenceEnergy > 0 && capturedEnergy > 0)
                             ? sum.Magnitude / Math.Sqrt(referenceEnergy * capturedEnergy)
                             : 0;
            if (rho < MinimumRho)
            {
                throw new CoarseSyncFailException(
                    "Synchronization failed! The Rho is " + rho + "; Peak index = " + offset);
            }

            return offset;
        }

        /// <summary>
        /// Gets the samples of the periodic waveform from the offset on.
        /// </summary>
        private static Complex[] Segment(Complex[] waveform, int offset, int length)
        {
            Complex[] segment = new Complex[length];
            for (int i = 0; i < length; i++)
            {
                // The modulo lets the length exceed one period of the waveform.
                segment[i] = waveform[(offset + i) % waveform.Length];
            }

            return segment;
        }
    }
}
