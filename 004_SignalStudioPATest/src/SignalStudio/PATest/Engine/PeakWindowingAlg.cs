using System;

namespace SignalStudio.PATest.Engine
{
    public class PeakWindowingAlg
    {
        private double m_TargetPAPR;
        private double m_Beta;
        private int m_WindowLength;
        private int m_IterationNumber;
        /// <summary>
        /// -1 or 0 means the whole input is one frame. Run overwrites this with the input length in
        /// that case, or when the input is shorter, and the new value is kept for later calls.
        /// </summary>
        private int m_FrameLength;
        private double[] m_DataInI;
        private double[] m_DataInQ;
        private double[] m_DataOutI;
        private double[] m_DataOutQ;
        /// <summary>
        /// Run returns this same array on every call whose input length is unchanged, so a result
        /// kept from an earlier call is overwritten.
        /// </summary>
        private Complex[] m_OutputV;

        public PeakWindowingAlg()
        {
            m_FrameLength = -1;
            m_TargetPAPR = 0;
            m_Beta = 0;
            m_WindowLength = 0;
            m_IterationNumber = 0;
        }

        public PeakWindowingAlg(double thresholdDb, double beta, int windowLength, int iterateionNum)
        {
            m_TargetPAPR = thresholdDb;
            m_Beta = beta;
            m_WindowLength = windowLength;
            m_IterationNumber = iterateionNum;
            m_FrameLength = -1;
        }

        public void Initialize(double thresholdDb, double beta, int windowLength, int iterateionNum, int frameLength)
        {
            m_TargetPAPR = thresholdDb;
            m_Beta = beta;
            m_WindowLength = windowLength;
            m_IterationNumber = iterateionNum;
            m_FrameLength = frameLength;
        }

        public Complex[] Run(Complex[] inputV)
        {
            // Empty input is rejected with the same exception as null.
            if (inputV == null || inputV.Length < 1)
            {
                throw new System.ArgumentNullException();
            }

            int vec_size = inputV.Length;

            if (m_FrameLength <= 0 || vec_size < m_FrameLength)
            {
                m_FrameLength = vec_size;
            }

            if (m_DataInI == null || m_DataInI.Length != m_FrameLength)
            {
                m_DataInI = new double[m_FrameLength];
            }

            if (m_DataInQ == null || m_DataInQ.Length != m_FrameLength)
            {
                m_DataInQ = new double[m_FrameLength];
            }

            if (m_DataOutI == null || m_DataOutI.Length != m_FrameLength)
            {
                m_DataOutI = new double[m_FrameLength];
            }

            if (m_DataOutQ == null || m_DataOutQ.Length != m_FrameLength)
            {
                m_DataOutQ = new double[m_FrameLength];
            }

            if (m_OutputV == null || m_OutputV.Length != vec_size)
            {
                m_OutputV = new Complex[vec_size];
            }
            IntPtr tmpPtr;

            // The frame count rounds up. With 10 samples and a frame length of 4, frames is 3, and
            // the third frame reads indices 8, 9, 0 and 1 because the modulo wraps to the start of
            // the input.
            int frames = (int)Math.Ceiling((double)vec_size / (double)m_FrameLength);
            int tmp_n = 0;
            for (int fr = 0; fr < frames; fr++)
            {
                tmp_n = fr * m_FrameLength;
                for (int i = 0; i < m_FrameLength; i++)
                {
                    m_DataInI[i] = inputV[(tmp_n + i) % vec_size].Real;
                    m_DataInQ[i] = inputV[(tmp_n + i) % vec_size].Imaginary;
                }

                DpdNativeMethods.CFR_SAS(out tmpPtr, m_DataOutI, m_DataOutQ, m_DataInI, m_DataInQ, m_FrameLength, m_TargetPAPR, m_Beta, m_WindowLength, m_IterationNumber);

                for (int i = 0; i < m_FrameLength; i++)
                {
                    // Only positions inside the input are written back. In the 10-sample example,
                    // the last frame's outputs for the wrapped indices 0 and 1 are dropped, and
                    // the values from the first frame stay.
                    if (tmp_n + i >= vec_size)
                        break;

                    m_OutputV[tmp_n + i].Real = m_DataOutI[i];
                    m_OutputV[tmp_n + i].Imaginary = m_DataOutQ[i];
                }
            }

            return m_OutputV;
        }
    }
}
