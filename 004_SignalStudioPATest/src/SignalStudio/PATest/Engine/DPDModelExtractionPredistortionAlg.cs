/*
 * Wraps native digital predistortion routines behind complex-valued arrays. An Initialize method
 * stores the model settings, gets the coefficient count from the native library and sizes reusable
 * I/Q buffers. Extract then splits the signal and reference into I/Q arrays and runs the native
 * model extraction. It rebuilds the scaled signal, the shifted reference and the coefficients as
 * complex values. Predistort reads the coefficient and LUT buffers that Extract filled and runs
 * the native predistortion block by block. So an Initialize call must come first, and Extract must
 * come before Predistort.
 */
using System;

namespace SignalStudio.PATest.Engine
{
    using SignalStudio.PATest.Models;
    public class DPDModelExtractionPredistortionAlg
    {
        #region Declarations
        /// <summary>
        /// Complex copies of the native outputs. They keep their array instances across Extract
        /// calls and are reallocated only when Initialize changes a size.
        /// </summary>
        private Complex[] m_Scaled_SigV;
        private Complex[] m_Shifted_RefV;
        private Complex[] m_DPD_Coef;
        private double[] m_LUT_Power;
        private double[] m_LUT_Gain;
        private double[] m_LUT_Phase;

        /// <summary>
        /// Input halves of the signal and reference, each sized to m_NumOfInputSamples. The native
        /// extraction call fills them.
        /// </summary>
        private double[] m_SigI;
        private double[] m_SigQ;
        private double[] m_RefI;
        private double[] m_RefQ;
        /// <summary>
        /// Real and imaginary coefficient parts written by the native extraction. Predistort passes
        /// these two arrays to the native call, not m_DPD_Coef.
        /// </summary>
        private double[] m_CoefI;
        private double[] m_CoefQ;

        private double[] m_Scaled_SigV_I;
        private double[] m_Scaled_SigV_Q;
        private double[] m_Shifted_RefV_I;
        private double[] m_Shifted_RefV_Q;

        /// <summary>
        /// Sized to m_numRows_C, which is half the sample count. They are only passed through to
        /// the native extraction.
        /// </summary>
        private double[] m_Scaled_SigV_Piece_I;
        private double[] m_Scaled_SigV_Piece_Q;
        private double[] m_Shifted_RefV_Piece_I;
        private double[] m_Shifted_RefV_Piece_Q;

        /* Model extraction configuraion*/
        private ModelExtractionAlgEnum m_ModelType;
        private ModelIdentificationAlgorithmEnum m_ModelIdentificationAlgorithm;

        private int m_MemoryOrder;
        private int m_NonlinearOrder;
        private int m_CrossTermOrder;
        private int m_NumOfInputSamples;
        private double m_Threshold;
        private int m_NonlinearOrderSelection; /* 0 - ODD ONLY, 1 - ALL */
        
        private bool m_PowerBackoff;

        /* Other Configuraion specific for LUT */
        private int m_LUTSize;
        private double m_LUTStep;
        private double m_UsedSamplesRatio;

        private double[] m_DPD_Output_I;
        private double[] m_DPD_Output_Q;

        /// <summary>
        /// Predistortion work buffers, each of augmentedLength. They are kept between Predistort
        /// calls and reallocated only when that length changes.
        /// </summary>
        private Complex[] m_DPD_Input;
        private double[] m_DPD_Input_I;
        private double[] m_DPD_Input_Q;
        private double[] m_PastSignal_I;
        private double[] m_PastSignal_Q;
        private int m_CoefLength;

        /// <summary>
        /// Row count is half the input samples, so 10000 samples give 5000 rows. The column count
        /// equals the coefficient count.
        /// </summary>
        private int m_numRows_C;
        private int m_numCols_C;
        #endregion

        #region Construction
         
        public DPDModelExtractionPredistortionAlg()
        {
            m_CoefLength = 1; //Important to Note: m_CoefLength representes the real length of the coefficient vector
        }
        #endregion
        #region Enumerations

        /// <summary>
        /// The implicit values 0, 1 and 2 are cast to int and passed to the native library as
        /// ModelType, so the member order must stay fixed.
        /// </summary>
        public enum ModelExtractionAlgEnum { MemoryPolynomial,
            Volterra,
            LUT}

