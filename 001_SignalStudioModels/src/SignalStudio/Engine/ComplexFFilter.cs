/*
 * Upsamples a complex float signal by an integer factor with an FIR filter split into polyphase
 * branches, producing osr outputs per input sample. The constructor converts the taps to float,
 * reverses them by default, zero-pads them to a multiple of osr and deals them into one
 * coefficient row per output phase. Do and DoA both convolve input windows with every row and
 * leave the newest input samples in the shared state, so blocks passed in sequence filter as one
 * continuous stream. ApplyAndWrap seeds that state from the tail of the block, filters it, then
 * rotates the output with CyclicShift.
 */
using System;

namespace SignalStudio.Engine {

    public class ComplexFFilter {
        private float[] taps;
        private int osr;
        /// <summary>
        /// Sliding window of the last stateLength inputs, newest at the highest index; it starts as
        /// zeros and persists between calls.
        /// </summary>
        private ComplexF[] state;
        /// <summary>
        /// coeff[i] holds the stateLength weights that produce output phase i for each input
        /// sample.
        /// </summary>
        private float[][] coeff;

        public int OversamplingRatio {
            get { return osr; }
        }

        public ComplexF[] State {
            get { return state; }
        }

        public ComplexFFilter(double[] taps, int osr)
            : this(taps, osr, true) {
        }

        /// <summary>
        /// With reverseTaps true the taps are flipped, so coefficient rows can be multiplied
        /// against the window in oldest-to-newest order.
        /// </summary>
        public ComplexFFilter(double[] taps, int osr, bool reverseTaps) {
            if (taps == null) {
                throw (new ArgumentNullException("taps"));
            }
            if (taps.Length == 0) {
                throw (new ArgumentOutOfRangeException("taps", "The length of taps should be greater than 0"));
            }
            if (osr <= 0) {
                throw (new ArgumentOutOfRangeException("osr"));
            }

            this.taps = new float[taps.Length];
            for (int i = 0; i < taps.Length; ++i) {
                this.taps[i] = (float)taps[i];
            }
            if (reverseTaps) {
                Array.Reverse(this.taps);
            }

            this.osr = osr;

            // Each phase needs ceil(L / osr) taps; for example 5 taps with osr 2 give 3.
            int stateLength = (int)Math.Ceiling((double)taps.Length / (double)osr);
            state = new ComplexF[stateLength];
            coeff = new float[osr][];
            for (int i = 0; i < coeff.Length; ++i) {
                coeff[i] = new float[stateLength];
            }
            float[] ctaps = new float[osr * stateLength];
            // The taps are right-aligned, so the shortfall is padding zeros at the front; with 5
            // taps and osr 2, ctaps is [0, t0, t1, t2, t3, t4].
            Array.Copy(this.taps, 0, ctaps, ctaps.Length - this.taps.Length, this.taps.Length);
            int ctapsIndex = 0;
            for (int j = 0; j < stateLength; ++j) {
                // Rows are filled from the last phase down; continuing the example, coeff[1] = [0,
                // t1, t3] and coeff[0] = [t0, t2, t4].
                for (int i = coeff.Length - 1; i >= 0; --i) {
                    coeff[i][j] = ctaps[ctapsIndex++];
                }
            }
        }

        /// <summary>
        /// Requires y.Length == x.Length * osr, and writes osr outputs per input in input order.
        /// </summary>
        public virtual void Do(ComplexF[] x, ComplexF[] y) {
            CheckArguments(x, y);
            // A block shorter than the window cannot supply a full window from x alone, so every
            // sample goes through the slower shifting path.
            if (x.Length < state.Length) {
                DoA(x, y);
                return;
            }

            int oIndex = 0;
            float re, im;

            // The first stateLength - 1 outputs need windows that still reach back into samples
            // from the previous call, so they are built by shifting x into state.
            for (int k = 0; k < state.Length - 1; ++k) {
                for (int j = 0; j < state.Length - 1; ++j) {
                    state[j] = state[j + 1];
                }
                state[state.Length - 1] = x[k];
                for (int i = 0; i < osr; ++i) {
                    re = 0.0f;
                    im = 0.0f;
                    float[] myCoeff = coeff[i];

                    for (int m = 0; m < state.Length; ++m) {
                        re += state[m].Real * myCoeff[m];
                        im += state[m].Imaginary * myCoeff[m];
                    }
                    y[oIndex].Real = re;
                    y[oIndex].Imaginary = im;
                    ++oIndex;
                }
            }

            // The remaining windows lie wholly inside x. Together with the stateLength - 1 earlier
            // ones this gives exactly x.Length windows; for x.Length 10 and stateLength 3 that is
            // 2 + 8.
            int until = x.Length - state.Length + 1;
            int offset = 0;
            bool unwind = false;

            if (unwind == false) {
                for (int __x = 0; __x < until; ++__x) {
                    for (int __y = 0; __y < osr; ++__y) {
                        re = 0.0f;
                        im = 0.0f;
                        float[] myCoeff = coeff[__y];

                        for (int i = 0; i < state.Length; ++i) {
                            re += x[__x + i].Real * myCoeff[i];
                            im += x[__x + i].Imaginary * myCoeff[i];
                        }

                        y[oIndex].Real = re;
                        y[oIndex].Imaginary = im;
                        ++oIndex;
                    }
                }
            } else {
                int loopCount = state.Length / 8;
                int loopRemain = state.Length % 8;
                int loopCountBase = state.Length / 8 * 8;

                for (int __x = 0; __x < until; ++__x) {
                    for (int __y = 0; __y < osr; ++__y) {
                        re = 0.0f;
                        im = 0.0f;
                        float[] myCoeff = coeff[__y];

                        offset = __x;

                        for (int k = 0; k < loopCount; ++k) {
                            re += x[offset].Real * myCoeff[k * 8] +
                                x[offset + 1].Real * myCoeff[k * 8 + 1] +
                                x[offset + 2].Real * myCoeff[k * 8 + 2] + x[offset + 3].Real * myCoeff[k * 8 + 3] +
                                x[offset + 4].Real * myCoeff[k * 8 + 4] + x[offset + 5].Real * myCoeff[k * 8 + 5] +
                                x[offset + 6].Real * myCoeff[k * 8 + 6] + x[offset + 7].Real * myCoeff[k * 8 + 7];

                            im += x[offset].Imaginary * myCoeff[k * 8] +
                                x[offset + 1].Imaginary * myCoeff[k * 8 + 1] +
                                x[offset + 2].Imaginary * myCoeff[k * 8 + 2] +
                                x[offset + 3].Imaginary * myCoeff[k * 8 + 3] +
                                x[offset + 4].Imaginary * myCoeff[k * 8 + 4] +
                                x[offset + 5].Imaginary * myCoeff[k * 8 + 5] +
                                x[offset + 6].Imaginary * myCoeff[k * 8 + 6] +
                                x[offset + 7].Imaginary * myCoeff[k * 8 + 7];

                            offset += 8;
                        }

                        for (int i = 0; i < loopRemain; ++i) {
                            re += x[offset].Real * myCoeff[loopCountBase + i];
                            im += x[offset++].Imaginary * myCoeff[loopCountBase + i];
                        }

                        y[oIndex].Real = re;
                        y[oIndex].Imaginary = im;
                        ++oIndex;
                    }
                }
            }

            // The final window becomes the history, so the next call's first shift continues
            // directly after x's last sample.
            Array.Copy(x, x.Length - state.Length, state, 0, state.Length);
        }

