using System;
using System.Runtime.InteropServices;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Contains all of the entry points to for intel MKL function call.
    /// </summary>
    public class DpdNativeMethods
    {

        #region Declarations

        /// <summary>
        /// Name of the DLL.
        /// </summary>
        private const string DllName = "IntelMKLWrapper.dll";

        #endregion
        #region DLL Imports
        /// <summary>
        /// Every entry point uses the Cdecl calling convention. A bool return value is marshalled
        /// as a 4-byte BOOL by default. The double arrays are passed as pointers into the managed
        /// arrays, and the native code is not given their lengths, so the caller must size them
        /// from the length arguments.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CFR_SAS(
            out IntPtr errMsg,
            double[] dataOut_I,
            double[] dataOut_Q,
            double[] dataIn_I,
            double[] dataIn_Q,
            int lengthFrame,
            double threshold_dB,
            double Beta,
            int max_N ,
            int max_iter );

        /// <summary>
        /// The synchronized outputs are written into the caller's arrays. Index is returned through
        /// an out parameter.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RawSync(
                    // Output
            out IntPtr errMsg,
            double[] Sync_PAIn_I,       // I component of Sync'ed PA Input at Sampling Grid
            double[] Sync_PAIn_Q,       // Q component of Sync'ed PA Input at Sampling Grid
            double[] Sync_PAOut_I,      // I component of Sync'ed PA Output at Sampling Grid
            double[] Sync_PAOut_Q,      // Q component of Sync'ed PA Output at Sampling Grid
            out int Index,
            double[] Corr,
            // Input
            double[] PA_In_I,        // I component of raw PA Input Signal
            double[] PA_In_Q,        // Q component of raw PA Input Signal
            double[] PA_Out_I,       // I component of raw PA Output Signal
            double[] PA_Out_Q,       // Q component of raw PA Output Signal
            bool BypassSync,
            int NumOfInputSamples,
            int SearchLength);

        /// <summary>
        /// NMSE is returned through an out parameter. errMsg comes back as a raw pointer and must
        /// be marshalled to read it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CalNMSE(
            // Output
            out IntPtr errMsg,
            out double NMSE,
            // Input
            double[] InTest_I,           // I component of time aligned Input Signal
            double[] InTest_Q,           // Q component of time aligned Input Signal
            double[] InRef_I,           // I component of Reference Signal
            double[] InRef_Q,           // Q component of Reference Signal
            int NumOfInputSamples); 

        /// <summary>
        /// Every array is used for both input and output and is filled in place. The Piece arrays
        /// are sized to NumOfInputSamples / 2 by DPDModelExtractionPredistortionAlg. The LUT arrays
        /// must hold LUTSize entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DPD_ModelExtraction(
            // Input / Output
                    double[] Input1_I,                      // Input1_I[NumOfInputSamples]: I component of Input #1
                    double[] Input1_Q,                      // Input1_Q[NumOfInputSamples]: Q component of Input #1
                    double[] Input2_I,                      // Input2_I[NumOfInputSamples]: I component of Input #2
                    double[] Input2_Q,                      // Input2_Q[NumOfInputSamples]: Q component of Input #2
                    double[] Coef_I,                        // Coef_I[CoefLength]: I component of coefficients
                    double[] Coef_Q,                        // Coef_Q[CoefLength]: Q component of coefficients
                    double[] Scaled_Input1_I,               // Scaled_Input1_I[NumOfInputSamples]: Output - I component of Scaled Input #1
                    double[] Scaled_Input1_Q,               // Scaled_Input1_Q[NumOfInputSamples]: Output - Q component of Scaled Input #1
                    double[] Shifted_Input2_I,              // Shifted_Input2_I[NumOfInputSamples]: Output - I component of Shifted Input #2
                    double[] Shifted_Input2_Q,              // Shifted_Input2_Q[NumOfInputSamples]: Output - Q component of Shifted Input #2
                    double[] Scaled_Input1_Piece_I,
                    double[] Scaled_Input1_Piece_Q,
                    double[] Shifted_Input2_Piece_I,
                    double[] Shifted_Input2_Piece_Q,
                    double[] LUT_Power,                     // Output - Power Points of LUT Entries
                    double[] LUT_Gain,                      // LUT_Gain[LUTSize], Output - Gain of LUT Entries
                    double[] LUT_Phase,                     // LUT_Phase[LUTSize], Output - Phase of LUT Entries

                    // Configuration
                    int DisableModelExtraction,             // 0 - normal mode (not disabled), 1 - data capture mode, 2 - bypass mode
                    int ModelType,
                    int ModelIdentificationAlgorithm,
                    int MemoryOrder,
                    int NonlinearOrder,                     // excluding 1st order
                    int CrossTermOrder,                     // 0 - no cross terms, 1 - all orders less than 2 x MAXIMUM order, 2 - all orders less than 3 x MAXIMUM order, ...
                    int NumOfInputSamples,
                    double Threshold,
                    int NonlinearOrderSelection,            // 0 - ODD ONLY, 1 - ALL
                    bool PowerBackoff,
                    int LUTSize,
                    double LUTStep,
                    double UsedSamplesRatio);

        /// <summary>
        /// NumOfInputSamples is the full buffer length including the history samples, which is
        /// augmentedLength in DPDModelExtractionPredistortionAlg. The output arrays must be at
        /// least that long.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DPD_PreDistortion(
            // Output
                    double[] DPD_Output_I,          // I component of DPD Output
                    double[] DPD_Output_Q,          // Q component of DPD Output

            // Input
                    double[] DPD_Input_I,           // I component of DPD Input
                    double[] DPD_Input_Q,           // Q component of DPD Input
                    double[] PastSignal_I,          // MemoryOrder pastDpdInput component
                    double[] PastSignal_Q,          // MemoryOrder pastdpdInput component
                    double[] DPD_Coef_I,            // I component of DPD Coefficient
                    double[] DPD_Coef_Q,            // Q component of DPD Coefficient
                    double[] LUT_Power,             // PowerIndex[LUTSize]     : PowerIndex of LUT Entries
                    double[] LUT_Gain,              // Gain[LUTSize]           : Gain of LUT Entries
                    double[] LUT_Phase,             // Phase[LUTSize]          : Phase of LUT Entries


                    // Configuration
                    int ModelType,
                    int MemoryOrder,
                    int NonlinearOrder, // excluding 1st order
                    int CrossTermOrder,
                    bool BlockDPD,
                    int LUTSize,
                    int NumOfInputSamples,
                    int NonlinearOrderSelection);

        /// <summary>
        /// The count comes back through the out parameter. ModelType uses the integer values of
        /// ModelExtractionAlgEnum.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void getCoefLen(
            out int CoefLength,
            int ModelType,
            int MemoryOrder,
            int NonlinearOrder,
            int CrossTermOrder,
            int NonlinearOrderSelection);
        #endregion

    }
}
