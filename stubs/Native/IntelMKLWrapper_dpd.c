/* Stand-in for IntelMKLWrapper.dll, the Intel MKL based native DPD library of Signal Studio PA Test:
 * its model entry points getCoefLen, DPD_ModelExtraction and DPD_PreDistortion, as declared by
 * SignalStudio.PATest.Engine.DpdNativeMethods (004) and PAEAnalyzer.HardWare.FineSyncAlg.DpdNativeMethods (003).
 * Not the Keysight library: a replacement written from its callers (MemoryExtractor, MemoryPredistorter,
 * DPDModelExtractionPredistortionAlg, FineSyncAlg), with the least squares handed on to LAPACK (zgels / zgelsd).
 *
 * Model types (DpdPAModelEnum numbering): 0 memory polynomial, 1 "Volterra" = memory polynomial plus cross terms
 * (generalized memory polynomial), 2 LUT (AM/AM-AM/PM table; its coefficients are those of a memory polynomial).
 *
 * Basis, for memory order M (taps m = 0..M), nonlinear order K (the highest order; orders k = 1..K, odd k only when
 * NonlinearOrderSelection == 0, all when 1) and cross-term order C:
 *   coefficients 0..M                  : x[n-m]                          (k = 1, m = 0..M)
 *   then for m = 0..M, each k >= 2     : x[n-m] |x[n-m]|^(k-1)
 *   then (type 1 only) for m = 0..M, each k >= 2, each q = 0..M with 0 < |q-m| <= C:
 *                                        x[n-m] |x[n-q]|^(k-1)
 *   y[n] = sum_t c_t basis_t[n]; samples before the first one are zero (or PastSignal, see DPD_PreDistortion).
 *
 * DPD by indirect learning: Input1 is the captured PA output, Input2 the PA input (reference). The extraction lines
 * the reference up with the capture (fractional delay by the cross-correlation peak), divides the capture by the PA
 * gain (sqrt of the power ratio over the samples whose reference power is above Threshold; of the peak powers when
 * PowerBackoff), and fits the post-inverse: shifted reference ~ model(scaled capture). Applying the same model to a
 * waveform (DPD_PreDistortion) predistorts it. */
#include "native_dsp.h"

#include <lapacke.h>
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif

typedef struct {
    int m; /* delay of the sample */
    int q; /* delay of the envelope */
    int k; /* order */
} term_t;

/* ---------- basis ---------- */

static int model_orders(int K, int selection, int *orders)
{
    int count = 0;
    for (int k = 1; k <= K; k++) {
        if (selection == 0 && (k % 2) == 0) {
            continue;
        }
        if (orders != NULL) {
            orders[count] = k;
        }
        count++;
    }
    return count;
}

/* Lists the terms of a model (terms may be NULL to count them). */
static int model_terms(int modelType, int M, int K, int C, int selection, term_t *terms)
{
    if (modelType < 0 || modelType > 2 || M < 0 || K < 1) {
        return 0;
    }
    if (C < 0 || modelType != 1) {
        C = 0;
    }
    int orders[K > 0 ? K : 1];
    int nOrders = model_orders(K, selection, orders);
    int count = 0;
#define ADD_TERM(mm, qq, kk) do { if (terms != NULL) { terms[count].m = (mm); terms[count].q = (qq); terms[count].k = (kk); } count++; } while (0)
    for (int m = 0; m <= M; m++) {
        ADD_TERM(m, m, 1);
    }
    for (int m = 0; m <= M; m++) {
        for (int i = 0; i < nOrders; i++) {
            if (orders[i] >= 2) {
                ADD_TERM(m, m, orders[i]);
            }
        }
    }
    if (C > 0) {
        for (int m = 0; m <= M; m++) {
            for (int i = 0; i < nOrders; i++) {
                if (orders[i] < 2) {
                    continue;
                }
                for (int q = 0; q <= M; q++) {
                    int d = q > m ? q - m : m - q;
                    if (d > 0 && d <= C) {
                        ADD_TERM(m, q, orders[i]);
                    }
                }
            }
        }
    }
#undef ADD_TERM
    return count;
}

