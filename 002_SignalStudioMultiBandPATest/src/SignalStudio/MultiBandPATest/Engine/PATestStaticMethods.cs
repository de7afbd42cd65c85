/*
 * Static helpers for complex baseband signals. They measure PAPR, average level and RMS magnitude,
 * derive an amplitude gain between an amplifier's input and output, and scale vectors by linear or
 * decibel factors. They also compute EVM and convert between Complex arrays, interleaved I/Q
 * doubles and float text separated by ',' or ';'. AdjustPower builds on CalculatePAPR, turning its
 * decibel average into a linear amplitude gain. StringToFloats calls UnsafeParseFloat once per
 * field over pinned string memory, and UnsafeParseFloat scales exponents through GetPowerOfTen and
 * its table. FloatsToString writes the same separator format that StringToFloats reads back.
 */
using System;
using System.Linq;
using System.Text;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// A class containing several static methods to implement some signal processing functionalities, including:
    /// 1. Calculate PAPR and average power.
    /// 2. Analyze the parameters of a waveform, including: root-mean-squared magnitude, maximun amplitude, 
    /// </summary>
    public class PATestStaticMethods
    {

        #region Examine, measure and analyze wavefoms

        /// <summary>
        /// Works on per-sample power I²+Q² and skips samples whose power is exactly zero, so zero
        /// padding does not lower the mean. papr becomes peak over mean in dB, and average becomes
        /// 30 + 10·log10(mean/100). Example: powers 1 and 4 give mean 2.5, peak ratio 1.6, papr ≈
        /// 2.04 and average ≈ 13.98. For an empty or all-zero array both outputs stay 0.
        /// </summary>
        public static void CalculatePAPR(Complex[] sigV, out double papr, out double average)
        {
            if (sigV == null)
                throw new ArgumentNullException();

            // Both outputs are assigned up front because out parameters must be set on every
            // return path, including the case where every sample is zero.
            papr = 0;
            average = 0;

            int m_Length = sigV.Length;

            int count = 0;
            double vsqr = 0;
            double vpsum = 0;
            double vpsquaremax = 0;
            for (int i = 0; i < m_Length; i++)
            {
                vsqr = sigV[i].Real * sigV[i].Real + sigV[i].Imaginary * sigV[i].Imaginary;
                if (vsqr != 0)
                {
                    count++;
                    vpsum += vsqr;
                    if (vsqr > vpsquaremax)
                        vpsquaremax = vsqr;
                }
            }
            if (count != 0)
            {
                average = vpsum / count;
                papr = vpsquaremax / average;
                papr = 10 * Math.Log10(papr);
                // average is turned into decibels only after papr has used its linear value;
                // swapping these two steps would give a wrong papr.
                average = 30 + 10 * Math.Log10(average / 100);
            }
        }

        /// <summary>
        /// Returns an amplitude gain from input to output: the square root of a power ratio over
        /// the samples both arrays share, counting only positions whose input power I²+Q² exceeds
        /// Threshold. With powerBackoff the ratio is peak output power over peak input power,
        /// otherwise mean over mean. Example: input powers 1 and 4 with output powers 4 and 16 give
        /// means 2.5 and 10, a ratio of 4 and a gain of 2.
        /// </summary>
        public static double PowerAlignment(Complex[] inputSig, Complex[] outputSig, bool powerBackoff, double Threshold)
        {
            if (inputSig == null || outputSig == null)
                throw new ArgumentNullException();

            // Only the overlapping prefix is compared, and input sample i is always paired with
            // output sample i.
            int sigLength = outputSig.Length < inputSig.Length ? outputSig.Length : inputSig.Length;

            double gain = 0;
            double MaxInputPow = 0;
            double MaxOutputPow = 0;
            double averageInputPow = 0;
            double averageOutputPow = 0;

            double inputPow = 0;
            double outputPow = 0;
            int ActualSigLength = 0; // input signal number is 50 while PA output signal number can be 55

            for (int i = 0; i < sigLength; i++)
            {
                inputPow = inputSig[i].Real * inputSig[i].Real + inputSig[i].Imaginary * inputSig[i].Imaginary;
                // Whether an output sample counts is decided by the input sample's power, so both
                // sums cover the same positions.
                if (inputPow > Threshold)
                {
                    outputPow = outputSig[i].Real * outputSig[i].Real + outputSig[i].Imaginary * outputSig[i].Imaginary;
                    averageInputPow += inputPow;
                    averageOutputPow += outputPow;

                    if (MaxInputPow < inputPow)
                    {
                        MaxInputPow = inputPow;
                    }
                    if (MaxOutputPow < outputPow)
                    {
                        MaxOutputPow = outputPow;
                    }
                    ActualSigLength++;
                }
            }
            if (ActualSigLength > 0)
            {
                averageInputPow /= ActualSigLength;
                averageOutputPow /= ActualSigLength;
            }
            else
            {
                // When no sample passes the threshold all four values become equal, so either
                // ratio is 1 and the returned gain is 1 instead of a division by zero.
                averageInputPow = 1e-10;
                averageOutputPow = 1e-10;
                MaxInputPow = 1e-10;
                MaxOutputPow = 1e-10;

            }

            if (powerBackoff)
            {
                // Method 1: Keeps the ratio between the output signal's max power and the average power constant
                gain = MaxOutputPow / MaxInputPow;
            }
            else
            {
                // Method 3: Keeps the average power of the output signal and the average power of the input signal constant
                gain = averageOutputPow / averageInputPow;
            }
            gain = Math.Sqrt(gain);

            return gain;
        }

        /// <summary>
        /// Returns the RMS magnitude of the samples whose power exceeds 1e-9, so near-silent
        /// samples are left out. Example: magnitudes 1 and 3 give powers 1 and 9, mean 5 and result
        /// ≈ 2.236.
        /// </summary>
        public static double Average(Complex[] inputSig)
        {
            if (inputSig == null)
                throw new ArgumentNullException();

            int len = inputSig.Length;
            double results = 0;
            double averageAmp = 0;
            double currAmpSquare = 0;
            int ActualNo = 0;

            for (int i = 0; i < len; i++)
            {
                currAmpSquare = inputSig[i].Real * inputSig[i].Real + inputSig[i].Imaginary * inputSig[i].Imaginary;
                if (currAmpSquare > 1e-9)
                {
                    averageAmp += currAmpSquare;
                    ActualNo++;
                }
            }
            averageAmp /= ActualNo;
            results = Math.Sqrt(averageAmp);
            return results;
        }

        public static Complex[] Amplify(Complex[] vec, double amplitudeGain, int length)
        {
            if (vec == null || vec.Length < length)
                throw new ArgumentNullException();

            Complex[] amplifiedV = new Complex[length];
            if (!(amplitudeGain > 0))
                throw new ArgumentException();

            for (int i = 0; i < length; i++)
            {
                amplifiedV[i].Real = vec[i].Real * amplitudeGain;
                amplifiedV[i].Imaginary = vec[i].Imaginary * amplitudeGain;
            }
            return amplifiedV;
        }

        /// <summary>
        /// Calculate stretchFactor for PG waveform.
        /// Find the sample that has max magnitude and assign its magnitude to output variable
        /// if it is not smaller than the current output value.
        /// </summary>
        /// <param name="waveform"></param>
        /// <param name="output"></param>
        public static void FindStretchFactor(double[] waveform, ref double output)
        {
            if (waveform == null)
                throw new ArgumentNullException("waveform");
            double tempOutput = output;
            int length = waveform.GetLength(0);
            int k;

            // Both extremes are seeded from the first sample, so the array must hold at least one
            // sample, and the loop then compares samples 1 through length−1.
            double highestPositive = (double)waveform[0];
            double lowestNegative = (double)waveform[0]; // assume the first sample is the lowest sample

            for (k = 0; k < length - 1; k++)
            {
                if (highestPositive < (double)waveform[k + 1])
                {
                    highestPositive = (double)waveform[k + 1];
                }

                if (lowestNegative > (double)waveform[k + 1])
                {
                    lowestNegative = (double)waveform[k + 1];
                }
            }

            double lowestNegativeMagnitude = lowestNegative;
            double highestPositiveMagnitude = highestPositive;

            // The highest value is compared with the negated lowest so that a large negative swing
            // counts. Example: {−3, 2} compares 2 with 3 and picks 3; if output was 1 it becomes
            // 3, and if it was 5 it stays 5.
            double putput = highestPositiveMagnitude >= -lowestNegativeMagnitude ? highestPositiveMagnitude : -lowestNegativeMagnitude;

            if (putput >= output)
                output = putput;
            else
                output = tempOutput;
        }

        #endregion

        #region Signal Type Conversion

        /// <summary>
        /// Converts an array of Complex to an array of Double.
        /// data layout: (I1, Q1, I2, Q2, ...)
        /// </summary>
        public static void ComplexToDouble(Complex[] src, uint inOffset, double[] dst, uint outOffset, uint numComplex)
        {
            // outOffset counts doubles and inOffset counts Complex elements, so element k lands at
            // dst[outOffset+2k] and dst[outOffset+2k+1]. Example: outOffset 1 and numComplex 2
            // fill dst[1..4] with I1, Q1, I2, Q2. dst needs room for outOffset + 2·numComplex
            // values.
            for (uint i = 0; i < numComplex; ++i)
            {
                dst[outOffset + i * 2] = src[inOffset + i].Real;
                dst[outOffset + i * 2 + 1] = src[inOffset + i].Imaginary;
            }
        }

        /// <summary>
        /// Converts an array of Double to an array of Complex.
        /// data layout: (I1, Q1, I2, Q2, ...)
        /// </summary>
        public static void DoubleToComplex(double[] src, uint inOffset, Complex[] dst, uint outOffset, uint numComplex)
        {
            // This reverses ComplexToDouble. inOffset counts doubles and outOffset counts Complex
            // elements, so src needs at least inOffset + 2·numComplex values.
            for (uint i = 0; i < numComplex; ++i)
            {
                dst[outOffset + i].Real = src[inOffset + i * 2];
                dst[outOffset + i].Imaginary = src[inOffset + i * 2 + 1];
            }
        }

        #endregion

        #region Evm Calculator

        /// <summary>
        /// Returns EVM in percent: the square root of summed error power over summed reference
        /// power, times 100. The arrays must be of equal length, and offset samples are skipped at
        /// each end. Example: reference (1,0) against signal (0.9,0) gives error 0.01 and reference
        /// 1, so a ratio of 0.1 and a result of 10.
        /// </summary>
        public static double CalculateDeltaEvm(Complex[] refV, Complex[] sigV, int offset = 0)
        {
            if (refV == null || sigV == null || refV.Length != sigV.Length)
                throw new ArgumentException("Input arguments are wrong!");
            // offset may be at most half the length, and the loop then covers indices offset
            // through Length−offset−1.
            if (offset > refV.Length / 2)
                throw new ArgumentOutOfRangeException("Offset is out of range!");
            double refPow = 0;
            double delPow = 0;
            for (int i = offset; i < refV.Length - offset; i++)
            {
                refPow += refV[i].Real * refV[i].Real + refV[i].Imaginary * refV[i].Imaginary;
                delPow += (refV[i].Real - sigV[i].Real) * (refV[i].Real - sigV[i].Real) + (refV[i].Imaginary - sigV[i].Imaginary) * (refV[i].Imaginary - sigV[i].Imaginary);
            }

            double EvmPercent = Math.Sqrt(delPow / refPow) * 100;
            return EvmPercent;
        }

        public static double CalculateDeltaEvm(double[] refIV, double[] refQV, double[] sigIV, double[] sigQV)
        {
            if (refIV == null || sigQV == null || refQV == null || sigIV == null || refIV.Length != refQV.Length || sigIV.Length != sigQV.Length)
                throw new ArgumentNullException();

            double delPow = 0; // error power: Pow(refV - sigV)
            double refPow = 0;  // reference signal power: Pow(refV)
            for (int i = 0, numSample = Math.Min(refIV.Length, sigIV.Length); i < numSample; i++)
            {
                refPow += refIV[i] * refIV[i] + refQV[i] * refQV[i];
                delPow += (refIV[i] - sigIV[i]) * (refIV[i] - sigIV[i]) + (refQV[i] - sigQV[i]) * (refQV[i] - sigQV[i]);
            }

            double EvmPercent = Math.Sqrt(delPow / refPow);
            return EvmPercent;
        }

        #endregion

        #region string parser

        /// <summary>
        /// Pins the string so its characters can be read through a pointer, then parses all
        /// s.Length characters with UnsafeParseFloat.
        /// </summary>
        public static unsafe float ParseFloat(string s)
        {
            float result;
            fixed (char* str = s)
            {
                result = UnsafeParseFloat(str, s.Length);
            }
            return result;
        }

        /// <summary>
        /// Parses one number from the first length characters. It skips leading characters other
        /// than digits, '-' and '.', then reads an optional minus, an integer part, an optional
        /// fraction and an optional exponent, and ignores anything after them. Example: "-1.25e2"
        /// gives −1, then −1.25 from fraction 25/100, then −125 after multiplying by 10².
        /// </summary>
        public static unsafe float UnsafeParseFloat(char* f, int length)
        {
            int len = length;
            float x = 0.0F;
            int sum = 0;
            int pos = 0;
            bool neg = false;

            // A leading '+', spaces or other text are skipped here, since only a digit, '-' or '.'
            // ends the scan.
            while (pos < len && ((f[pos] < '0' || f[pos] > '9') && (f[pos] != '-' && f[pos] != '.')))
                pos++;

            if (f[pos] == '-')
            {
                neg = true;
                pos++;
            }

            while (pos < len && (f[pos] >= '0' && f[pos] <= '9'))
                sum = (sum * 10) + (f[pos++] - '0');

            // The sign is kept in neg instead of being read back from x, because −0 as an int is
            // 0; for "-0.5" x is 0 here and the fraction step still subtracts to give −0.5.
            x = (float)(neg ? -sum : sum);

            if (pos < len && f[pos] == '.')
            {
                pos++;
                int acum = 1;

                sum = 0;
                while (pos < len && (f[pos] >= '0' && f[pos] <= '9'))
                {
                    // Fraction digits are added only while acum stays below int.MaxValue/10, so
                    // neither sum nor acum can overflow; later digits are consumed but dropped.
                    // acum ends as 10 raised to the number of digits kept.
                    if (acum < int.MaxValue / 10)
                    {
                        sum = (sum * 10) + (f[pos] - '0');
                        acum *= 10;
                    }
                    pos++;
                }

                // A negative number has its fraction subtracted, because x already carries the
                // minus sign.
                x = neg ? (x - ((float)sum / acum)) : (x + ((float)sum / acum));
            }

            // neg is reused for the exponent's sign once the mantissa's sign has been applied.
            neg = false;
            if (pos < len)
            {
                if (f[pos] == 'e' || f[pos] == 'E')
                {
                    pos++;
                    if (pos < len && f[pos] == '-')
                    {
                        neg = true;
                        pos++;
                    }
                    else if (pos < len && f[pos] == '+')
                    {
                        pos++;
                    }
                    sum = 0;
                    while (pos < len && (f[pos] >= '0' && f[pos] <= '9'))
                        sum = (sum * 10) + (f[pos++] - '0');

                    // A negative exponent divides by the table value instead of multiplying by a
                    // reciprocal. The exponent must fall within the table's range of 0 to 38.
                    if (neg)
                    {
                        x /= GetPowerOfTen(sum);
                    }
                    else
                    {
                        x *= GetPowerOfTen(sum);
                    }
                }
            }

            return x;
        }


        #endregion

        /// <summary>
        /// Returns a new array divided by maxv, the value from ArrayExtensions.MaxMagnitude. When
        /// maxv is zero or less the loop is skipped, and the new array is returned without any
        /// samples written into it.
        /// </summary>
        public static Complex[] Normalize(Complex[] Input)
        {
            Complex[] Output = new Complex[Input.Length];
            double maxv = ArrayExtensions.MaxMagnitude(Input);
            if (maxv > 0)
            {
                for (int n = 0; n < Input.Length; n++)
                {
                    Output[n].Real = Input[n].Real / maxv;
                    Output[n].Imaginary = Input[n].Imaginary / maxv;
                }
            }
            return Output;
        }

        /// <summary>
        /// Float powers of ten indexed by exponent, where entry n is 10^n for n from 0 to 38. The
        /// table ends at 1e38 because float cannot represent 1e39.
        /// </summary>
        private static float[] powerTable = new float[] {
            1.0F,
            10.0F,
            100.0F,
            1000.0F,
            10000.0F,
            100000.0F,
            1000000.0F,
            10000000.0F,
            100000000.0F,
            1000000000.0F,
            10000000000.0F,
            100000000000.0F,
            1000000000000.0F,
            10000000000000.0F,
            100000000000000.0F,
            1000000000000000.0F,
            10000000000000000.0F,
            100000000000000000.0F,
            1000000000000000000.0F,
            10000000000000000000.0F,
            100000000000000000000.0F,
            1000000000000000000000.0F,
            10000000000000000000000.0F,
            100000000000000000000000.0F,
            1000000000000000000000000.0F,
            10000000000000000000000000.0F,
            100000000000000000000000000.0F,
            1000000000000000000000000000.0F,
            10000000000000000000000000000.0F,
            100000000000000000000000000000.0F,
            1000000000000000000000000000000.0F,
            10000000000000000000000000000000.0F,
            100000000000000000000000000000000.0F,
            1000000000000000000000000000000000.0F,
            10000000000000000000000000000000000.0F,
            100000000000000000000000000000000000.0F,
            1000000000000000000000000000000000000.0F,
            1e37F,
            1e38F
        };

        /// <summary>
        /// Uses a table lookup instead of Math.Pow. n must lie in 0..38, otherwise the array index
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static float GetPowerOfTen(int n)
        {
            return powerTable[n];
        }

        /// <summary>
        /// Splits s on ',' and ';' and parses each field into an array of exactly length values.
        /// Null or empty s, or length 0, gives all zeros, and fewer fields than length leave
        /// trailing zeros. Example: "1,2;3" with length 3 yields 1, 2, 3.
        /// </summary>
        public static unsafe float[] StringToFloats(string s, int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            float[] result = new float[length];

            if (String.IsNullOrEmpty(s) || length == 0)
            {
                return result;
            }

            int resultIndex = 0;
            int start = 0;
            int stop = 0;

            fixed (char* szPtr = s)
            {
                fixed (float* resultPtr = result)
                {

                    // go through the original floats format data string. Copy every
                    // sample to the destination buffer.
                    for (int index = 0; index < s.Length && resultIndex < length - 1; ++index)
                    {

                        // The scan stops after length−1 separators, so the last slot is always
                        // filled by the final parse below. When there are more fields than length,
                        // that parse starts at the remaining text and stops at its first
                        // separator, so the extra fields are dropped.
                        if (szPtr[index] == ',' || szPtr[index] == ';')
                        {
                            stop = index;

                            // Each field is parsed in place through a pointer offset without
                            // making a substring, and stop − start is the field's length.
                            resultPtr[resultIndex++] = UnsafeParseFloat(szPtr + start, stop - start);
                            start = stop + 1;
                        }
                    }

                    // last entry
                    resultPtr[resultIndex++] = UnsafeParseFloat(szPtr + start, s.Length - start);
                }
            }

            return result;
        }

        /// <summary>
        /// Counts the fields as separators plus one, adding the one only when a digit appears
        /// somewhere, then hands the count to the other overload. Example: "1,2;3" has two
        /// separators and digits, so length 3; an empty string gives length 0 and an empty array.
        /// </summary>
        public static unsafe float[] StringToFloats(string s)
        {
            int length = 0;

            bool hasContents = false;

            fixed (char* szPtr = s)
            {
                for (int index = 0; index < s.Length; ++index)
                {
                    if (szPtr[index] == ',' || szPtr[index] == ';')
                    {
                        ++length;
                    }

                    if (szPtr[index] >= '0' && szPtr[index] <= '9')
                    {
                        hasContents = true;
                    }
                }

                if (hasContents)
                {
                    ++length;
                }
            }

            return StringToFloats(s, length);
        }

        /// <summary>
        /// Writes the values separated by ',' and puts ';' after each step-th value, the format
        /// StringToFloats reads back. Example: {1,2,3,4,5} with step 2 gives "1,2;3,4;5". Null or
        /// empty data gives an empty string. A step below 1 is treated as 1, which makes every
        /// separator ';'.
        /// </summary>
        public static string FloatsToString(float[] data, int step)
        {

            if (data == null || data.Length == 0)
            {
                return String.Empty;
            }

            if (step < 1)
            {
                step = 1;
            }

            StringBuilder sb = new StringBuilder();

            //Write waveform data
            int lastIndex = data.Length - 1;

            // The last value is appended after the loop so that no separator trails it.
            for (int i = 0; i < lastIndex; i++)
            {
                sb.Append(data[i]);

                if ((i % step) == (step - 1))
                {
                    sb.Append(';');
                }
                else
                {
                    sb.Append(',');
                }
            }

            sb.Append(data[lastIndex]);

            return sb.ToString();
        }

        /// <summary>
        /// Power Alignment of inputV based on targetPowerindBm
        /// </summary>
        /// <returns></returns>
        public static Complex[] AdjustPower(Complex[] inputV, double targetPowerindBm)
        {
            // Takes the decibel average from CalculatePAPR and scales amplitude by 10^((target −
            // average)/20), dividing by 20 because power goes with amplitude squared. Example:
            // average 10 and target 16 give a gain of about 1.995. For an all-zero input average
            // stays 0, so the gain is 10^(target/20).
            double papr, average;
            PATestStaticMethods.CalculatePAPR(inputV, out papr, out average);
            Complex[] adjustedV = new Complex[inputV.Length];
            double gain = Math.Pow(10, (targetPowerindBm - average) / 20);
            int signalLength = inputV.Length; // prepare evm type test waveform playback
            for (int i = 0; i < signalLength; i++)
            {
                adjustedV[i].Real = inputV[i].Real * gain;
                adjustedV[i].Imaginary = inputV[i].Imaginary * gain;
            }
            return adjustedV;
        }

        /// <summary>
        /// Lessens the magnitude of input signal in decibels unit
        /// </summary>
        /// <param name="vec">Input vector</param>
        /// <param name="AttenuationDBUnit">Magnitude attenuation in decibels, e.g., AttenuationDBUnit = 10 means the output magnitude is about 31.6% of the input magnitude</param>
        public static Complex[] diminishDBUnit(Complex[] vec, double AttenuationDBUnit)
        {
            int length = vec.Length;

            if (vec == null || vec.Length < length)
                throw new ArgumentNullException();

            Complex[] mVector = new Complex[length];

            // Attenuation must be zero or positive, and NaN also fails this test.
            if (!(AttenuationDBUnit >= 0))
                throw new ArgumentException();

            // Scales by 10^(−dB/20): 20 dB gives 0.1 and 6 dB about 0.501. The result is a new
            // array, and vec is not changed.
            double reduceRatio = Math.Pow(10, -AttenuationDBUnit / 20);
            for (int i = 0; i < length; i++)
            {
                mVector[i].Real = vec[i].Real * reduceRatio;
                mVector[i].Imaginary = vec[i].Imaginary * reduceRatio;
            }
            return mVector;
        }

        /// <summary>
        /// Amplifies the magnitude of input signal based on the amplitudeGain
        /// </summary>
        /// <param name="vec">Input vector</param>
        /// <param name="amplitudeGain">Magnitude gain, e.g., amplitudeGain = 10 means the output magnitude is 10 times of the input magnitude</param>
        public static Complex[] Amplify(Complex[] vec, double amplitudeGain)
        {
            int length = vec.Length;

            if (vec == null || vec.Length < length)
                throw new ArgumentNullException();

            Complex[] mVector = new Complex[length];

            // This is the whole-array form of the three-argument Amplify: the same positive-gain
            // rule applies, and the output has vec's length.
            if (!(amplitudeGain > 0))
                throw new ArgumentException();

            for (int i = 0; i < length; i++)
            {
                mVector[i].Real = vec[i].Real * amplitudeGain;
                mVector[i].Imaginary = vec[i].Imaginary * amplitudeGain;
            }
            return mVector;
        }

        public static Complex[] AmplifyDBUnit(Complex[] vec, double amplitudeGainDBUnit)
        {
            int length = vec.Length;

            if (vec == null || vec.Length < length)
                throw new ArgumentNullException();

            Complex[] mVector = new Complex[length];

            if (!(amplitudeGainDBUnit >= 0))
                throw new ArgumentException();

            // Multiplies by 10^(dB/20), so 6 dB gives about 1.995 and 20 dB gives 10. Negative
            // values are rejected, so this method never attenuates; diminishDBUnit does that.
            double reduceRatio = Math.Pow(10, amplitudeGainDBUnit / 20);
            for (int i = 0; i < length; i++)
            {
                mVector[i].Real = vec[i].Real * reduceRatio;
                mVector[i].Imaginary = vec[i].Imaginary * reduceRatio;
            }
            return mVector;
        }


    }
}