        #endregion
        #region Properties

        #region Public Properties
        /// <summary>
        /// Returns the same array that Extract overwrites in place, so a held reference shows the
        /// latest extraction.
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

        /// <summary>
        /// Construct the complex DPD coefficients from Q and I signal.
        /// </summary>
        public Complex[] DPD_Coeficients
        {
            // Extract fills this array from m_CoefI/m_CoefQ. Predistort reads those two arrays
            // rather than this one.
            get { return m_DPD_Coef; }
            set { m_DPD_Coef = value; }
        }

        /// <summary>
        /// The getter and setter share the same field that the native extraction writes and
        /// Predistort passes on. Replacing the array changes what the next Predistort uses.
        /// </summary>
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

        #endregion
        #endregion

        #region Init
        /// <summary>
        /// Zeroes the cross-term and LUT settings. With LUTSize 0, the LUT arrays are zero-length
        /// and the native calls get no table.
        /// </summary>
        public void InitializeAsMomeryPolyNomial(ModelIdentificationAlgorithmEnum ModelIdentificationAlgorithm ,int MemoryOrder, int NonlinearOrder, int NonlinearOrderSelection, int NumOfInputSamples, bool PowerBackoff, double Threshold)
        {
            m_ModelType = ModelExtractionAlgEnum.MemoryPolynomial;
            m_ModelIdentificationAlgorithm = ModelIdentificationAlgorithm;
            m_NumOfInputSamples = NumOfInputSamples;
            m_PowerBackoff = PowerBackoff;
            m_Threshold = Threshold;

            m_MemoryOrder = MemoryOrder;
            m_NonlinearOrder = NonlinearOrder;
            m_NonlinearOrderSelection = NonlinearOrderSelection;

            m_CrossTermOrder = 0;
            m_LUTSize = 0;
            m_LUTStep = 0;
            m_UsedSamplesRatio = 0;

            AllocateMemoryForVectors();
        }

        /// <summary>
        /// Like the memory polynomial setup, but keeps CrossTermOrder, which enters the coefficient
        /// count. The LUT settings are zeroed.
        /// </summary>
        public void InitializeAsVolterraSeries(ModelIdentificationAlgorithmEnum ModelIdentificationAlgorithm, int MemoryOrder, int NonlinearOrder, int CrossTermOrder, int NonlinearOrderSelection, int NumOfInputSamples, bool PowerBackoff, double Threshold)
        {
            m_ModelType = ModelExtractionAlgEnum.Volterra;
            m_ModelIdentificationAlgorithm = ModelIdentificationAlgorithm;
            m_NumOfInputSamples = NumOfInputSamples;
            m_PowerBackoff = PowerBackoff;
            m_Threshold = Threshold;

            m_MemoryOrder = MemoryOrder;
            m_NonlinearOrder = NonlinearOrder;
            m_CrossTermOrder = CrossTermOrder;
            m_NonlinearOrderSelection = NonlinearOrderSelection;

            m_LUTSize = 0;
            m_LUTStep = 0;
            m_UsedSamplesRatio = 0;

            AllocateMemoryForVectors();

        }

        /// <summary>
        /// Zeroes MemoryOrder, so Predistort prepends a single history sample per block.
        /// m_ModelIdentificationAlgorithm is not assigned here and keeps whatever value it already
        /// held.
        /// </summary>
        public void InitializeAsLookUpTable(int NumOfInputSamples, double Threshold, bool PowerBackoff, int LUTSize, double LUTStep, double UsedSamplesRatio)
        {
            m_ModelType = ModelExtractionAlgEnum.LUT;
            m_NumOfInputSamples = NumOfInputSamples;
            m_PowerBackoff = PowerBackoff;
            m_Threshold = Threshold;

            m_MemoryOrder = 0;
            m_NonlinearOrder = 0;
            m_NonlinearOrderSelection = 0;
            m_CrossTermOrder = 0;

            m_LUTSize = LUTSize;
            m_LUTStep = LUTStep;
            m_UsedSamplesRatio = UsedSamplesRatio;

            AllocateMemoryForVectors();

        }

