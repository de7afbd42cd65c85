/*
 * Turns a captured IQ response to the calibration stimulus into frequency-error, quadrature-error
 * and equalization results. Prep stores the settings and builds the stimulus XStim, the Ga/Gb
 * reference sequences and the window H. Calibrate(float[]) depends on that state, and the
 * Complex[] overload calls Prep itself before interleaving the samples. The float path finds the
 * stimulus by cross-correlation and cuts a window of numAverages packets plus 128 samples. It then
 * estimates and removes the frequency offset, correlates again, and derives the quadrature error,
 * averaged spectra, equalizer responses and impulse responses. It ends by grading the result with
 * smoothness checks, and FFTShift moves arrays between DFT order and centered order throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// Holds the stimulus state built by Prep and the settings that Calibrate(float[]) reads; one
    /// instance reuses these between calls, so a later Prep replaces whatever an earlier one set.
    /// </summary>
    public class VectorTxCalibrationMeas
    {
        /// <summary>
        /// Decides cr.Ok after the extraction finishes without an index error; Ok is false whenever
        /// this is true.
        /// </summary>
        private bool measFailed = false;

        /// <summary>
        /// When true, Calibrate doubles the equalizer lengths and the reported
        /// CalibrationSampleRate, and Hoffset then moves the upper band of Heq up by 256 bins.
        /// </summary>
        private static readonly bool DoubleFrequencyBins = false;

        /// <summary>
        /// Set only by Prep; Calibrate(float[]) reads sample rate, average count, shaping factor
        /// and center frequency from it before its try block, so calling it without Prep throws
        /// NullReferenceException.
        /// </summary>
        private TxCalAlgorithmSettings m_settings;

        public VectorTxCalibrationMeas()
        {
        }

        /// <summary>
        /// the 128 x part of the 128,256 calibration waveform
        /// </summary>
        public Complex[] XStim { get; private set; }

        /// <summary>
        /// The 128 Ga values of the calibration waveform
        /// </summary>
        public Complex[] Ga { get; private set; }

        /// <summary>
        /// The 128 Gb values of the calibration waveform
        /// </summary>
        public Complex[] Gb { get; private set; }

        /// <summary>
        /// The 256 half raised cosine window.
        /// </summary>
        public double[] H { get; private set; }

        /// <summary>
        /// This method needs to be called before doing measurements.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public bool Prep(TxCalAlgorithmSettings settings)
        {
            m_settings = settings;

            // Calculate the XStim x waveform and Ga, Gb, H based on the settings
            VectorCalSignalBuilder sb = new VectorCalSignalBuilder();

            // XStim is the reference that Calibrate cross-correlates against to find the stimulus
            // start, and its length becomes packetSize there.
            XStim = sb.BuildWaveform(settings.ShapingFactor);

            Ga = new Complex[sb.GA.Length];
            Gb = new Complex[sb.GB.Length];

            // The loop runs over Ga's length and indexes sb.GB with the same index, so GB must be
            // at least as long as GA; each real sequence value goes into both the real and the
            // imaginary part.
            for (int i = 0; i < Ga.Length; i++)
            {
                Ga[i] = new Complex(sb.GA[i],sb.GA[i]);
                Gb[i] = new Complex(sb.GB[i],sb.GB[i]);
            }

            // H is the builder's array itself, not a copy; Calibrate samples it every packetSize_2
            // entries to get the 256-point window Hsamp.
            H = sb.H;

            // Returns true on every path that completes; nothing in Prep reports a failure through
            // the return value.
            return true;
        }
        /// <summary>
        /// Extracts Correction Equialization Filter and other calibration results  from the captured 128,256 response waveform
        /// </summary>
        /// <param name="odevSettings"></param>
        /// <param name="captured"></param>
        /// <returns></returns>
        public VectorTxCalibrationResults Calibrate(TxCalAlgorithmSettings odevSettings, Complex[] captured)
        {
            // Thrown before Prep, so a null capture leaves the previous settings and stimulus in
            // place.
            if (captured == null)
            {
                throw new ArgumentNullException("captured");
            }

            // Rebuilds XStim, Ga, Gb and H from odevSettings and makes them the settings the float
            // overload reads.
            Prep(odevSettings);

            // Packs samples as i0,q0,i1,q1... in float, which narrows each double to single
            // precision before the shared analysis.
            float[] interleaved = new float[captured.Length * 2];

            int p = 0;

            for (int i = 0; i < captured.Length; i++)
            {
                interleaved[p++] = (float)captured[i].Real;
                interleaved[p++] = (float)captured[i].Imaginary;
            }

            return this.Calibrate(interleaved);
        }

        
         /// <summary>
        /// Extracts Correction Equialization Filter and other calibration results  from the captured 128,256 response waveform
        /// </summary>
        /// <param name="mainTimeDataInterleaved">Captured time data from instrument interleaved i0,q0,i1,q1...</param>
        /// <returns>Calibration result</returns>
        public VectorTxCalibrationResults Calibrate(float[] mainTimeDataInterleaved)
        {
            // numAverages sets how many packets are cut from the capture and how many blocks are
            // averaged in every estimate below.
            double calSignalSampleRate = m_settings.CalSignalSampleRate;
            int numAverages = m_settings.NumAverages;

            VectorTxCalibrationResults cr = new VectorTxCalibrationResults();
            try
            {
                // Requires more complex samples than numAverages packets plus 128, the size of the
                // window cut later; e.g. a 2560-sample XStim with 4 averages needs more than 10368
                // samples. A null array takes the else branch instead of throwing.
                if (mainTimeDataInterleaved != null && (mainTimeDataInterleaved.Length / 2 > XStim.Length * numAverages + 128))
                {
                    try
                    {
                        // A trailing odd float is dropped because Length / 2 truncates.
                        Complex[] capturedC = new Complex[mainTimeDataInterleaved.Length / 2];

                        int i;

                        for (i = 0; i < capturedC.Length; i++)
                        {
                            capturedC[i] = new Complex(mainTimeDataInterleaved[i * 2] , mainTimeDataInterleaved[i * 2 + 1]);
                        }

                        // The strongest positions of this correlation against XStim are taken
                        // below as candidate stimulus starts.
                        Complex[] corr = DspMethods.XCorr(capturedC, XStim);
                        int[] ind = new int[corr.Length];
                        for (i = 0; i < corr.Length; i++)
                        {
                            ind[i] = i;
                        }
                        // Array.Sort orders by ComplexComparer and the two Reverse calls flip both
                        // arrays while keeping ind aligned with corr, so the first numAverages + 3
                        // entries are the top-ranked positions.
                        Array.Sort(corr, ind, new ComplexComparer());
                        Array.Reverse(corr);
                        Array.Reverse(ind);
                        Complex[] corr1 = new Complex[numAverages + 3];
                        int[] ind1 = new int[corr1.Length];
                        Array.Copy(corr, corr1, corr1.Length);
                        Array.Copy(ind, ind1, ind1.Length);
                        // Re-sorting those positions by index puts them in capture order and
                        // startoff takes the second earliest; e.g. with one average, top indices
                        // {9000, 500, 3060, 5620} become {500, 3060, 5620, 9000} and startoff is
                        // 3060.
                        Array.Sort(ind1, corr1);
                        int startoff = ind1[1];

                        int packetSize = XStim.Length;
                        // Integer division: a 2560-sample packet gives 2560 / 128 / 2 = 10, the
                        // number of 256-sample blocks per packet and the column stride between
                        // averages in the pk matrices.
                        int packetSize_2 = packetSize / 128 / 2;
                        int capturedsize = numAverages * packetSize;
                        Complex[] channel = new Complex[capturedsize + 128];

                        // A window that would run past the end is pulled back to end on the last
                        // captured sample; the length check above already keeps this from going
                        // negative, and Math.Max guards index 0 regardless.
                        if (channel.Length + startoff > capturedC.Length)
                        {
                            startoff = capturedC.Length - channel.Length;
                        }
                        // safety
                        startoff = Math.Max(0, startoff);

                        for (i = 0; i < channel.Length; i++)
                        {
                            channel[i] = capturedC[i + startoff];
                        }

                        // The Ga and Gb correlations supply the per-block complex peaks that every
                        // later estimate is built from; they are computed again after frequency
                        // compensation.
                        Complex[] corr_a = DspMethods.XCorr(channel, Ga);
                        Complex[] corr_b = DspMethods.XCorr(channel, Gb);

                        //----CALCULATE FREQUENCY ERROR-----
                        //The startoff index has already moved the waveform
                        //roughly into the right place, so now we use instantaneous frequency
                        //to estimate the frequency error.

                        int fecol = numAverages * packetSize_2;
                        // Row i is the lag within a 256-sample block and column j the block
                        // number; Ga entries are read 128 samples later than Gb ones, so the same
                        // row of pkGa and pkGb sits 128 samples apart.
                        Complex[][] pkGa = new Complex[256][];
                        Complex[][] pkGb = new Complex[256][];

                        for (i = 0; i < 256; i++)
                        {
                            pkGa[i] = new Complex[fecol];
                            pkGb[i] = new Complex[fecol];
                            for (int j = 0; j < fecol; j++)
                            {
                                pkGa[i][j] = corr_a[128 + i + j * 256];
                                pkGb[i][j] = corr_b[i + j * 256];
                            }
                        }

                        // This segment estimates instantaneous frequency
                        Complex f1 = Complex.Zero;
                        // Row 128 is the lag used for both the frequency and the quadrature
                        // estimates.
                        int p1 = 128;
                        for (i = 0; i < numAverages; i++)
                        {
                            // The "n + packetSize_2 * i - 1" form maps block numbers 1 to 4 of
                            // average i onto columns packetSize_2 * i to packetSize_2 * i + 3;
                            // each ratio of consecutive blocks carries the phase rotation over 256
                            // samples, combined with the signs as written.
                            Complex difference = pkGa[p1][2 + packetSize_2 * i - 1] / pkGa[p1][1 + packetSize_2 * i - 1]
                                - pkGa[p1][3 + packetSize_2 * i - 1] / pkGa[p1][2 + packetSize_2 * i - 1]
                                - pkGa[p1][4 + packetSize_2 * i - 1] / pkGa[p1][3 + packetSize_2 * i - 1];
                            f1 = f1 + difference;
                            Complex difference1 = pkGb[p1][2 + packetSize_2 * i - 1] / pkGb[p1][1 + packetSize_2 * i - 1]
                                + pkGb[p1][3 + packetSize_2 * i - 1] / pkGb[p1][2 + packetSize_2 * i - 1]
                                - pkGb[p1][4 + packetSize_2 * i - 1] / pkGb[p1][3 + packetSize_2 * i - 1];

                            f1 = f1 - difference1;
                        }

                        // Six ratios are summed per average, three from Ga and three from Gb, so
                        // dividing by numAverages and by 6 gives their mean.
                        f1 = f1 / numAverages / 6;
                        // The mean ratio's phase is rotation per 256 samples, converted to Hz;
                        // e.g. a phase of -0.002π rad at 1 MHz gives 0.001 / 256 * 1e6 ≈ 3.9 Hz.
                        cr.FrequencyError = -f1.Phase / 2 / Math.PI / 256 * calSignalSampleRate;

                        //-----End frequency error calculation-------

                        //Create frequency compensated capture

                        double w = cr.FrequencyError / calSignalSampleRate * 2 * Math.PI;
                        // unit is the phasor for w radians per sample, the rate that matches
                        // FrequencyError.
                        Complex unit = new Complex(Math.Cos(w), Math.Sin(w));

                        Complex[] compchannel = new Complex[channel.Length];

                        for (i = 0; i < channel.Length; i++)
                        {
                            // Sample i is multiplied by unit.Pow(i + 1), so the factor depends on
                            // the sample's position in the window and on the estimated
                            // FrequencyError.
                            compchannel[i] = channel[i] * unit.Pow(i + 1);
                        }
                        // Correlating the compensated window again gives block peaks with the
                        // estimated offset taken out, which the quadrature and response estimates
                        // below use.
                        corr_a = DspMethods.XCorr(compchannel, Ga);
                        corr_b = DspMethods.XCorr(compchannel, Gb);

                        //----Calculate the equalization*****

                        fecol = numAverages * packetSize_2;
                        pkGa = new Complex[256][];
                        pkGb = new Complex[256][];
                        for (i = 0; i < 256; i++)
                        {
                            pkGa[i] = new Complex[fecol];
                            pkGb[i] = new Complex[fecol];
                            for (int j = 0; j < fecol; j++)
                            {
                                pkGa[i][j] = corr_a[128 + i + j * 256];
                                pkGb[i][j] = corr_b[i + j * 256];
                            }
                        }


                        Complex fi = Complex.Zero;
                        for (int j = 0; j < numAverages; j++)
                        {
                            // Each average compares blocks 1 to 4 with blocks 6 to 9 of its
                            // packet; the indices reach column packetSize_2 * j + 8, so a
                            // packetSize_2 below 9 makes the last average read past fecol and the
                            // IndexOutOfRangeException handler marks the run failed.
                            Complex fi1 = pkGa[p1][1 + packetSize_2 * j - 1] / pkGa[p1][6 + packetSize_2 * j - 1]
                                         + pkGa[p1][2 + packetSize_2 * j - 1] / pkGa[p1][7 + packetSize_2 * j - 1]
                                         + pkGa[p1][3 + packetSize_2 * j - 1] / pkGa[p1][8 + packetSize_2 * j - 1]
                                         - pkGa[p1][4 + packetSize_2 * j - 1] / pkGa[p1][9 + packetSize_2 * j - 1];
                            Complex fi2 = pkGb[p1][1 + packetSize_2 * j - 1] / pkGb[p1][6 + packetSize_2 * j - 1]
                                         + pkGb[p1][2 + packetSize_2 * j - 1] / pkGb[p1][7 + packetSize_2 * j - 1]
                                         + pkGb[p1][3 + packetSize_2 * j - 1] / pkGb[p1][8 + packetSize_2 * j - 1]
                                         - pkGb[p1][4 + packetSize_2 * j - 1] / pkGb[p1][9 + packetSize_2 * j - 1];
                            fi += Complex.I * (fi1 + fi2);
                        }
                        // Dividing by the magnitude leaves only the phase of the sum, which is
                        // then reported in degrees.
                        fi /= fi.Magnitude;
                        cr.QuadratureError = fi.Phase * 180 / Math.PI;

                        // We can now calculate G, which is the frequency magnitude response associated with the compensated capture
                        Complex[][] difA = new Complex[numAverages][];
                        Complex[][] difB = new Complex[numAverages][];

                        // im is -i; it rotates the difB values by -90 degrees during the averaging
                        // step.
                        Complex im = new Complex(0, -1);

                        //KEY equalization filter calculation.
                        for (int j = 0; j < numAverages; j++)
                        {
                            difA[j] = new Complex[256];
                            difB[j] = new Complex[256];
                            for (int k = 0; k < 256; k++)
                            {
                                // For each lag k, difA combines blocks 1 to 4 and difB blocks 6 to
                                // 9 of the average, with a fixed sign on each Gb and Ga peak.
                                difA[j][k] -= pkGb[k][1 + packetSize_2 * j - 1];
                                difA[j][k] -= pkGa[k][1 + packetSize_2 * j - 1];
                                difA[j][k] += pkGb[k][2 + packetSize_2 * j - 1];
                                difA[j][k] -= pkGa[k][2 + packetSize_2 * j - 1];
                                difA[j][k] -= pkGb[k][3 + packetSize_2 * j - 1];
                                difA[j][k] += pkGa[k][3 + packetSize_2 * j - 1];
                                difA[j][k] -= pkGb[k][4 + packetSize_2 * j - 1];
                                difA[j][k] -= pkGa[k][4 + packetSize_2 * j - 1];

                                difB[j][k] -= pkGb[k][6 + packetSize_2 * j - 1];
                                difB[j][k] -= pkGa[k][6 + packetSize_2 * j - 1];
                                difB[j][k] += pkGb[k][7 + packetSize_2 * j - 1];
                                difB[j][k] -= pkGa[k][7 + packetSize_2 * j - 1];
                                difB[j][k] -= pkGb[k][8 + packetSize_2 * j - 1];
                                difB[j][k] += pkGa[k][8 + packetSize_2 * j - 1];
                                difB[j][k] -= pkGb[k][9 + packetSize_2 * j - 1];
                                difB[j][k] -= pkGa[k][9 + packetSize_2 * j - 1];
                            }
                        }
                        for (int j = 0; j < numAverages; j++)
                        {
                            for (int k = 0; k < 256; k++)
                            {
                                difA[j][k] /= numAverages;
                                // Both are divided by numAverages here, and the spectra formed
                                // from them are divided by numAverages again when averaged later.
                                difB[j][k] = difB[j][k] * im / numAverages;
                            }
                        }
                        // The DFT has the zero frequency bin in position zero instead of center, so we shift it
                        Complex[][] rdft = new Complex[numAverages][];
                        Complex[][] rdft1 = new Complex[numAverages][];

                        Complex[][] refft = new Complex[numAverages][];
                        Complex[][] refft1 = new Complex[numAverages][];
                        Dft dftModule = new Dft();
                        Complex[] temp = new Complex[0];

                        for (int j = 0; j < numAverages; j++)
                        {
                            // Each 256-lag vector is shifted, put through the forward DFT and
                            // shifted back to centered order; temp can be reused for both
                            // transforms because FFTShift returns a new array, so refft[j] and
                            // refft1[j] keep their own data.
                            rdft[j] = FFTShift(difA[j]);

                            if (temp.Length != rdft[j].Length)
                            {
                                temp = new Complex[rdft[j].Length];
                            }
                            dftModule.ForwardDFT(rdft[j], temp, temp.Length);
                            refft[j] = FFTShift(temp);

                            rdft1[j] = FFTShift(difB[j]);

                            dftModule.ForwardDFT(rdft1[j], temp, temp.Length);
                            refft1[j] = FFTShift(temp);
                        }

                        //The overall frequency response is the average of individual responses
                        Complex[] G_avg1 = new Complex[256];
                        Complex[] G_avgH_avg = new Complex[256];
                        for (int j = 0; j < numAverages; j++)
                        {
                            for (int k = 0; k < 256; k++)
                            {
                                // G_avg1 averages the cross spectrum refft1 · conj(refft) and
                                // G_avgH_avg the power |refft|², so G_all is their ratio per bin;
                                // a bin where refft is zero in every average divides by zero.
                                G_avg1[k] = G_avg1[k] + refft1[j][k] * refft[j][k].Conjugate / numAverages;
                                G_avgH_avg[k] = G_avgH_avg[k] + refft[j][k] * refft[j][k].Conjugate / numAverages;
                            }
                        }

                        Complex[] G_all = new Complex[256];

                        for (int j = 0; j < 256; j++)
                        {
                            G_all[j] = G_avg1[j] / G_avgH_avg[j];
                        }

                        //------Mean channel response, normalized and with linear phase removed

                        cr.Hest2mean = new Complex[256];
                        for (int j = 0; j < numAverages; j++)
                        {
                            for (int k = 0; k < 256; k++)
                            {
                                // Mean of the centered difA spectra over all averages.
                                cr.Hest2mean[k] = cr.Hest2mean[k] + refft[j][k] / numAverages;
                            }
                        }

                        double Hestav = 0;
                        // Normalizes by the magnitudes of bins 108 through 148 around the center;
                        // that sums 41 bins but divides by h1 * 2 = 40.
                        int h1 = 20;
                        for (i = 128 - h1; i <= 128 + h1; i++)
                            Hestav = Hestav + cr.Hest2mean[i].Magnitude / (h1 * 2);
                        for (i = 0; i < 256; i++)
                            cr.Hest2mean[i] /= Hestav;
                        
                        int N = cr.Hest2mean.Length;
                        // Bins within NSMALLBINS of either edge are left out of the phase fit;
                        // e.g. ShapingFactor 0.75 with N 256 gives 64 bins each side and a fit
                        // over bins 64 to 191. A ShapingFactor of 0.5 or less leaves SUMSIZE at
                        // zero or below, the loop does not run, and the double divisions give NaN.
                        int NSMALLBINS = (int)Math.Ceiling((1 - m_settings.ShapingFactor) * N);
                        double hsum = 0;
                        double hhsum = 0;
                        double hhhsum = 0;
                        double hhhhsum = 0;
                        int SUMSIZE = N - NSMALLBINS - NSMALLBINS;
                        // Unwrapping starts from bin 0's phase, not from the first fitted bin, and
                        // each step corrects by at most one 2π.
                        double phaze_prev = cr.Hest2mean[0].Phase;

                        for (i = 0; i < SUMSIZE; i++)
                        {
                            int tempI = i + NSMALLBINS;
                            double uphaze = cr.Hest2mean[tempI].Phase;
                            double udiff = uphaze - phaze_prev;

                            if (udiff > Math.PI)
                                uphaze = uphaze - (2 * Math.PI);
                            else if (udiff < -Math.PI)
                                uphaze = uphaze + (2 * Math.PI);
                            phaze_prev = uphaze;

                            double x = tempI;
                            hsum = hsum + x;
                            hhhhsum = hhhhsum + x * x;
                            hhsum = hhsum + uphaze;
                            hhhsum = hhhsum + x * uphaze;
                        }

                        // Least-squares line through (bin, unwrapped phase): hsum is Σx, hhhhsum
                        // Σx², hhsum Σy and hhhsum Σxy, giving slope pMinus1 and intercept p0.
                        double pMinus1 = (SUMSIZE * hhhsum - hsum * hhsum) / (SUMSIZE * hhhhsum - hsum * hsum);
                        double p0 = (hhsum - pMinus1 * hsum) / SUMSIZE;
                        double thaze = p0;

                        for (i = 0; i < N; i++)
                        {
                            // Multiplies bin i by exp(-j(p0 + pMinus1·i)), removing the fitted
                            // linear phase across all 256 bins, including the edge bins left out
                            // of the fit.
                            cr.Hest2mean[i] = cr.Hest2mean[i] * new Complex(Math.Cos(thaze), Math.Sin(-thaze));
                            thaze += pMinus1;
                        }

                        cr.Gest1 = new Complex[128];
                        cr.Gest2 = new Complex[128];
                        cr.GestAvg = new Complex[128];



                        for (i = 0; i < 128; i++)
                        {
                            // Bin 128 is the center of G_all; Gest1 walks up from it and Gest2
                            // walks down from it conjugated, so index 0 of both is the center bin
                            // and GestAvg averages each mirrored pair.
                            cr.Gest1[i] = G_all[i + 128];
                            cr.Gest2[i] = G_all[128 - i].Conjugate;
                            cr.GestAvg[i] = (cr.Gest1[i] + cr.Gest2[i]) / 2;
                        }


                        //----Make equalization filter----

                        //use cutoffs of H when turning equalization on/off

                        double[] Hsamp = new double[256];
                        for (i = 0; i < Hsamp.Length; i++)
                        {
                            // Samples H every packetSize_2 entries, so H needs at least 255 *
                            // packetSize_2 + 1 elements.
                            Hsamp[i] = H[i * packetSize_2];
                        }
                        // zeroleft becomes the index just before Hsamp first drops below 0.95, and
                        // zeroright the first later index back at or above 0.95; e.g. a dip over
                        // bins 100 to 155 gives 99 and 156. If Hsamp never dips or never recovers,
                        // a -1 remains and a later eq, Hcomp or Heq access throws into the
                        // IndexOutOfRangeException handler.
                        int zeroleft = -1, zeroright = -1;
                        double hdiff = 0.95;
                        for (i = 0; i < Hsamp.Length; i++)
                        {
                            if (zeroleft < 0)
                            {
                                if (Hsamp[i] < hdiff)
                                {
                                    zeroleft = i - 1;
                                }
                            }
                            else if (Hsamp[i] >= hdiff)
                            {
                                zeroright = i;
                                break;
                            }
                        }

                        //--Complex equalization filter--

                        int length = cr.GestAvg.Length * 2;

                        cr.CalibrationSampleRate = calSignalSampleRate;
                        cr.CenterFrequency = m_settings.CenterFrequency;

                        if (DoubleFrequencyBins) // Currently avoiding this pathway
                        {
                            length *= 2;
                            cr.CalibrationSampleRate = 2 * calSignalSampleRate;
                        }

                        Complex[] eq = new Complex[length];

                        // eq is built in DFT order with zero frequency at index 0: bins up to
                        // zeroleft invert GestAvg, and bins from zeroleft + 1 to length / 2 - 1
                        // repeat the last inverted value; a zeroleft above 127 would index past
                        // GestAvg and throw.
                        for (i = 0; i <= zeroleft; i++)
                        {
                            eq[i] = 1 / cr.GestAvg[i];
                        }
                        for (i = zeroleft + 1; i < length / 2; i++)
                        {
                            eq[i] = eq[zeroleft];
                        }
                        int l;
                        // The upper half mirrors the lower half as conjugates, eq[i] =
                        // conj(eq[length - i]); e.g. eq[255] takes conj(eq[1]).
                        for (i = length / 2 + 1; i < length; i++)
                        {
                            l = length - i;
                            eq[i] = eq[l].Conjugate;
                        }
                        // No loop writes the middle index length / 2, so only its real part is set
                        // here, copied from its lower neighbour.
                        eq[length / 2].Real = eq[length / 2 - 1].Real;

                        if (cr.GComp == null || cr.GComp.Length != eq.Length)
                        {
                            cr.GComp = new Complex[eq.Length];
                        }
                        // GComp keeps the equalizer in centered order, while the inverse DFT below
                        // takes eq in DFT order.
                        FFTShift(eq).CopyTo(cr.GComp, 0);
                        if (temp.Length != eq.Length)
                        {
                            temp = new Complex[eq.Length];
                        }
                        dftModule.InverseDFT(eq, temp, temp.Length);
                        Complex[] gImpTemp = FFTShift(temp);

                        Complex[] gImp = new Complex[gImpTemp.Length];

                        // Reverses the impulse circularly, gImp[n] = gImpTemp[(N - n) mod N]:
                        // index 0 stays in place and gImp[1] takes the last sample.
                        for (i = 0; i < gImpTemp.Length - 1; i++)
                        {
                            gImp[i + 1] = gImpTemp[gImpTemp.Length - 1 - i];
                        }
                        gImp[0] = gImpTemp[0];

                        //process calibration window
                        cr.H2 = FFTShift(Hsamp);

                        Complex[] Hcomp = new Complex[256];
                        Complex[] h_imp = new Complex[256];
                        // m3dB ends as the largest magnitude in Hest2mean, so Hcomp peaks at
                        // magnitude 1 before it is shifted to DFT order.
                        double m3dB = double.MinValue;

                        for (i = 0; i < Hcomp.Length; i++)
                        {
                            if (cr.Hest2mean[i].Magnitude > m3dB) m3dB = cr.Hest2mean[i].Magnitude;
                        }
                        for (i = 0; i < Hcomp.Length; i++)
                        {
                            Hcomp[i] = cr.Hest2mean[i] / m3dB;
                        }
                        Hcomp = FFTShift(Hcomp);
                        length = Hcomp.Length; //256
                        if (DoubleFrequencyBins) 
                        {
                            length *= 2;
                        }
                        Complex[] Heq = new Complex[length];
                        for (i = 0; i <= zeroleft; i++)
                        {
                            // Where the window is at or above 0.95, Heq is Hsamp divided by the
                            // normalized response; the band between zeroleft and zeroright is
                            // filled by the straight line below instead.
                            Heq[i] = 1 / Hcomp[i] * Hsamp[i];
                        }
                        int Hoffset = Heq.Length - Hcomp.Length;
                        for (i = zeroright; i < Hcomp.Length; i++)
                        {

                            Heq[i + Hoffset] = 1 / Hcomp[i] * Hsamp[i];
                        }
                        Complex Hlin = Heq[zeroleft];
                        // Slope per bin between the two band edges; e.g. edges 99 and 156 span 57
                        // bins, and bins 100 to 155 are interpolated along it.
                        Complex mHlin = (Heq[zeroright + Hoffset] - Heq[zeroleft]) / (zeroright + Hoffset - zeroleft);
                        for (i = zeroleft + 1; i < zeroright + Hoffset; i++)
                        {
                            Heq[i] = Hlin + (i - zeroleft) * mHlin;
                        }
                        // Bin 0 is replaced by the mean of bin 1 and the last bin.
                        Heq[0] = 0.5 * (Heq[1] + Heq[length - 1]);
                        
                        if (cr.HComp == null || cr.HComp.Length != Heq.Length)
                        {
                            cr.HComp = new Complex[Heq.Length];
                        }

                        // HComp is the centered copy; the inverse DFT below uses Heq in DFT order.
                        FFTShift(Heq).CopyTo(cr.HComp, 0);

                        if (temp.Length != Heq.Length)
                        {
                            temp = new Complex[Heq.Length];
                        }
                        dftModule.InverseDFT(Heq, temp, temp.Length);
                        Complex[] htemp = FFTShift(temp);
                        h_imp = new Complex[htemp.Length];
                        // h_imp is htemp fully reversed, h_imp[j] = htemp[N - 1 - j], unlike gImp,
                        // whose index 0 stays fixed.
                        for (int j = 0; j < htemp.Length; j++)
                        {
                            h_imp[j] = htemp[htemp.Length - 1 - j];
                        }

                        cr.hImp = h_imp;
                        cr.gImp = gImp;

                        // Reached only when no index error was thrown; Ok then follows measFailed.
                        cr.Ok = (measFailed == true ? false : true);

                    }
                    catch (IndexOutOfRangeException ) // This would be raise by one of the array accesses, no point in continuing
                    {
                        // An out-of-range index anywhere above leaves Ok false, the assessment
                        // below is skipped, and PostCalAssessment is not set in this path.
                        cr.Ok = false;
                    }
                    if (cr.Ok == true)
                    {
                        cr.Warning = false;

                        //first check Hest2mean, the equalization filter relies
                        //on Hest2mean being smooth, otherwise the filter
                        //usually ends up in a bad place.
                        double total = 0;
                        double totaldiff = 0;
                        int nn = cr.Hest2mean.Length - 1;

                        // Mean absolute step between neighbouring bins 25 to 229, for magnitude
                        // and for raw phase; the phase is not unwrapped here, so each ±π wrap adds
                        // about 2π / 255 ≈ 0.025 to totaldiff.
                        for (int i = (int)(nn * 0.10); i < (int)(nn * 0.9); i++)
                        {
                            total += Math.Abs(cr.Hest2mean[i].Magnitude - cr.Hest2mean[i + 1].Magnitude) / nn;
                            totaldiff += Math.Abs(cr.Hest2mean[i].Phase - cr.Hest2mean[i + 1].Phase) / nn;
                        }
                        cr.PostCalAssessment = "";
                        // A magnitude total above 0.1 or a phase total above 0.2 sets Warning and
                        // replaces the frequency-offset line with a noise note.
                        if (total > 0.1 || totaldiff > 0.2)
                        {
                            cr.Warning = true;
                            cr.PostCalAssessment += " - the mean channel response seems noisy, the calibration may not be valid." + Environment.NewLine;
                        }
                        else
                        {
                            // FrequencyError is in Hz; e.g. 12345 Hz prints as 12 kHz with the n0
                            // format.
                            cr.PostCalAssessment += " - Estimated Frequency Offset is " + (cr.FrequencyError / 1e3).ToString("n0") + " kHz." + Environment.NewLine;
                        }
                        total = 0;
                        totaldiff = 0;
                        nn = cr.GestAvg.Length - 1;
                        // nn is 127 here, so i runs from 0 to 100 and compares GestAvg bins 0 to
                        // 101.
                        for (int i = 0; i < (int)(nn * 0.8); i++)
                        {
                            total += Math.Abs(cr.GestAvg[i].Magnitude - cr.GestAvg[i + 1].Magnitude) / nn;
                            totaldiff += Math.Abs(cr.GestAvg[i].Phase - cr.GestAvg[i + 1].Phase) / nn;
                        }
                        if (total > 0.1 || totaldiff > 0.2)
                        {
                            cr.Warning = true;
                            cr.PostCalAssessment += " - the IQ Imbalance response seems noisy, the calibration may not be valid." + Environment.NewLine;
                        }
                        else
                        {
                            cr.PostCalAssessment += " - Estimated Quadrature Error is " + cr.QuadratureError.ToString("g5") + " degrees." + Environment.NewLine;
                        }

                        if (cr.OverloadDuringCal == true)
                        {
                            cr.Warning = true;
                            cr.PostCalAssessment += " - an overload occurred during calibration, you might want to adjust the input settings." + Environment.NewLine;
                        }
                        // Removes the trailing newline left by the last appended line.
                        cr.PostCalAssessment = cr.PostCalAssessment.TrimEnd();
                    }

                }
                else
                {
                    // Too little data or a null array: no analysis runs and the result carries the
                    // failure text.
                    cr.Ok = false;
                    cr.Warning = true;
                    cr.PostCalAssessment = "Calibration Failed - input data not suitable";
                }
            }
            catch (System.IO.IOException)
            {
            }
            // An IOException from the analysis is swallowed and the result is returned as filled
            // so far.
            return cr;
        }





        /// <summary>
        /// Can be useful for debugging.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fileName"></param>
        public static void WriteComplexToFile(Complex[] data, string fileName)
        {
            try
            {
                // Writes one "real, imag" line per sample in g12 format; StreamWriter overwrites
                // an existing file, and any exception, including one from a null array or a bad
                // path, is swallowed.
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        sw.WriteLine("{0:g12}, {1:g12}", data[i].Real, data[i].Imaginary);
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Shifts the 0 frequency from position 0 to position N/2
        /// Swapping the left and right side around
        /// (Used when the output of the DFT has the 0 frequency in pos 0)
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private Complex[] FFTShift(Complex[] c)
        {
            // Swaps the halves, e.g. [a, b, c, d] becomes [c, d, a, b]; for an odd length the last
            // input element is dropped and the last slot of t keeps its default value.
            Complex[] t = new Complex[c.Length];

            int N2 = c.Length / 2;

            for (int i = 0; i < N2; i++)
            {
                t[i] = c[i + N2];
            }

            for (int i = 0; i < N2; i++)
            {
                t[i + N2] = c[i];
            }
            return t;
        }

        /// <summary>
        /// Shifts the 0 frequency from position 0 to position N/2
        /// Swapping the left and right side around
        /// (Used when the output of the DFT has the 0 frequency in pos 0)
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private double[] FFTShift(double[] c)
        {
            // Same half swap for doubles; with an odd length the last input is dropped and t ends
            // with 0.
            double[] t = new double[c.Length];

            int N2 = c.Length / 2;

            for (int i = 0; i < N2; i++)
            {
                t[i] = c[i + N2];
            }

            for (int i = 0; i < N2; i++)
            {
                t[i + N2] = c[i];
            }
            return t;
        }

        /// <summary>
        /// Unwraps a phase vectors, so avoids the +-pi changes
        /// </summary>
        /// <param name="phaseV">phase, rad</param>
        /// <returns></returns>
        private double[] Unwrap(double[] phaseV)
        {
            double[] unwr = new double[phaseV.Length];

            // The first sample is kept, and each later one moves by at most one 2π toward the
            // previous corrected value; e.g. [3.0, -3.0] becomes [3.0, about 3.28]. An empty array
            // throws on index 0.
            double t = unwr[0] = phaseV[0];

            for (int i = 1; i < phaseV.Length; i++)
            {
                double x = phaseV[i];
                double d = x - t;

                if (d > Math.PI)
                    x -= 2 * Math.PI;
                else if (d < -Math.PI)
                    x += 2 * Math.PI;

                unwr[i] = t = x;
            }

            return unwr;
        }

        private int PkIndex(int packet, int avg, int sc_2)
        {
            // Equals the corr_a position that pkGa[0][packet + sc_2 * avg - 1] reads; packet
            // counts from 1, so packet 1 of average 0 gives 128, and each further block adds 256.
            return 128 + (packet + sc_2 * avg - 1) * 256;
        }
    }
}
