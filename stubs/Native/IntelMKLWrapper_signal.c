/* Stand-in for IntelMKLWrapper.dll, the Intel MKL based native DPD library of Signal Studio PA Test:
 * its signal entry points RawSync, CalNMSE and CFR_SAS, as declared by SignalStudio.PATest.Engine.DpdNativeMethods
 * (004) and PAEAnalyzer.HardWare.FineSyncAlg.DpdNativeMethods (003). Not the Keysight library: a replacement written
 * from its callers (CalNMSEAlg, PeakWindowingAlg, WaveformSync / RawSyncAlg).
 * Each returns a C BOOL (non-zero on success) and points `errMsg` at a message (empty on success) that the callers
 * read with Marshal.PtrToStringAnsi and do not free. */
#include "native_dsp.h"

#include <math.h>
#include <stdlib.h>
#include <string.h>

/* RawSync: integer-sample alignment of the PA output to the PA input by cross-correlation.
 *   r[l] = sum_n PA_Out[n + l] conj(PA_In[n]) (linear, zero padded), searched over |l| <= S, where
 *   S = SearchLength when 0 < SearchLength <= (N-1)/2, else (N-1)/2.
 *   Index = the lag l of the largest |r[l]|: PA_Out[n + Index] matches PA_In[n] (WaveformSync.RawSync's convention).
 *   Corr[S + l] = |r[l]| / sqrt(E_out E_in) for l = -S..S (2S+1 <= N values, so an N-long buffer always fits).
 *   Sync_PAIn[n] = PA_In[n + max(0, -Index)], Sync_PAOut[n] = PA_Out[n + max(0, Index)] for n < N - |Index|,
 *   zero after. BypassSync: Index 0, the signals copied as they are. */
int RawSync(char **errMsg,
            double *Sync_PAIn_I, double *Sync_PAIn_Q, double *Sync_PAOut_I, double *Sync_PAOut_Q,
            int *Index, double *Corr,
            double *PA_In_I, double *PA_In_Q, double *PA_Out_I, double *PA_Out_Q,
            int BypassSync, int NumOfInputSamples, int SearchLength)
{
    if (Index != NULL) *Index = 0;
    if (NumOfInputSamples <= 0) {
        dsp_set_error(errMsg, "RawSync: NumOfInputSamples must be positive (was %d).", NumOfInputSamples);
        return 0;
    }
    if (PA_In_I == NULL || PA_In_Q == NULL || PA_Out_I == NULL || PA_Out_Q == NULL) {
        dsp_set_error(errMsg, "RawSync: an input signal is missing.");
        return 0;
    }
    size_t n = (size_t)NumOfInputSamples;
    long S = (long)(n - 1) / 2;
    if (SearchLength > 0 && SearchLength < S) S = SearchLength;
    long lag = 0;

    if (!BypassSync && n > 1) {
        size_t m = 1;
        while (m < 2 * n) m <<= 1;
        cplx *A = calloc(m, sizeof(cplx));
        cplx *B = calloc(m, sizeof(cplx));
        if (A == NULL || B == NULL) {
            free(A); free(B);
            dsp_set_error(errMsg, "RawSync: out of memory.");
            return 0;
        }
        double eo = 0, ei = 0;
        for (size_t i = 0; i < n; i++) {
            A[i] = PA_Out_I[i] + I * PA_Out_Q[i];
            B[i] = PA_In_I[i] + I * PA_In_Q[i];
            eo += creal(A[i] * conj(A[i]));
            ei += creal(B[i] * conj(B[i]));
        }
        if (dsp_dft(A, m, 0) != 0 || dsp_dft(B, m, 0) != 0) {
            free(A); free(B);
            dsp_set_error(errMsg, "RawSync: out of memory.");
            return 0;
        }
        for (size_t k = 0; k < m; k++) A[k] *= conj(B[k]);
        if (dsp_dft(A, m, 1) != 0) {
            free(A); free(B);
            dsp_set_error(errMsg, "RawSync: out of memory.");
            return 0;
        }
        double norm = (eo > 0 && ei > 0) ? 1.0 / (sqrt(eo * ei) * (double)m) : 0.0;
        double best = -1;
        for (long l = -S; l <= S; l++) {
            double v = cabs(A[l >= 0 ? (size_t)l : m - (size_t)(-l)]) * norm;
            if (Corr != NULL) Corr[S + l] = v;
            if (v > best) {
                best = v;
                lag = l;
            }
        }
        free(A);
        free(B);
    } else if (Corr != NULL) {
        for (long l = -S; l <= S; l++) Corr[S + l] = 0;
    }

    size_t shiftIn = lag < 0 ? (size_t)(-lag) : 0, shiftOut = lag > 0 ? (size_t)lag : 0;
    size_t valid = n - (size_t)(lag < 0 ? -lag : lag);
    for (size_t i = 0; i < n; i++) {
        int ok = i < valid;
        if (Sync_PAIn_I != NULL) Sync_PAIn_I[i] = ok ? PA_In_I[i + shiftIn] : 0;
        if (Sync_PAIn_Q != NULL) Sync_PAIn_Q[i] = ok ? PA_In_Q[i + shiftIn] : 0;
        if (Sync_PAOut_I != NULL) Sync_PAOut_I[i] = ok ? PA_Out_I[i + shiftOut] : 0;
        if (Sync_PAOut_Q != NULL) Sync_PAOut_Q[i] = ok ? PA_Out_Q[i + shiftOut] : 0;
    }
    if (Index != NULL) *Index = (int)lag;
    dsp_clear_error(errMsg);
    return 1;
}

