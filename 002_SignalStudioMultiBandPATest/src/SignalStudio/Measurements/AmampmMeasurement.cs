using System;

namespace SignalStudio.Measurements
{
    /// <summary>
    /// AM/AM, AM/PM and ΔEVM of a PA from its time-aligned input (reference) and output (signal) I/Q:
    /// the power of each sample of both (dBm), their ratio (gain, dB), the phase of the output against the input (degree),
    /// and the ΔEVM (%) of the output against the input scaled by the PA's linear gain.
    /// </summary>
    public class AmampmMeasurement : EngineBase
    {
        /// <summary>
        /// Gets or sets the reference signal (PA input), in volts into 50 ohm.
        /// </summary>
        public Complex[] XRef { get; set; }

        /// <summary>
        /// Gets or sets the measured signal (PA output), time aligned to <see cref="XRef"/>, in volts into 50 ohm.
        /// </summary>
        public Complex[] YSig { get; set; }

        /// <summary>
        /// Gets the power of each reference sample (dBm).
        /// </summary>
        public double[] PowerRef { get; private set; }

        /// <summary>
        /// Gets the power of each measured sample (dBm).
        /// </summary>
        public double[] PowerSig { get; private set; }

        /// <summary>
        /// Gets the gain of each sample: measured power over reference power (dB).
        /// </summary>
        public double[] PowerSigOverPowerRef { get; private set; }

        /// <summary>
        /// Gets the phase of each measured sample against its reference sample (degree, -180 to 180).
        /// </summary>
        public double[] Phase { get; private set; }

        /// <summary>
        /// Gets the ΔEVM (%): the rms error of the measured signal against the reference scaled by the linear gain.
        /// </summary>
        public double DeltaEvm { get; private set; }

        /// <summary>
        /// Results are assigned only after both passes finish, so a throw leaves the previous
        /// results in place.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            if (XRef == null || YSig == null)
                throw new ArgumentNullException(XRef == null ? "XRef" : "YSig");

            // Samples past the end of the shorter array are ignored. Two empty arrays give zero
            // reference energy, which throws below.
            int length = Math.Min(XRef.Length, YSig.Length);
            var powerRef = new double[length];
            var powerSig = new double[length];
            var gain = new double[length];
            var phase = new double[length];

            // The linear (complex) gain of the PA, by least squares.
            double re = 0, im = 0, refEnergy = 0;
            // re and im sum y·conj(x), so after the division re + j·im is Σ y·conj(x) / Σ|x|². For
            // example, if every y is 2·x, then re = 2 and im = 0.
            for (int i = 0; i < length; i++)
            {
                Complex x = XRef[i], y = YSig[i];
                re += y.Real * x.Real + y.Imaginary * x.Imaginary;
                im += y.Imaginary * x.Real - y.Real * x.Imaginary;
                refEnergy += x.Real * x.Real + x.Imaginary * x.Imaginary;
            }
            if (refEnergy <= 0)
                throw new InvalidOperationException("The reference signal of the AM/AM measurement has no power.");
            re /= refEnergy;
            im /= refEnergy;

            double errorEnergy = 0, scaledEnergy = 0;
            for (int i = 0; i < length; i++)
            {
                Complex x = XRef[i], y = YSig[i];
                double px = x.Real * x.Real + x.Imaginary * x.Imaginary;
                double py = y.Real * y.Real + y.Imaginary * y.Imaginary;
                powerRef[i] = ToDbm(px);
                powerSig[i] = ToDbm(py);
                // If either power is under 1e-30, the gain gets a -100 dB floor instead of the log
                // of zero or of infinity.
                gain[i] = px < 1e-30 || py < 1e-30 ? -100 : 10 * Math.Log10(py / px);
                // Atan2 of y·conj(x) gives -180 to 180 degrees, and the next line maps 180 to -180
                // so the range is half open.
                double ph = Math.Atan2(y.Imaginary * x.Real - y.Real * x.Imaginary, y.Real * x.Real + y.Imaginary * x.Imaginary) * 180 / Math.PI;
                phase[i] = ph >= 180.0 ? ph - 360 : ph;

                // sr + j·si is the reference scaled by the complex gain, and the error is measured
                // against it.
                double sr = re * x.Real - im * x.Imaginary, si = re * x.Imaginary + im * x.Real;
                errorEnergy += (y.Real - sr) * (y.Real - sr) + (y.Imaginary - si) * (y.Imaginary - si);
                scaledEnergy += sr * sr + si * si;
            }

            PowerRef = powerRef;
            PowerSig = powerSig;
            PowerSigOverPowerRef = gain;
            Phase = phase;
            // Example: an error energy of 1% of the scaled energy gives 10%. A zero gain gives
            // zero scaled energy, which reports 0.
            DeltaEvm = scaledEnergy > 0 ? Math.Sqrt(errorEnergy / scaledEnergy) * 100 : 0;
        }

        /// <summary>
        /// The power (dBm) of a sample of squared magnitude <paramref name="squared"/> (volts into 50 ohm, peak).
        /// </summary>
        private static double ToDbm(double squared)
        {
            // Peak volts into 50 ohm give |v|²/(2·50) watts, so |v|² = 1 gives 0.01 W, which is 10
            // dBm.
            squared /= 100;
            // Below 1e-10 W (-70 dBm), the result is floored at -100 dBm.
            return squared < 1e-10 ? -100 : 30 + 10 * Math.Log10(squared);
        }
    }
}
