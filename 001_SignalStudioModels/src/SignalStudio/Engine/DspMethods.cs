/*
 * Builds filter taps for pulse shaping and transforms sampled waveforms. The filters are a
 * brick-wall sinc, root-raised-cosine, raised-cosine and Gaussian. The waveform methods cover
 * spectral interpolation, resampling to any length, cyclic delay, frequency-offset estimation and
 * correction, and block convolution. Each of the four tap generators finishes in Normalize, so its
 * taps come back with a sum of squares equal to osr. The waveform methods each run a forward DFT,
 * edit the bins (some first taper them with SmoothSpectrum) and take the inverse. Each call
 * creates its own Dft or DftFloatUnsafe, so no state is shared between calls.
 */
using System;

namespace SignalStudio.Engine {

    public class DspMethods {
        #region Static fields/values
        /// <summary>
        /// Span in symbols used by the symbol-based generators when the caller passes zero or a
        /// negative count; with osr 8 it yields (39 - 1) * 8 + 1 = 305 taps.
        /// </summary>
        private const int DEFAULT_SYMBOL_LENGTH = 39;
        #endregion

        public DspMethods() {
        }

        #region GetBrickFilter overload
        /// <summary>
        /// Samples fc * Sinc(fc * t) at offsets t measured from numTaps / 2 plus half a tap. For
        /// numTaps = 4, center = 2 and t runs -1.5, -0.5, 0.5, 1.5. The optional Hamming window
        /// uses the same offsets, and Normalize then scales the result by osr.
        /// </summary>
        public static double[] GetBrickFilter(double fc, int numTaps, int osr, bool applyWindow = false) {
            double[] filter = new double[numTaps];
            double center = numTaps / 2.0;
            for (int i = 0; i < filter.Length; ++i) {
                double t = i - center + 0.5;
                filter[i] = fc * Function.Sinc(fc * t);
            }

            if (applyWindow) {
                ApplyHamming(filter);
            }

            filter = Normalize(filter, osr);
            return filter;
        }

        /// <summary>
        /// Multiplies in place by 0.54 + 0.46 cos(2πt/n), using the same half-tap offsets as
        /// GetBrickFilter so the weight peaks at the array midpoint and falls toward 0.08 at the
        /// ends as n grows.
        /// </summary>
        public static void ApplyHamming(double[] taps) {
            double n = taps.Length;
            double center = n / 2.0;
            for (int i = 0; i < taps.Length; ++i) {
                double t = i - center + 0.5;
                taps[i] *= 0.54 + 0.46 * Math.Cos(2.0 * Math.PI * t / n);
            }
        }
        #endregion

