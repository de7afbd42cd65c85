/* Stand-in for IntelMKLWrapper.dll, the Intel MKL based native library of Signal Studio: its matrix entry points
 * SolveMatrix and MultiplyMatrix, as declared by SignalStudio.MultiBandPATest.Engine.IntelMKLWrapper (002) and called
 * by MatrixOperation for the dual-band memory polynomial (DualBandPAModelExtraction / DualBandPredistortion).
 * Not Intel MKL: the least squares is handed on to LAPACK (zgels).
 *
 * Layout, as MatrixOperation and MemoryPolynomial.DualBand_MP build it: complex numbers interleaved (re, im), the
 * matrix numRows_C x numCols_C stored column by column (element (i, j) at 2 (j numRows_C + i)). */
#include "native_dsp.h"

#include <lapacke.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>

/* SolveMatrix: coeff = argmin |C coeff - y|.
 *   ModelIdentificationAlgorithm 0: least squares by QR (zgels; minimum norm by SVD, zgelsd, if C is rank deficient).
 *   1: ridge regression (Tikhonov): argmin |C coeff - y|^2 + lambda |coeff|^2 with
 *      lambda = 1e-6 * |C|_F^2 / numCols_C, solved as the stacked least squares [C; sqrt(lambda) I] coeff = [y; 0].
 * On failure coeff is left zero. */
void SolveMatrix(double *C, double *y, double *coeff, int numRows_C, int numCols_C, int ModelIdentificationAlgorithm)
{
    if (C == NULL || y == NULL || coeff == NULL || numRows_C <= 0 || numCols_C <= 0) {
        return;
    }
    int r = numRows_C, c = numCols_C;
    memset(coeff, 0, sizeof(double) * 2 * (size_t)c);
    int ridge = ModelIdentificationAlgorithm == 1;
    int rows = ridge ? r + c : r;
    int ldb = rows > c ? rows : c;
    cplx *A = calloc((size_t)rows * c, sizeof(cplx));
    cplx *b = calloc((size_t)ldb, sizeof(cplx));
    if (A == NULL || b == NULL) {
        free(A); free(b);
        return;
    }
    double fro = 0;
    for (int j = 0; j < c; j++) {
        for (int i = 0; i < r; i++) {
            size_t src = 2 * ((size_t)j * r + i);
            cplx v = C[src] + I * C[src + 1];
            A[(size_t)j * rows + i] = v;
            fro += creal(v * conj(v));
        }
    }
    for (int i = 0; i < r; i++) {
        b[i] = y[2 * (size_t)i] + I * y[2 * (size_t)i + 1];
    }
    if (ridge) {
        double lambda = 1e-6 * fro / c;
        double s = sqrt(lambda > 0 ? lambda : 1e-300);
        for (int j = 0; j < c; j++) {
            A[(size_t)j * rows + r + j] = s;
        }
    }
    cplx *A2 = malloc(sizeof(cplx) * (size_t)rows * c);
    cplx *b2 = malloc(sizeof(cplx) * (size_t)ldb);
    if (A2 == NULL || b2 == NULL) {
        free(A); free(b); free(A2); free(b2);
        return;
    }
    memcpy(A2, A, sizeof(cplx) * (size_t)rows * c);
    memcpy(b2, b, sizeof(cplx) * (size_t)ldb);
    int info = LAPACKE_zgels(LAPACK_COL_MAJOR, 'N', rows, c, 1, A2, rows, b2, ldb);
    if (info > 0) {
        int mn = rows < c ? rows : c;
        double *sv = malloc(sizeof(double) * (size_t)mn);
        lapack_int rank = 0;
        memcpy(b2, b, sizeof(cplx) * (size_t)ldb);
        info = sv != NULL ? LAPACKE_zgelsd(LAPACK_COL_MAJOR, rows, c, 1, A, rows, b2, ldb, sv, 1e-12, &rank) : -1;
        free(sv);
    }
    if (info == 0) {
        for (int j = 0; j < c; j++) {
            coeff[2 * (size_t)j] = creal(b2[j]);
            coeff[2 * (size_t)j + 1] = cimag(b2[j]);
        }
    }
    free(A);
    free(b);
    free(A2);
    free(b2);
}

/* MultiplyMatrix: y = A x (A numRows_C x numCols_C, column by column). */
void MultiplyMatrix(double *y, double *A, double *x, int numRows_C, int numCols_C)
{
    if (y == NULL || A == NULL || x == NULL || numRows_C <= 0 || numCols_C < 0) {
        return;
    }
    int r = numRows_C, c = numCols_C;
    cplx *acc = calloc((size_t)r, sizeof(cplx));
    if (acc == NULL) {
        return;
    }
    for (int j = 0; j < c; j++) {
        cplx xj = x[2 * (size_t)j] + I * x[2 * (size_t)j + 1];
        const double *col = A + 2 * (size_t)j * r;
        for (int i = 0; i < r; i++) {
            acc[i] += (col[2 * (size_t)i] + I * col[2 * (size_t)i + 1]) * xj;
        }
    }
    for (int i = 0; i < r; i++) {
        y[2 * (size_t)i] = creal(acc[i]);
        y[2 * (size_t)i + 1] = cimag(acc[i]);
    }
    free(acc);
}
