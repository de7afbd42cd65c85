namespace SignalStudio.MultiBandPATest.Engine
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Matrix operation by Intel MKL.
    /// </summary>
    public class IntelMKLWrapper
    {
        /// <summary>
        /// Solve linear equations by the Intel Math Kernel Library(MKL)
        /// </summary>
        /// <param name="C">Input coefficient matrix</param>
        /// <param name="y">Input column vector</param>
        /// <param name="coeff">Output solution</param>
        /// <param name="numRows_C">Number of rows of C</param>
        /// <param name="numCols_C">Number of columns of C</param>
        /// <param name="ModelIdentificationAlgorithm">0: Least Squares; 1: Ridge Regression/Tikhonov</param>
        [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SolveMatrix(double[] C, double[] y, double[] coeff, int numRows_C, int numCols_C, int ModelIdentificationAlgorithm);

        /// <summary>
        /// Calculate the product of a matrix and a vector using the Intel Math Kernel Library(MKL)
        /// </summary>
        /// <param name="y">Product</param>
        /// <param name="A">Input matrix A</param>
        /// <param name="x">Input vector x</param>
        /// <param name="numRows_C">Number of rows of A</param>
        /// <param name="numCols_C">Number of columns of A</param>
        [DllImport("IntelMKLWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MultiplyMatrix(double[] y, double[] A, double[] x, int numRows_C, int numCols_C);
    }
}