        #region GetRNYQFilter overload
        /// <summary>
        /// Root-raised-cosine taps for roll-off alpha, spanning symbol symbols at osr samples each.
        /// Time t is in symbols: k1 = 1/osr converts tap offsets, and k2 is the tap index taken as
        /// t = 0. For symbol 3 and osr 4 there are 9 taps, k2 = 4, and t runs from -1 to 1 in steps
        /// of 0.25.
        /// </summary>
        public static double[] GetRNYQFilter(int osr, int symbol, double alpha, bool window) {
            double[] filter = null;

            // osr is a divisor in k1 and in Normalize, so zero or negative values are rejected
            // before anything is allocated.
            if (osr <= 0) {
                throw (new ArgumentOutOfRangeException("osr",
                    "Over sample rate cannot be less than 0."));
            }

            // A non-positive symbol count falls back to the default span instead of failing.
            if (symbol <= 0) {
                symbol = DEFAULT_SYMBOL_LENGTH;
            }

            int numTaps = (symbol - 1) * osr + 1;
            filter = new double[numTaps];
            int center = numTaps >> 1;
            const double quarterPi = 0.7853981633974483;
            double k1 = 1.0 / osr;
            // When symbol is even the zero-time point sits half a tap below numTaps >> 1.
            double k2 = center + ((symbol & 1) == 0 ? -0.5 : 0.0);
            double t;
            double PiAT;

            // Alfa1 and Alfa2 are the (1 ± alpha) frequency factors. Zeros = 4·alpha, so the
            // general denominator 1 - (4αt)² vanishes at |t| = 1/(4α), which is stored as x.
            double Alfa1 = 1.0 + alpha,
                Alfa2 = 1.0 - alpha,
                Zeros = alpha * 4.0;

            // A roll-off below 1e-10 is treated as zero and the else branch builds a plain sinc,
            // so 1 / Zeros is never computed for it.
            if (alpha > 1.0e-10) {
                double a, t2;
                double x = 1.0 / Zeros;
                for (int i = 0; i < numTaps; ++i) {
                    t = (i - k2) * k1;
                    double tAbs = Math.Abs(t);
                    double dTabs = Math.Abs(tAbs - x);
                    // At t ≈ 0 the general formula is 0/0, so a series-based expression stands in
                    // for it.
                    if (tAbs < 1.0e-06) {
                        PiAT = Math.PI * t;
                        t2 = Zeros * t;
                        filter[i] = 4.0 * alpha / Math.PI *
                            (quarterPi * (1.0 / alpha - 1.0) *
                            (1.0 - PiAT * Alfa2 * (PiAT * Alfa2) / 6.0) +
                            Math.Cos(PiAT * Alfa1)) / (1.0 - t2 * t2);
                    } else if (dTabs < 1.0e-06) {
                        // At |t| ≈ 1/(4α) the denominator 1 - (4αt)² is zero. This branch uses a
                        // closed form at that point plus a first-order term in (|t| - x).
                        double sinX = Math.Sin(Math.PI * x),
                            cosX = Math.Cos(Math.PI * x);

                        filter[i] = alpha * Math.Sqrt(0.5) *
                            ((1.0 + 2.0 / Math.PI) * sinX +
                            (1.0 - 2.0 / Math.PI) * cosX +
                            ((2.0 - Zeros - Math.PI - 12.0 * alpha / Math.PI) * sinX +
                            (2.0 - Zeros + Math.PI + 12.0 * alpha / Math.PI) * cosX) *
                            (Math.Abs(t) - x));
                    } else {
                        // General case: (4αt·cos(πt(1+α)) + sin(πt(1-α))) / (πt(1 - (4αt)²)). With
                        // α = 0.5 and t = 1, Zeros·t = 2, so the denominator is π·(1 - 4) = -3π.
                        PiAT = Math.PI * t;
                        t2 = Zeros * t;
                        filter[i] = (t2 * Math.Cos(PiAT * Alfa1) + Math.Sin(PiAT * Alfa2)) / (PiAT * (1.0 - t2 * t2));
                    }
                }
            } else {
                // With no roll-off the pulse is sin(πt)/(πt), set to exactly 1 within 1e-6 of the
                // center.
                for (int i = 0; i < numTaps; ++i) {
                    t = (i - k2) * k1;
                    PiAT = Math.PI * t;
                    if (Math.Abs(t) < 1.0e-06) {
                        filter[i] = 1.0;
                    } else {
                        filter[i] = Math.Sin(PiAT) / PiAT;
                    }
                }
            }

            if (window) {
                // The Hamming weight uses t in taps from k2 rather than in symbols, and o spreads
                // ±π over the half-length. For 9 taps o = π/4, so the edge taps at t = ±4 get 0.54
                // - 0.46 = 0.08. An even tap count adds 0.5 to the half-length.
                double o = Math.PI / ((numTaps >> 1) - ((numTaps & 1) == 0 ? -0.5 : 0));
                for (int i = 0; i < numTaps; ++i) {
                    t = i - k2;
                    filter[i] *= 0.54 + 0.46 * Math.Cos(o * t);
                }
            }

            // Normalizing last makes the energy scaling include the window's effect.
            filter = Normalize(filter, osr);
            return filter;
        }