        /// <summary>
        /// Must run after the m_* settings are stored, because the coefficient count comes from the
        /// native library using them. Each array is reallocated only when its length differs, so
        /// repeated setups of the same size reuse the old arrays and their old contents.
        /// </summary>
        private void AllocateMemoryForVectors()
        {
            //compute the number of terms
            m_CoefLength = GetCoefLen(m_ModelType, m_MemoryOrder, m_NonlinearOrder, m_CrossTermOrder, m_NonlinearOrderSelection);
            m_numRows_C = m_NumOfInputSamples / 2;
            m_numCols_C = m_CoefLength;

            //input and output of model extraction algorithm
            if (m_SigI == null || m_SigI.Length != m_NumOfInputSamples)
                m_SigI = new double[m_NumOfInputSamples];

            if (m_SigQ == null || m_SigQ.Length != m_NumOfInputSamples)
                m_SigQ = new double[m_NumOfInputSamples];

            if (m_RefI == null || m_RefI.Length != m_NumOfInputSamples)
                m_RefI = new double[m_NumOfInputSamples];

            if (m_RefQ == null || m_RefQ.Length != m_NumOfInputSamples)
                m_RefQ = new double[m_NumOfInputSamples];


            if (m_CoefI == null || m_CoefI.Length != m_CoefLength)
                m_CoefI = new double[m_CoefLength];

            if (m_CoefQ == null || m_CoefQ.Length != m_CoefLength)
                m_CoefQ = new double[m_CoefLength];

            if (m_Scaled_SigV_I == null || m_Scaled_SigV_I.Length != m_NumOfInputSamples)
                m_Scaled_SigV_I = new double[m_NumOfInputSamples];

            if (m_Scaled_SigV_Q == null || m_Scaled_SigV_Q.Length != m_NumOfInputSamples)
                m_Scaled_SigV_Q = new double[m_NumOfInputSamples];

            if (m_Shifted_RefV_I == null || m_Shifted_RefV_I.Length != m_NumOfInputSamples)
                m_Shifted_RefV_I = new double[m_NumOfInputSamples];

            if (m_Shifted_RefV_Q == null || m_Shifted_RefV_Q.Length != m_NumOfInputSamples)
                m_Shifted_RefV_Q = new double[m_NumOfInputSamples];


            if (m_Shifted_RefV_Piece_I == null || m_Shifted_RefV_Piece_I.Length != m_numRows_C)
                m_Shifted_RefV_Piece_I = new double[m_numRows_C];

            if (m_Shifted_RefV_Piece_Q == null || m_Shifted_RefV_Piece_Q.Length != m_numRows_C)
                m_Shifted_RefV_Piece_Q = new double[m_numRows_C];

            if (m_Scaled_SigV_Piece_I == null || m_Scaled_SigV_Piece_I.Length != m_numRows_C)
                m_Scaled_SigV_Piece_I = new double[m_numRows_C];

            if (m_Scaled_SigV_Piece_Q == null || m_Scaled_SigV_Piece_Q.Length != m_numRows_C)
                m_Scaled_SigV_Piece_Q = new double[m_numRows_C];


            if (m_LUT_Power == null || m_LUT_Power.Length != m_LUTSize)
                m_LUT_Power = new double[m_LUTSize];

            if (m_LUT_Gain == null || m_LUT_Gain.Length != m_LUTSize)
                m_LUT_Gain = new double[m_LUTSize];

            if (m_LUT_Phase == null || m_LUT_Phase.Length != m_LUTSize)
                m_LUT_Phase = new double[m_LUTSize];

            //output for storage
            if (m_Scaled_SigV == null || m_Scaled_SigV.Length != m_NumOfInputSamples)
                m_Scaled_SigV = new Complex[m_NumOfInputSamples];

            if (m_Shifted_RefV == null || m_Shifted_RefV.Length != m_NumOfInputSamples)
                m_Shifted_RefV = new Complex[m_NumOfInputSamples];

            if (m_DPD_Coef == null || m_DPD_Coef.Length != m_CoefLength)
                m_DPD_Coef = new Complex[m_CoefLength];

        }
        #endregion

