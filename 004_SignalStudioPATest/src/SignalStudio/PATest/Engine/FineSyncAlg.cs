using System;

namespace SignalStudio.PATest.Engine
{
    public class FineSyncAlg
    {
        private Complex[] m_Scaled_SigV;//8 bit scaled version of m_SigV
        private Complex[] m_Shifted_RefV;//Reference waveform = shifted waveform of m_RefV
        private double[] m_SigI;
        private double[] m_SigQ;
        private double[] m_RefI;
        private double[] m_RefQ;
        /// <summary>
        /// One-element coefficient arrays passed to the native call.
        /// </summary>
        private double[] m_CoefI;
        private double[] m_CoefQ;
        private double[] m_Scaled_SigV_I;
        private double[] m_Scaled_SigV_Q;
        private double[] m_Shifted_RefV_I;
        private double[] m_Shifted_RefV_Q;
        /// <summary>
        /// These piece arrays are half length, sized by m_numRows_C rather than by the sample
        /// count.
        /// </summary>
        private double[] m_Scaled_SigV_Piece_I;
        private double[] m_Scaled_SigV_Piece_Q;
        private double[] m_Shifted_RefV_Piece_I;
        private double[] m_Shifted_RefV_Piece_Q;
        private int m_NumOfInputSamples;
        private double m_Threshold;
        private bool m_PowerBackoff;
        /// <summary>
        /// Half the sample count, rounded down; for example, 1001 samples give 500.
        /// </summary>
        private int m_numRows_C;
        public FineSyncAlg()
	    {
	    }
        /// <summary>
        /// Returns the array that Run fills in place, so a reference kept from one run sees the
        /// values written by the next run of the same length.
        /// </summary>
        public Complex[] AjustedSignalV
        {
            get
            {
                return m_Scaled_SigV;
            }
            set
            {
                m_Scaled_SigV = value;
            }
        }
        public Complex[] SychronizedRefSignal
        {
            get
            {
                return m_Shifted_RefV;
            }
            set
            {
                m_Shifted_RefV = value;
            }
        }
        /// <summary>
        /// Can be called again between runs; arrays whose length already matches are kept, so
        /// repeated runs of the same size allocate nothing new.
        /// </summary>
        public void Initialize(int NumOfInputSamples, bool PowerBackOff, double threshold)
        {
            m_NumOfInputSamples = NumOfInputSamples;
            m_PowerBackoff = PowerBackOff;
            m_Threshold = threshold;
            if (m_SigI == null || m_SigI.Length != m_NumOfInputSamples)
            {
                m_SigI = new double[m_NumOfInputSamples];
            }
            if (m_SigQ == null || m_SigQ.Length != m_NumOfInputSamples)
            {
                m_SigQ = new double[m_NumOfInputSamples];
            }
            if (m_RefI == null || m_RefI.Length != m_NumOfInputSamples)
            {
                m_RefI = new double[m_NumOfInputSamples];
            }
            if (m_RefQ == null || m_RefQ.Length != m_NumOfInputSamples)
            {
                m_RefQ = new double[m_NumOfInputSamples];
            }
            if (m_CoefI == null ||m_CoefI.Length != 1)
            {
                m_CoefI = new double [1];
            }
            if (m_CoefQ == null || m_CoefQ.Length != 1)
            {
                m_CoefQ = new double[1];
            }
            m_numRows_C = m_NumOfInputSamples / 2;
            if (m_Scaled_SigV_I == null || m_Scaled_SigV_I.Length != m_NumOfInputSamples)
            {
                m_Scaled_SigV_I = new double[m_NumOfInputSamples];
            }
            if (m_Scaled_SigV_Q == null ||  m_Scaled_SigV_Q.Length != m_NumOfInputSamples)
            {
                m_Scaled_SigV_Q = new double[m_NumOfInputSamples];
            }
            if (m_Shifted_RefV_I == null || m_Shifted_RefV_I.Length != m_NumOfInputSamples)
            {
                m_Shifted_RefV_I = new double[m_NumOfInputSamples];
            }
            if (m_Shifted_RefV_Q == null ||  m_Shifted_RefV_Q.Length != m_NumOfInputSamples)
            {
                m_Shifted_RefV_Q = new double[m_NumOfInputSamples];
            }
            
            if (m_Shifted_RefV_Piece_I == null || m_Shifted_RefV_Piece_I.Length != m_numRows_C)
            {
                m_Shifted_RefV_Piece_I = new double[m_numRows_C];
            }
            if (m_Shifted_RefV_Piece_Q == null ||  m_Shifted_RefV_Piece_Q.Length != m_numRows_C)
            {
                m_Shifted_RefV_Piece_Q = new double[m_numRows_C ];
            }

            if (m_Scaled_SigV_Piece_I == null || m_Scaled_SigV_Piece_I.Length != m_numRows_C)
            {
                m_Scaled_SigV_Piece_I = new double[m_numRows_C];
            }
            if (m_Scaled_SigV_Piece_Q == null ||  m_Scaled_SigV_Piece_Q.Length != m_numRows_C)
            {
                m_Scaled_SigV_Piece_Q = new double[m_numRows_C ];
            }
            if(m_Shifted_RefV == null || m_Shifted_RefV.Length != m_NumOfInputSamples)
            {
               m_Shifted_RefV =new Complex[m_NumOfInputSamples];
            }
            if(m_Scaled_SigV == null || m_Scaled_SigV.Length != m_NumOfInputSamples)
            {
                m_Scaled_SigV =new Complex[m_NumOfInputSamples];
            }

        }
        /// <summary>
        /// RUN THE ALGORITHM!
        /// </summary>
        /// <param name="delayedSigV">RAW input waveform data</param>
        /// <param name="RefV">REFERENCE BEGORE ADJUSTED</param>
        public void Run(Complex[] delayedSigV, Complex[] RefV)
        {
            // Null inputs and inputs of different lengths both raise ArgumentNullException, and
            // inputs shorter than the configured sample count raise ArgumentOutOfRangeException.
            // Longer inputs are read only up to that count.
            if (delayedSigV == null || RefV == null || delayedSigV.Length != RefV.Length)
            {
                throw new ArgumentNullException();
            }
            if (delayedSigV.Length < m_NumOfInputSamples)
            {
                throw new ArgumentOutOfRangeException();
            }
            //Separate the raw sample to I and Q arrays.
            for (int i = 0; i < m_NumOfInputSamples; i++)
            {
                m_SigI[i] = delayedSigV[i].Real;
                m_SigQ[i] = delayedSigV[i].Imaginary;
                m_RefI[i] = RefV[i].Real;
                m_RefQ[i] = RefV[i].Imaginary;
            }
            // The loop below reads m_Scaled_SigV_I/Q and m_Shifted_RefV_I/Q after this call as its
            // results; the literal arguments are the same on every run.
            DpdNativeMethods.DPD_ModelExtraction(m_SigI, m_SigQ, m_RefI, m_RefQ, m_CoefI, m_CoefQ, m_Scaled_SigV_I, m_Scaled_SigV_Q, m_Shifted_RefV_I, m_Shifted_RefV_Q, m_Scaled_SigV_Piece_I, m_Scaled_SigV_Piece_Q, m_Shifted_RefV_Piece_I, m_Shifted_RefV_Piece_Q, null, null, null, 1, 0, 0, 0, 0, 0, m_NumOfInputSamples, m_Threshold, 0, m_PowerBackoff, 0, 0, 0);
            
            // Repacks the results into the complex arrays allocated by Initialize, overwriting
            // their previous contents.
            for (int i = 0; i < m_NumOfInputSamples; i++)
            {
                m_Shifted_RefV[i].Real = m_Shifted_RefV_I[i];
                m_Shifted_RefV[i].Imaginary = m_Shifted_RefV_Q[i]; 
               
                m_Scaled_SigV[i].Real = m_Scaled_SigV_I[i];
                m_Scaled_SigV[i].Imaginary = m_Scaled_SigV_Q[i];
            }

        }
    }
}
