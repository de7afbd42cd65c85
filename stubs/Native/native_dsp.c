/* Stand-in helper for IntelMKLWrapper.dll (the Intel MKL based DPD / sync / CFR library of Signal Studio PA Test):
 * the complex FFT that MKL's DFTI gave the original (radix-2 for powers of two, Bluestein's chirp-z for any other
 * length), the Bessel I0 for Kaiser windows, and the error-message buffer handed back through `out IntPtr errMsg`.
 * Not Intel MKL: plain C. */
#include "native_dsp.h"

#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif

static int is_pow2(size_t n)
{
    return n != 0 && (n & (n - 1)) == 0;
}

/* Iterative radix-2 FFT, n a power of two. */
static int fft_pow2(cplx *a, size_t n, int inverse)
{
    if (n <= 1) {
        return 0;
    }
    cplx *tw = malloc(sizeof(cplx) * (n / 2));
    if (tw == NULL) {
        return -1;
    }
    double sign = inverse ? 1.0 : -1.0;
    for (size_t k = 0; k < n / 2; k++) {
        double ang = sign * 2.0 * M_PI * (double)k / (double)n;
        tw[k] = cos(ang) + I * sin(ang);
    }
    for (size_t i = 1, j = 0; i < n; i++) {
        size_t bit = n >> 1;
        for (; j & bit; bit >>= 1) {
            j ^= bit;
        }
        j ^= bit;
        if (i < j) {
            cplx t = a[i];
            a[i] = a[j];
            a[j] = t;
        }
    }
    for (size_t len = 2; len <= n; len <<= 1) {
        size_t half = len / 2;
        size_t step = n / len;
        for (size_t i = 0; i < n; i += len) {
            for (size_t j = 0; j < half; j++) {
                cplx u = a[i + j];
                cplx v = a[i + j + half] * tw[j * step];
                a[i + j] = u + v;
                a[i + j + half] = u - v;
            }
        }
    }
    free(tw);
    return 0;
}

/* Bluestein: X[k] = w[k] * sum_j (x[j] w[j]) conj(w[k-j]), w[j] = e^(-+i pi j^2 / n), as a circular convolution of
 * power-of-two length. */
static int fft_bluestein(cplx *x, size_t n, int inverse)
{
    size_t m = 1;
    while (m < 2 * n - 1) {
        m <<= 1;
    }
    cplx *w = malloc(sizeof(cplx) * n);
    cplx *a = calloc(m, sizeof(cplx));
    cplx *b = calloc(m, sizeof(cplx));
    if (w == NULL || a == NULL || b == NULL) {
        free(w);
        free(a);
        free(b);
        return -1;
    }
    double sign = inverse ? 1.0 : -1.0;
    uint64_t twoN = 2 * (uint64_t)n;
    for (size_t k = 0; k < n; k++) {
        uint64_t idx = ((uint64_t)k * (uint64_t)k) % twoN; /* keeps the angle exact for long inputs */
        double ang = sign * M_PI * (double)idx / (double)n;
        w[k] = cos(ang) + I * sin(ang);
        a[k] = x[k] * w[k];
    }
    b[0] = conj(w[0]);
    for (size_t k = 1; k < n; k++) {
        b[k] = conj(w[k]);
        b[m - k] = conj(w[k]);
    }
    int rc = fft_pow2(a, m, 0);
    if (rc == 0) rc = fft_pow2(b, m, 0);
    if (rc == 0) {
        for (size_t k = 0; k < m; k++) {
            a[k] *= b[k];
        }
        rc = fft_pow2(a, m, 1);
    }
    if (rc == 0) {
        double scale = 1.0 / (double)m;
        for (size_t k = 0; k < n; k++) {
            x[k] = a[k] * scale * w[k];
        }
    }
    free(w);
    free(a);
    free(b);
    return rc;
}

int dsp_dft(cplx *x, size_t n, int inverse)
{
    if (n <= 1) {
        return 0;
    }
    return is_pow2(n) ? fft_pow2(x, n, inverse) : fft_bluestein(x, n, inverse);
}

double dsp_bessel_i0(double x)
{
    /* power series sum ((x/2)^k / k!)^2; converges quickly for the betas used by windows (< 50) */
    double sum = 1.0, term = 1.0, half = x / 2.0;
    for (int k = 1; k < 500; k++) {
        term *= half / k;
        double t2 = term * term;
        sum += t2;
        if (t2 < sum * 1e-17) {
            break;
        }
    }
    return sum;
}

static __thread char error_buffer[512];
static char empty_message[] = "";

void dsp_set_error(char **errMsg, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(error_buffer, sizeof error_buffer, format, args);
    va_end(args);
    if (errMsg != NULL) {
        *errMsg = error_buffer;
    }
}

void dsp_clear_error(char **errMsg)
{
    if (errMsg != NULL) {
        *errMsg = empty_message;
    }
}