        #region Model Identification
        /// <summary>
        /// Uses only the first m_NumOfInputSamples samples of each input and ignores the rest. A
        /// null input or mismatched lengths throws ArgumentNullException, even when neither array
        /// is null.
        /// </summary>
        public void Extract(Complex[] SigV, Complex[] RefV)
        {
            //Seperate the real and imaginary parts, and copy them to the DLL interface variables
            if (SigV == null || RefV == null || SigV.Length != RefV.Length)
                throw new ArgumentNullException();
            // Inputs shorter than the configured sample count would overrun the copy loop below.
            if (SigV.Length < m_NumOfInputSamples)
                throw new ArgumentOutOfRangeException();

            // The native routine takes separate real and imaginary arrays, so each complex sample
            // is split into the I/Q buffers.
            for (int indexI = 0; indexI < m_NumOfInputSamples; indexI++)
            {
                m_SigI[indexI] = SigV[indexI].Real;
                m_SigQ[indexI] = SigV[indexI].Imaginary;

                m_RefI[indexI] = RefV[indexI].Real;
                m_RefQ[indexI] = RefV[indexI].Imaginary;

            }

            ////DPD_ModelExtraction with in out ref, i.e. the input of the DLL call are also the output of the DLL call
            DpdNativeMethods.DPD_ModelExtraction(m_SigI, m_SigQ, m_RefI, m_RefQ, m_CoefI, m_CoefQ, m_Scaled_SigV_I, m_Scaled_SigV_Q, m_Shifted_RefV_I, m_Shifted_RefV_Q, m_Scaled_SigV_Piece_I, m_Scaled_SigV_Piece_Q, m_Shifted_RefV_Piece_I, m_Shifted_RefV_Piece_Q, m_LUT_Power, m_LUT_Gain, m_LUT_Phase, 0, (int)m_ModelType, (int)m_ModelIdentificationAlgorithm, m_MemoryOrder, m_NonlinearOrder, m_CrossTermOrder, m_NumOfInputSamples, m_Threshold, m_NonlinearOrderSelection, m_PowerBackoff, m_LUTSize, m_LUTStep, m_UsedSamplesRatio);
             
            // Rebuilds the complex time-aligned reference and scaled signal from the native I/Q
            // outputs, writing into the arrays exposed by the properties.
            for (int Index = 0; Index < m_NumOfInputSamples; Index++)
            {
                m_Shifted_RefV[Index].Real = m_Shifted_RefV_I[Index];
                m_Shifted_RefV[Index].Imaginary = m_Shifted_RefV_Q[Index]; 
                m_Scaled_SigV[Index].Real = m_Scaled_SigV_I[Index]; 
                m_Scaled_SigV[Index].Imaginary = m_Scaled_SigV_Q[Index];
            }
            
            // m_CoefI and m_CoefQ stay as they are after this copy, because Predistort feeds them
            // straight back to the native library.
            for (int Index = 0; Index < m_CoefLength; Index++)
            {
                //complex DPD coefficients
                m_DPD_Coef[Index].Real =   m_CoefI[Index];
                m_DPD_Coef[Index].Imaginary = m_CoefQ[Index];
            }           

        }
        #endregion
        