        /// <summary>
        /// Raised-cosine taps on the same grid and with the same optional window as GetRNYQFilter:
        /// sin(πt)·cos(παt) / (πt(1 - (2αt)²)), with t in symbols.
        /// </summary>
        public static double[] GetNYQFilter(int osr, int symbol, double alpha,
                                            bool window) {
            double[] filter = null;

            if (osr <= 0) {
                throw (new ArgumentOutOfRangeException("osr",
                    "Over sample rate cannot be less than 0."));
            }

            if (symbol <= 0) {
                symbol = DEFAULT_SYMBOL_LENGTH;
            }

            int numTaps = (symbol - 1) * osr + 1;
            filter = new double[numTaps];
            int center = numTaps >> 1;
            double o1 = Math.PI * alpha,
                o2 = alpha * 2.0,
                k, t, PiAT, Tx;

            // x = 1/(2α) is where 1 - (2αt)² vanishes. For α ≤ 1e-10 it is set to 0, so the pole
            // test can only match near t = 0, which the first branch already takes.
            double x = (alpha > 1.0e-10) ? 1.0 / o2 : 0.0;
            double k1 = 1.0 / osr;
            double k2 = center + ((symbol & 1) == 0 ? -0.5 : 0.0);

            for (int i = 0; i < numTaps; ++i) {
                k = (i - k2) * k1;
                PiAT = Math.PI * k;
                Tx = o2 * k;
                double kAbs = Math.Abs(k);
                double dKabs = Math.Abs(kAbs - x);
                // Near t = 0, sinc is replaced by its Taylor start 1 - (πt)²/6 and the cosine
                // factor is taken as 1.
                if (kAbs < 1.0e-06) {
                    filter[i] = 1.0 - PiAT * PiAT / 6.0;
                } else if (dKabs < 1.0e-06) {
                    // At the pole |αt| = 0.5, so the second factor is π/4, the limit of the cosine
                    // term over 1 - (2αt)².
                    filter[i] = (Math.Sin(PiAT) / PiAT) * (Math.PI / 4.0 * (1.5 - Math.Abs(alpha * k)));
                } else {
                    filter[i] = Math.Sin(PiAT) * Math.Cos(o1 * k) / (PiAT * (1.0 - Tx * Tx));
                }
            }

            if (window) {
                double o = Math.PI / ((numTaps >> 1) - ((numTaps & 1) == 0 ? -0.5 : 0));
                for (int i = 0; i < numTaps; ++i) {
                    k = i - k2;
                    filter[i] *= 0.54 + 0.46 * Math.Cos(o * k);
                }
            }

            filter = Normalize(filter, osr);
            return filter;
        }
        #endregion

        /// <summary>
        /// Gaussian taps exp(-2π²·BT²·t²/ln 2), with t in symbols on the same grid as the Nyquist
        /// filters, then windowed and normalized. With BT = 0.5 the exponent coefficient is about
        /// -7.12, so the tap one symbol from center is about 8e-4 before windowing.
        /// </summary>
        public static double[] GetGaussianFilter(int osr,
                                                 int symbol,
                                                 double BT) {
            double[] filter = null;

            if (osr <= 0) {
                throw (new ArgumentOutOfRangeException("osr",
                    "Over sample rate cannot be less than 0."));
            }

            if (symbol <= 0) {
                symbol = DEFAULT_SYMBOL_LENGTH;
            }

            int numTaps = (symbol - 1) * osr + 1;
            filter = new double[numTaps];
            int center = numTaps >> 1;

            double log2 = Math.Log(2.0);
            const double multiplier = Math.PI * Math.PI * 2.0;
            double k1 = 1.0 / osr;
            double k2 = center + ((symbol & 1) == 0 ? -0.5 : 0.0);

            double alpha = -multiplier * BT * BT / log2;

            for (int i = 0; i < numTaps; ++i) {
                double t = (i - k2) * k1;
                filter[i] = Math.Exp(alpha * t * t);
            }

            // Here the Hamming window is applied in every case; there is no flag to turn it off.
            double o = Math.PI / ((numTaps >> 1) - ((numTaps & 1) == 0 ? -0.5 : 0));
            for (int i = 0; i < numTaps; ++i) {
                double t = i - k2;
                filter[i] *= 0.54 + 0.46 * Math.Cos(o * t);
            }
            filter = Normalize(filter, osr);
            return filter;
        }

        /// <summary>
        /// Returns a new array scaled so the sum of squares equals osr: n = sqrt(Σx²/osr) and every
        /// tap is multiplied by 1/n. For taps [1, 1] and osr 2, n = 1 and the taps are unchanged. A
        /// null input comes back as null; an all-zero input yields NaN taps because 1/n is
        /// infinite.
        /// </summary>
        private static double[] Normalize(double[] input, int osr) {
            double n = 0.0;

            if (input == null) {
                return null;
            }

            int length = input.Length;
            for (int i = 0; i < length; ++i) {
                n += input[i] * input[i];
            }

            n = Math.Sqrt(n / osr);
            double t = 1 / n;
            double[] result = new double[length];

            for (int i = 0; i < length; ++i) {
                result[i] = input[i] * t;
            }

            return result;
        }