static inline double ipow(double v, int e)
{
    double r = 1.0;
    while (e > 0) {
        if (e & 1) {
            r *= v;
        }
        v *= v;
        e >>= 1;
    }
    return r;
}

/* Value of one basis term at sample n of ext (ext holds the history in front: index n of the signal is ext[H + n]). */
static inline cplx basis_value(const cplx *ext, const double *mag, long H, long n, const term_t *t)
{
    cplx s = ext[H + n - t->m];
    if (t->k == 1) {
        return s;
    }
    return s * ipow(mag[H + n - t->q], t->k - 1);
}

/* ---------- alignment ---------- */

/* Signed frequency index of DFT bin k of length n. */
static inline double signed_bin(size_t k, size_t n)
{
    return (k <= (n - 1) / 2) ? (double)k : (double)k - (double)n;
}

/* |sum_k R[k] e^(+i 2 pi s_k t / n)|: the cross-correlation magnitude at (fractional) lag t. */
static double correlation_at(const cplx *R, size_t n, double t)
{
    cplx sum = 0;
    double step = 2.0 * M_PI * t / (double)n;
    cplx w = 1.0, dw = cos(step) + I * sin(step);
    /* non-negative bins 0..(n-1)/2 */
    size_t pos = (n - 1) / 2;
    for (size_t k = 0; k <= pos; k++) {
        if ((k & 1023) == 0) {
            w = cos(step * k) + I * sin(step * k);
        }
        sum += R[k] * w;
        w *= dw;
    }
    /* negative bins, s = -1, -2, ... */
    w = 1.0;
    cplx dwn = conj(dw);
    size_t j = 0;
    for (size_t k = n - 1; k > pos; k--, j++) {
        double s = -(double)(j + 1);
        if ((j & 1023) == 0) {
            w = cos(step * s) + I * sin(step * s);
        }
        if (n % 2 == 0 && k == n / 2) {
            sum += R[k] * cos(step * (double)(n / 2)); /* Nyquist bin: symmetric */
        } else {
            sum += R[k] * w;
        }
        w *= dwn;
    }
    return cabs(sum);
}

/* Finds tau with y[n] ~ g x[n - tau] (circular, fractional) and writes xs[n] = x[n - tau]. Returns 0 or -1. */
static int fine_align(const cplx *y, const cplx *x, size_t n, cplx *xs, double *tauOut)
{
    *tauOut = 0;
    cplx *Y = malloc(sizeof(cplx) * n);
    cplx *X = malloc(sizeof(cplx) * n);
    cplx *R = malloc(sizeof(cplx) * n);
    if (Y == NULL || X == NULL || R == NULL) {
        free(Y); free(X); free(R);
        return -1;
    }
    memcpy(Y, y, sizeof(cplx) * n);
    memcpy(X, x, sizeof(cplx) * n);
    if (dsp_dft(Y, n, 0) != 0 || dsp_dft(X, n, 0) != 0) {
        free(Y); free(X); free(R);
        return -1;
    }
    double ey = 0, ex = 0;
    for (size_t k = 0; k < n; k++) {
        R[k] = Y[k] * conj(X[k]);
        ey += creal(Y[k] * conj(Y[k]));
        ex += creal(X[k] * conj(X[k]));
    }
    double tau = 0;
    if (ey > 0 && ex > 0 && n >= 4) {
        cplx *r = malloc(sizeof(cplx) * n);
        if (r == NULL) {
            free(Y); free(X); free(R);
            return -1;
        }
        memcpy(r, R, sizeof(cplx) * n);
        if (dsp_dft(r, n, 1) != 0) {
            free(r); free(Y); free(X); free(R);
            return -1;
        }
        size_t best = 0;
        double bestv = -1;
        for (size_t l = 0; l < n; l++) {
            double v = creal(r[l] * conj(r[l]));
            if (v > bestv) {
                bestv = v;
                best = l;
            }
        }
        free(r);
        double l0 = signed_bin(best, n);
        /* golden section search of the peak in [l0 - 1, l0 + 1] */
        const double gr = 0.6180339887498949;
        double a = l0 - 1.0, b = l0 + 1.0;
        double c = b - gr * (b - a), d = a + gr * (b - a);
        double fc = correlation_at(R, n, c), fd = correlation_at(R, n, d);
        for (int it = 0; it < 40 && (b - a) > 1e-6; it++) {
            if (fc > fd) {
                b = d; d = c; fd = fc;
                c = b - gr * (b - a);
                fc = correlation_at(R, n, c);
            } else {
                a = c; c = d; fc = fd;
                d = a + gr * (b - a);
                fd = correlation_at(R, n, d);
            }
        }
        tau = 0.5 * (a + b);
        if (correlation_at(R, n, tau) < correlation_at(R, n, l0)) {
            tau = l0;
        }
    }
    /* xs = x delayed by tau: X[k] e^(-i 2 pi s_k tau / n) */
    for (size_t k = 0; k < n; k++) {
        double s = signed_bin(k, n);
        if (n % 2 == 0 && k == n / 2) {
            X[k] *= cos(M_PI * tau);
        } else {
            double ang = -2.0 * M_PI * s * tau / (double)n;
            X[k] *= cos(ang) + I * sin(ang);
        }
    }
    if (dsp_dft(X, n, 1) != 0) {
        free(Y); free(X); free(R);
        return -1;
    }
    for (size_t k = 0; k < n; k++) {
        xs[k] = X[k] / (double)n;
    }
    *tauOut = tau;
    free(Y); free(X); free(R);
    return 0;
}

