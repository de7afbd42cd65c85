/*
 * Estimates transmitter impairments from a captured complex baseband record of a known stimulus:
 * frequency offset, quadrature error, an averaged I/Q imbalance response, a normalized mean
 * channel response, and impulse responses of the ratio of a target profile to those estimates.
 * Calibrate first calls Prep, which asks VectorCalSignalBuilder for the stimulus XStim, the
 * correlation sequences Ga and Gb and the profile H; Run then reads all four. Run finds the
 * stimulus in the capture by cross-correlation, correlates the aligned window with Ga and Gb, and
 * reshapes the results into 256-lag rows per slot before it estimates, derotates and transforms
 * them. Calibrate then grades how smooth the results are and appends a verdict for each to
 * PostCalAssessment.
 */
using System;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Calibration.Engine
{
    class VectorCalibrator
    {
        public VectorCalibrator()
        {
        }

        /// <summary>
        /// Stimulus waveform. Its length times NumAverages, plus 128, is the shortest capture
        /// Calibrate accepts, and its length also sets the number of 256-sample slots per period in
        /// Run.
        /// </summary>
        public Complex[] XStim { get; private set; }
        /// <summary>
        /// Complex copy of the builder's GA with the same value in both the real and imaginary
        /// parts; Run correlates the aligned window with it to get the A-branch lags.
        /// </summary>
        public Complex[] Ga { get; private set; }
        public Complex[] Gb { get; private set; }
        /// <summary>
        /// Real profile from the builder. Run takes every nSc-th entry of it to form the 256-point
        /// target response.
        /// </summary>
        public double[] H { get; private set; }

        /// <summary>
        /// Returns the magnitude of each element, in the same order.
        /// </summary>
        private double[] ToMagn(Complex[] x)
        {
            double[] y = new double[x.Length];
            for (int i = 0; i < y.Length; i++)
            {
                y[i] = x[i].Magnitude;
            }

            return y;
        }
     
        /// <summary>
        /// Run reports its negation as vRes.Ok.
        /// </summary>
        bool measFailed;
        /// <summary>
        /// Rebuilds XStim, Ga, Gb and H for the given shaping factor, replacing any earlier values.
        /// It returns true in every path.
        /// </summary>
        public bool Prep(TxCalAlgorithmSettings segmentSettings)
        {
            VectorCalSignalBuilder builder = new VectorCalSignalBuilder();
            this.XStim = builder.BuildWaveform(segmentSettings.ShapingFactor);

            Ga = new Complex[builder.GA.Length];
            Gb = new Complex[builder.GB.Length];

            for (int i = 0; i < Ga.Length; i++)
            {
                Ga[i] = new Complex(builder.GA[i], builder.GA[i]);
                Gb[i] = new Complex(builder.GB[i], builder.GB[i]);
            }

            this.H = builder.H;

            return true;
        }
               
        /// <summary>
        /// Runs the estimation only when the capture holds NumAverages stimulus periods plus 128
        /// more samples. For example, a 4096-sample stimulus with 4 averages needs 16512 samples. A
        /// shorter or null capture gives a result with Ok false, Warning true and the text
        /// "Calibration Failed."
        /// </summary>
        public VectorTxCalibrationResults Calibrate(TxCalAlgorithmSettings odevSettings, Complex[] captured)
        {
            VectorTxCalibrationResults vRes = null;
            this.Prep(odevSettings);

            if(captured != null && captured.Length >= (this.XStim.Length*odevSettings.NumAverages+128))
            {
                vRes = this.Run(odevSettings, captured);
                if (vRes.Ok)
                {
                    vRes.Warning = false;
                    double diff_chrsp = 0;
                    double diff_chrsp_phase = 0;
                    // Roughness of the 256-bin channel response: the absolute step in magnitude
                    // and in phase between neighbouring bins, summed over about the central 80%
                    // and each divided by num. With num = 255 the loop runs i from 25 to 228.
                    int num = vRes.Hest2mean.Length - 1;
                    for (int i = (int)(num * 0.10); i < (int)(num * 0.90); i++)
                    {
                        diff_chrsp += Math.Abs(vRes.Hest2mean[i].Magnitude - vRes.Hest2mean[i + 1].Magnitude)/num;
                        diff_chrsp_phase += Math.Abs(vRes.Hest2mean[i].Phase - vRes.Hest2mean[i + 1].Phase)/num;
                    }
                    vRes.PostCalAssessment += " chrsp " + diff_chrsp + " / " + diff_chrsp_phase + " ";

                    // A magnitude score above 0.1 or a phase score above 0.2 sets Warning and
                    // gives a noise notice. Only when neither is exceeded is the frequency offset
                    // reported.
                    if ((diff_chrsp > 0.1) ||
                        (diff_chrsp_phase > 0.2))
                    {
                        vRes.Warning = true;
                        vRes.PostCalAssessment += " - the mean channel response seems noisy, the calibration may not be valid." + Environment.NewLine;
                    }
                    else
                    {
                        vRes.PostCalAssessment += " - Estimated Frequency Offset is " + vRes.FrequencyError.To<Frequency<Digit.D1>>(Frequency.Rounding.BestVariant) + Environment.NewLine;
                    }

                    diff_chrsp = 0;
                    diff_chrsp_phase = 0;
                    // The same check on the 128-bin GestAvg. With num = 127, 127 * 0.8 truncates
                    // to 101, so i runs from 0 to 100.
                    num = vRes.GestAvg.Length - 1;
                    for (int i = 0; i < (int)(num * 0.8); i++)
                    {
                        diff_chrsp += Math.Abs(vRes.GestAvg[i].Magnitude - vRes.GestAvg[i + 1].Magnitude)/num;
                        diff_chrsp_phase += Math.Abs(vRes.GestAvg[i].Phase - vRes.GestAvg[i + 1].Phase)/num;
                    }
                    vRes.PostCalAssessment += " I/Q " + diff_chrsp + " / " + diff_chrsp_phase + " ";

                    if ((diff_chrsp > 0.1) ||
                        (diff_chrsp_phase > 0.2))
                    {
                        vRes.Warning = true;
                        vRes.PostCalAssessment += " - the IQ Imbalance response seems noisy, the calibration may not be valid." + Environment.NewLine;
                    }
                    else
                    {
                        vRes.PostCalAssessment += " - Estimated Quadrature Error is " + vRes.QuadratureError.ToString("g5") + " degrees." + Environment.NewLine;
                    }

                    // The overload flag adds a warning whatever the two smoothness checks found.
                    if (vRes.OverloadDuringCal)
                    {
                        vRes.Warning = true;
                        vRes.PostCalAssessment += " - an overload occurred during calibration, you might want to adjust the input settings." + Environment.NewLine;
                    }
                    // Removes the newline left after the last appended message.
                    vRes.PostCalAssessment = vRes.PostCalAssessment.TrimEnd();
                }
            }
            else
            {
                vRes = new VectorTxCalibrationResults();
                vRes.Ok = false;
                vRes.Warning = true;
                vRes.PostCalAssessment = "Calibration Failed.";
            }
            return vRes;
        }

        /// <summary>
        /// Expects the capture length already checked by Calibrate. The regions must run in order,
        /// because each one reads _1, _2, output, G2 or Hest2mean as left by the ones before it.
        /// </summary>
        private VectorTxCalibrationResults Run(TxCalAlgorithmSettings odevSettings, Complex[] captured)
        {
            VectorTxCalibrationResults vRes = new VectorTxCalibrationResults();

            vRes.TmpCoeffsFile = @"C:\work\ChanneImpulse.csv";
            
            int pkAvg = odevSettings.NumAverages;
            Complex[] xCaptured = captured;

            #region rough time alignment

            // Cross-correlates the whole capture with the stimulus. The raw correlation is cloned
            // into UnsortedMainCorr before xc is sorted in place.
            Complex[] xc = DspMethods.XCorr(xCaptured, this.XStim);

            vRes.UnsortedMainCorr = (Complex[]) xc.Clone();

            // The original positions travel with the values through the ComplexComparer sort and
            // the reversals, so the first NumAverages+3 entries are the top-ranked lags.
            // Re-sorting those by position makes pksidx[1], the second-earliest of them, the start
            // of the window.
            int[] indx = new int[xc.Length];
            for (int i = 0; i < xc.Length; i++)
            {
                indx[i] = i;
            }
            Array.Sort(xc, indx, new ComplexComparer());
            Array.Reverse(xc);
            Array.Reverse(indx);
            Complex[] maxima = new Complex[pkAvg + 3];
            int[] pksidx = new int[maxima.Length];
            Array.Copy(xc, maxima, maxima.Length);
            Array.Copy(indx, pksidx, pksidx.Length);
            Array.Sort(pksidx, maxima);

            int strt = pksidx[1];

            #endregion

            #region dechannelized
            // nSc = chlngth / 128 / 2, the number of 256-sample slots per stimulus period. For
            // example, 4096 samples gives 16.
            int chlngth = this.XStim.Length;
            int nSc = chlngth / (256 / 2) / 2;
            int lngth = pkAvg * chlngth;
            // NumAverages periods plus 128 extra samples, the same length Calibrate requires.
            vRes.Xm = new Complex[lngth + 128];

            // Clamps the start so the window ends inside the capture, then raises it to 0 if
            // negative. Given Calibrate's length check, every read below stays in range.
            if (vRes.Xm.Length + strt > xCaptured.Length)
                strt = xCaptured.Length - vRes.Xm.Length;

            if (strt < 0)
                strt = 0;

            for (int i = 0; i < vRes.Xm.Length; i++)
            {
                vRes.Xm[i] = xCaptured[i + strt];
            }

            // _1 and _2 are indexed [lag within slot][slot]. The A branch is read 128 lags later
            // than the B branch. For example, lag 0 of slot 1 is _x1[384] and _x2[256].
            Complex[] _x1 = DspMethods.XCorr(vRes.Xm, this.Ga);
            Complex[] _x2 = DspMethods.XCorr(vRes.Xm, this.Gb);

            Complex[][] _1 = new Complex[256][];
            Complex[][] _2 = new Complex[256][];

            int ms = pkAvg * nSc;
            for (int j = 0; j < 256; j++)
            {
                _1[j] = new Complex[ms];
                _2[j] = new Complex[ms];
                for (int i = 0; i < ms; i++)
                {
                    _1[j][i] = _x1[128 + j + i * 256];
                    _2[j][i] = _x2[0 + j + i * 256];
                }
            }

            // The same samples transposed to [slot][lag].
            vRes.Xa = new Complex[ms][];
            vRes.Xb = new Complex[ms][];
            for (int i = 0; i < ms; i++)
            {
                vRes.Xa[i] = new Complex[256];
                vRes.Xb[i] = new Complex[256];
                for (int j = 0; j < 256; j++)
                {
                    vRes.Xa[i][j] = _1[j][i];
                    vRes.Xb[i][j] = _2[j][i];
                }
            }

            #endregion

            #region Calculation

            #region Frequency offset estimation

            // Uses centre lag 128 and slots 0–3 of each period in both branches. Six signed ratios
            // of consecutive slots per period are averaged over periods and six. The phase of the
            // result is a rotation per 256 samples: a phase of -0.01 at a rate of 100e6 gives
            // about 622.
            Complex gama = Complex.Zero;
            int id = 128;
            for (int pk = 0; pk < pkAvg; pk++)
            {
                gama = gama + _1[id][2 + nSc * pk - 1] / _1[id][1 + nSc * pk - 1] - _1[id][3 + nSc * pk - 1] / _1[id][2 + nSc * pk - 1] -
                    _1[id][4 + nSc * pk - 1] / _1[id][3 + nSc * pk - 1];
                gama = gama - _2[id][2 + nSc * pk - 1] / _2[id][1 + nSc * pk - 1] - _2[id][3 + nSc * pk - 1] / _2[id][2 + nSc * pk - 1] +
                    _2[id][4 + nSc * pk - 1] / _2[id][3 + nSc * pk - 1];
            }
            gama = gama / pkAvg / 6;
            vRes.FrequencyError = -gama.Phase / 2 / Math.PI / 256 * odevSettings.CalSignalSampleRate;
            #endregion

            #region Frequency offset compensation

            // Sample i is multiplied by G to the power i+1, a ramp of xfo per sample. The
            // correlations and reshaping are then repeated, so every later region works on the
            // ramped window.
            double xfo = vRes.FrequencyError / odevSettings.CalSignalSampleRate * 2 * Math.PI; //(rad per sample)
            Complex G = new Complex(Math.Cos(xfo), Math.Sin(xfo));
            Complex[] Xm2 = new Complex[vRes.Xm.Length];

            for (int i = 0; i < vRes.Xm.Length; i++)
            {
                Xm2[i] = vRes.Xm[i] * G.Pow(i + 1);
            }
            _x1 = DspMethods.XCorr(Xm2, this.Ga);
            _x2 = DspMethods.XCorr(Xm2, this.Gb);

            ms = pkAvg * nSc;
            for (int j = 0; j < 256; j++)
            {
                _1[j] = new Complex[ms];
                _2[j] = new Complex[ms];
                for (int i = 0; i < ms; i++)
                {
                    _1[j][i] = _x1[128 + j + i * 256];
                    _2[j][i] = _x2[0 + j + i * 256];
                }
            }

            vRes.Xa = new Complex[ms][];
            vRes.Xb = new Complex[ms][];
            for (int i = 0; i < ms; i++)
            {
                vRes.Xa[i] = new Complex[256];
                vRes.Xb[i] = new Complex[256];
                for (int j = 0; j < 256; j++)
                {
                    vRes.Xa[i][j] = _1[j][i];
                    vRes.Xb[i][j] = _2[j][i];
                }
            }

            #endregion

            #region Quadrature error estimation

            // Quadrature error: ratios of slots 0–3 to slots 5–8 of each period at lag 128,
            // combined with signs in both branches, multiplied by i and summed. The phase of the
            // sum, in degrees, is the reported error.
            Complex Aminus = 0;
            Complex Aplus, Bplus;
            for (int pk = 0; pk < pkAvg; pk++)
            {
                Aplus = _1[id][1 + nSc * pk - 1] / _1[id][6 + nSc * pk - 1] + _1[id][2 + nSc * pk - 1] / _1[id][7 + nSc * pk - 1] + _1[id][3 + nSc * pk - 1] / _1[id][8 + nSc * pk - 1] -
                        _1[id][4 + nSc * pk - 1] / _1[id][9 + nSc * pk - 1];
                Bplus = _2[id][1 + nSc * pk - 1] / _2[id][6 + nSc * pk - 1] + _2[id][2 + nSc * pk - 1] / _2[id][7 + nSc * pk - 1] + _2[id][3 + nSc * pk - 1] / _2[id][8 + nSc * pk - 1] -
                    _2[id][4 + nSc * pk - 1] / _2[id][9 + nSc * pk - 1];
                Aminus += Complex.I * (Aplus + Bplus);
            }
            // Dividing by the magnitude leaves the phase unchanged.
            Aminus /= Aminus.Magnitude;
            vRes.QuadratureError = Aminus.Phase * 180 / Math.PI;
            #endregion

            #region DC offset estimation
            gama = 0;
            id = 128;
            for (int pk = 0; pk < pkAvg; pk++)
            {
                gama = gama + _1[id][2 + nSc * pk - 1] / _1[id][1 + nSc * pk - 1] - _1[id][3 + nSc * pk - 1] / _1[id][2 + nSc * pk - 1] - _1[id][4 + nSc * pk - 1] / _1[id][3 + nSc * pk - 1];
                gama = gama - _2[id][2 + nSc * pk - 1] / _2[id][1 + nSc * pk - 1] - _2[id][3 + nSc * pk - 1] / _2[id][2 + nSc * pk - 1] + _2[id][4 + nSc * pk - 1] / _2[id][3 + nSc * pk - 1];
            }
            gama = gama / pkAvg / 6;
            #endregion

            #region common correction--

            // For every period and lag, c1 combines slots 0–3 and c2 slots 5–8 of both branches
            // with a fixed sign pattern. Then c2 is multiplied by gama1 (0 - 1i), and both are
            // divided by NumAverages.
            Complex[][] c1 = new Complex[pkAvg][];
            Complex[][] c2 = new Complex[pkAvg][];
            Complex gama1 = new Complex(0, -1);
            for (int pk = 0; pk < pkAvg; pk++)
            {
                c1[pk] = new Complex[256];
                c2[pk] = new Complex[256];
                for (int n = 0; n < 256; n++)
                {
                    c1[pk][n] -= _2[n][1 + nSc * pk - 1];
                    c1[pk][n] -= _1[n][1 + nSc * pk - 1];
                    c1[pk][n] += _2[n][2 + nSc * pk - 1];
                    c1[pk][n] -= _1[n][2 + nSc * pk - 1];
                    c1[pk][n] -= _2[n][3 + nSc * pk - 1];
                    c1[pk][n] += _1[n][3 + nSc * pk - 1];
                    c1[pk][n] -= _2[n][4 + nSc * pk - 1];
                    c1[pk][n] -= _1[n][4 + nSc * pk - 1];

                    c2[pk][n] -= _2[n][6 + nSc * pk - 1];
                    c2[pk][n] -= _1[n][6 + nSc * pk - 1];
                    c2[pk][n] += _2[n][7 + nSc * pk - 1];
                    c2[pk][n] -= _1[n][7 + nSc * pk - 1];
                    c2[pk][n] -= _2[n][8 + nSc * pk - 1];
                    c2[pk][n] += _1[n][8 + nSc * pk - 1];
                    c2[pk][n] -= _2[n][9 + nSc * pk - 1];
                    c2[pk][n] -= _1[n][9 + nSc * pk - 1];
                }
            }

            for (int pk = 0; pk < pkAvg; pk++)
            {
                for (int n = 0; n < 256; n++)
                {
                    c1[pk][n] /= pkAvg;
                    c2[pk][n] = c2[pk][n] * gama1 / pkAvg;
                }
            }
            #endregion

            #region compute DFTs
            // Each period's lag vector is half-swapped, transformed with ForwardDFT and
            // half-swapped again. FFTShift returns a new array, so the shared output buffer can be
            // reused for the next transform without overwriting X1.
            Complex[][] F1 = new Complex[pkAvg][];
            Complex[][] F2 = new Complex[pkAvg][];
            vRes.X1 = new Complex[pkAvg][];
            vRes.X2 = new Complex[pkAvg][];
            Dft dftAlg = new Dft();

            Complex[] output = new Complex[0];
            for (int pk = 0; pk < pkAvg; pk++)
            {
                F1[pk] = FFTShift(c1[pk]);
                if (output.Length != F1[pk].Length)
                {
                    output = new Complex[F1[pk].Length];
                }
                dftAlg.ForwardDFT(F1[pk], output, output.Length);
                vRes.X1[pk] = FFTShift(output);

                F2[pk] = FFTShift(c2[pk]);

                dftAlg.ForwardDFT(F2[pk], output, output.Length);
                vRes.X2[pk] = FFTShift(output);
            }
            #endregion

            #region Calculation of GEst
            // Per bin, the averaged cross-spectrum X2·conj(X1) is divided by the auto-spectrum
            // |X1|². This gives the least-squares ratio G2 of X2 to X1, stored half-swapped as
            // Gest.
            vRes.Gnum = new Complex[256];
            vRes.Gdem = new Complex[256];
            for (int pk = 0; pk < pkAvg; pk++)
            {
                for (int n = 0; n < 256; n++)
                {
                    vRes.Gnum[n] += vRes.X2[pk][n] * vRes.X1[pk][n].Conjugate / pkAvg;
                    vRes.Gdem[n] += vRes.X1[pk][n] * vRes.X1[pk][n].Conjugate / pkAvg;
                }
            }
            Complex[] G2 = new Complex[256];
            for (int n = 0; n < 256; n++)
            {
                G2[n] = vRes.Gnum[n] / vRes.Gdem[n];
            }
            vRes.Gest = FFTShift(G2);
            #endregion

            #region Calculation of channel response
            // Mean of X1 over the periods, then divided by hnorm: the magnitudes of the 41 bins
            // 108 to 148, summed and divided by 40. The centre of the response therefore comes out
            // close to 1.
            vRes.Hest2mean = new Complex[256];
            for (int pk = 0; pk < pkAvg; pk++)
            {
                for (int n = 0; n < 256; n++)
                {
                    vRes.Hest2mean[n] += vRes.X1[pk][n] / pkAvg;
                }
            }

            double hnorm = 0;
            int indemax = 20;
            for (int n = 128 - indemax; n <= 128 + indemax; n++)
            {
                hnorm += vRes.Hest2mean[n].Magnitude / (indemax * 2);
            }

            for (int n = 0; n < 256; n++)
            {
                vRes.Hest2mean[n] /= hnorm;
            }
            #endregion

            #endregion

            #region Estimate IQimb and DCoffs

            // Each bin above centre, G2[128+n], is averaged with the conjugate of its mirror
            // below, G2[128-n]. At n = 0 both terms come from bin 128.
            vRes.Gest1 = new Complex[128];
            vRes.Gest2 = new Complex[128];
            vRes.GestAvg = new Complex[128];
            for (int n = 0; n < 128; n++)
            {
                vRes.Gest1[n] = G2[n + 128];
                vRes.Gest2[n] = G2[128 - n].Conjugate;
                vRes.GestAvg[n] = (vRes.Gest1[n] + vRes.Gest2[n]) / 2;
            }

            // ftg is a 256-point response: GestAvg in bins 0–127, 1 at bin 128, and the conjugates
            // of GestAvg[127] down to GestAvg[1] in bins 129–255.
            Complex[] ftg = new Complex[256];
            for (int i = 0; i < 128; i++)
            {
                ftg[i] = vRes.GestAvg[i];
            }
            ftg[128] = 1;
            for (int i = 0; i < 127; i++)
            {
                ftg[i + 129] = vRes.GestAvg[127 - i].Conjugate;
            }

            // Needs H to hold at least 255*nSc+1 values.
            double[] Htmp = new double[256];
            for (int i = 0; i < Htmp.Length; i++)
            {
                Htmp[i] = this.H[i*nSc];
            }

            // The target is divided by ftg bin by bin, and bin 127 is then forced to 0. The result
            // is stored half-swapped as GComp and inverse-transformed.
            Complex[] ctmp = new Complex[256];
            for (int i = 0; i < Htmp.Length; i++)
            {
                ctmp[i] = Htmp[i] / ftg[i];
            }
            ctmp[127] = 0;

            vRes.GComp = FFTShift(ctmp);
            
            if (output.Length != ctmp.Length)
            {
                output = new Complex[ctmp.Length];
            }
            dftAlg.InverseDFT(ctmp, output, output.Length);
                         
            // Circular time reversal that keeps sample 0 in place: gImp[k] = gImpC[256-k] for k
            // from 1 to 255.
            Complex[] gImpC = FFTShift(output);
            vRes.gImp = new Complex[gImpC.Length];
            for (int i = 0; i < gImpC.Length - 1; i++)
            {
                vRes.gImp[i + 1] = gImpC[gImpC.Length-1 - i];
            }
            vRes.gImp[0] = gImpC[0];

            vRes.H2 = FFTShift(Htmp);
                
            Complex[] hTmp = new Complex[256];
            Complex[] hCTmp = new Complex[256];
            vRes.hImp = new Complex[256];

            // hTmp is the mean channel response scaled so its largest magnitude is 1, then
            // half-swapped to line up with Htmp. Htmp / hTmp is inverse-transformed, shifted and
            // fully reversed, hImp[i] = hImpC[255-i].
            double ftmax =Double.MinValue;
            for (int i = 0; i < hTmp.Length; i++)
            {
                if (vRes.Hest2mean[i].Magnitude > ftmax)
                    ftmax = vRes.Hest2mean[i].Magnitude;
            }
            for (int i = 0; i < hTmp.Length; i++)
            {
                hTmp[i] = vRes.Hest2mean[i] / ftmax;
            }
            hTmp = FFTShift(hTmp);
            for (int i = 0; i < hTmp.Length; i++)
            {
                hCTmp[i] = Htmp[i] / hTmp[i];
            }

            if (output.Length != hCTmp.Length)
            {
                output = new Complex[hCTmp.Length];
            }
            dftAlg.InverseDFT(hCTmp, output, output.Length);
            
            Complex[] hImpC = FFTShift(output);
            vRes.hImp = new Complex[hImpC.Length];
            for (int i = 0; i < hImpC.Length; i++)
            {
                vRes.hImp[i] = hImpC[hImpC.Length-1 - i];
            }
            #endregion

            // Only the grading in Calibrate looks at the estimates themselves.
            vRes.Ok = !this.measFailed;
            return vRes;
        }
               
        /// <summary>
        /// Swaps the two halves, so index midPt moves to 0. For even lengths, like the 256-point
        /// arrays here, it is its own inverse.
        /// </summary>
        private Complex[] FFTShift(Complex[] c)
        {
            Complex[] x = new Complex[c.Length];
            int midPt = c.Length / 2;
            for (int i = 0; i < midPt; i++)
            {
                x[i] = c[i + midPt];
            }
            for (int i = 0; i < midPt; i++)
            {
                x[i + midPt] = c[i];
            }

            return x;
        }
        /// <summary>
        /// Same half swap for real arrays; used for the H profile.
        /// </summary>
        private double[] FFTShift(double[] c)
        {
            double[] x = new double[c.Length];
            int midPt = c.Length / 2;
            for (int i = 0; i < midPt; i++)
            {
                x[i] = c[i + midPt];
            }
            for (int i = 0; i < midPt; i++)
            {
                x[i + midPt] = c[i];
            }

            return x;
        }
        /// <summary>
        /// Position in a raw correlation: 128 + (packet + sc_2*avg - 1) * 256. For example, (1, 2,
        /// 3) gives 128 + 6*256 = 1664.
        /// </summary>
        private int PkIndex(int packet, int avg, int sc_2)
        {
            return 128 + (packet + sc_2 * avg - 1) * 256;
        }
    }
}
