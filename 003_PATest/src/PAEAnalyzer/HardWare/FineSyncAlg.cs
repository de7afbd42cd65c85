using System;
using System.Runtime.InteropServices;
using SignalStudio;

namespace PAEAnalyzer.HardWare
{
    public class FineSyncAlg
    {
        /// <summary>
        /// Result arrays that Run refills in place on each call, so a caller holding the array
        /// returned by a property sees it change on the next Run.
        /// </summary>
        private Complex[] m_Scaled_SigV;
        private Complex[] m_Shifted_RefV;


        /// <summary>
        /// Input scratch buffers that Run fills from the complex inputs, each m_NumOfInputSamples
        /// long.
        /// </summary>
        private double[] m_SigI;
        private double[] m_SigQ;
        private double[] m_RefI;
        private double[] m_RefQ;
        /// <summary>
        /// One-element coefficient buffers handed to the native call.
        /// </summary>
        private double[] m_CoefI;
        private double[] m_CoefQ;
        private double[] m_Scaled_SigV_I;
        private double[] m_Scaled_SigV_Q;
        private double[] m_Shifted_RefV_I;
        private double[] m_Shifted_RefV_Q;
        /// <summary>
        /// Half-length buffers of m_numRows_C elements, passed to the native call beside the
        /// full-length results.
        /// </summary>
        private double[] m_Scaled_SigV_Piece_I;
        private double[] m_Scaled_SigV_Piece_Q;
        private double[] m_Shifted_RefV_Piece_I;
        private double[] m_Shifted_RefV_Piece_Q;

        /// <summary>
        /// Settings captured by Initialize and replayed into every native call made by Run.
        /// </summary>
        private int m_NumOfInputSamples;
        private double m_Threshold;
        private bool m_PowerBackoff;
        private int m_numRows_C;

        /// <summary>
        /// P/Invoke declarations using the Cdecl convention; each double[] is passed to native code
        /// as a pointer to its elements.
        /// </summary>
        public class DpdNativeMethods
        {

            const string DllName = "IntelMKLWrapper.dll";
            /// <summary>
            /// Parameters bind by position, so the argument order in Run must follow this list
            /// exactly.
            /// </summary>
            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
            extern public static void DPD_ModelExtraction(double[] Input1_I, double[] Input1_Q,
    double[] Input2_I, double[] Input2_Q,
    double[] Coef_I,
    double[] Coef_Q,
    double[] Scaled_Input1_I,
    double[] Scaled_Input1_Q,
    double[] Shifted_Input2_I,
    double[] Shifted_Input2_Q, double[] Scaled_Input1_Piece_I, double[] Scaled_Input1_Piece_Q, double[] Shifted_Input2_Piece_I, double[] Shifted_Input2_Piece_Q, double[]
   LUT_Power, double[]
   LUT_Gain, double[]
   LUT_Phase, int DisableModelExtraction, int ModelType, int ModelIdentificationAlgorithm, int MemoryOrder, int NonlinearOrder, int CrossTermOrder, int NumOfInputSamples, double Threshold, int NonlinearOrderSelection, bool PowerBackoff, int LUTSize, double LUTStep,
   double UsedSamplesRatio);


            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]

            extern public static void DPD_PreDistortion(double[] DPD_Output_I, double[] DPD_Output_Q, double[] DPD_Input_I, double[] DPD_Input_Q, double[] PastSignal_I, double[] PastSignal_Q, double[] DPD_Coef_I, double[] DPD_Coef_Q, double[] LUT_Power, double[] LUT_Gain, double[] LUT_Phase, int ModelType, int MemoryOrder, int NonlinearOrder, int CrossTermOrder, bool BlockDPD, int LUTSize, int NumOfInputSamples, int NonlinearOrderSelection);
            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]

            extern public static void getCoefLen(out int CoefLength, int ModelType, int MemoryOrder, int NonlinearOrder, int CrossTermOrder, int NonlinearOrderSelection);
            /// <summary>
            /// With default marshalling, the Boolean return and bool parameters cross as 4-byte
            /// Win32 BOOL values, and errMsg comes back as a raw native pointer.
            /// </summary>
            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
            extern public static Boolean CFR_SAS(out IntPtr errMsg, double[] dataOut_I, double[] dataOut_Q, double[] dataIn_I, double[] dataIn_Q, int lengthFrame, double threshold_dB, double Beta, int max_N, int max_iter);
            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
            extern public static Boolean RawSync(out IntPtr errMsg, double[] Sync_PAIn_I, double[] Sync_PAIn_Q, double[] Sync_PAOut_I, double[] Sync_PAOut_Q, out int Index, double[] Corr, double[] PA_In_I, double[] PA_In_Q, double[] PA_Out_I, double[] PA_Out_Q, bool BypassSync, int NumOfInputSamples, int SearchLength);
            [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
            extern public static Boolean CalNMSE(out IntPtr errMsg, out double NMSE, double[] InTest_I, double[] InTest_Q, double[] InRef_I, double[] InRef_Q, int NumOfInputSamples);


        }

        public FineSyncAlg()
        {
        }

        /// <summary>
        /// The setter swaps in a caller's array, and Initialize keeps that array if its length
        /// already equals the sample count.
        /// </summary>
        public Complex[] AjustedSignalV
        {
            get { return m_Scaled_SigV; }
            set { m_Scaled_SigV = value; }
        }


