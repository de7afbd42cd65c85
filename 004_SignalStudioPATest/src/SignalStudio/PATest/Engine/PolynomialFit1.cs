/*
 * Least-squares polynomial fitting through the LAPACK DGELS routine from DotNumerics. PolyDataFit
 * builds the Vandermonde matrix of the x data, lets DGELS solve it against the y data, and returns
 * coefficients in ascending power order. One DGELS instance held in a static field serves every
 * call.
 */
using System;
using DotNumerics.LinearAlgebra.CSLapack;
using static SignalStudio.Engine.Numerics;

namespace SignalStudio.PATest.Engine
{
    public class PolynomialFit1
    {

        /// <summary>
        /// Created by the constructor or lazily on the first fit, and shared by all calls.
        /// </summary>
        private static DGELS m_QRDecomposer;

        public PolynomialFit1()
        {
            m_QRDecomposer = new DGELS();
        }

        /// <summary>
        /// nOrder and nArrSize must be at least 1 (ArgumentOutOfRangeException), and the arrays
        /// must be non-null and equal in length (ArgumentNullException); only the first nArrSize
        /// samples are used. Returns false when DGELS reports a nonzero info or a coefficient is
        /// NaN, though polyCoef is filled either way.
        /// </summary>
        public static bool PolyDataFit(out double[] polyCoef, int nOrder, float[] xData, float[] yData, int nArrSize)
        {
            if (nOrder < 1 || nArrSize < 1)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (xData == null || yData == null || xData.Length != yData.Length)
            {
                throw new ArgumentNullException();
            }


            int nWorkLen = nArrSize + nOrder;
            int nOrder1 = nOrder + 1;
            
            polyCoef = new double[nOrder1];


            // Column-major matrix of nArrSize rows by nOrder+1 columns, where column k holds x^k,
            // built by multiplying column k-1 by x. For example, order 2 and x {1,2,3} give
            // {1,1,1, 1,2,3, 1,4,9}.
            double[] pXK = new double[nOrder1 * nArrSize];
            double[] pDataYin = new double[nArrSize];
            double[] pWork = new double[nWorkLen];

            if (pXK == null || pDataYin == null || pWork == null)
            {
                throw new OutOfMemoryException();
            }
            // construct
            double[] tempPXK = pXK;

            for (int k = 0; k < nOrder1; k++)
            {

                float[] tempDataX = xData;

                for (int i = 0; i < nArrSize; i++)
                {
                    if (k == 0)
                    {
                        tempPXK[i] = 1.0;
                    }
                    else
                    {
                        tempPXK[k * nArrSize + i] = pXK[(k - 1) * nArrSize + i] * tempDataX[i];
                    }
                }
            }

            double[] tempDataYin = pDataYin;
            float[] tempDataY = yData;
            for (int i = 0; i < nArrSize; i++)
            {
                tempDataYin[i] = tempDataY[i];
            }

            int nrhs = 1;
            int info = 0;

            if (m_QRDecomposer == null)
            {
                m_QRDecomposer = new DGELS();
            }

            // "N" solves the plain least-squares problem; DGELS overwrites pXK with its
            // factorization and leaves the solution in the first nOrder+1 entries of pDataYin.
            m_QRDecomposer.Run("N",
                                  nArrSize,
                                  nOrder1,
                                  nrhs,
                                  ref pXK,
                                  0,
                                  nArrSize,
                                  ref pDataYin,
                                  0,
                                  nArrSize,
                                  ref pWork,
                                  0,
                                  nWorkLen,
                                  ref info);





            bool bResult = info == 0;

            for (int i = 0; i < nOrder1; i++)
            {
                if (Double.IsNaN(pDataYin[i]))
                {
                    bResult = false;
                }
                polyCoef[i] = pDataYin[i];
            }

            return bResult;

        }

    }
}