        #region Predistortion
        /// <summary>
        /// Predistort.
        /// </summary>
        /// <param name="inputV">The input to be distorted.</param>
        /// <returns>
        /// The predistorted output.
        /// </returns>
        public Complex[] Predistort(Complex[] inputV)
        {

			// Any non-null array is accepted here. An empty array is rejected by the memory-order
			// check below.
			if (inputV == null)
				throw new ArgumentNullException();
			int signalLength = inputV.Length;

			// The max block size is 20,000 for signals less than 20,000 samples long, the DPD processing looks at the inputV signal as ONE big block, the blocks are accumulated back the final signal .
            int blockSize = 20000;

			// Signals shorter than 20000 samples become one block covering the whole input, so
			// lastBlockSize is then 0.
			if (signalLength < blockSize)
				blockSize = signalLength;
				
			// For example, 45000 samples give blockSize 20000, NumberOfBlocks 2 and lastBlockSize
			// 5000.
			int NumberOfBlocks = (int)System.Math.Floor((double)signalLength / (double)blockSize);
			int lastBlockSize = signalLength - NumberOfBlocks * blockSize ;
            

			// Each later block prepends MemoryOrder + 1 history samples taken from the block
			// itself, so a block must hold at least that many. An empty input reaches this check
			// with blockSize 0 and throws here whenever MemoryOrder is not negative.
			if (blockSize < (m_MemoryOrder + 1))
				throw new ArgumentException();


            Complex[] DPD_Output = new Complex[signalLength];
            // Adds room for MemoryOrder + 1 history samples, so blockSize 20000 with MemoryOrder 3
            // gives 20004.
            int augmentedLength = blockSize + m_MemoryOrder + 1;

            if (m_DPD_Input == null || m_DPD_Input.Length != augmentedLength)
                m_DPD_Input = new Complex[augmentedLength];
            if (m_DPD_Input_I == null || m_DPD_Input_I.Length != augmentedLength)
                m_DPD_Input_I = new double[augmentedLength];
            if (m_DPD_Input_Q == null || m_DPD_Input_Q.Length != augmentedLength)
                m_DPD_Input_Q = new double[augmentedLength];

            if (m_DPD_Output_I == null || m_DPD_Output_I.Length != augmentedLength)
                m_DPD_Output_I = new double[augmentedLength];
            if (m_DPD_Output_Q == null || m_DPD_Output_Q.Length != augmentedLength)
                m_DPD_Output_Q = new double[augmentedLength];
            if (m_PastSignal_I == null || m_PastSignal_I.Length != augmentedLength)
                m_PastSignal_I = new double[augmentedLength];
            if (m_PastSignal_Q == null || m_PastSignal_Q.Length != augmentedLength)
                m_PastSignal_Q = new double[augmentedLength];



            //The samples in the vector starting at index 0 are copied to index 0 of the destination vector
            System.Array.Copy(inputV, 0, m_DPD_Input, 0, blockSize);
            //The rest of the array is reset to zeros.
            System.Array.Clear(m_DPD_Input, blockSize, augmentedLength - blockSize);


            // The first block has no earlier samples. It is processed from index 0, with its
            // trailing MemoryOrder + 1 slots zeroed by the Clear above.
            int mmm;
            // The whole augmented length is split, including the zeroed tail, because the native
            // call is told augmentedLength samples.
            for (mmm = 0; mmm < augmentedLength; mmm++)
            {
                m_DPD_Input_I[mmm] = m_DPD_Input[mmm].Real;
                m_DPD_Input_Q[mmm] = m_DPD_Input[mmm].Imaginary;
            }


            //DPD
            DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q, m_DPD_Input_I, m_DPD_Input_Q, m_PastSignal_I, m_PastSignal_Q,
                m_CoefI, m_CoefQ, m_LUT_Power, m_LUT_Gain, m_LUT_Phase, (int)m_ModelType, m_MemoryOrder, m_NonlinearOrder, m_CrossTermOrder, true, m_LUTSize, augmentedLength, m_NonlinearOrderSelection);



            //For complex computation in C#, create a complex variable Vagument and then convert it here.
            for (mmm = 0; mmm < blockSize; mmm++)
            {
                // For the first block, outputs are read from index 0 since no history was
                // prepended.
                DPD_Output[mmm].Real = m_DPD_Output_I[mmm];
                DPD_Output[mmm].Imaginary = m_DPD_Output_Q[mmm];
            }

            int srcStart = 0;
            int dstStart = 0;
            // Offset of the first real sample of a block inside the augmented buffer. The
            // last-block code below reuses it.
            int PastStart = m_MemoryOrder + 1;
            // Starts at block 1 because block 0 was handled above. Each pass fills exactly
            // augmentedLength buffer slots from the input.
            for (int blockIndex = 1; blockIndex < NumberOfBlocks; blockIndex++)
            {
                PastStart = m_MemoryOrder + 1;
                // calculate the segment indices
                srcStart = blockIndex * blockSize - PastStart;
                dstStart = blockIndex * blockSize;
                // copy the input segment to the DPD_Input buffer
                System.Array.Copy(inputV, srcStart, m_DPD_Input, 0, augmentedLength);


                for (int mmm2 = 0; mmm2 < augmentedLength; mmm2++)
                {
                    m_DPD_Input_I[mmm2] = m_DPD_Input[mmm2].Real;
                    m_DPD_Input_Q[mmm2] = m_DPD_Input[mmm2].Imaginary;
                }


                //DPD
                DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q, m_DPD_Input_I, m_DPD_Input_Q,
                    m_PastSignal_I, m_PastSignal_Q, m_CoefI, m_CoefQ, m_LUT_Power, m_LUT_Gain, m_LUT_Phase, (int)m_ModelType, m_MemoryOrder, m_NonlinearOrder, m_CrossTermOrder, true, m_LUTSize, augmentedLength, m_NonlinearOrderSelection);

