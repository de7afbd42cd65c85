/* Stand-in helper for IntelMKLWrapper.dll (the Intel MKL based DPD / sync / CFR library of Signal Studio PA Test):
 * the complex FFT (radix-2, and Bluestein for any length) and small helpers that the stand-in entry points share.
 * Not Intel MKL: plain C. */
#ifndef SIGNALSTUDIO_NATIVE_DSP_H
#define SIGNALSTUDIO_NATIVE_DSP_H

#include <complex.h>
#include <stddef.h>

typedef double complex cplx;

/* shared inside libIntelMKLWrapper.so only: not exported */
#pragma GCC visibility push(hidden)

/* In-place DFT of any length n >= 1: X[k] = sum x[j] e^(-+2 pi i j k / n) (minus for forward, plus for inverse).
 * Unnormalized in both directions. Returns 0, or -1 when memory runs out. */
int dsp_dft(cplx *x, size_t n, int inverse);

/* Zeroth-order modified Bessel function of the first kind (for Kaiser windows). */
double dsp_bessel_i0(double x);

/* Sets *errMsg (when errMsg is not NULL) to a message that stays valid until the next call on this thread.
 * The C# callers read it with Marshal.PtrToStringAnsi and never free it. */
void dsp_set_error(char **errMsg, const char *format, ...);

/* Sets *errMsg to the empty string (no error). */
void dsp_clear_error(char **errMsg);

#pragma GCC visibility pop

#endif