/* CalNMSE: NMSE = 10 log10( sum |test - ref|^2 / sum |ref|^2 ) in dB (floored at -400 dB for identical signals). */
int CalNMSE(char **errMsg, double *NMSE,
            double *InTest_I, double *InTest_Q, double *InRef_I, double *InRef_Q, int NumOfInputSamples)
{
    if (NMSE != NULL) *NMSE = 0;
    if (NumOfInputSamples <= 0) {
        dsp_set_error(errMsg, "CalNMSE: NumOfInputSamples must be positive (was %d).", NumOfInputSamples);
        return 0;
    }
    if (InTest_I == NULL || InTest_Q == NULL || InRef_I == NULL || InRef_Q == NULL) {
        dsp_set_error(errMsg, "CalNMSE: an input signal is missing.");
        return 0;
    }
    double err = 0, ref = 0;
    for (int i = 0; i < NumOfInputSamples; i++) {
        double di = InTest_I[i] - InRef_I[i], dq = InTest_Q[i] - InRef_Q[i];
        err += di * di + dq * dq;
        ref += InRef_I[i] * InRef_I[i] + InRef_Q[i] * InRef_Q[i];
    }
    if (!(ref > 0)) {
        dsp_set_error(errMsg, "CalNMSE: the reference signal has no power.");
        return 0;
    }
    double ratio = err / ref;
    if (ratio < 1e-40) ratio = 1e-40;
    if (NMSE != NULL) *NMSE = 10.0 * log10(ratio);
    dsp_clear_error(errMsg);
    return 1;
}

/* CFR_SAS: crest factor reduction of one frame by iterated peak windowing.
 * Each iteration: A = sqrt(mean|y|^2 * 10^(threshold_dB/10)) (the target PAPR over the frame's current average
 * power); every local peak p of the excess c[n] = max(0, 1 - A/|y[n]|) gets a Kaiser window w (max_N samples long,
 * shape Beta, w = 1 at its centre); y[n] *= 1 - max(c[n], max_p c[p] w[n - p]). Stops after max_iter iterations or when no
 * sample is above A. max_N <= 1 is plain clipping. */
int CFR_SAS(char **errMsg, double *dataOut_I, double *dataOut_Q, double *dataIn_I, double *dataIn_Q,
            int lengthFrame, double threshold_dB, double Beta, int max_N, int max_iter)
{
    if (lengthFrame <= 0) {
        dsp_set_error(errMsg, "CFR_SAS: lengthFrame must be positive (was %d).", lengthFrame);
        return 0;
    }
    if (dataOut_I == NULL || dataOut_Q == NULL || dataIn_I == NULL || dataIn_Q == NULL) {
        dsp_set_error(errMsg, "CFR_SAS: a data array is missing.");
        return 0;
    }
    size_t n = (size_t)lengthFrame;
    int iterations = max_iter > 0 ? max_iter : 1;
    double L = max_N > 1 ? (max_N - 1) / 2.0 : 0.0;
    long h = (long)floor(L);
    double *w = malloc(sizeof(double) * (size_t)(h + 1));
    cplx *y = malloc(sizeof(cplx) * n);
    double *c = malloc(sizeof(double) * n);
    double *att = malloc(sizeof(double) * n);
    if (w == NULL || y == NULL || c == NULL || att == NULL) {
        free(w); free(y); free(c); free(att);
        dsp_set_error(errMsg, "CFR_SAS: out of memory.");
        return 0;
    }
    if (!(Beta >= 0)) Beta = 0;
    if (Beta > 700) Beta = 700; /* I0 stays finite */
    double i0b = dsp_bessel_i0(Beta);
    for (long d = 0; d <= h; d++) {
        double r = L > 0 ? (double)d / L : 0.0;
        double arg = 1.0 - r * r;
        w[d] = dsp_bessel_i0(Beta * sqrt(arg > 0 ? arg : 0)) / i0b;
    }
    for (size_t i = 0; i < n; i++) {
        y[i] = dataIn_I[i] + I * dataIn_Q[i];
    }
    double ratio = pow(10.0, threshold_dB / 10.0);
    for (int it = 0; it < iterations; it++) {
        double p = 0;
        for (size_t i = 0; i < n; i++) p += creal(y[i] * conj(y[i]));
        p /= (double)n;
        double A = sqrt(p * ratio);
        int any = 0;
        for (size_t i = 0; i < n; i++) {
            double a = cabs(y[i]);
            c[i] = (a > A * (1 + 1e-12) && a > 0) ? 1.0 - A / a : 0.0;
            att[i] = 0.0;
            if (c[i] > 0) any = 1;
        }
        if (!any || !(A > 0)) {
            break;
        }
        for (size_t i = 0; i < n; i++) {
            if (c[i] <= 0) continue;
            if (c[i] > att[i]) att[i] = c[i]; /* no sample stays above A */
            int peak = (i == 0 || c[i] >= c[i - 1]) && (i + 1 == n || c[i] > c[i + 1]);
            if (!peak) continue;
            long lo = (long)i - h, hi = (long)i + h;
            if (lo < 0) lo = 0;
            if (hi > (long)n - 1) hi = (long)n - 1;
            for (long j = lo; j <= hi; j++) {
                long d = j > (long)i ? j - (long)i : (long)i - j;
                double v = c[i] * w[d];
                if (v > att[j]) att[j] = v;
            }
        }
        for (size_t i = 0; i < n; i++) {
            y[i] *= 1.0 - att[i];
        }
    }
    for (size_t i = 0; i < n; i++) {
        dataOut_I[i] = creal(y[i]);
        dataOut_Q[i] = cimag(y[i]);
    }
    free(w);
    free(y);
    free(c);
    free(att);
    dsp_clear_error(errMsg);
    return 1;
}