/* StaticMethods.PowerAlignment: sqrt(Pout / Pin) over the samples whose input power is above threshold (peak powers
 * when powerBackoff). */
static double power_gain(const cplx *in, const cplx *out, size_t n, int powerBackoff, double threshold)
{
    double pin = 0, pout = 0, maxIn = 0, maxOut = 0;
    size_t count = 0;
    for (size_t i = 0; i < n; i++) {
        double a = creal(in[i] * conj(in[i]));
        if (a > threshold) {
            double b = creal(out[i] * conj(out[i]));
            pin += a;
            pout += b;
            if (a > maxIn) maxIn = a;
            if (b > maxOut) maxOut = b;
            count++;
        }
    }
    if (count == 0 || pin <= 0) {
        return 1.0;
    }
    double g = powerBackoff ? (maxIn > 0 ? maxOut / maxIn : 1.0) : pout / pin;
    g = sqrt(g);
    return g > 0 ? g : 1.0;
}

/* ---------- LUT ---------- */

static void lut_extract(const cplx *u, const cplx *d, size_t n, double *lutPower, double *lutGain, double *lutPhase,
                        int lutSize, double lutStep, double usedSamplesRatio)
{
    size_t used = n;
    if (usedSamplesRatio > 0 && usedSamplesRatio < 1) {
        used = (size_t)(usedSamplesRatio * (double)n);
        if (used < 1) used = 1;
    }
    double maxMag = 0;
    for (size_t i = 0; i < used; i++) {
        double a = cabs(u[i]);
        if (a > maxMag) maxMag = a;
    }
    if (maxMag <= 0) maxMag = 1;
    double pmax = 20.0 * log10(maxMag);
    for (int i = 0; i < lutSize; i++) {
        if (lutStep > 0) {
            lutPower[i] = pmax - (double)(lutSize - 1 - i) * lutStep;
        } else {
            lutPower[i] = 20.0 * log10(maxMag * (double)(i + 1) / (double)lutSize);
        }
    }
    cplx *num = calloc((size_t)lutSize, sizeof(cplx));
    double *den = calloc((size_t)lutSize, sizeof(double));
    if (num == NULL || den == NULL) {
        free(num); free(den);
        for (int i = 0; i < lutSize; i++) { lutGain[i] = 0; lutPhase[i] = 0; }
        return;
    }
    for (size_t s = 0; s < used; s++) {
        double a2 = creal(u[s] * conj(u[s]));
        if (a2 <= 0) continue;
        double p = 10.0 * log10(a2);
        /* nearest bin */
        int lo = 0, hi = lutSize - 1;
        while (hi - lo > 1) {
            int mid = (lo + hi) / 2;
            if (lutPower[mid] <= p) lo = mid; else hi = mid;
        }
        int bin = (fabs(p - lutPower[lo]) <= fabs(p - lutPower[hi])) ? lo : hi;
        num[bin] += d[s] * conj(u[s]);
        den[bin] += a2;
    }
    int filled = 0;
    for (int i = 0; i < lutSize; i++) {
        if (den[i] > 0 && cabs(num[i]) > 0) {
            cplx h = num[i] / den[i];
            lutGain[i] = 20.0 * log10(cabs(h));
            lutPhase[i] = carg(h) * 180.0 / M_PI;
            filled = 1;
        } else {
            lutGain[i] = NAN;
            lutPhase[i] = NAN;
        }
    }
    if (!filled) {
        for (int i = 0; i < lutSize; i++) { lutGain[i] = 0; lutPhase[i] = 0; }
    } else {
        /* unwrap the phase over the filled bins, then fill the empty ones by interpolation / holding the ends */
        double prev = NAN;
        for (int i = 0; i < lutSize; i++) {
            if (isnan(lutPhase[i])) continue;
            if (!isnan(prev)) {
                while (lutPhase[i] - prev > 180) lutPhase[i] -= 360;
                while (lutPhase[i] - prev < -180) lutPhase[i] += 360;
            }
            prev = lutPhase[i];
        }
        for (int i = 0; i < lutSize; i++) {
            if (!isnan(lutGain[i])) continue;
            int l = i - 1, r = i + 1;
            while (l >= 0 && isnan(lutGain[l])) l--;
            while (r < lutSize && isnan(lutGain[r])) r++;
            if (l < 0) { lutGain[i] = lutGain[r]; lutPhase[i] = lutPhase[r]; }
            else if (r >= lutSize) { lutGain[i] = lutGain[l]; lutPhase[i] = lutPhase[l]; }
            else {
                double f = (lutPower[i] - lutPower[l]) / (lutPower[r] - lutPower[l]);
                lutGain[i] = lutGain[l] + f * (lutGain[r] - lutGain[l]);
                lutPhase[i] = lutPhase[l] + f * (lutPhase[r] - lutPhase[l]);
            }
        }
    }
    free(num);
    free(den);
}

