namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Distorter
    /// </summary>
    public class MemoryPolynomial
    {
        /// <summary>
        /// Get the pA coefficient array length according to the memory order and nonlinear order
        /// </summary>
        /// <param name="MemoryOrder">Input Memory Order</param>
        /// <param name="NonlinearOrder">Input Nonlinear Order</param>
        /// <returns>pA coefficient array length</returns>
        public static int GetCoefLen(int MemoryOrder, int NonlinearOrder)
        {
            // (NonlinearOrder - 1) * (NonlinearOrder + 2) is always even, so the division is
            // exact. For example, MemoryOrder 2 and NonlinearOrder 3 give 2 * 5 * 3 / 2 + 3 = 18,
            // which matches the number of rows DualBand_MP fills.
            int len = (NonlinearOrder - 1) * (NonlinearOrder + 2) * (MemoryOrder + 1) / 2 + MemoryOrder + 1;
            return len;
        }

        /// <summary>
        /// Build the A matrix for dual band pA
        /// </summary>
        /// <param name="A_">Output A matrix</param>
        /// <param name="sig1">sig1/main</param>
        /// <param name="sig2">sig2/aux</param>
        /// <param name="n">nonlinear order</param>
        /// <param name="m">memory order</param>
        /// <param name="sigLength">sig length</param>
        /// <returns>the index </returns>
        public static int DualBand_MP(Complex[] A_, Complex[] sig1, Complex[] sig2, int n, int m, int sigLength)
        {
            int len = sigLength;

            // init the A_Aux and A_Main
            Complex[] A_Main = new Complex[len * (m + 1)];
            Complex[] A_Aux = new Complex[len * (m + 1)];

            // Row i holds the signal delayed by i samples, with its first i samples zero.
            for (int i = 0; i <= m; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    A_Main[(i * len) + j] = new Complex(0, 0);
                    A_Aux[(i * len) + j] = new Complex(0, 0);
                }

                for (int j = i; j < len; j++)
                {
                    A_Main[(i * len) + j] = sig1[j - i];
                    A_Aux[(i * len) + j] = sig2[j - i];
                }
            }

            // The first m + 1 rows of A_ are the linear terms, taken from the main signal only.
            for (int i = 0; i < len * (m + 1); i++)
            {
                A_[i] = A_Main[i];
            }

            Complex tmp;
            // Nonlinear rows start after the linear rows. A_ must hold at least GetCoefLen(m, n) *
            // sigLength elements.
            int count = m + 1;
            for (int i = 0; i <= m; i++)
            {
                for (int n1 = 1; n1 < n; n1++)
                {
                    for (int q = 0; q <= n1; q++)
                    {
                        for (int k = 0; k < len; k++)
                        {
                            // The envelope orders of main and aux always sum to n1.
                            tmp = A_Main[i * len + k] * MyPow(A_Main[i * len + k].Magnitude, n1 - q)
                                * MyPow(A_Aux[i * len + k].Magnitude, q);
                            A_[count * len + k] = tmp;
                        }

                        count += 1;
                    }
                }
            }

            // The return value is always 0.
            return 0;
        }

        /// <summary>
        /// Square-and-multiply. A zero or negative exp returns 1.0. For example, exp 5 (binary 101)
        /// multiplies by num and then by num^4.
        /// </summary>
        private static double MyPow(double num, int exp)
        {
            double result = 1.0;
            while (exp > 0)
            {
                if (exp % 2 == 1)
                {
                    result *= num;
                }

                exp >>= 1;
                num *= num;
            }

            return result;
        }
    }
}
