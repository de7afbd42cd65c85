/*
 * Computes a normalized mean squared error between a measured complex signal and a reference by
 * passing split I/Q buffers to a native routine. Initialize, called directly or through the
 * two-argument constructor, sets the sample count and offset and sizes four reusable buffers. Run
 * then fills those buffers from a window of each input and returns the native result.
 */
using System;
using System.Runtime.InteropServices;

namespace SignalStudio.PATest.Engine
{
    public class CalNMSEAlg
    {
        double[] m_SigI = null;
        double[] m_SigQ = null;
        double[] m_RefI = null;
        double[] m_RefQ = null;

        int m_NumOfInputSamples = 0;
        int m_Offset = 0;

        public CalNMSEAlg() { }

        public CalNMSEAlg(int NumOfInputSamples, int offset)
        {
            Initialize(NumOfInputSamples, offset);
        }

        /// <summary>
        /// The buffers are reallocated only when missing or of a different length, so repeated
        /// calls with the same count reuse the existing arrays.
        /// </summary>
        public void Initialize(int NumOfInputSamples, int offset=0)
        {
            m_NumOfInputSamples = NumOfInputSamples;
            m_Offset = offset;

            if ((m_SigI == null) || (m_SigI.Length != m_NumOfInputSamples))
            {
                m_SigI = new double[m_NumOfInputSamples];
            }

            if ((m_SigQ == null) || (m_SigQ.Length != m_NumOfInputSamples))
            {
                m_SigQ = new double[m_NumOfInputSamples];
            }

            if ((m_RefI == null) || (m_RefI.Length != m_NumOfInputSamples))
            {
                m_RefI = new double[m_NumOfInputSamples];
            }

            if ((m_RefQ == null) || (m_RefQ.Length != m_NumOfInputSamples))
            {
                m_RefQ = new double[m_NumOfInputSamples];
            }
        }

        public double Run(Complex[] SigV, Complex[] RefV)
        {
            //check input length
            if ((SigV == null) || (SigV.Length < m_NumOfInputSamples+2*m_Offset))
            {
                throw new System.ArgumentNullException();
            }

            if ((RefV == null) || (RefV.Length < m_NumOfInputSamples+2*m_Offset))
            {
                throw new System.ArgumentNullException();
            }

            //get input
            int idx = 0;

            for (int i = 0; i < m_NumOfInputSamples; i++)
            {
                // Copies indices offset through offset+count-1, so 5..104 in the example above.
                idx = i + m_Offset;
                m_SigI[i] = SigV[idx].Real;
                m_SigQ[i] = SigV[idx].Imaginary;
                m_RefI[i] = RefV[idx].Real;
                m_RefQ[i] = RefV[idx].Imaginary;
            }

            //call c++ dll
            IntPtr pErrorString = IntPtr.Zero;
            double nmse = 0.0;
            bool retError = DpdNativeMethods.CalNMSE(out pErrorString, out nmse, m_SigI, m_SigQ, m_RefI, m_RefQ, m_NumOfInputSamples);
            // The native call reports failures through an ANSI string pointer, which is converted
            // here and thrown when the call returns false.
            string s = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pErrorString);

            //throw exception from c++ dll
            if (!retError)
            {
                throw new Exception(s);
            }
            
            return nmse;
        }
    }
}
