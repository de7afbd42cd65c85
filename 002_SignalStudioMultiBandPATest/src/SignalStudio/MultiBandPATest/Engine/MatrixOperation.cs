namespace SignalStudio.MultiBandPATest.Engine
{
    using System;

    /// <summary>
    /// Matrix operations.
    /// </summary>
    public class MatrixOperation
    {
        /// <summary>
        /// Operation for solving equations.
        /// </summary>
        /// <param name="x">The output variable.</param>
        /// <param name="A">The complex array A.</param>
        /// <param name="y">The complex array y.</param>
        /// <param name="r">The row length of A.</param>
        /// <param name="c">The column length of A.</param>
        public static void SolveMatrix(ref Complex[] x, Complex[] A, Complex[] y, int r, int c)
        {
            if (A == null || y == null || x == null)
            {
                throw new ArgumentNullException();
            }

            // The native routine receives only raw arrays plus r and c, so the lengths must agree
            // with r and c before the call.
            if (A.Length != r * c || y.Length != r || x.Length != c)
            {
                throw new ArgumentException();
            }

            double[] temA = A.ToDoubleArray();
            double[] temy = y.ToDoubleArray();
            // The result is read as interleaved real and imaginary pairs, so it needs two doubles
            // per unknown; for example, c = 3 needs 6 doubles.
            double[] outcoeff = new double[c * 2];

            // Passing 0 as the last argument selects least squares rather than ridge regression.
            SignalStudio.MultiBandPATest.Engine.IntelMKLWrapper.SolveMatrix(temA, temy, outcoeff, r, c, 0);

            for (int i = 0; i < c; i++)
            {
                x[i].Real = outcoeff[i * 2];

                x[i].Imaginary = outcoeff[i * 2 + 1];
            }
        }

        /// <summary>
        /// Multiply a matrix and a vector.
        /// </summary>
        /// <param name="A">The matrix.</param>
        /// <param name="x">The vector.</param>
        /// <param name="y">The result vector</param>
        /// <param name="r">The row length of A.</param>
        /// <param name="c">The column length of A.</param>
        public static void MultiplyMatrix(Complex[] A, Complex[] x, ref Complex[] y, int r, int c)
        {
            if (A == null || y == null || x == null)
            {
                throw new ArgumentNullException();
            }

            if (A.Length != r * c || y.Length != r || x.Length != c)
            {
                throw new ArgumentException();
            }

            // Two doubles per output row, read as interleaved real and imaginary pairs; for
            // example, r = 4 needs 8 doubles.
            double[] outy = new double[r * 2];
            double[] temA = A.ToDoubleArray();
            double[] temx = x.ToDoubleArray();

            SignalStudio.MultiBandPATest.Engine.IntelMKLWrapper.MultiplyMatrix(outy, temA, temx, r, c);

            for (int i = 0; i < r; i++)
            {
                y[i].Real = outy[i * 2];

                y[i].Imaginary = outy[i * 2 + 1];
            }
        }
    }
}