        #region Interpolate overloads
        #region complex float
        /// <summary>
        /// Upsamples by a possibly fractional osr by zero-padding the spectrum. The low and high
        /// halves of the input bins go to the two ends of a spectrum (int)(Length·osr) long, and
        /// osr is passed to InverseDFT. The length is truncated: 3 samples with osr 1.5 give 4.
        /// </summary>
        public static ComplexF[] Interpolate(ComplexF[] waveform, float osr,
            double normalizedBandwidthBeforeOversampling = -1) {
            if (osr < 1f) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            // A ratio of exactly 1 returns the caller's array itself, not a copy.
            if (osr == 1f) {
                return waveform;
            }

            DftFloatUnsafe dft = new DftFloatUnsafe();
            ComplexF[] fd = new ComplexF[waveform.Length];

            dft.ForwardDFT(waveform, fd, waveform.Length);

            // Tapering runs only for a positive bandwidth; the default -1 skips it.
            if (normalizedBandwidthBeforeOversampling > 0) {
                SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
            }

            ComplexF[] upsampleFd = new ComplexF[(int)(waveform.Length * osr)];
            // For length 6, i = 3: bins 0..2 go to the front and bins 3..5 to the last three
            // slots, leaving the middle zero.
            for (int i = waveform.Length >> 1, k = 0; k < i; ++k) {
                upsampleFd[k] = fd[k];
                upsampleFd[upsampleFd.Length - i + k] = fd[waveform.Length - i + k];
            }
            // For length 5 the loop copies bins 0, 1 and 3, 4; the middle bin 2 goes to index 2 of
            // the new spectrum, on the low side.
            if ((waveform.Length & 1) != 0) {
                upsampleFd[waveform.Length >> 1] = fd[waveform.Length >> 1];
            }

            ComplexF[] result = new ComplexF[upsampleFd.Length];

            dft.InverseDFT(upsampleFd, result, result.Length, osr);
            return result;
        }

        /// <summary>
        /// Same bin layout as the float overload, but the integer ratio makes the output exactly
        /// Length·osr long.
        /// </summary>
        public static ComplexF[] Interpolate(ComplexF[] waveform, int osr,
            double normalizedBandwidthBeforeOversampling = -1) {
            if (osr < 1) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            if (osr == 1) {
                return waveform;
            }

            DftFloatUnsafe dft = new DftFloatUnsafe();
            ComplexF[] fd = new ComplexF[waveform.Length];

            dft.ForwardDFT(waveform, fd, waveform.Length);

            if (normalizedBandwidthBeforeOversampling > 0) {
                SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
            }

            ComplexF[] upsampleFd = new ComplexF[waveform.Length * osr];
            for (int i = waveform.Length >> 1, k = 0; k < i; ++k) {
                upsampleFd[k] = fd[k];
                upsampleFd[upsampleFd.Length - i + k] = fd[waveform.Length - i + k];
            }
            if ((waveform.Length & 1) != 0) {
                upsampleFd[waveform.Length >> 1] = fd[waveform.Length >> 1];
            }

            ComplexF[] result = new ComplexF[upsampleFd.Length];

            dft.InverseDFT(upsampleFd, result, result.Length, osr);
            return result;
        }

        /// <summary>
        /// Tapers the spectrum in place with a linear ramp from preservedIndex =
        /// ceil(half·bandwidth) up to half, applied to bin i and its mirror length - 1 - i. For
        /// length 8 and bandwidth 0.5, half = 4 and preservedIndex = 2: bins 2 and 5 keep factor 1,
        /// and bins 3 and 4 get 0.5. A bandwidth of 1 or more leaves the loop empty.
        /// </summary>
        public static void SmoothSpectrum(ComplexF[] fd, double normalizedBandwidthBeforeOversampling) {
            int length = fd.Length;
            int halfLength = length >> 1;
            int preservedIndex = (int)Math.Ceiling(halfLength * normalizedBandwidthBeforeOversampling);

            for (int i = preservedIndex; i < halfLength; ++i) {
                float alpha = (float)(halfLength - i) / (float)(halfLength - preservedIndex);
                fd[i] *= alpha;
                fd[length - i - 1] *= alpha;
            }

            // For odd lengths the bin just past halfLength is then cleared; for length 7 that is
            // bin 4.
            if (length % 2 == 1) {
                fd[halfLength + 1] = ComplexF.Zero;
            }
        }
        #endregion

        #region complex double
        /// <summary>
        /// Double-precision form of the interpolation with the same bin layout. It has no early
        /// return for osr 1, so it always transforms and returns a new array.
        /// </summary>
        public static Complex[] Interpolate(Complex[] waveform, int osr,
            double normalizedBandwidthBeforeOversampling = -1) {
            if (osr < 1) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            Dft dft = new Dft();
            Complex[] fd = new Complex[waveform.Length];

            dft.ForwardDFT(waveform, fd, waveform.Length);

            if (normalizedBandwidthBeforeOversampling > 0) {
                SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
            }

            Complex[] upsampleFd = new Complex[waveform.Length * osr];
            for (int i = waveform.Length >> 1, k = 0; k < i; ++k) {
                upsampleFd[k] = fd[k];
                upsampleFd[upsampleFd.Length - i + k] = fd[waveform.Length - i + k];
            }
            if ((waveform.Length & 1) != 0) {
                upsampleFd[waveform.Length >> 1] = fd[waveform.Length >> 1];
            }

            Complex[] result = new Complex[upsampleFd.Length];

            dft.InverseDFT(upsampleFd, result, result.Length, osr);
            return result;
        }

