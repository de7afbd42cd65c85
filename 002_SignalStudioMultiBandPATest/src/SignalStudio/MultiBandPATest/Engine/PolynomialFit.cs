/*
 * Fits a polynomial to sampled points by least squares with LAPACK DGELS, returning coefficients
 * from the constant term upward. It builds the design matrix column-major, with column a holding x
 * to the power a, then solves in place, so the first nOrder+1 entries of B hold the coefficients.
 * The solver is a static field shared by all instances and calls, created by the constructor or on
 * first use.
 */
using DotNumerics.LinearAlgebra.CSLapack;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class PolynomialFit
    {
        static private DGELS m_QRDecomposer;

        public PolynomialFit()
        {
            m_QRDecomposer = new DGELS();
        }

        public static bool PolyDataFit(out double[] polyCoef, int nOrder, float[] xData, float[] yData, int nArrSize)
        {
            if (nOrder < 1 || nArrSize < 1)
                throw new System.ArgumentOutOfRangeException();
            if (xData == null || yData == null || xData.Length != yData.Length)
                throw new System.ArgumentNullException();

            int i = nArrSize + nOrder;
            int c = nOrder + 1;
            polyCoef = new double[c];
            // Column 0 is all ones and each later column is the previous one times x, so x = 2
            // gives the row 1, 2, 4 for order 2.
            double[] A = new double[c * nArrSize];
            double[] B = new double[nArrSize];
            double[] W = new double[i];

            if (A == null || B == null || W == null)
                throw new System.OutOfMemoryException();

            double[] pA = A;
            for (int a = 0; a < c; a++)
            {
                float[] pX = xData;
                for (int b = 0; b < nArrSize; b++)
                {
                    if (a == 0)
                        pA[b] = 1.0;
                    else
                        pA[(a * nArrSize) + b] = A[((a - 1) * nArrSize) + b] * pX[b];
                }
            }
            double[] pB = B;
            float[] pY = yData;
            for (int ind = 0; ind < nArrSize; ind++)
                pB[ind] = pY[ind];


            int nRHS = 1;
            int info = 0;

            if (m_QRDecomposer == null)
                m_QRDecomposer = new DGELS();
            m_QRDecomposer.Run("N", nArrSize, c, nRHS, ref A, 0, nArrSize, ref B, 0, nArrSize, ref W, 0, i, ref info);

            // Success needs info 0 from DGELS and no NaN among the returned coefficients.
            bool bflag = (info == 0 ? true : false);
            for (int ind = 0; ind < c; ind++)
            {
                if (double.IsNaN(B[ind]))
                    bflag = false;
                polyCoef[ind] = B[ind];
            }

            return bflag;
        }
    }
}