        /// <summary>
        /// Shifts each sample into state individually, which works for any block length but costs a
        /// full shift of state per sample.
        /// </summary>
        public void DoA(ComplexF[] x, ComplexF[] y) {
            CheckArguments(x, y);

            int oIndex = 0;
            ComplexF z = ComplexF.Zero;
            for (int j = 0; j < x.Length; ++j) {
                for (int i = 0; i < state.Length - 1; ++i) {
                    state[i] = state[i + 1];
                }
                state[state.Length - 1] = x[j];

                // do filtering
                for (int i = 0; i < osr; ++i) {
                    z = ComplexF.Zero;
                    float[] myCoeff = coeff[i];
                    for (int k = 0; k < state.Length; ++k) {
                        z.Real += state[k].Real * myCoeff[k];
                        z.Imaginary += state[k].Imaginary * myCoeff[k];
                    }

                    y[oIndex++] = z;
                }
            }
        }

        /// <summary>
        /// Treats x as periodic. The last taps.Length samples of x are first run through the
        /// filter, with output discarded, purely to load state, so the beginning of y is filtered
        /// as if the end of x came just before it.
        /// </summary>
        public void ApplyAndWrap(ComplexF[] x, ComplexF[] y) {
            CheckArguments(x, y);
            ComplexF[] state = new ComplexF[taps.Length];
            ComplexF[] s = new ComplexF[taps.Length * osr];
            // x must hold at least taps.Length samples, otherwise the source index is negative and
            // Array.Copy throws.
            Array.Copy(x, x.Length - state.Length, state, 0, state.Length);
            DoA(state, s);
            Do(x, y);
            // Rotates y left by half of taps.Length * osr, rounded toward zero; with 5 taps and
            // osr 2 that is 5 positions.
            CyclicShift(y, -s.Length / 2);
        }

        private void CheckArguments(ComplexF[] x, ComplexF[] y) {
            if (x == null) {
                throw (new ArgumentNullException("x"));
            }
            if (y == null) {
                throw (new ArgumentNullException("y"));
            }
            // Each input sample yields exactly osr outputs, so the output buffer must be osr times
            // the input length.
            if (x.Length * osr != y.Length) {
                throw (new ArgumentOutOfRangeException("length not match in polyphase filter"));
            }
        }

        /// <summary>
        /// Rotates in place: a positive shift moves data[k] to data[k + shift], wrapping around.
        /// [a,b,c,d,e] shifted by 2 gives [d,e,a,b,c], and shifted by -2 gives [c,d,e,a,b].
        /// </summary>
        public static void CyclicShift(ComplexF[] data, int shift) {
            if (data == null) {
                throw (new ArgumentNullException("data"));
            }

            if (data.Length == 0) {
                return;
            }

            // The C# remainder keeps the sign of shift, so -7 on five elements becomes -2, still a
            // left rotation.
            shift %= data.Length;
            if (shift == 0) {
                return;
            }

            if (shift > 0) {
                ComplexF[] temp = new ComplexF[shift];
                for (int k = 0; k < shift; ++k) {
                    temp[k] = data[data.Length - shift + k];
                }

                for (int w = data.Length - shift - 1; w >= 0; --w) {
                    data[w + shift] = data[w];
                }

                for (int k = 0; k < shift; ++k) {
                    data[k] = temp[k];
                }
            } else {
                ComplexF[] temp = new ComplexF[-shift];
                for (int k = 0; k < temp.Length; ++k) {
                    temp[k] = data[k];
                }
                for (int k = 0; k < data.Length + shift; ++k) {
                    data[k] = data[k - shift];
                }
                for (int k = 0; k < temp.Length; ++k) {
                    data[data.Length + shift + k] = temp[k];
                }
            }
        }
    }
}
