// Stand-in for DotNumerics.LinearAlgebra.CSLapack.DGELS (DotNumerics' C# port of LAPACK's DGELS): the least-squares
// or minimum-norm solution of op(A) * X = B for a full-rank A, with LAPACK's Fortran-style arguments (column-major
// arrays with offsets and leading dimensions). The QR factorization is handed on to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace DotNumerics.LinearAlgebra.CSLapack
{
    /// <summary>
    /// DGELS solves overdetermined or underdetermined real linear systems involving an M-by-N matrix A, or its
    /// transpose, using a QR or LQ factorization of A. It is assumed that A has full rank.
    /// </summary>
    public class DGELS
    {
        /// <summary>
        /// Solves op(A) * X = B, op(A) = A (TRANS = "N") or A**T (TRANS = "T").
        /// If op(A) has at least as many rows as columns, X is the least-squares solution; otherwise it is the
        /// minimum-norm solution.
        /// </summary>
        /// <param name="TRANS">"N": A is not transposed; "T": A is transposed.</param>
        /// <param name="M">The number of rows of A.</param>
        /// <param name="N">The number of columns of A.</param>
        /// <param name="NRHS">The number of right-hand sides (columns of B and X).</param>
        /// <param name="A">
        /// The M-by-N matrix A, column-major. On exit it holds the triangular factor of its factorization: R in the
        /// upper triangle if M &gt;= N (A = Q * R), L in the lower triangle if M &lt; N (A = L * Q).
        /// </param>
        /// <param name="offset_a">Index of A(1,1) in <paramref name="A"/>.</param>
        /// <param name="LDA">The leading dimension of A, at least max(1, M).</param>
        /// <param name="B">
        /// On entry the right-hand sides, LDB-by-NRHS column-major. On exit the solution vectors: in rows 1 to N
        /// (TRANS = "N") or 1 to M (TRANS = "T"). For a least-squares solution, the remaining rows up to max(M, N) of
        /// each column hold components of the residual, whose sum of squares is the residual sum of squares.
        /// </param>
        /// <param name="offset_b">Index of B(1,1) in <paramref name="B"/>.</param>
        /// <param name="LDB">The leading dimension of B, at least max(1, M, N).</param>
        /// <param name="WORK">Workspace; on exit WORK(1) holds the workspace size that is needed.</param>
        /// <param name="offset_work">Index of WORK(1) in <paramref name="WORK"/>.</param>
        /// <param name="LWORK">The size of WORK, at least max(1, MN + max(MN, NRHS)) with MN = min(M, N); -1 asks only for the size.</param>
        /// <param name="INFO">
        /// 0: success; -i: the i-th argument had an illegal value; i &gt; 0: the i-th diagonal element of the
        /// triangular factor of A is zero, so A does not have full rank and no solution was computed.
        /// </param>
        public void Run(string TRANS, int M, int N, int NRHS, ref double[] A, int offset_a, int LDA, ref double[] B, int offset_b, int LDB, ref double[] WORK, int offset_work, int LWORK, ref int INFO)
        {
            INFO = 0;
            char trans = string.IsNullOrEmpty(TRANS) ? ' ' : char.ToUpperInvariant(TRANS[0]);
            bool notTransposed = trans == 'N';
            int mn = Math.Min(M, N);
            int maxMN = Math.Max(M, N);
            int workSize = Math.Max(1, mn + Math.Max(mn, NRHS));
            bool workQuery = LWORK == -1;

            if (!notTransposed && trans != 'T')
            {
                INFO = -1;
            }
            else if (M < 0)
            {
                INFO = -2;
            }
            else if (N < 0)
            {
                INFO = -3;
            }
            else if (NRHS < 0)
            {
                INFO = -4;
            }
            else if (LDA < Math.Max(1, M))
            {
                INFO = -6;
            }
            else if (LDB < Math.Max(1, maxMN))
            {
                INFO = -8;
            }
            else if (LWORK < workSize && !workQuery)
            {
                INFO = -10;
            }
            if (INFO == 0 || INFO == -10)
            {
                WORK[offset_work] = workSize;
            }
            if (INFO != 0)
            {
                // LAPACK's XERBLA: an illegal argument stops the call.
                throw new ArgumentException(string.Format(" ** On entry to DGELS parameter number {0} had an illegal value", -INFO));
            }
            if (workQuery)
            {
                return;
            }

            // Quick return, and a zero matrix: the solution is zero.
            double aNorm = 0.0;
            for (int j = 0; j < N; j++)
            {
                for (int i = 0; i < M; i++)
                {
                    aNorm = Math.Max(aNorm, Math.Abs(A[offset_a + i + j * LDA]));
                }
            }
            if (mn == 0 || NRHS == 0 || aNorm == 0.0)
            {
                for (int k = 0; k < NRHS; k++)
                {
                    for (int i = 0; i < maxMN; i++)
                    {
                        B[offset_b + i + k * LDB] = 0.0;
                    }
                }
                WORK[offset_work] = workSize;
                return;
            }

            double[] a = A;
            Matrix<double> matrixA = Matrix<double>.Build.Dense(M, N, (i, j) => a[offset_a + i + j * LDA]);

            // QR factorization of A if M >= N, else of A**T (the LQ factorization of A): tall = Q * R,
            // Q with orthonormal columns (maxMN x mn), R upper triangular (mn x mn).
            bool factorOfA = M >= N;
            QR<double> qr = (factorOfA ? matrixA : matrixA.Transpose()).QR(QRMethod.Thin);
            Matrix<double> q = qr.Q;
            Matrix<double> r = qr.R;
            for (int i = 0; i < mn; i++)
            {
                if (r[i, i] == 0.0)
                {
                    INFO = i + 1;
                    return;
                }
            }

            // The triangular factor goes back into A: R = upper triangle (A = Q*R), or L = R**T = lower triangle (A = L*Q).
            for (int i = 0; i < mn; i++)
            {
                for (int j = i; j < mn; j++)
                {
                    if (factorOfA)
                    {
                        A[offset_a + i + j * LDA] = r[i, j];
                    }
                    else
                    {
                        A[offset_a + j + i * LDA] = r[i, j];
                    }
                }
            }

            // op(A) = Q * R: least squares, X = R**-1 * Q**T * B. op(A) = R**T * Q**T: minimum norm, X = Q * R**-T * B.
            bool leastSquares = notTransposed == factorOfA;
            int rowsOfB = leastSquares ? maxMN : mn;
            double[] b = B;
            Matrix<double> matrixB = Matrix<double>.Build.Dense(rowsOfB, NRHS, (i, k) => b[offset_b + i + k * LDB]);

            if (leastSquares)
            {
                Matrix<double> c = q.TransposeThisAndMultiply(matrixB);
                Matrix<double> residual = matrixB - q * c;
                for (int k = 0; k < NRHS; k++)
                {
                    // Back substitution R * x = c.
                    for (int i = mn - 1; i >= 0; i--)
                    {
                        double sum = c[i, k];
                        for (int j = i + 1; j < mn; j++)
                        {
                            sum -= r[i, j] * c[j, k];
                        }
                        c[i, k] = sum / r[i, i];
                        B[offset_b + i + k * LDB] = c[i, k];
                    }
                    // Rows mn+1..maxMN: the residual in an orthonormal basis of the complement of Q's columns whose
                    // first vector is the residual's direction, so their sum of squares is the residual sum of squares.
                    for (int i = mn; i < maxMN; i++)
                    {
                        B[offset_b + i + k * LDB] = (i == mn) ? residual.Column(k).L2Norm() : 0.0;
                    }
                }
            }
            else
            {
                Matrix<double> z = matrixB.Clone();
                for (int k = 0; k < NRHS; k++)
                {
                    // Forward substitution R**T * z = b.
                    for (int i = 0; i < mn; i++)
                    {
                        double sum = z[i, k];
                        for (int j = 0; j < i; j++)
                        {
                            sum -= r[j, i] * z[j, k];
                        }
                        z[i, k] = sum / r[i, i];
                    }
                }
                Matrix<double> x = q * z;
                for (int k = 0; k < NRHS; k++)
                {
                    for (int i = 0; i < maxMN; i++)
                    {
                        B[offset_b + i + k * LDB] = x[i, k];
                    }
                }
            }
            WORK[offset_work] = workSize;
        }
    }
}
