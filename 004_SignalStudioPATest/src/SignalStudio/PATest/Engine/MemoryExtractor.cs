using System;
using System.Linq;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class MemoryExtractor : Extractor
    {
        #region Members

        /// <summary>
        /// Holds -1 until the first allocation, then the coefficient count from getCoefLen; it also
        /// bounds the coefficient copy loop in Run.
        /// </summary>
        private int m_CoefLength = -1;
        /// <summary>
        /// Complex results rebuilt from the native outputs after each Run; these are the arrays the
        /// properties return.
        /// </summary>
        private Complex[] m_Scaled_SigV;
        private Complex[] m_Shifted_RefV;
        private Complex[] m_DPD_Coef;
        /// <summary>
        /// Sized by m_LUTSize, which the constructor sets to 0 and this class never changes, so
        /// these arrays are allocated empty.
        /// </summary>
        private double[] m_LUT_Power;
        private double[] m_LUT_Gain;
        private double[] m_LUT_Phase;

        /// <summary>
        /// Split I/Q buffers passed to the native call; input and scaled/shifted buffers hold one
        /// value per sample, coefficient buffers one per coefficient.
        /// </summary>
        private double[] m_SigI;
        private double[] m_SigQ;
        private double[] m_RefI;
        private double[] m_RefQ;
        private double[] m_CoefI;
        private double[] m_CoefQ;
        private double[] m_Scaled_SigV_I;
        private double[] m_Scaled_SigV_Q;
        private double[] m_Shifted_RefV_I;
        private double[] m_Shifted_RefV_Q;
        /// <summary>
        /// Piece buffers are sized to m_numRows_C, half the sample count.
        /// </summary>
        private double[] m_Scaled_SigV_Piece_I;
        private double[] m_Scaled_SigV_Piece_Q;
        private double[] m_Shifted_RefV_Piece_I;
        private double[] m_Shifted_RefV_Piece_Q;

        /// <summary>
        /// Smaller of the captured and reference lengths; every per-sample buffer is sized to it.
        /// </summary>
        private int m_NumOfInputSamples;
        private int m_LUTSize;
        /// <summary>
        /// Passed by value to the native call and left at the 0 set by the constructor.
        /// </summary>
        private double m_LUTStep;
        private double m_UsedSamplesRatio;
        private int m_numRows_C;
        private int m_numCols_C;

        #endregion

        #region Properties

        /// <summary>
        /// Setting any of these array properties replaces the cached array; if its length no longer
        /// matches, the next Run allocates a fresh one, otherwise Run overwrites it in place.
        /// </summary>
        public Complex[] AmplitudeAjustedSigV
        {
            get { return m_Scaled_SigV; }
            set { m_Scaled_SigV = value; }
        }

        public Complex[] TimingAjustedRefV
        {
            get { return m_Shifted_RefV; }
            set { m_Shifted_RefV = value; }
        }

        public Complex[] DPD_Coeficients
        {
            get { return m_DPD_Coef; }
            set { m_DPD_Coef = value; }
        }

        public double[] LUT_Power
        {
            get { return m_LUT_Power; }
            set { m_LUT_Power = value; }
        }

        public double[] LUT_Gain
        {
            get { return m_LUT_Gain; }
            set { m_LUT_Gain = value; }
        }

        public double[] LUT_Phase
        {
            get { return m_LUT_Phase; }
            set { m_LUT_Phase = value; }
        }

        /// <summary>
        /// These settings are cast to int and passed unchanged to the native routines; model type
        /// and the orders also decide the coefficient count.
        /// </summary>
        public DpdPAModelEnum ModelType { get; set; }
        public ModelIdentificationAlgorithmEnum ModelIdentificationAlgorithm { get; set; }
        public int MemoryOrder { get; set; }
        public int NonlinearOrder { get; set; }
        public int CrossTermOrder { get; set; }

        public double Threshold { get; set; }
        public int NonlinearOrderSelection { get; set; }
        public bool PowerBackOff { get; set; }

        #endregion

        #region Constructors
        /// <summary>
        /// Stores the model settings and zeroes the LUT size, LUT step and used-samples ratio that
        /// are later passed to the native call.
        /// </summary>
        public MemoryExtractor(IServiceProvider serviceProvider, DpdPAModelEnum modelType, ModelIdentificationAlgorithmEnum modelIdentificationAlgorithm,
            int memoryOrder, int nonlinearOrder, int crossTermOrder, int nonlinearOrderSelection, bool powerBackoff, double threshold)
            : base(serviceProvider)
        {
            this.ModelType = modelType;
            this.ModelIdentificationAlgorithm = modelIdentificationAlgorithm;
            this.PowerBackOff = powerBackoff;
            this.Threshold = threshold;
            this.MemoryOrder = memoryOrder;
            this.NonlinearOrder = nonlinearOrder;
            this.CrossTermOrder = crossTermOrder;
            this.NonlinearOrderSelection = nonlinearOrderSelection;

            this.m_LUTSize = 0;
            this.m_LUTStep = 0;
            this.m_UsedSamplesRatio = 0;
        }
        #endregion

        #region Methods

        public override void Run(Connection connection = null)
        {
            Complex[] sigV = Captured;
            Complex[] refV = Reference;
            // Buffers are sized here, before the null and length checks below run.
            this.m_NumOfInputSamples = Math.Min(Captured.Length, Reference.Length);
            AllocateMemoryForVectors();
            // Captured and Reference must be non-null and of equal length; unequal lengths such as
            // 1000 and 999 raise ArgumentNullException.
            if (sigV == null || refV == null || sigV.Length != refV.Length) { throw new System.ArgumentNullException(); }
            if (sigV.Length < this.m_NumOfInputSamples) { throw new System.ArgumentOutOfRangeException(); }
            for (int i = 0; i < this.m_NumOfInputSamples; ++i)
            {
                m_SigI[i] = sigV[i].Real;
                m_SigQ[i] = sigV[i].Imaginary;
                m_RefI[i] = refV[i].Real;
                m_RefQ[i] = refV[i].Imaginary;
            }

            // The native routine fills the coefficient, scaled-signal, shifted-reference and piece
            // buffers in place, so their sizes must match what AllocateMemoryForVectors computed
            // from the same settings.
            DpdNativeMethods.DPD_ModelExtraction(m_SigI, m_SigQ, m_RefI, m_RefQ,
                m_CoefI, m_CoefQ, m_Scaled_SigV_I, m_Scaled_SigV_Q, m_Shifted_RefV_I, m_Shifted_RefV_Q,
                m_Scaled_SigV_Piece_I, m_Scaled_SigV_Piece_Q,m_Shifted_RefV_Piece_I, m_Shifted_RefV_Piece_Q,
                m_LUT_Power, m_LUT_Gain,m_LUT_Phase, 0, (int)ModelType, (int)ModelIdentificationAlgorithm,
                MemoryOrder, NonlinearOrder, CrossTermOrder, m_NumOfInputSamples,
                Threshold, NonlinearOrderSelection, PowerBackOff,
                m_LUTSize, m_LUTStep, m_UsedSamplesRatio);

            // Writes into the existing complex arrays, so arrays obtained from the properties
            // earlier see the new values unless a length change forced reallocation.
            for (int i = 0; i < this.m_NumOfInputSamples; ++i)
            {
                m_Shifted_RefV[i].Real = m_Shifted_RefV_I[i];
                m_Shifted_RefV[i].Imaginary = m_Shifted_RefV_Q[i];
                m_Scaled_SigV[i].Real = m_Scaled_SigV_I[i];
                m_Scaled_SigV[i].Imaginary = m_Scaled_SigV_Q[i];
            }
            // Copies exactly m_CoefLength coefficients back into complex form.
            for (int i = 0; i < this.m_CoefLength; ++i)
            {
                m_DPD_Coef[i].Real = m_CoefI[i];
                m_DPD_Coef[i].Imaginary = m_CoefQ[i];
            }
        }
        
        private void AllocateMemoryForVectors()
        {
            // The coefficient count depends only on model type and orders, not on the number of
            // samples.
            this.m_CoefLength = GetCoefLen(this.ModelType, this.MemoryOrder, this.NonlinearOrder, this.CrossTermOrder, this.NonlinearOrderSelection);
            // Integer halving: 1000 samples give 500 rows, and 1001 also give 500.
            this.m_numRows_C = this.m_NumOfInputSamples / 2;
            this.m_numCols_C = this.m_CoefLength;

            // Each buffer is reused when its length already matches and replaced otherwise, so old
            // contents are not cleared before the native call overwrites them.
            if (m_SigI == null || m_SigI.Length != this.m_NumOfInputSamples) { m_SigI = new double[this.m_NumOfInputSamples]; }
            if (m_SigQ == null || m_SigQ.Length != this.m_NumOfInputSamples) { m_SigQ = new double[this.m_NumOfInputSamples]; }
            if (m_RefI == null || m_RefI.Length != this.m_NumOfInputSamples) { m_RefI = new double[this.m_NumOfInputSamples]; }
            if (m_RefQ == null || m_RefQ.Length != this.m_NumOfInputSamples) { m_RefQ = new double[this.m_NumOfInputSamples]; }
            if (m_CoefI == null || m_CoefI.Length != this.m_CoefLength) { m_CoefI = new double[this.m_CoefLength]; }
            if (m_CoefQ == null || m_CoefQ.Length != this.m_CoefLength) { m_CoefQ = new double[this.m_CoefLength]; }

            if(m_Scaled_SigV_I == null || m_Scaled_SigV_I.Length != this.m_NumOfInputSamples){m_Scaled_SigV_I = new double[this.m_NumOfInputSamples];}
            if (m_Scaled_SigV_Q == null || m_Scaled_SigV_Q.Length != this.m_NumOfInputSamples){m_Scaled_SigV_Q = new double[this.m_NumOfInputSamples];}
            if(m_Shifted_RefV_I == null || m_Shifted_RefV_I.Length != this.m_NumOfInputSamples){m_Shifted_RefV_I = new double[this.m_NumOfInputSamples];}
            if(m_Shifted_RefV_Q == null || m_Shifted_RefV_Q.Length != this.m_NumOfInputSamples){m_Shifted_RefV_Q = new double[this.m_NumOfInputSamples];}

            if(m_Shifted_RefV_Piece_I == null || m_Shifted_RefV_Piece_I.Length != this.m_numRows_C) { m_Shifted_RefV_Piece_I = new double[this.m_numRows_C]; }
            if(m_Shifted_RefV_Piece_Q == null || m_Shifted_RefV_Piece_Q.Length != this.m_numRows_C) { m_Shifted_RefV_Piece_Q = new double[this.m_numRows_C]; }
            if(m_Scaled_SigV_Piece_I == null || m_Scaled_SigV_Piece_I.Length != this.m_numRows_C) { m_Scaled_SigV_Piece_I = new double[this.m_numRows_C]; }
            if(m_Scaled_SigV_Piece_Q == null || m_Scaled_SigV_Piece_Q.Length != this.m_numRows_C) { m_Scaled_SigV_Piece_Q = new double[this.m_numRows_C]; }
            
            if(m_LUT_Power == null || m_LUT_Power.Length != this.m_LUTSize) { m_LUT_Power = new double[this.m_LUTSize]; }
            if(m_LUT_Gain == null || m_LUT_Gain.Length != this.m_LUTSize) { m_LUT_Gain = new double[this.m_LUTSize]; }
            if(m_LUT_Phase == null || m_LUT_Phase.Length != this.m_LUTSize) { m_LUT_Phase = new double[this.m_LUTSize]; }

            // Complex result arrays follow the same reuse rule and are what Run fills after the
            // native call.
            if (m_Scaled_SigV == null || m_Scaled_SigV.Length != this.m_NumOfInputSamples) { m_Scaled_SigV = new Complex[this.m_NumOfInputSamples]; }
            if (m_Shifted_RefV == null || m_Shifted_RefV.Length != this.m_NumOfInputSamples) { m_Shifted_RefV = new Complex[this.m_NumOfInputSamples]; }
            if (m_DPD_Coef == null || m_DPD_Coef.Length != this.m_CoefLength) { m_DPD_Coef = new Complex[this.m_CoefLength]; }
        }

        /// <summary>
        /// Asks the native library how many coefficients the chosen model and orders produce,
        /// returning it through the out parameter.
        /// </summary>
        private int GetCoefLen(DpdPAModelEnum modelType, int memoryOrder,int nonLinearOrder, int crossTermOrder, int nonlinearOrderSelection)
        {
            int coefLen = 0;
            DpdNativeMethods.getCoefLen(out coefLen, (int)modelType, memoryOrder, nonLinearOrder, crossTermOrder, nonlinearOrderSelection);
            return coefLen;
        }
        #endregion
    }
}