static cplx lut_apply(cplx x, const double *lutPower, const double *lutGain, const double *lutPhase, int lutSize)
{
    double a2 = creal(x * conj(x));
    if (a2 <= 0) {
        return 0;
    }
    double p = 10.0 * log10(a2), g, ph;
    if (p <= lutPower[0]) {
        g = lutGain[0]; ph = lutPhase[0];
    } else if (p >= lutPower[lutSize - 1]) {
        g = lutGain[lutSize - 1]; ph = lutPhase[lutSize - 1];
    } else {
        int lo = 0, hi = lutSize - 1;
        while (hi - lo > 1) {
            int mid = (lo + hi) / 2;
            if (lutPower[mid] <= p) lo = mid; else hi = mid;
        }
        double span = lutPower[hi] - lutPower[lo];
        double f = span > 0 ? (p - lutPower[lo]) / span : 0;
        g = lutGain[lo] + f * (lutGain[hi] - lutGain[lo]);
        ph = lutPhase[lo] + f * (lutPhase[hi] - lutPhase[lo]);
    }
    double ang = ph * M_PI / 180.0;
    return x * pow(10.0, g / 20.0) * (cos(ang) + I * sin(ang));
}

/* ---------- least squares ---------- */

/* Solves min |A c - b| for A (rows x cols, column-major, overwritten), b (max(rows, cols), overwritten; the solution
 * is in its first cols entries). algorithm 0: QR (zgels, falling back to SVD when A is rank deficient);
 * 1: SVD (zgelsd, minimum norm, singular values below 1e-12 of the largest dropped). Columns are scaled to unit norm
 * first. Returns the LAPACK info. */
