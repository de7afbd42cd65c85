/*
 * Applies a transmit calibration correction to a complex waveform. Run first sets an output length
 * from the ratio of calibration bandwidth to waveform rate, resampling when that ratio is not 1.
 * When the engine is enabled, Run then passes the waveform through two ComplexFIRFilter stages
 * whose coefficients ReadCoefficients parses from the profile file and rescales to the final rate.
 * Results are left in ActiveWaveform, Marker and SamplingRate for the caller to read after Run.
 * Import, Upsampling, export and fun are not called on that path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SignalStudio.Engine;
using System.IO;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// Represents the calibration engine.
    /// </summary>
    public class CalibrationEngine
    {
        /// <summary>
        /// DAC runs at this frequency
        /// </summary>
        private const double MinAwgFs = 125e6;

        /// <summary>
        /// When false, Run never opens the coefficient file, and ActiveWaveform is just the input,
        /// resampled if the ratio is not 1.
        /// </summary>
        bool m_enabled;
        string m_file;
        double m_fs;
        /// <summary>
        /// Real component for correction filter
        /// </summary>
        public double[] Real;
        /// <summary>
        /// Imaginary component for correction filter
        /// </summary>
        public double[] Imag;
        /// <summary>
        /// CIR coefficients
        /// </summary>
        public Complex[] CIRcoef;
        /// <summary>
        /// IM coefficients
        /// </summary>
        public Complex[] IMcoef;

        private Complex[] FIR_Out, FIR_In, gFIR_In, gFIR_Out;
        /// <summary>
        /// Holds MinAwgFs until Run replaces it with the waveform rate times the oversample ratio,
        /// truncated to whole hertz by the long cast.
        /// </summary>
        private double m_final_sample_rate = MinAwgFs; // Final sample rate of the active waveform

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationEngine"/> class
        /// </summary>
        /// <param name="enabled">if false calibration filter will just pass the waveform through and return it </param>
        /// <param name="profileFile">path to the profile file</param>
        /// <param name="fs">waveform sample rate</param>
        /// <param name="calbw"> bandwidth upto which calibration filter works </param>
        public CalibrationEngine(bool enabled, string profileFile, double fs, double calbw)
        {
            // A missing profile fails at construction rather than inside Run; File.Exists also
            // returns false for a null or empty path.
            if (!File.Exists(profileFile))
            {
                throw new FileNotFoundException(string.Format("{0} is not found", profileFile));
            }

            m_enabled = enabled;
            m_file = profileFile;
            m_fs = fs;
            // This is the oversample ratio. CalibrationDownloader passes the same rate for fs and
            // calbw, so there it is exactly 1 and Run keeps the input length.
            m_osr = calbw / fs;
        }

        /// <summary>
        /// Gets or sets the active waveform.
        /// </summary>
        /// <value>The active waveform.</value>
        public Complex[] ActiveWaveform
        {
            get { return m_ActiveWaveform; }
            set { m_ActiveWaveform = value; }
        }

        /// <summary>
        /// Gets the sampling rate.
        /// </summary>
        /// <value>The sampling rate.</value>
        public double SamplingRate
        {
            get { return m_final_sample_rate; }
        }

        static Resampler s_resampler = new Resampler();
        private Complex[] m_OversampleWaveform_in;
        private Complex[] m_ActiveWaveform;
        private byte[] m_Marker;
        private double m_osr = 1;//<--- case study for resampling, 1 if no oversampling is required
        /// <summary>
        /// Gets the marker.
        /// </summary>
        /// <value>The marker.</value>
        public byte[] Marker
        {
            get { return m_Marker; }
        }
        /// <summary>
        /// Executes the <see cref="ComplexFIRFilter"/> filter.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        /// <param name="marker">The marker.</param>
        public void Run(Complex[] waveform, byte[] marker)
        {
            //s inputs are 2mega_raw (100samples) and 8 marker

            // compute output sample rate required for nearest integer oversample ratio
            double oversampleRatio = m_osr;
            // The target length is the input length times the ratio. Example: 1000 samples at
            // ratio 1.25 give exactly 1250, so that ratio and the rate fs*1.25 stand. At ratio
            // 1.2345 they give 1234.5, which floors to 1234.
            int newSignalLength = (int)Math.Floor(waveform.Length * m_osr);
            
            int prevSignalLength = newSignalLength;
            double diff = waveform.Length * m_osr - prevSignalLength;
            // A fractional part below 1e-5 counts as an exact integer length, absorbing
            // floating-point error in the product.
            if (diff < 0.00001)
            {
                newSignalLength = prevSignalLength;
                m_final_sample_rate = (long)(m_fs * m_osr);
            }
            else
            {
                // Rounds up to an even count: an even floor gains 2 and an odd floor gains 1.
                // Example: 1234 becomes 1236, and 1235 becomes 1236.
                if (prevSignalLength % 2 == 0)
                {
                    newSignalLength = prevSignalLength + 2;
                }
                else
                {
                    newSignalLength = prevSignalLength + 1;
                }

                // The ratio is recomputed from the rounded length (1236/1000 = 1.236), so the
                // resampler step and the reported rate match it. m_osr itself is not changed, so
                // each Run starts again from the constructor's ratio.
                oversampleRatio = (double)newSignalLength / waveform.Length;

                m_final_sample_rate = (long)(oversampleRatio * m_fs);
            }

            Int32 NumberOfSamples = newSignalLength;
            m_ActiveWaveform = new Complex[NumberOfSamples];
            m_OversampleWaveform_in = new Complex[waveform.Length];
            FIR_In = new Complex[NumberOfSamples];
            FIR_Out = new Complex[NumberOfSamples];
            gFIR_In = new Complex[NumberOfSamples];
            gFIR_Out = new Complex[NumberOfSamples];
            // With ratio 1, the caller's array is referenced directly as the filter input, not
            // copied.
            if (oversampleRatio == 1)
            {
                FIR_In = waveform;
            }
            else
            {
                //resample
                m_OversampleWaveform_in = waveform;
                int tickStart = 0;
                int Resampled = 0;
                int NumResampled = 0;
                double PhaseStart = 30.5 + tickStart;
                // Resamples into FIR_In with a step of 1/ratio. The counters and starting phase
                // are passed by reference and are not read afterwards.
                s_resampler.Resample(m_OversampleWaveform_in, FIR_In, ref Resampled, ref NumResampled, ref PhaseStart, (1 / oversampleRatio),true);
            }

            if (m_enabled == true)
            {
                ComplexFIRFilter gFilter = new ComplexFIRFilter();
                ComplexFIRFilter hFilter = new ComplexFIRFilter();
                bool canCorrectIQImbalance = true; 

                // Coefficients are fitted to the final rate, not the input rate. Note the argument
                // order: hFilter fills ReadCoefficients' gfilter parameter, so hFilter receives
                // the conjugated first two file columns and gFilter the third and fourth.
                ReadCoefficients(hFilter, gFilter, m_file, m_final_sample_rate);
                // gFilter, holding columns three and four, filters the input first; hFilter then
                // runs ApplyWaveformCalQ on that result.
                gFilter.ApplyWaveformCal(FIR_In, FIR_Out);
                if (canCorrectIQImbalance == true)
                {
                    hFilter.ApplyWaveformCalQ(FIR_Out, gFIR_Out);
                    // Output sample k-1 takes its real part from FIR_Out one sample later, minus
                    // the imaginary part of gFIR_Out[k-1]. Its imaginary part is the real part of
                    // gFIR_Out[k-1].
                    for (int k = 1; k < FIR_Out.Length; k++)
                    {
                        m_ActiveWaveform[k - 1].Real = FIR_Out[k].Real - gFIR_Out[k - 1].Imaginary;
                        m_ActiveWaveform[k - 1].Imaginary = gFIR_Out[k - 1].Real;
                    }
                    // The last sample wraps around to FIR_Out[0], treating the waveform as
                    // circular so the output keeps its full length.
                    m_ActiveWaveform[FIR_Out.Length - 1].Real = FIR_Out[0].Real - gFIR_Out[FIR_Out.Length - 1].Imaginary;
                    m_ActiveWaveform[FIR_Out.Length - 1].Imaginary = gFIR_Out[FIR_Out.Length - 1].Real;
                }
                else
                {
                    m_ActiveWaveform = FIR_Out;
                }
            }
            else
            {
                // The disabled path returns the input unchanged or resampled; with ratio 1 this is
                // the caller's own array.
                m_ActiveWaveform = FIR_In;
            }

            m_Marker = new byte[newSignalLength];
            DspMethods.ResampleMarkers(marker, m_Marker);
        }


        /// <summary>
        /// For testing, specify the filter coefficients in a file
        /// </summary>
        /// <param name="file"></param>
        public void Import(string file)
        {
            // Test helper that reads lines of the form real,imag into Real, Imag and CIRcoef.
            // Double.Parse here uses the current culture, unlike ReadCoefficients, and a line
            // without a comma throws IndexOutOfRangeException.
            var sr = new StreamReader(file);
            ArrayList tempList1 = new ArrayList();
            ArrayList tempList2 = new ArrayList();

            while (true)
            {
                string temp;
                temp = sr.ReadLine();

                if (temp == null)
                {
                    break;
                }

                string[] strArray;
                char[] charArray = new char[] { ',' };
                strArray = temp.Split(charArray);
                tempList1.Add(Double.Parse(strArray[0]));
                tempList2.Add(Double.Parse(strArray[1]));
            }

            sr.Close();

            Real = (double[])tempList1.ToArray(typeof(double));
            Imag = (double[])tempList2.ToArray(typeof(double));
            CIRcoef = new Complex[Real.Length];
            for (int k = 0; k < Real.Length; k++)
            {
                CIRcoef[k] = new Complex(Real[k], Imag[k]);
            }

        }

        /// <summary>
        /// Upsampling Function
        /// Takes 'waveformLength' item array, oversamples it into 'waveformLength * osr' item array
        /// for IQ correction filter purposes
        /// </summary>
        /// <param name="originalWaveform">The original waveform.</param>
        /// <param name="osr">The osr.</param>
        /// <returns></returns>
        static Complex[] Upsampling(Complex[] originalWaveform, int osr)
        {

            // Interpolates by zero-padding the spectrum. It takes a forward DFT, copies the low
            // and high halves of the bins to the two ends of a buffer osr times longer, then takes
            // an inverse DFT.
            int waveformLength = originalWaveform.Length;
            Complex[] Oversample_IQWave = new Complex[waveformLength * osr];

            // DFT, shuffle bins, iDFT
            Dft transform = new Dft();
            Complex[] fftResult = new Complex[originalWaveform.Length];
            Complex[] fftOversample = new Complex[waveformLength * osr];
            transform.ForwardDFT(originalWaveform, fftResult, waveformLength);

            //stuff zeros
            int halfLength = waveformLength >> 1;
            // Example: 8 samples with osr 4 give a 32-bin buffer. Bins 0-3 go to 0-3 and bins 4-7
            // go to 28-31, with zeros between.
            for (int k = 0; k < halfLength; k++)
            {
                fftOversample[k] = fftResult[k];
                fftOversample[fftOversample.Length - halfLength + k] = fftResult[halfLength + k];
            }
            transform.InverseDFT(fftOversample, Oversample_IQWave, Oversample_IQWave.Length, osr);
            return Oversample_IQWave;
        }

        void export(string file, Complex[] waveform)
        {
            StreamWriter sw = new StreamWriter(file);
            foreach (Complex c in waveform)
            {
                sw.WriteLine(c.Real + "," + c.Imaginary);
            }
            sw.Close();
        }

        /// <summary>
        /// Expected layout: the first line holds the calibration sample rate. Each later line holds
        /// at least four comma-separated values (h real, h imag, g real, g imag), all parsed with
        /// the invariant culture.
        /// </summary>
        private void ReadCoefficients(ComplexFIRFilter gfilter, ComplexFIRFilter hfilter,string fileName, double arbSampleRate)
        {
            Exception exx = null;
            bool proceedH = true;
            bool proceedG = true;
            double calSamplingRate = Double.NaN;
            try
            {
                List<Complex> hResponse = new List<Complex>();
                List<Complex> gResponse = new List<Complex>();
                using (var sr = new StreamReader(fileName, true))
                {
                    string s1 = sr.ReadLine();
                    // If the first line is not a number, no coefficients are read and an
                    // InvalidOperationException is recorded, while calSamplingRate stays NaN.
                    if (double.TryParse(s1, NumberStyles.Float, CultureInfo.InvariantCulture, out calSamplingRate))//drops the first line (which is just the sample rate), but also sets the sample rate!
                    {
                        while ((s1 = sr.ReadLine()) != null)
                        {
                            string[] strComma = s1.Split(',');
                            double hReal = 0;
                            double hImag = 0;
                            double gReal = 0;
                            double gImag = 0;
                            // A pair that does not parse is skipped, so a line can add to one list
                            // but not the other. A line with fewer than four fields throws, and
                            // that exception is caught below.
                            if (double.TryParse(strComma[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hReal) && double.TryParse(strComma[1], NumberStyles.Float, CultureInfo.InvariantCulture, out hImag))//first item is real h, second item is imag h
                            {
                                // TryParse accepts NaN text, so NaN values are flagged here. The
                                // imaginary part is then negated, which stores the conjugate of
                                // the h response.
                                if (double.IsNaN(hReal) || double.IsNaN(hImag))
                                    proceedH = false;
                                hImag *= -1;
                                hResponse.Add(new Complex(hReal, hImag));
                            }
                            if (double.TryParse(strComma[2], NumberStyles.Float, CultureInfo.InvariantCulture, out gReal) && double.TryParse(strComma[3], NumberStyles.Float, CultureInfo.InvariantCulture, out gImag))//third item is real g, fourth item is imag g
                            {
                                if (double.IsNaN(gReal) || double.IsNaN(gImag))
                                    proceedG = false;
                                gResponse.Add(new Complex(gReal, gImag));
                            }
                        }
                    }
                    else
                        exx = new InvalidOperationException("no cal sample rate in file.");
                }
                // The NaN flags apply only when the waveform rate exceeds 90% of the calibration
                // rate; a set containing NaN then leaves that filter's Coeffs unassigned. Example:
                // with a 100 MHz calibration rate, 95 MHz honours the flags, while 80 MHz assigns
                // both sets regardless.
                if (arbSampleRate > (.9 * calSamplingRate))
                {
                    if(proceedH)
                        gfilter.Coeffs = ResampleCoeffsIfNeeded(hResponse.ToArray(), arbSampleRate, calSamplingRate);
                    if(proceedG)
                        hfilter.Coeffs = ResampleCoeffsIfNeeded(gResponse.ToArray(), arbSampleRate, calSamplingRate);
                }
                else
                {
                    gfilter.Coeffs = ResampleCoeffsIfNeeded(hResponse.ToArray(), arbSampleRate, calSamplingRate);
                    hfilter.Coeffs = ResampleCoeffsIfNeeded(gResponse.ToArray(), arbSampleRate, calSamplingRate);
                }
            }
            catch (IOException ex)
            {
                exx = ex;
            }
            catch (ArgumentException ex)
            {
                exx = ex;
            }
            catch (Exception ex)
            {
                exx = ex;
            }
            // The exception recorded last, whether caught above or the missing-rate error, is
            // thrown here after the reader has been disposed.
            if (exx != null)
                throw exx;
        }


        private static Complex[] ResampleCoeffsIfNeeded(Complex[] xIn, double arbSampleRate, double calSamplingRate)
        {
            // Coefficients are rescaled only when the two rates differ exactly. Example:
            // calibration at 100 MHz and a waveform at 200 MHz give ratio 2, so 100 taps become
            // 100 and each tap is multiplied by 0.5.
            if (calSamplingRate != arbSampleRate)
            {
                Complex[] hOut = CalArbResample(xIn, arbSampleRate / calSamplingRate);
                for (int j = 0; j < hOut.Length; j++)
                {
                    hOut[j] *= (calSamplingRate / arbSampleRate);
                }
                return hOut;
            }
            else
            {
                return xIn;
            }
        }
        /// <summary>
        /// Probably only used by the calibration filter (resampling filter coefficients to work at sample rate of x)
        /// </summary>
        /// <remarks></remarks>
        private static Complex[] CalArbResample( Complex[] xIn,  double resampleRatio)
        {
            int i;
            int inputLength; 
            int outputLength; 
            int[] outputVals;
            double[] interpPoints;
            int[] fLessThanLen;
            double[] fRoundDiff;
            Complex[] result;
            int filterSize;
            double beta;
            int halfFilterSize;
            Complex[] xPad;
            double[] t;
            double[] sinc_vals;
            int tt;

            inputLength = xIn.Length;
            // The output length is floor(input × ratio), made even by dropping one sample when it
            // is odd. Example: 101 taps at ratio 1.5 give 151.5, then 151, then 150.
            outputLength = (int)Math.Floor(inputLength * resampleRatio);
            if (outputLength % 2 == 1)
                outputLength--;

            outputVals = new int[outputLength];
            interpPoints = new double[outputLength];
            fLessThanLen = new int[outputLength];
            fRoundDiff = new double[outputLength];
            result = new Complex[outputLength];
            // The interpolator has 27 taps: a sinc multiplied by a raised-cosine term with beta
            // 0.5, with 13 taps on each side of the centre.
            filterSize = 27;
            beta = 0.5;

            halfFilterSize = (filterSize - 1) / 2;
            // The input is shifted right by halfFilterSize + 1 = 14 inside zero padding. Tap i
            // therefore reads xPad[i + floor + 1], which is xIn[floor + i - 13]; the centre tap, i
            // = 13, reads xIn[floor].
            xPad = new Complex[xIn.Length + (2 * halfFilterSize) + 1];
            for (i = 0; i < xIn.Length; i++)
                xPad[i + halfFilterSize + 1] = xIn[i];
            for (i = 0; i < outputLength; i++)
            {
                outputVals[i] = i;
                // Maps each output index back to a fractional input position, centred so that
                // output outputLength/2 lands on input inputLength/2 (both integer divisions).
                // Example: 150 outputs from 101 inputs at ratio 1.5 map output 75 to 50 and output
                // 76 to 50.667.
                interpPoints[i] = ((double)outputVals[i] - (double)(outputLength / 2)) / (resampleRatio) + inputLength / 2;
                fLessThanLen[i] = (int)Math.Floor(interpPoints[i]);
                fRoundDiff[i] = interpPoints[i] - fLessThanLen[i];
            }

            //interpolation               
            double fFrac;
            for (tt = 0; tt < outputVals.Length; tt++)
            {
                //  Calculate filter and weighted sum at each output point
                //  Get the x positions for the required filter tap values
                fFrac = -1.0 * fRoundDiff[tt];
                t = new double[filterSize];
                for (i = 0; i < filterSize; i++)
                {
                    t[i] = -1.0 * halfFilterSize + (double)i + fFrac;
                    // When the position is an integer, t reaches 0 at the sinc, and the
                    // raised-cosine denominator 1 - t² (beta is 0.5) reaches 0 at t = ±1. Shifting
                    // t by 1e-6 keeps both divisions finite.
                    if (Math.Abs(fFrac) < 0.000001)
                        t[i] = t[i] + 0.000001;
                }
                sinc_vals = new double[filterSize];
                for (i = 0; i < filterSize; i++)
                {
                    sinc_vals[i] = (Math.Sin(Math.PI * t[i])) / (Math.PI * t[i]) * Math.Cos(Math.PI * beta * t[i]) / (1 - (4 * beta * beta) * (t[i]) * (t[i]));
                }

                for (i = 0; i < filterSize; i++)
                {
                    result[tt] += sinc_vals[i] * xPad[i + fLessThanLen[tt] + 1];
                }
            }
            return result;
        }

        /// <summary>
        /// A greatest common divisor function.
        /// </summary>
        /// <param name="a">The _a.</param>
        /// <param name="b">The _b.</param>
        public int fun(int a, int b)
        {
            // Euclid's algorithm, after putting the larger value in a. Example: fun(12, 18) swaps
            // to 18 and 12; 18 % 12 = 6, then 12 % 6 = 0, so it returns 6. The smaller argument
            // must be nonzero, since a % 0 throws DivideByZeroException.
            if (a < b) { int temp = a; a = b; b = temp; }
            int remainder;
            while ((remainder = a % b) != 0)
            {
                a = b;
                b = remainder;
            }
            return b;
        }
    }
}