        public Complex[] SychronizedRefSignal
        {
            get { return m_Shifted_RefV; }
            set { m_Shifted_RefV = value; }
        }

        /// <summary>
        /// Stores the settings and sizes every buffer to them; this must be called before Run and
        /// again whenever the sample count changes.
        /// </summary>
        public void Initialize(int NumOfInputSamples, bool PowerBackOff, double threshold)
        {
            m_NumOfInputSamples = NumOfInputSamples;
            m_PowerBackoff = PowerBackOff;
            m_Threshold = threshold;

            // Each buffer is reallocated only when missing or of the wrong length, so repeated
            // calls with the same count reuse the existing arrays and their old contents.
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
            if ((m_CoefI == null) || (m_CoefI.Length != 1))
            {
                m_CoefI = new double[1];

            }
            if ((m_CoefQ == null) || (m_CoefQ.Length != 1))
            {
                m_CoefQ = new double[1];

            }
            // Integer division truncates: 1000 samples give 500 rows, and 1001 samples also give
            // 500.
            m_numRows_C = (int)(m_NumOfInputSamples / 2);
            if ((m_Scaled_SigV_I == null) || (m_Scaled_SigV_I.Length != m_NumOfInputSamples))
            {
                m_Scaled_SigV_I = new double[m_NumOfInputSamples];

            }
            if ((m_Scaled_SigV_Q == null) || (m_Scaled_SigV_Q.Length != m_NumOfInputSamples))
            {
                m_Scaled_SigV_Q = new double[m_NumOfInputSamples];

            }
            if ((m_Shifted_RefV_I == null) || (m_Shifted_RefV_I.Length != m_NumOfInputSamples))
            {
                m_Shifted_RefV_I = new double[m_NumOfInputSamples];

            }
            if ((m_Shifted_RefV_Q == null) || (m_Shifted_RefV_Q.Length != m_NumOfInputSamples))
            {
                m_Shifted_RefV_Q = new double[m_NumOfInputSamples];

            }
            if ((m_Shifted_RefV_Piece_I == null) || (m_Shifted_RefV_Piece_I.Length != m_numRows_C))
            {
                m_Shifted_RefV_Piece_I = new double[m_numRows_C];

            }
            if ((m_Shifted_RefV_Piece_Q == null) || (m_Shifted_RefV_Piece_Q.Length != m_numRows_C))
            {
                m_Shifted_RefV_Piece_Q = new double[m_numRows_C];

            }
            if ((m_Scaled_SigV_Piece_I == null) || (m_Scaled_SigV_Piece_I.Length != m_numRows_C))
            {
                m_Scaled_SigV_Piece_I = new double[m_numRows_C];

            }
            if ((m_Scaled_SigV_Piece_Q == null) || (m_Scaled_SigV_Piece_Q.Length != m_numRows_C))
            {
                m_Scaled_SigV_Piece_Q = new double[m_numRows_C];

            }
            if ((m_Shifted_RefV == null) || (m_Shifted_RefV.Length != m_NumOfInputSamples))
            {
                m_Shifted_RefV = new Complex[m_NumOfInputSamples];

            }
            if ((m_Scaled_SigV == null) || (m_Scaled_SigV.Length != m_NumOfInputSamples))
            {
                m_Scaled_SigV = new Complex[m_NumOfInputSamples];

            }
        }
        /// <summary>
        /// Both inputs must be at least as long as the count given to Initialize; samples beyond it
        /// are ignored, so 1200-sample inputs after Initialize(1000, ...) use only the first 1000.
        /// </summary>
        public void Run(Complex[] delayedSigV, Complex[] RefV)
        {
            // A length mismatch between the two inputs is reported with the same exception type as
            // a null input.
            if ((delayedSigV == null) || (RefV == null) || (delayedSigV.Length != RefV.Length))
            {
                throw new ArgumentNullException();
            }

            if (delayedSigV.Length < m_NumOfInputSamples)
            {
                throw new ArgumentOutOfRangeException();
            }

            for (int i = 0; i < m_NumOfInputSamples; i++)
            {
                m_SigI[i] = delayedSigV[i].Real;
                m_SigQ[i] = delayedSigV[i].Imaginary;
                m_RefI[i] = RefV[i].Real;
                m_RefQ[i] = RefV[i].Imaginary;
            }

            // By position, the three nulls fill the LUT_Power, LUT_Gain and LUT_Phase slots, and
            // the 1 that follows fills DisableModelExtraction. Later arguments fill
            // NumOfInputSamples, Threshold and PowerBackoff, and the trailing float zeros widen to
            // double.
            DpdNativeMethods.DPD_ModelExtraction(m_SigI, m_SigQ, m_RefI, m_RefQ, m_CoefI, m_CoefQ, m_Scaled_SigV_I, m_Scaled_SigV_Q, m_Shifted_RefV_I, m_Shifted_RefV_Q, m_Scaled_SigV_Piece_I, m_Scaled_SigV_Piece_Q, m_Shifted_RefV_Piece_I, m_Shifted_RefV_Piece_Q,
                null, null,
                null, 1, 0,
                0, 0,
                0, 0, m_NumOfInputSamples, m_Threshold, 0, m_PowerBackoff, 0, 0f, 0f);

            // Copies the native outputs back into the complex result arrays, updating the elements
            // of the existing arrays in place.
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