static int least_squares(cplx *A, cplx *b, int rows, int cols, int algorithm)
{
    double *norms = malloc(sizeof(double) * (size_t)cols);
    if (norms == NULL) return -1;
    for (int j = 0; j < cols; j++) {
        double s = 0;
        for (int i = 0; i < rows; i++) {
            cplx v = A[(size_t)j * rows + i];
            s += creal(v * conj(v));
        }
        norms[j] = s > 0 ? sqrt(s) : 1.0;
        for (int i = 0; i < rows; i++) {
            A[(size_t)j * rows + i] /= norms[j];
        }
    }
    int ldb = rows > cols ? rows : cols;
    int info;
    if (algorithm == 0) {
        cplx *A2 = malloc(sizeof(cplx) * (size_t)rows * cols);
        cplx *b2 = malloc(sizeof(cplx) * (size_t)ldb);
        if (A2 == NULL || b2 == NULL) { free(A2); free(b2); free(norms); return -1; }
        memcpy(A2, A, sizeof(cplx) * (size_t)rows * cols);
        memcpy(b2, b, sizeof(cplx) * (size_t)ldb);
        info = LAPACKE_zgels(LAPACK_COL_MAJOR, 'N', rows, cols, 1, A2, rows, b2, ldb);
        if (info == 0) {
            memcpy(b, b2, sizeof(cplx) * (size_t)ldb);
        }
        free(A2);
        free(b2);
        if (info > 0) {
            algorithm = 1; /* rank deficient: minimum norm solution by SVD */
        }
    }
    if (algorithm != 0) {
        int mn = rows < cols ? rows : cols;
        double *sv = malloc(sizeof(double) * (size_t)(mn > 0 ? mn : 1));
        lapack_int rank = 0;
        if (sv == NULL) { free(norms); return -1; }
        info = LAPACKE_zgelsd(LAPACK_COL_MAJOR, rows, cols, 1, A, rows, b, ldb, sv, 1e-12, &rank);
        free(sv);
    }
    if (info == 0) {
        for (int j = 0; j < cols; j++) {
            b[j] /= norms[j];
        }
    }
    free(norms);
    return info;
}

/* ---------- entry points ---------- */

void getCoefLen(int *CoefLength, int ModelType, int MemoryOrder, int NonlinearOrder, int CrossTermOrder,
                int NonlinearOrderSelection)
{
    if (CoefLength != NULL) {
        *CoefLength = model_terms(ModelType, MemoryOrder, NonlinearOrder, CrossTermOrder, NonlinearOrderSelection, NULL);
    }
}

static void copy_out(const cplx *v, double *re, double *im, size_t offset, size_t count)
{
    for (size_t i = 0; i < count; i++) {
        if (re != NULL) re[i] = creal(v[offset + i]);
        if (im != NULL) im[i] = cimag(v[offset + i]);
    }
}

