using System;
using MathNet.Numerics.LinearAlgebra;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Provides the polynomial fits of the engines: least squares fits of polynomials
    /// and their evaluation. Coefficients are in ascending order (c[0] + c[1]x + c[2]x^2 + ...).
    /// </summary>
    public static class Numerics
    {
        /// <summary>
        /// Fits a polynomial of the specified degree to the points in the least squares sense.
        /// </summary>
        /// <param name="x">The x values.</param>
        /// <param name="y">The y values.</param>
        /// <param name="degree">The degree of the polynomial.</param>
        /// <returns>Returns the coefficients, lowest power first.</returns>
        public static double[] Polyfit(double[] x, double[] y, int degree)
        {
            if (x == null || y == null || x.Length != y.Length)
            {
                throw new ArgumentNullException();
            }

            // A degree above the number of points minus one is accepted; LeastSquares then returns
            // the minimum norm solution.
            if (degree < 0 || x.Length < 1)
            {
                throw new ArgumentOutOfRangeException("degree");
            }

            return LeastSquares(x, y, x.Length, degree);
        }

        /// <summary>
        /// Evaluates a polynomial at a point.
        /// </summary>
        /// <param name="coefs">The coefficients, lowest power first.</param>
        /// <param name="x">The point.</param>
        /// <returns>Returns the value of the polynomial at the point.</returns>
        public static double Polyval(double[] coefs, double x)
        {
            double y = 0;
            // Horner's rule from the highest power down. For coefficients {1, 2, 3} at x = 2: (3 *
            // 2 + 2) * 2 + 1 = 17. Empty coefficients give 0.
            for (int i = coefs.Length - 1; i >= 0; i--)
            {
                y = y * x + coefs[i];
            }

            return y;
        }

        /// <summary>
        /// Fits a polynomial of the specified degree to the points and evaluates it at a point.
        /// </summary>
        /// <param name="x">The x values.</param>
        /// <param name="y">The y values.</param>
        /// <param name="degree">The degree of the polynomial; it is lowered when there are too few points.</param>
        /// <param name="x0">The point where the fitted polynomial is evaluated.</param>
        /// <returns>Returns the value of the fitted polynomial at x0.</returns>
        public static double PolyfitVal(double[] x, double[] y, int degree, double x0)
        {
            // The degree is capped at the number of points minus one, so degree 3 on two points
            // fits a line. With no points the degree becomes -1 and Polyfit rejects it.
            double[] coefs = Polyfit(x, y, Math.Min(degree, x.Length - 1));
            return Polyval(coefs, x0);
        }

        /// <summary>
        /// Fits a polynomial of the specified order to the first points of the data in the least squares sense.
        /// </summary>
        /// <param name="polyCoef">The coefficients, lowest power first (order + 1 of them).</param>
        /// <param name="nOrder">The order of the polynomial.</param>
        /// <param name="xData">The x values.</param>
        /// <param name="yData">The y values.</param>
        /// <param name="nArrSize">The number of points used.</param>
        /// <returns>Returns true if the fit gives valid coefficients.</returns>
        public static bool PolyDataFit(out double[] polyCoef, int nOrder, float[] xData, float[] yData, int nArrSize)
        {
            // Unlike Polyfit, order 0 is rejected here.
            if (nOrder < 1 || nArrSize < 1)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (xData == null || yData == null || xData.Length != yData.Length)
            {
                throw new ArgumentNullException();
            }

            // Only the first nArrSize points are used; nArrSize above the array lengths throws
            // IndexOutOfRangeException in the copy.
            double[] x = new double[nArrSize];
            double[] y = new double[nArrSize];
            for (int i = 0; i < nArrSize; i++)
            {
                x[i] = xData[i];
                y[i] = yData[i];
            }

            polyCoef = LeastSquares(x, y, nArrSize, nOrder);

            bool result = true;
            // A non-finite coefficient only makes the result false; the coefficients are still
            // handed out through polyCoef.
            for (int i = 0; i < polyCoef.Length; i++)
            {
                if (double.IsNaN(polyCoef[i]) || double.IsInfinity(polyCoef[i]))
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Solves the Vandermonde system of the points in the least squares sense (the minimum norm
        /// solution when there are fewer points than coefficients). The columns are scaled to unit
        /// norm before the QR decomposition, so that x values far from 1 keep their precision.
        /// </summary>
        private static double[] LeastSquares(double[] x, double[] y, int count, int degree)
        {
            int columns = degree + 1;
            var a = Matrix<double>.Build.Dense(count, columns);
            for (int i = 0; i < count; i++)
            {
                // Row i holds 1, x, x^2, ... up to x^degree.
                double p = 1.0;
                for (int k = 0; k < columns; k++)
                {
                    a[i, k] = p;
                    p *= x[i];
                }
            }

            var b = Vector<double>.Build.Dense(count);
            for (int i = 0; i < count; i++)
            {
                b[i] = y[i];
            }

            double[] scale = new double[columns];
            for (int k = 0; k < columns; k++)
            {
                double norm = a.Column(k).L2Norm();
                // A column of zero norm keeps scale 1, so the division below never divides by
                // zero.
                scale[k] = norm > 0 ? norm : 1.0;
                for (int i = 0; i < count; i++)
                {
                    a[i, k] /= scale[k];
                }
            }

            // QR needs at least as many rows as columns; with fewer points the SVD solve gives the
            // minimum norm solution.
            Vector<double> solution = count >= columns ? a.QR().Solve(b) : a.Svd(true).Solve(b);

            double[] coefs = new double[columns];
            for (int k = 0; k < columns; k++)
            {
                // The solve was done on scaled columns, so dividing by the column norm gives the
                // coefficient of the unscaled power.
                coefs[k] = solution[k] / scale[k];
            }

            return coefs;
        }
    }
}