        /// <summary>
        /// Double-precision form of the ComplexF SmoothSpectrum, with the same ramp and odd-length
        /// clearing.
        /// </summary>
        private static void SmoothSpectrum(Complex[] fd, double normalizedBandwidthBeforeOversampling) {
            int length = fd.Length;
            int halfLength = length >> 1;
            int preservedIndex = (int)Math.Ceiling(halfLength * normalizedBandwidthBeforeOversampling);

            for (int i = preservedIndex; i < halfLength; ++i) {
                double alpha = (double)(halfLength - i) / (double)(halfLength - preservedIndex);
                fd[i] *= alpha;
                fd[length - i - 1] *= alpha;
            }

            if (length % 2 == 1) {
                fd[halfLength + 1] = Complex.Zero;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Sample-and-hold upsampling: each marker byte is repeated osr times, so [1, 0] with osr 3
        /// becomes [1, 1, 1, 0, 0, 0].
        /// </summary>
        public static byte[] InterpolateMarker(byte[] marker, int osr) {
            byte[] oMarker = new byte[marker.Length * osr];
            for (int i = 0; i < marker.Length; ++i) {
                for (int j = 0; j < osr; ++j) {
                    oMarker[i * osr + j] = marker[i];
                }
            }
            return oMarker;
        }

        /// <summary>
        /// Nearest-neighbour resampling of marker bytes: output i takes input index floor(i·in/out
        /// + 0.5). For 4 inputs and 6 outputs, ni = 2/3 and the indices are 0, 1, 1, 2, 3, 3.
        /// </summary>
        public static void ResampleMarkers(byte[] input, byte[] output) {
            if (input == null) {
                throw (new ArgumentNullException("input"));
            }

            if (output == null) {
                throw (new ArgumentNullException("output"));
            }

            if (input.Length == 0) {
                throw new ArgumentOutOfRangeException("input");
            }

            if (output.Length == 0) {
                throw new ArgumentOutOfRangeException("output");
            }

            if (input.Length == output.Length) {
                Buffer.BlockCopy(input, 0, output, 0, input.Length);
            }
            double n = (double)output.Length / (double)input.Length,
                ni = 1.0 / n;

            for (int i = 0; i < output.Length; ++i) {
                // The clamp matters when upsampling by more than 2, where rounding can reach
                // input.Length for the last outputs.
                int k = (int)Math.Floor(i * ni + 0.5);
                if (k >= input.Length) {
                    k = input.Length - 1;
                }

                output[i] = input[k];
            }
        }

        #region Resample overload

        /// <summary>
        /// Resamples to output.Length by truncating or zero-padding the spectrum. The smaller of
        /// the two half-lengths of bins is copied from each end. For 8 inputs and 5 outputs,
        /// halfEither = 2: bins 0, 1 and 6, 7 land at 0, 1 and 3, 4, and output bin 2 stays zero.
        /// The out/in ratio is InverseDFT's fourth argument.
        /// </summary>
        public static void Resample(ComplexF[] waveform, ComplexF[] output,
            double normalizedBandwidthBeforeOversampling = -1) {
            // Equal lengths need no transform: the same array returns at once, and a different one
            // receives a plain copy.
            if (waveform.Length == output.Length) {
                if (ReferenceEquals(waveform, output)) {
                    return;
                }
                Array.Copy(waveform, output, output.Length);
                return;
            }

            DftFloatUnsafe dft = new DftFloatUnsafe();
            ComplexF[] fd = new ComplexF[waveform.Length];

            dft.ForwardDFT(waveform, fd, waveform.Length);

            // Tapering applies only when upsampling; when shrinking, the dropped bins already
            // narrow the band.
            if (output.Length > waveform.Length && normalizedBandwidthBeforeOversampling > 0) {
                SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
            }

            ComplexF[] upsampleFd = new ComplexF[output.Length];
            int half1 = waveform.Length >> 1;
            int half2 = upsampleFd.Length >> 1;
            int halfEither = Math.Min(half1, half2);
            for (int i = 0; i < halfEither; ++i) {
                upsampleFd[i] = fd[i];
                upsampleFd[upsampleFd.Length - halfEither + i] = fd[fd.Length - halfEither + i];
            }

            dft.InverseDFT(upsampleFd, output, output.Length, (float)output.Length / (float)waveform.Length);
        }

        /// <summary>
        /// Double-precision counterpart with the same bin mapping, taper rule and equal-length
        /// shortcut.
        /// </summary>
        public static void Resample(Complex[] waveform, Complex[] output,
            double normalizedBandwidthBeforeOversampling = -1) {
            if (waveform.Length == output.Length) {
                if (ReferenceEquals(waveform, output)) {
                    return;
                }
                Array.Copy(waveform, output, output.Length);
                return;
            }

            Dft dft = new Dft();
            Complex[] fd = new Complex[waveform.Length];

            dft.ForwardDFT(waveform, fd, waveform.Length);

            if (output.Length > waveform.Length && normalizedBandwidthBeforeOversampling > 0) {
                SmoothSpectrum(fd, normalizedBandwidthBeforeOversampling);
            }

            Complex[] upsampleFd = new Complex[output.Length];
            int half1 = waveform.Length >> 1;
            int half2 = upsampleFd.Length >> 1;
            int halfEither = Math.Min(half1, half2);
            for (int i = 0; i < halfEither; ++i) {
                upsampleFd[i] = fd[i];
                upsampleFd[upsampleFd.Length - halfEither + i] = fd[fd.Length - halfEither + i];
            }

            dft.InverseDFT(upsampleFd, output, output.Length, (double)output.Length / (double)waveform.Length);
        }
        #endregion

        /// <summary>
        /// Upsamples by an integer osr while keeping only the lowest effectiveHalf bins from each
        /// end, so the band edge is cut sharply rather than tapered. With 16 samples, osr 4 and
        /// bandwidth 0.5, half = 8 and effectiveHalf = 4: bins 0..3 and 12..15 fill the ends of a
        /// 64-bin spectrum. InverseDFT gets sqrt(4/0.5)·userScaling.
        /// </summary>
        public static Complex[] Apply(Complex[] waveform, int osr,
            double normalizedBandwidthBeforeOversampling, double userScaling = 1) {
            if (osr < 1) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            // The bandwidth must lie in (0, 1]; it divides the scaling and sets how many bins
            // survive.
            if (normalizedBandwidthBeforeOversampling <= 0.0 || normalizedBandwidthBeforeOversampling > 1.0) {
                throw (new ArgumentOutOfRangeException("normalizedBandwidthBeforeOversampling"));
            }

            Dft dft = new Dft();
            Complex[] fd = new Complex[waveform.Length];
            dft.ForwardDFT(waveform, fd, waveform.Length);
            Complex[] upsampleFd = new Complex[waveform.Length * osr];
            int half = waveform.Length >> 1;
            int effectiveHalf = (int)Math.Ceiling(half * normalizedBandwidthBeforeOversampling);
            for (int i = 0; i < effectiveHalf; ++i) {
                upsampleFd[i] = fd[i];
                upsampleFd[upsampleFd.Length - effectiveHalf + i] = fd[fd.Length - effectiveHalf + i];
            }

            Complex[] result = new Complex[upsampleFd.Length];
            double scaling = Math.Sqrt(osr / normalizedBandwidthBeforeOversampling) * userScaling;
            dft.InverseDFT(upsampleFd, result, result.Length, scaling);

            return result;
        }

        #region CyclicSignalDelay overload

        /// <summary>
        /// Delays a periodic waveform by any fraction of a sample by multiplying each bin by a
        /// phase ramp. Samples pushed past the end reappear at the start. A zero delay returns the
        /// input array itself.
        /// </summary>
        public static Complex[] CyclicSignalDelay(Complex[] waveform,
                                                  double rateHz,
                                                  double delaySecond) {
            if (delaySecond == 0) {
                return waveform;
            }

            int length = waveform.Length;
            double waveformDurationSecond = length / rateHz;

            // δ is the delay in waveform lengths: 1000 samples at 1 MHz last 1 ms, so a 10 µs
            // delay gives δ = 0.01, a shift of 10 samples.
            double δ = delaySecond / waveformDurationSecond;

            Dft dft = new Dft();
            Complex[] fd = new Complex[waveform.Length];
            dft.ForwardDFT(waveform, fd, waveform.Length);

            for (int i = 0; i < length; ++i) {
                // Maps bins to signed frequencies: for length 8, bins 0..3 stay 0..3 and bins 4..7
                // become -4..-1, so the ramp is centred on zero frequency.
                int shiftedI = (i + length / 2) % length - length / 2;
                double w = -2.0 * Math.PI * shiftedI * δ;
                Complex c = new Complex(Math.Cos(w), Math.Sin(w));
                fd[i] *= c;
            }

            Complex[] result = new Complex[fd.Length];
            dft.InverseDFT(fd, result, fd.Length);
            return result;
        }

        /// <summary>
        /// Real-valued form: the samples become real parts, the same ramp is applied, and only the
        /// real part of the inverse is returned. A zero delay still runs both transforms here.
        /// </summary>
        public static double[] CyclicSignalDelay(double[] waveform,
                                                 double rateHz,
                                                 double delaySecond) {
            int length = waveform.Length;
            double waveformDurationSecond = length / rateHz;

            double δ = delaySecond / waveformDurationSecond;

            Dft dft = new Dft();
            Complex[] complexWaveform = new Complex[waveform.Length];
            for (int i = 0; i < complexWaveform.Length; ++i) {
                complexWaveform[i].Real = waveform[i];
            }

            Complex[] fd = new Complex[waveform.Length];
            dft.ForwardDFT(complexWaveform, fd, fd.Length);

            for (int i = 0; i < length; ++i) {
                int shiftedI = (i + length / 2) % length - length / 2;
                double w = -2.0 * Math.PI * shiftedI * δ;
                Complex c = new Complex(Math.Cos(w), Math.Sin(w));
                fd[i] *= c;
            }

            Complex[] result = new Complex[fd.Length];
            dft.InverseDFT(fd, result, fd.Length);
            return result.Real();
        }
        #endregion

        #region frequency offset estimate
        /// <summary>
        /// Estimates a frequency offset in data where the stimulus repeats every stimulus.Length
        /// (L) samples. Averages the phase of data[i + L] / data[i] from the correlation peak
        /// onward, then converts it to Hz by sampleRate / (2πL). A mean of 0.1 rad, L = 100 and 1
        /// MHz give about 159 Hz. If no sample passes the power floor, count is 0 and the result is
        /// NaN.
        /// </summary>
        public static double GetFrequencyOffset(Complex[] stimulus, Complex[] data, double sampleRate) {
            Complex[] xCorr = XCorr(data, stimulus);
            int stimulusStartIndex = xCorr.MaxMagnitudeIndex();
            // Reducing the peak modulo L moves the start to the earliest copy, so more sample
            // pairs enter the average.
            stimulusStartIndex %= stimulus.Length;
            // Samples at or below one twenty-fifth of data.Power() are skipped, keeping the noisy
            // phase of weak samples out of the average.
            double minimumAverageSquaredLevel = data.Power() / 25;
            int count = 0;
            double phase = 0;
            for (int i = stimulusStartIndex; i < data.Length - stimulus.Length; ++i) {
                if (data[i].MagnitudeSquared > minimumAverageSquaredLevel) {
                    phase += (data[i + stimulus.Length] / data[i]).Phase;
                    ++count;
                }
            }
            double freqOffset = phase / count / stimulus.Length * sampleRate / 2 / Math.PI;
            return freqOffset;
        }

        /// <summary>
        /// Direct O(N·M) correlation: result[i] sums longa[i + j]·conj(shortb[j]) over j. Terms
        /// past the end of longa are dropped, so the result has longa's length and later lags sum
        /// fewer terms.
        /// </summary>
        public static Complex[] XCorr(Complex[] longa, Complex[] shortb) {
            Complex[] result = new Complex[longa.Length];

            for (int i = 0; i < result.Length; ++i) {
                for (int j = 0, k = j + i; j < shortb.Length; ++j, k = j + i) {
                    if (k < longa.Length) {
                        result[i] += longa[k] * shortb[j].Conjugate;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rotates each sample in place by a phase that grows by 2π·offset/sampleRate per sample,
        /// starting one step in at the first sample. The cos/sin lines are the complex multiply
        /// written out.
        /// </summary>
        public static void ApplyFrequencyOffset(Complex[] data, double sampleRate, double frequencyOffset) {
            double phase = 0;
            double f = 2 * Math.PI * frequencyOffset / sampleRate;
            for (int i = 0; i < data.Length; ++i) {
                phase += f;
                // Wrapping by 2π keeps the accumulated phase bounded over long arrays without
                // changing the rotation.
                if (phase > 2 * Math.PI) {
                    phase -= 2 * Math.PI;
                }
                if (phase < -2 * Math.PI) {
                    phase += 2 * Math.PI;
                }
                double i1 = data[i].Real,
                    q = data[i].Imaginary;
                double cos = Math.Cos(phase),
                    sin = Math.Sin(phase);
                data[i].Real = i1 * cos - q * sin;
                data[i].Imaginary = i1 * sin + q * cos;
            }
        }
        #endregion

        /// <summary>
        /// Filters data with real taps by overlap-add FFT convolution in blocks of chunkSize,
        /// returning data's length. The carry is first seeded with the filtered tail of the last
        /// chunkSize samples, so the start of the output includes the response to the end of data.
        /// fftSize ≥ filter.Length + chunkSize keeps each block's linear convolution from wrapping.
        /// </summary>
        public static Complex[] Generate(Complex[] data, double[] filter, int chunkSize, int fftSize) {
            if (fftSize < filter.Length + chunkSize) {
                throw (new Exception("FFT size must larger than N + M - 1!!!"));
            }

            int N = data.Length;
            Complex[] taps = new Complex[fftSize];
            for (int i = 0; i < filter.Length; ++i) {
                taps[i].Real = filter[i];
            }

            Complex[] tapFD = new Complex[fftSize];
            Dft dft = new Dft();
            dft.ForwardDFT(taps, tapFD, fftSize);

            Complex[] block = new Complex[fftSize];
            // Data shorter than chunkSize makes this copy throw, since its source index is
            // negative.
            Array.Copy(data, N - chunkSize, block, 0, chunkSize);

            Complex[] fd = new Complex[fftSize];
            dft.ForwardDFT(block, fd, fftSize);
            for (int j = 0; j < fftSize; ++j) {
                fd[j] *= tapFD[j];
            }

            dft.InverseDFT(fd, block, fftSize);

            // fold = fftSize - chunkSize samples of each filtered block spill past its chunk;
            // foldBlock carries them into later outputs.
            int fold = fftSize - chunkSize;
            Complex[] foldBlock = new Complex[fold];
            Array.Copy(block, fftSize - fold, foldBlock, 0, fold);
            int count = N / chunkSize;
            int remain = N - count * chunkSize;

            Complex[] convResult = new Complex[N];
            for (int i = 0; i < count; ++i) {
                for (int j = 0; j < fftSize; ++j) {
                    block[j] = Complex.Zero;
                }
                Array.Copy(data, i * chunkSize, block, 0, chunkSize);
                dft.ForwardDFT(block, fd, fftSize);
                for (int j = 0; j < fftSize; ++j) {
                    fd[j] *= tapFD[j];
                }
                dft.InverseDFT(fd, block, fftSize);
                Array.Copy(block, 0, convResult, i * chunkSize, chunkSize);
                // The carry is added to the first min(fold, chunkSize) outputs of this chunk.
                for (int j = 0; j < Math.Min(fold, chunkSize); ++j) {
                    convResult[i * chunkSize + j] += foldBlock[j];
                }
                for (int j = 0; j < fold; ++j) {
                    // The new carry is this block's tail plus the part of the old carry that
                    // reaches beyond this chunk, shifted down by chunkSize. With chunkSize 4 and
                    // fold 6, old entries 4 and 5 join new entries 0 and 1.
                    foldBlock[j] = block[fftSize - fold + j] + (j + chunkSize < fold ? foldBlock[j + chunkSize] : Complex.Zero);
                }
            }

            // A final partial block of remain samples is filtered the same way; its tail is
            // dropped because the output ends at N.
            if (remain > 0) {
                for (int j = 0; j < fftSize; ++j) {
                    block[j] = Complex.Zero;
                }
                Array.Copy(data, N - remain, block, 0, remain);
                dft.ForwardDFT(block, fd, fftSize);
                for (int j = 0; j < fftSize; ++j) {
                    fd[j] *= tapFD[j];
                }
                dft.InverseDFT(fd, block, fftSize);
                Array.Copy(block, 0, convResult, count * chunkSize, remain);
                for (int j = 0; j < Math.Min(fold, remain); ++j) {
                    convResult[count * chunkSize + j] += foldBlock[j];
                }
            }

            return convResult;
        }
    }

    /// <summary>
    /// Extension shortcuts to the ComplexF Interpolate overloads, without any bandwidth taper.
    /// </summary>
    public static class DspExtensions {
        public static ComplexF[] Interpolate(this ComplexF[] waveform, int osr) {
            return DspMethods.Interpolate(waveform, osr);
        }

        public static ComplexF[] Interpolate(this ComplexF[] waveform, float osr) {
            return DspMethods.Interpolate(waveform, osr);
        }
    }
}
