using System;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Peak windowing CFR that knows the idle parts of a burst waveform: the target PAPR is taken against
    /// the average power of the active samples (marked by the marker), and the peaks are windowed by
    /// <see cref="PeakWindowingAlg"/>.
    /// </summary>
    public class PeakWindowingAlgNew
    {
        /// <summary>
        /// One inner instance is reinitialized on every Run.
        /// </summary>
        private readonly PeakWindowingAlg m_PeakWindowing;
        private double m_TargetPAPR;
        private double m_Beta;
        private int m_WindowLength;
        private int m_IterationNumber;
        private int m_FrameLength;

        public PeakWindowingAlgNew()
        {
            m_PeakWindowing = new PeakWindowingAlg();
            m_FrameLength = -1;
        }

        /// <summary>
        /// Sets the parameters of the algorithm.
        /// </summary>
        /// <param name="thresholdDb">The target PAPR in dB.</param>
        /// <param name="beta">The shape factor of the window.</param>
        /// <param name="windowLength">The length of the window in samples.</param>
        /// <param name="iterateionNum">The number of iterations.</param>
        /// <param name="frameLength">The length of the frames processed at a time; not positive for the whole waveform.</param>
        public void Initialize(double thresholdDb, double beta, int windowLength, int iterateionNum, int frameLength)
        {
            m_TargetPAPR = thresholdDb;
            m_Beta = beta;
            m_WindowLength = windowLength;
            m_IterationNumber = iterateionNum;
            m_FrameLength = frameLength;
        }

        /// <summary>
        /// Reduces the peaks of a waveform.
        /// </summary>
        /// <param name="inputV">The waveform.</param>
        /// <param name="marker">Non-zero for the active samples; null if all samples are active.</param>
        /// <returns>Returns the waveform with its peaks reduced.</returns>
        public Complex[] Run(Complex[] inputV, byte[] marker)
        {
            if (inputV == null || inputV.Length < 1)
            {
                throw new ArgumentNullException("inputV");
            }

            // A marker must have one entry per sample.
            if (marker != null && marker.Length != inputV.Length)
            {
                throw new ArgumentException("Input and marker should have equal length!");
            }

            // The windowing takes the PAPR against the average of the whole frame: move the threshold
            // so that the clipping level is the target PAPR above the average of the active samples.
            double threshold = m_TargetPAPR;
            if (marker != null)
            {
                double sumAll = 0;
                double sumActive = 0;
                int active = 0;
                for (int i = 0; i < inputV.Length; i++)
                {
                    double power = inputV[i].MagnitudeSquared;
                    sumAll += power;
                    if (marker[i] > 0)
                    {
                        sumActive += power;
                        active++;
                    }
                }

                // For example, if the active samples average 2 and the whole frame averages 1, the
                // threshold rises by 3.01 dB. The shift is skipped with no active samples or zero
                // power.
                if (active > 0 && sumAll > 0 && sumActive > 0)
                {
                    threshold += 10 * Math.Log10((sumActive / active) / (sumAll / inputV.Length));
                }
            }

            // A non-positive frame length windows the whole waveform as one frame.
            int frameLength = m_FrameLength > 0 ? m_FrameLength : inputV.Length;
            m_PeakWindowing.Initialize(threshold, m_Beta, m_WindowLength, m_IterationNumber, frameLength);
            Complex[] windowed = m_PeakWindowing.Run(inputV);

            // Copied because the inner algorithm returns a buffer it reuses on the next call.
            Complex[] output = new Complex[inputV.Length];
            Array.Copy(windowed, output, output.Length);

            return output;
        }
    }
}