                //only copy the first m_NumOfSamples outputs. Copy from  PastStart 
                for (int mmm2 = 0; mmm2 < blockSize; mmm2++)
                {
                    // Skips the first PastStart outputs, which belong to the history samples
                    // already written by the previous block.
                    DPD_Output[dstStart + mmm2].Real = m_DPD_Output_I[PastStart + mmm2];
                    DPD_Output[dstStart + mmm2].Imaginary = m_DPD_Output_Q[PastStart + mmm2];
                }
            }



			//Do the last block
			if (lastBlockSize != 0)
			{
                // Continuing the 45000-sample example with MemoryOrder 3, srcStart is 39996 and
                // dstStart is 40000. This branch only runs when NumberOfBlocks is at least 1, so
                // srcStart is not negative.
                srcStart = NumberOfBlocks * blockSize - PastStart;
                dstStart = NumberOfBlocks * blockSize;

                // Copies the 4 history samples plus the 5000 remaining samples into slots 0..5003.
                System.Array.Copy(inputV, srcStart, m_DPD_Input, 0, PastStart + lastBlockSize);
                // Fills the other blockSize - lastBlockSize slots, 15000 in the example, with
                // samples from the start of the input. Together with the copy above, this makes
                // exactly augmentedLength slots.
                System.Array.Copy(inputV, 0, m_DPD_Input, PastStart + lastBlockSize, blockSize - lastBlockSize);

                // All augmentedLength slots are split, including the filler samples, because the
                // native call processes the full buffer length.
                for (int mmm2 = 0; mmm2 < augmentedLength; mmm2++)
					{
					   m_DPD_Input_I[mmm2] = m_DPD_Input[mmm2].Real;
					   m_DPD_Input_Q[mmm2] = m_DPD_Input[mmm2].Imaginary;
					}

				//DPD
                DpdNativeMethods.DPD_PreDistortion(m_DPD_Output_I, m_DPD_Output_Q, m_DPD_Input_I, m_DPD_Input_Q, m_PastSignal_I, m_PastSignal_Q,
                    m_CoefI, m_CoefQ, m_LUT_Power, m_LUT_Gain, m_LUT_Phase, (int)m_ModelType, m_MemoryOrder, m_NonlinearOrder, m_CrossTermOrder, true, m_LUTSize, augmentedLength, m_NonlinearOrderSelection);

				//only copy the first m_NumOfSamples outputs. 
				for (int mmm2 = 0; mmm2 < lastBlockSize; mmm2++)
				{
						// Only lastBlockSize outputs after the history offset are kept. Outputs
						// for the filler samples are dropped.
						DPD_Output[dstStart + mmm2].Real = m_DPD_Output_I[PastStart + mmm2];
						DPD_Output[dstStart + mmm2].Imaginary = m_DPD_Output_Q[PastStart + mmm2];
				}
			}

            return DPD_Output;

        }
        #endregion

        #region Private Methods


        /// <summary>
        /// Asks the native library for the number of coefficients implied by the model settings.
        /// AllocateMemoryForVectors uses the result to size the coefficient arrays.
        /// </summary>
        int GetCoefLen(ModelExtractionAlgEnum modelType, int memoryOrder, int nonLinearOrder, int crossTermOrder, int nonlinearOrderSelection)
        {
            int ReturnVal = 0;
            DpdNativeMethods.getCoefLen(out ReturnVal, (int)modelType, memoryOrder, nonLinearOrder, crossTermOrder, nonlinearOrderSelection); 
            return ReturnVal;
        }


        #endregion

    }
}
