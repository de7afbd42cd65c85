/*
 * Fits dual-band memory-polynomial coefficients for each band from captured samples. Run sizes
 * each coefficient array from that band's memory and nonlinear orders. It then copies the first
 * half of the sample count from Band1In, Band1Out, Band2In and Band2Out. It builds each band's
 * basis matrix from both bands' output samples and solves it against that band's input samples, so
 * the fitted model maps output back to input. All four input properties must be set before Run,
 * and each must hold at least NumOfInputSamples / 2 elements; the results are written to
 * Band1_Coef and Band2_Coef.
 */
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class DualBandPAModelExtraction : DpdAlgorithm
    {
        private int m_Band1_MemoryOrder;
        private int m_Band2_MemoryOrder;

        private int m_Band1_NonlinearOrder;
        private int m_Band2_NonlinearOrder;
        private int m_NumOfInputSamples;

        public DualBandPAModelExtraction(int Band1_MemoryOrder, int Band1_NonlinearOrder, int Band2_MemoryOrder, 
            int Band2_NonlinearOrder, int NumOfInputSamples)
        {
            m_Band1_MemoryOrder = Band1_MemoryOrder;
            m_Band1_NonlinearOrder = Band1_NonlinearOrder;
            m_Band2_MemoryOrder = Band2_MemoryOrder;
            m_Band2_NonlinearOrder = Band2_NonlinearOrder;
            m_NumOfInputSamples = NumOfInputSamples;
        }

        public override void Run(SignalStudio.Connection connection = null)
        {
            int N_band1, N_band2, Band1_coefLen, Band2_coefLen;

            Band1_coefLen = MemoryPolynomial.GetCoefLen(m_Band1_MemoryOrder, m_Band1_NonlinearOrder);
            m_Band1_Coef = new Complex[Band1_coefLen];
            Band2_coefLen = MemoryPolynomial.GetCoefLen(m_Band2_MemoryOrder, m_Band2_NonlinearOrder);
            m_Band2_Coef = new Complex[Band2_coefLen];

            // Each band uses half of NumOfInputSamples, rounded down; for example, 10001 samples
            // gives 5000 per band.
            N_band1 = m_NumOfInputSamples / 2;
            N_band2 = m_NumOfInputSamples / 2;

            Complex[] dataOutTemp_band1 = new Complex[N_band1];
            Complex[] dataOutTemp_band2 = new Complex[N_band2];
            Complex[] presig_band1 = new Complex[N_band1];
            Complex[] presig_band2 = new Complex[N_band2];

            Array.Copy(Band1In, presig_band1, N_band1);
            Array.Copy(Band1Out, dataOutTemp_band1, N_band1);

            Array.Copy(Band2In, presig_band2, N_band2);
            Array.Copy(Band2Out, dataOutTemp_band2, N_band2);

            // Each basis matrix is a flat array of N rows times coefLen columns; for example, 5000
            // samples and 12 coefficients give 60000 entries.
            Complex[] basisFunc_band1 = new Complex[N_band1 * Band1_coefLen];
            Complex[] basisFunc_band2 = new Complex[N_band2 * Band2_coefLen];

            // Each call passes the band's own output first and the other band's output second, so
            // the second call swaps the order.
            MemoryPolynomial.DualBand_MP(basisFunc_band1, dataOutTemp_band1, dataOutTemp_band2, m_Band1_NonlinearOrder, m_Band1_MemoryOrder, N_band1);
            MemoryPolynomial.DualBand_MP(basisFunc_band2, dataOutTemp_band2, dataOutTemp_band1, m_Band2_NonlinearOrder, m_Band2_MemoryOrder, N_band2);
            // extract the digital predistorter model
            MatrixOperation.SolveMatrix(ref this.m_Band1_Coef, basisFunc_band1, presig_band1, N_band1, Band1_coefLen);
            MatrixOperation.SolveMatrix(ref this.m_Band2_Coef, basisFunc_band2, presig_band2, N_band2, Band2_coefLen);
        }
    }
}
