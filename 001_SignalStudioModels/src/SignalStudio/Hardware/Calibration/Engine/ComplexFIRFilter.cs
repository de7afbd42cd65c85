using System;
using System.Linq;
using System.IO;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// A complex FIR filter that treats its input as cyclic. Each pass starts half the tap count
    /// before the end and discards the warm-up outputs, so output j is centred on input j. Coeffs
    /// must be set before any Apply method runs.
    /// </summary>
    internal class ComplexFIRFilter
    {
        Complex[] firCoeffs;
        Complex[] delayLine;

        public Complex[] Coeffs
        {
            get
            {
                return firCoeffs;
            }
            set
            {
                firCoeffs = value;
            }
        }

        /// <summary>
        /// delayLine must be as long as the coefficients, because the wrap uses the coefficient
        /// count. The newest sample goes in at p and the loop starts just after p, so coefficient 0
        /// meets the oldest sample and the last coefficient meets the newest.
        /// </summary>
        static Complex fir_circ(Complex input, Complex[] filterCoefficents, Complex[] delayLine, ref int p)
        {
            delayLine[p] = input;

            // Multiply-accumulate loop, p is a pointer to the delay line buffer
            int i;
            Complex y = Complex.Zero;
            int j = p;
            for (i = 0; i < filterCoefficents.Length; i++)
            {
                j++;
                if (j > filterCoefficents.Length - 1) j = 0;
                y += filterCoefficents[i] * delayLine[j];
            }

            // Update the position of the delay-line pointer for next call
            p = p + 1;
            if (p > (filterCoefficents.Length - 1)) p = 0;

            return y;
        }

        public void Apply(BinaryReader iReader, BinaryReader qReader, BinaryWriter iWriter, BinaryWriter qWriter, Action<int> progressReportingAction)
        {
            // A fresh delay line on each call, so no state carries over between passes.
            delayLine = new Complex[firCoeffs.Length];

            int p = 0; // Filter coeff index
            int j = 0; // Index for input data points
            int k = 0; // Index for input data
            bool beginWritingOut = false; // Flag for circular buffer
            int lastPercent = -10; // For progress reporting

            long inputLength = 0;
            if (iReader != null) inputLength = iReader.BaseStream.Length;
            if (qReader != null) inputLength = qReader.BaseStream.Length; // Both streams must be the same length

            // Seek back (delayLength -1)/2 samples to avoid transitional affects due to the non-causality of the convolution
            long startOffset = inputLength - (8 * ((delayLine.Length - 1) / 2));

            // Samples are 8-byte doubles. Starting h = (L−1)/2 samples before the end means that,
            // after L−1 discarded outputs, output j uses inputs j−h to j+h. For example, with 27
            // taps and 1000 samples reading starts at sample 987, and the first written output is
            // centred on sample 0.
            while (startOffset < 0)
            {
                startOffset += inputLength;
            }
            if (iReader != null) iReader.BaseStream.Position = startOffset;
            if (qReader != null) qReader.BaseStream.Position = startOffset;

            // One output per input sample; trailing bytes beyond a multiple of 8 are not counted.
            long loopCount = inputLength / 8;

            while (j < loopCount)
            {
                try
                {
                    // Read the input data
                    double i = 0;
                    if (iReader != null) i = iReader.ReadDouble();
                    double q = 0;
                    if (qReader != null) q = qReader.ReadDouble();

                    // Construct the input complex numbers from the input data
                    Complex x = new Complex(i, q);

                    // Calculate filter output
                    Complex y = ComplexFIRFilter.fir_circ(x, firCoeffs, delayLine, ref p);

                    k++;

                    // The first L−1 outputs come from a partly filled delay line and are not
                    // written.
                    if (k >= delayLine.Length)
                    {
                        beginWritingOut = true;
                    }

                    // Write the filtered data to the output file
                    if (beginWritingOut)
                    {
                        iWriter.Write(y.Real);
                        qWriter.Write(y.Imaginary);
                        j++;
                    }
                }
                catch (EndOfStreamException)
                {
                    // If we reach reach the end of the file (due to the offset we applied right at the beginning), 
                    // go back to the start of the file
                    if (iReader != null) iReader.BaseStream.Position = 0;
                    // Wrapping to the start continues the cyclic read. Neither j nor k advances,
                    // so the read is retried on the next pass.
                    if (qReader != null) qReader.BaseStream.Position = 0;
                }

                // Report progress in 5 percent steps
                int progress = (int)((100.0 * j) / loopCount);
                // lastPercent starts at −10 so that 0% is reported first. After that, progress is
                // reported at most once per 5 points.
                if (progress - lastPercent >= 5)
                {
                    progressReportingAction(progress);
                    lastPercent = progress;
                }
            }
        }

        public void ApplyWaveformCal(Complex[] input, Complex[] output)
        {
            delayLine = new Complex[firCoeffs.Length];

            int p = 0; // Filter coeff index
            int j = 0; // Index for input data points
            int k = 0; // Index for input data
            bool beginWritingOut = false; // Flag for circular buffer

            long inputLength = 0;

            inputLength = input.Length;

            // Seek back (delayLength -1)/2 samples to avoid transitional affects due to the non-causality of the convolution
            long startOffset = inputLength - (((delayLine.Length - 1) / 2) * 1);

            // Same cyclic alignment as Apply, counted in samples. output must hold at least
            // input.Length elements.
            while (startOffset < 0)
            {
                startOffset += inputLength;
            }

            long loopCount = inputLength / 1;

            while (j < loopCount)
            {
                try
                {
                    // Read the input data
                    Complex x = input[(startOffset + k) % input.Length];

                    // Calculate filter output
                    Complex y = ComplexFIRFilter.fir_circ(x, firCoeffs, delayLine, ref p);
                    k++;

                    if (k >= delayLine.Length)
                    {
                        beginWritingOut = true;
                    }

                    // Write the filtered data to the output
                    if (beginWritingOut)
                    {
                        output[j] = y;
                        j++;
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }
        }

        public void ApplyWaveformCalQ(Complex[] input, Complex[] output)
        {
            //Filters the Q component only, which allows visualisation of the Q correction only.
            delayLine = new Complex[firCoeffs.Length];

            int p = 0; // Filter coeff index
            int j = 0; // Index for input data points
            int k = 0; // Index for input data
            bool beginWritingOut = false; // Flag for circular buffer

            long inputLength = 0;
            inputLength = input.Length;

            // Seek back (delayLength -1)/2 samples to avoid transitional affects due to the non-causality of the convolution
            long startOffset = inputLength - (((delayLine.Length - 1) / 2) * 1);

            // The alignment matches ApplyWaveformCal, so this Q-only output lines up sample for
            // sample with the full-signal output it is combined with.
            while (startOffset < 0)
            {
                startOffset += inputLength;
            }

            long loopCount = inputLength / 1;

            while (j < loopCount)
            {
                try
                {
                    // Read the input data
                    Complex i = input[(startOffset + k) % input.Length];

                    // Construct the input complex numbers from the input data
                    Complex x = new Complex(i.Imaginary, 0);

                    // Calculate filter output
                    Complex y = ComplexFIRFilter.fir_circ(x, firCoeffs, delayLine, ref p);
                    k++;

                    if (k >= delayLine.Length)
                    {
                        beginWritingOut = true;
                    }

                    // Write the filtered data to the output
                    if (beginWritingOut)
                    {
                        output[j] = y;
                        j++;
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }
        }

        public static Complex[] ResampleCoeffsIfNeeded(Complex[] xIn, double arbSampleRate, double calSamplingRate)
        {
            // Needs to resample coefficients sampled at the calibration rate at the arb sample rate (which can vary)
            if (calSamplingRate != arbSampleRate)
            {
                Complex[] result = CalArbResample(xIn, arbSampleRate / calSamplingRate);

                for (int i = 0; i < result.Length; i++)
                {
                    result[i] *= (double)(calSamplingRate / arbSampleRate);
                }
                return result;
            }
            return xIn;
        }

        public static Complex[] CalArbResample(Complex[] xIn, double resampleRatio)
        {
            int n = xIn.Length;
            int outLength = (int)Math.Floor(n * resampleRatio);

            // The output length is floor(n × ratio) made even.
            if (outLength % 2 == 1) outLength--;

            int[] nArr = new int[outLength];

            for (int i = 0; i < outLength; i++)
            {
                nArr[i] = i;
            }

            double[] k = new double[outLength];
            for (int i = 0; i < outLength; i++)
            {
                // Output i samples input position (i − out/2)/ratio + n/2, with integer halves, so
                // the centres coincide.
                k[i] = (nArr[i] - (outLength / 2)) / resampleRatio + (n / 2);
            }

            int[] kIndex = new int[outLength];
            for (int i = 0; i < outLength; i++)
            {
                kIndex[i] = (int)Math.Floor(k[i]);
            }

            double[] kFrac = new double[outLength];
            for (int i = 0; i < outLength; i++)
            {
                kFrac[i] = k[i] - kIndex[i];
            }

            // Resample
            int order = 27;
            double filterCutoff = 1d / 2; //removes noise at max image frequency of the resampled version.
            int halftaps = (order - 1) / 2;

            // Input xIn[m] sits at xPad[m+14], so a floor of −1 at the first output still indexes
            // inside the array.
            Complex[] xPad = new Complex[xIn.Length + (2 * halftaps) + 1]; //xIn with halftaps of zeros on each side, plus one extra leading zero

            for (int i = 0; i < xIn.Length; i++)
            {
                xPad[i + halftaps + 1] = xIn[i];
            }

            double t;
            Complex[] xResampled = new Complex[outLength];
            for (int i = 0; i < nArr.Length; i++)
            {
                t = -1 * kFrac[i];
                double[] AVarray = new double[order];
                for (int j = 0; j < order; j++)
                {
                    AVarray[j] = (-halftaps) + j + t;
                    // Moves t off exact integers, where sin(πt)/(πt) would be 0/0 and, with cutoff
                    // 0.5, the denominator 1 − t² would be zero at ±1.
                    if (Math.Abs(t) < 1e-6)
                    {
                        AVarray[j] += 1e-6;
                    }
                }
                double[] tmp = new double[order];
                for (int j = 0; j < order; j++)
                {
                    tmp[j] = Math.Sin(Math.PI * AVarray[j]) / (Math.PI * AVarray[j]) * Math.Cos(Math.PI * filterCutoff * AVarray[j]) / (1 - 4 * filterCutoff * filterCutoff * AVarray[j] * AVarray[j]);
                }
                for (int j = 0; j < order; j++)
                {
                    xResampled[i] += tmp[j] * xPad[j + kIndex[i] + 1];
                }
            }
            return xResampled;
        }

        static Complex[] Upsampling(Complex[] originalWaveform, int osr)
        {
            int n = originalWaveform.Length;
            Complex[] t = new Complex[n * osr];
            Complex[] interpolWfm = new Complex[n * osr];
            Dft dftModule = new Dft();
            Complex[] array1 = new Complex[originalWaveform.Length];
            Complex[] inpC = new Complex[originalWaveform.Length];
            int i;
            for (i = 0; i < originalWaveform.Length; i++)
            {
                inpC[i].Real = originalWaveform[i].Real;
                inpC[i].Imaginary = originalWaveform[i].Imaginary;
            }
            dftModule.ForwardDFT(inpC, array1, n);

            Complex[] FFTdata = new Complex[n * osr];
            int N1 = n >> 1;

            // Frequency-domain zero padding. For example, n=8 at osr 2 puts bins 0–3 at 0–3 and
            // bins 4–7 at 12–15.
            for (int k = 0; k < N1; k++)
            {
                FFTdata[k] = array1[k];
                FFTdata[FFTdata.Length - N1 + k] = array1[N1 + k];
            }

            dftModule.InverseDFT(FFTdata, t, t.Length, osr);

            for (int k = 0; k < interpolWfm.Length; k++)
            {
                interpolWfm[k] = new Complex(t[k].Real, t[k].Imaginary);
            }

            return interpolWfm;
        }
    }
}