void DPD_ModelExtraction(double *Input1_I, double *Input1_Q, double *Input2_I, double *Input2_Q,
                         double *Coef_I, double *Coef_Q,
                         double *Scaled_Input1_I, double *Scaled_Input1_Q,
                         double *Shifted_Input2_I, double *Shifted_Input2_Q,
                         double *Scaled_Input1_Piece_I, double *Scaled_Input1_Piece_Q,
                         double *Shifted_Input2_Piece_I, double *Shifted_Input2_Piece_Q,
                         double *LUT_Power, double *LUT_Gain, double *LUT_Phase,
                         int DisableModelExtraction, int ModelType, int ModelIdentificationAlgorithm,
                         int MemoryOrder, int NonlinearOrder, int CrossTermOrder, int NumOfInputSamples,
                         double Threshold, int NonlinearOrderSelection, int PowerBackoff,
                         int LUTSize, double LUTStep, double UsedSamplesRatio)
{
    if (NumOfInputSamples <= 0 || Input1_I == NULL || Input1_Q == NULL || Input2_I == NULL || Input2_Q == NULL) {
        return;
    }
    size_t n = (size_t)NumOfInputSamples;
    size_t rowsPiece = n / 2; /* the C# callers size the piece arrays numRows_C = N / 2 */
    int M = MemoryOrder < 0 ? 0 : MemoryOrder;
    int P = model_terms(ModelType, M, NonlinearOrder, CrossTermOrder, NonlinearOrderSelection, NULL);

    cplx *y = malloc(sizeof(cplx) * n);  /* captured (PA output) */
    cplx *x = malloc(sizeof(cplx) * n);  /* reference (PA input) */
    cplx *xs = malloc(sizeof(cplx) * n); /* shifted reference */
    cplx *u = malloc(sizeof(cplx) * n);  /* scaled capture */
    if (y == NULL || x == NULL || xs == NULL || u == NULL) {
        free(y); free(x); free(xs); free(u);
        return;
    }
    for (size_t i = 0; i < n; i++) {
        y[i] = Input1_I[i] + I * Input1_Q[i];
        x[i] = Input2_I[i] + I * Input2_Q[i];
    }

    if (DisableModelExtraction == 2) {
        /* bypass: signals handed back as they are, identity model */
        memcpy(u, y, sizeof(cplx) * n);
        memcpy(xs, x, sizeof(cplx) * n);
        for (int j = 0; j < P; j++) {
            if (Coef_I != NULL) Coef_I[j] = (j == 0) ? 1.0 : 0.0;
            if (Coef_Q != NULL) Coef_Q[j] = 0.0;
        }
    } else {
        double tau;
        if (fine_align(y, x, n, xs, &tau) != 0) {
            memcpy(xs, x, sizeof(cplx) * n);
        }
        double g = power_gain(xs, y, n, PowerBackoff, Threshold);
        for (size_t i = 0; i < n; i++) {
            u[i] = y[i] / g;
        }
    }
    copy_out(u, Scaled_Input1_I, Scaled_Input1_Q, 0, n);
    copy_out(xs, Shifted_Input2_I, Shifted_Input2_Q, 0, n);

    /* rows of the fit: N/2 samples from the middle (away from the ends of the circular alignment), at least M in */
    size_t s0 = (n - rowsPiece) / 2;
    if (s0 < (size_t)M) s0 = (size_t)M;
    size_t rows = rowsPiece;
    if (s0 + rows > n) rows = s0 < n ? n - s0 : 0;
    copy_out(u, Scaled_Input1_Piece_I, Scaled_Input1_Piece_Q, s0, rows);
    copy_out(xs, Shifted_Input2_Piece_I, Shifted_Input2_Piece_Q, s0, rows);

    if (DisableModelExtraction == 0) {
        if (ModelType == 2 && LUTSize > 0 && LUT_Power != NULL && LUT_Gain != NULL && LUT_Phase != NULL) {
            lut_extract(u, xs, n, LUT_Power, LUT_Gain, LUT_Phase, LUTSize, LUTStep, UsedSamplesRatio);
        }
        if (P > 0 && rows > 0 && Coef_I != NULL && Coef_Q != NULL) {
            term_t *terms = malloc(sizeof(term_t) * (size_t)P);
            double *mag = malloc(sizeof(double) * n);
            size_t ldb = rows > (size_t)P ? rows : (size_t)P;
            cplx *A = malloc(sizeof(cplx) * rows * (size_t)P);
            cplx *b = calloc(ldb, sizeof(cplx));
            if (terms != NULL && mag != NULL && A != NULL && b != NULL) {
                model_terms(ModelType, M, NonlinearOrder, CrossTermOrder, NonlinearOrderSelection, terms);
                for (size_t i = 0; i < n; i++) {
                    mag[i] = cabs(u[i]);
                }
                for (int j = 0; j < P; j++) {
                    for (size_t i = 0; i < rows; i++) {
                        A[(size_t)j * rows + i] = basis_value(u, mag, 0, (long)(s0 + i), &terms[j]);
                    }
                }
                for (size_t i = 0; i < rows; i++) {
                    b[i] = xs[s0 + i];
                }
                int algorithm = ModelIdentificationAlgorithm == 1 ? 1 : 0;
                int info = least_squares(A, b, (int)rows, P, algorithm);
                for (int j = 0; j < P; j++) {
                    Coef_I[j] = info == 0 ? creal(b[j]) : (j == 0 ? 1.0 : 0.0);
                    Coef_Q[j] = info == 0 ? cimag(b[j]) : 0.0;
                }
            }
            free(terms);
            free(mag);
            free(A);
            free(b);
        }
    }
    free(y);
    free(x);
    free(xs);
    free(u);
}

void DPD_PreDistortion(double *DPD_Output_I, double *DPD_Output_Q,
                       double *DPD_Input_I, double *DPD_Input_Q,
                       double *PastSignal_I, double *PastSignal_Q,
                       double *DPD_Coef_I, double *DPD_Coef_Q,
                       double *LUT_Power, double *LUT_Gain, double *LUT_Phase,
                       int ModelType, int MemoryOrder, int NonlinearOrder, int CrossTermOrder,
                       int BlockDPD, int LUTSize, int NumOfInputSamples, int NonlinearOrderSelection)
{
    if (NumOfInputSamples <= 0 || DPD_Output_I == NULL || DPD_Output_Q == NULL || DPD_Input_I == NULL
        || DPD_Input_Q == NULL) {
        return;
    }
    long n = NumOfInputSamples;

    if (ModelType == 2 && LUTSize > 0 && LUT_Power != NULL && LUT_Gain != NULL && LUT_Phase != NULL) {
        for (long i = 0; i < n; i++) {
            cplx z = lut_apply(DPD_Input_I[i] + I * DPD_Input_Q[i], LUT_Power, LUT_Gain, LUT_Phase, LUTSize);
            DPD_Output_I[i] = creal(z);
            DPD_Output_Q[i] = cimag(z);
        }
        return;
    }

    int M = MemoryOrder < 0 ? 0 : MemoryOrder;
    int P = model_terms(ModelType, M, NonlinearOrder, CrossTermOrder, NonlinearOrderSelection, NULL);
    if (P <= 0 || DPD_Coef_I == NULL || DPD_Coef_Q == NULL) {
        memcpy(DPD_Output_I, DPD_Input_I, sizeof(double) * (size_t)n);
        memcpy(DPD_Output_Q, DPD_Input_Q, sizeof(double) * (size_t)n);
        return;
    }
    int usePast = !BlockDPD && PastSignal_I != NULL && PastSignal_Q != NULL;
    long H = M;
    term_t *terms = malloc(sizeof(term_t) * (size_t)P);
    cplx *coef = malloc(sizeof(cplx) * (size_t)P);
    cplx *ext = malloc(sizeof(cplx) * (size_t)(n + H));
    double *mag = malloc(sizeof(double) * (size_t)(n + H));
    if (terms == NULL || coef == NULL || ext == NULL || mag == NULL) {
        free(terms); free(coef); free(ext); free(mag);
        return;
    }
    model_terms(ModelType, M, NonlinearOrder, CrossTermOrder, NonlinearOrderSelection, terms);
    for (int j = 0; j < P; j++) {
        coef[j] = DPD_Coef_I[j] + I * DPD_Coef_Q[j];
    }
    /* history: zeros for block DPD; otherwise PastSignal[0..M-1], oldest first (PastSignal[M-1] = x[-1]) */
    for (long i = 0; i < H; i++) {
        ext[i] = usePast ? PastSignal_I[i] + I * PastSignal_Q[i] : 0;
    }
    for (long i = 0; i < n; i++) {
        ext[H + i] = DPD_Input_I[i] + I * DPD_Input_Q[i];
    }
    for (long i = 0; i < n + H; i++) {
        mag[i] = cabs(ext[i]);
    }
    for (long i = 0; i < n; i++) {
        cplx acc = 0;
        for (int j = 0; j < P; j++) {
            acc += coef[j] * basis_value(ext, mag, H, i, &terms[j]);
        }
        DPD_Output_I[i] = creal(acc);
        DPD_Output_Q[i] = cimag(acc);
    }
    if (usePast) {
        for (long i = 0; i < H; i++) {
            cplx v = ext[n + i]; /* the last M samples of ext = history for the next call */
            PastSignal_I[i] = creal(v);
            PastSignal_Q[i] = cimag(v);
        }
    }
    free(terms);
    free(coef);
    free(ext);
    free(mag);
}
