/*
 * Stateless extension methods over sample arrays: copying and reallocation, bit access in byte
 * arrays, splitting complex arrays into parts, peak and mean-power measures, element-wise and
 * matrix-vector arithmetic, slicing, cyclic shifting and saving to text. Conversions between
 * complex arrays and byte waveforms leave the byte layout to Function. ToWaveform first measures
 * the peak with MaxAbs, so the scale it passes on depends on that pass. The Complex overload of
 * Papr builds on Power with zero skipping and on the same squared magnitudes MaxMagnitude uses.
 * Most methods return a new array; Allocate and Shift may return the input instance, and SetBit,
 * SetBits and Rotate change the input in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SignalStudio
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Makes a shallow element-by-element copy into a new array of the same length. For
        /// reference element types both arrays then hold the same objects.
        /// </summary>
        public static T[] Duplicate<T>(this T[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            T[] res = new T[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                res[i] = array[i];
            }

            return res;
        }

        /// <summary>
        /// Reuses the given array when it already has the requested length, so its old contents are
        /// not cleared in that case. Otherwise, including when the array is null, it returns a
        /// fresh zero-filled array. A length of 0 is accepted and yields an empty array.
        /// </summary>
        public static T[] Allocate<T>(this T[] array, int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // Returning the same instance lets callers keep one buffer across repeated calls with
            // an unchanged size; a caller that needs a clean buffer must clear it.
            if (array != null && array.Length == length)
            {
                return array;
            }

            return new T[length];
        }

        /// <summary>
        /// markerIndex is the bit position inside the byte and index picks the byte; the result is
        /// 0 or 1. Example: byte 0b00000100 with markerIndex 2 gives mask 4, then (4 &amp; 4)
        /// &gt;&gt; 2 = 1.
        /// </summary>
        public static int GetBit(this byte[] byteArray, int markerIndex, int index)
        {
            int mask = 1 << markerIndex;
            return (byteArray[index] & mask) >> markerIndex;
        }

        /// <summary>
        /// Writes only the lowest bit of value into bit markerIndex of the byte at index and leaves
        /// the other seven bits alone. The same array is returned so calls can be chained.
        /// </summary>
        public static byte[] SetBit(this byte[] byteArray, int markerIndex, int index, int value)
        {
            int mask = 1 << markerIndex;
            // The byte is first cleared at the mask and then ORed with the shifted low bit.
            // Example: value 3 gives 3 & 1 = 1, so the bit is set rather than rejected.
            byteArray[index] = (byte)((byteArray[index] & (~mask)) | ((value & 0x01) << markerIndex));

            return byteArray;
        }

        /// <summary>
        /// Applies the SetBit rule to every byte from index for length bytes. A negative length
        /// means "through the end of the array", so index 4 in a 10-byte array writes 6 bytes.
        /// </summary>
        public static byte[] SetBits(this byte[] byteArray, int markerIndex, int index, int length, int value)
        {
            if (length < 0)
            {
                length = byteArray.Length - index;
            }

            int mask = 1 << markerIndex;
            int end = index + length;
            for (int i = index; i < end; i++ )
            {
                byteArray[i] = (byte)((byteArray[i] & (~mask)) | ((value & 0x01) << markerIndex));
            }

            return byteArray;
        }

        /// <summary>
        /// Copies the real parts into a new array of the same length; Imaginary below does the same
        /// for the imaginary parts.
        /// </summary>
        public static double[] Real(this Complex[] array)
        {
            double[] result = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[i].Real;
            }

            return result;
        }

        public static double[] Imaginary(this Complex[] array)
        {
            double[] result = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[i].Imaginary;
            }

            return result;
        }

        // asssume the max value is on ither the max of the min of Re|Im
        // no need to find the max abs value
        public static byte[] ToWaveform(this Complex[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // The output holds four bytes per complex sample. The scale passed on is the
            // reciprocal of the largest real or imaginary component found by MaxAbs, written from
            // offset 0.
            byte[] result = new byte[array.Length << 2];
            double maxAbs = array.MaxAbs();
            Function.ConvertToWaveform(array, result, 0, 1.0 / maxAbs);
            return result;
        }

        public static float[] Real(this ComplexF[] array)
        {
            float[] result = new float[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[i].Real;
            }

            return result;
        }

        public static float[] Imaginary(this ComplexF[] array)
        {
            float[] result = new float[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[i].Imaginary;
            }

            return result;
        }

        public static byte[] ToWaveform(this ComplexF[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Same layout as the Complex overload: four bytes per sample, scale taken as the float
            // reciprocal of the ComplexF MaxAbs.
            byte[] result = new byte[array.Length << 2];
            float maxAbs = array.MaxAbs();
            Function.ConvertToWaveform(array, result, 0, 1f / maxAbs);
            return result;
        }

        // for real waveform
        public static byte[] ToWaveform(this float[] data, double normalizationScaling = -1.0)
        {
            // Real samples take two bytes each. normalizationScaling is handed to Function
            // unchanged, including its default of -1.0.
            byte[] res = new byte[data.Length << 1];
            Function.ConvertToWaveform(data, res, 0, normalizationScaling);
            return res;
        }

        /// <summary>
        /// Returns the larger of the absolute largest and smallest values. Both start at 0, so an
        /// empty array gives 0 and the result is never negative. Example: [-3, 2] ends with max 2
        /// and min -3 and returns 3.
        /// </summary>
        public static float MaxAbs(this float[] waveform)
        {
            if (waveform == null)
            {
                throw new ArgumentNullException("waveform");
            }

            float maxValue = 0;
            float minValue = 0;
            for (int i = 0; i < waveform.Length; i++)
            {
                float v = waveform[i];
                if (maxValue < v)
                {
                    maxValue = v;
                }

                if (minValue > v)
                {
                    minValue = v;
                }
            }

            float maxAbs = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
            return maxAbs;
        }

        /// <summary>
        /// Same rule as the float overload, in double precision.
        /// </summary>
        public static double MaxAbs(this double[] waveform)
        {
            if (waveform == null)
            {
                throw new ArgumentNullException("waveform");
            }

            double maxValue = 0.0;
            double minValue = 0.0;
            for (int i = 0; i < waveform.Length; i++)
            {
                double v = waveform[i];
                if (maxValue < v)
                {
                    maxValue = v;
                }

                if (minValue > v)
                {
                    minValue = v;
                }
            }

            double maxAbs = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
            return maxAbs;
        }

        /// <summary>
        /// Treats real and imaginary parts as separate components and not as a magnitude. Example:
        /// (3, -4) gives 4, while MaxMagnitude would give 5. There is no null check, so a null
        /// array fails on the Length access.
        /// </summary>
        public static double MaxAbs(this Complex[] waveform)
        {
            double maxValue = 0.0;
            double minValue = 0.0;
            for (int i = 0; i < waveform.Length; i++)
            {
                double r = waveform[i].Real;
                double m = waveform[i].Imaginary;
                if (maxValue < r)
                {
                    maxValue = r;
                }

                if (maxValue < m)
                {
                    maxValue = m;
                }

                if (minValue > r)
                {
                    minValue = r;
                }

                if (minValue > m)
                {
                    minValue = m;
                }
            }

            double maxAbs = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
            return maxAbs;
        }

        /// <summary>
        /// Float counterpart of the Complex overload above, with the same per-component rule.
        /// </summary>
        public static float MaxAbs(this ComplexF[] waveform)
        {
            float maxValue = 0.0f;
            float minValue = 0.0f;
            for (int i = 0; i < waveform.Length; i++)
            {
                float r = waveform[i].Real;
                float m = waveform[i].Imaginary;
                if (maxValue < r)
                {
                    maxValue = r;
                }

                if (maxValue < m)
                {
                    maxValue = m;
                }

                if (minValue > r)
                {
                    minValue = r;
                }

                if (minValue > m)
                {
                    minValue = m;
                }
            }

            float maxAbs = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
            return maxAbs;
        }

        /// <summary>
        /// Compares squared magnitudes so only one square root is taken, at the end. An empty array
        /// returns 0.
        /// </summary>
        public static double MaxMagnitude(this Complex[] waveform)
        {
            double result = 0.0;
            for (int i = 0; i < waveform.Length; i++)
            {
                double square = waveform[i].MagnitudeSquared;
                if (square > result)
                {
                    result = square;
                }
            }

            return Math.Sqrt(result);
        }

        /// <summary>
        /// Float version of MaxMagnitude. The square root is computed in double and cast back to
        /// float.
        /// </summary>
        public static float MaxMagnitude(this ComplexF[] waveform)
        {
            float result = 0.0f;
            for (int i = 0; i < waveform.Length; i++)
            {
                float square = waveform[i].MagnitudeSquared;
                if (square > result)
                {
                    result = square;
                }
            }

            return (float)Math.Sqrt(result);
        }

        /// <summary>
        /// Returns the index of the first strictly largest squared magnitude, so ties keep the
        /// earliest index. An empty or all-zero array returns 0.
        /// </summary>
        public static int MaxMagnitudeIndex(this Complex[] waveform)
        {
            double result = 0.0;
            int ind = 0;
            for (int i = 0; i < waveform.Length; i++)
            {
                // Squares are computed inline from the parts; comparing squares gives the same
                // order as comparing magnitudes.
                double square = waveform[i].Real * waveform[i].Real + waveform[i].Imaginary * waveform[i].Imaginary;
                if (square > result)
                {
                    result = square;
                    ind = i;
                }
            }

            return ind;
        }

        /// <summary>
        /// Produces the magnitude of each sample, one output value per input sample.
        /// </summary>
        public static double[] Maglitude(this Complex[] array)
        {
            double[] result = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[i].Magnitude;
            }

            return result;
        }

        /// <summary>
        /// Inverse of the four-bytes-per-sample layout of ToWaveform; the unpacking itself is done
        /// by Function.ConvertToArray from offset 0.
        /// </summary>
        public static ComplexF[] ToComplexFArray(this byte[] byteWaveform)
        {
            if (byteWaveform == null)
            {
                throw new ArgumentNullException("byteWaveform");
            }

            // Integer division by four drops any 1 to 3 trailing bytes: a 10-byte input gives 2
            // samples.
            ComplexF[] result = new ComplexF[byteWaveform.Length >> 2];
            Function.ConvertToArray(byteWaveform, 0, result);
            return result;
        }

        public static Complex[] ToComplexArray(this byte[] byteWaveform)
        {
            if (byteWaveform == null)
            {
                throw new ArgumentNullException("byteWaveform");
            }

            Complex[] result = new Complex[byteWaveform.Length >> 2];
            Function.ConvertToArray(byteWaveform, 0, result);
            return result;
        }

        /// <summary>
        /// Narrows each part from double to float, so precision beyond float is lost.
        /// </summary>
        public static ComplexF[] ToComplexFArray(this Complex[] complexArray)
        {
            if (complexArray == null)
            {
                throw new ArgumentNullException("complexArray");
            }

            ComplexF[] result = new ComplexF[complexArray.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Real = (float)complexArray[i].Real;
                result[i].Imaginary = (float)complexArray[i].Imaginary;
            }

            return result;
        }

        /// <summary>
        /// Interleaves parts as real, imaginary pairs: [(1,2), (3,4)] becomes [1, 2, 3, 4], twice
        /// the input length.
        /// </summary>
        public static double[] ToDoubleArray(this Complex[] complexArray)
        {
            if (complexArray == null)
            {
                throw new ArgumentNullException("complexArray");
            }

            double[] result = new double[complexArray.Length * 2];
            for (int i = 0; i < complexArray.Length; i++)
            {
                result[2 * i] = complexArray[i].Real;
                result[2 * i + 1] = complexArray[i].Imaginary;
            }

            return result;
        }

        /// <summary>
        /// Widens each float part to double, so the values are kept exactly.
        /// </summary>
        public static Complex[] ToComplexArray(this ComplexF[] complex32Array)
        {
            if (complex32Array == null)
            {
                throw new ArgumentNullException("complex32Array");
            }

            Complex[] result = new Complex[complex32Array.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Real = complex32Array[i].Real;
                result[i].Imaginary = complex32Array[i].Imaginary;
            }

            return result;
        }

        /// <summary>
        /// Peak-to-average ratio: the peak magnitude over the root of the mean power taken from
        /// ListExtenstions.Power. The dB form uses 20·log10 because both terms are amplitudes.
        /// Enumerable.Max throws on an empty array.
        /// </summary>
        public static float Papr(this ComplexF[] waveform, double percent = 100.0, bool unitIsDB = true)
        {
            double rms = Math.Sqrt(ListExtenstions.Power(waveform));
            double max = Math.Sqrt(waveform.Max((sample) => sample.MagnitudeSquared));
            double ratio = max / rms;
            double ratioDB = 20.0 * Math.Log10(ratio);
            if (!unitIsDB)
            {
                return (float)ratio;
            }

            return (float)ratioDB;
        }

        /// <summary>
        /// Mean power comes from Power() with zero skipping, so long zero runs do not lower the
        /// average. Example: magnitudes 2, 1, 1, 1 give power 7/4 = 1.75, rms ≈ 1.323, peak 2,
        /// ratio ≈ 1.512, about 3.59 dB. An empty array is rejected by Power before Max runs.
        /// </summary>
        public static double Papr(this Complex[] waveform, double percent = 100.0, bool unitIsDB = true)
        {
            double rms = Math.Sqrt(waveform.Power());
            double max = Math.Sqrt(waveform.Max((sample) => sample.MagnitudeSquared));
            double ratio = max / rms;
            double ratioDB = 20.0 * Math.Log10(ratio);
            if (!unitIsDB)
            {
                return ratio;
            }

            return ratioDB;
        }

        /// <summary>
        /// Whole-array mean power with zero skipping turned on.
        /// </summary>
        public static double Power(this Complex[] array)
        {
            return array.Power(0, array.Length, true);
        }

        /// <summary>
        /// Mean of squared magnitudes over [start, start + length). With skipZeros the divisor is
        /// the count of samples kept, not length.
        /// </summary>
        public static double Power(this Complex[] array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // An empty array is rejected even when length is 0, before the range checks.
            if (array.Length == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            // Written as a subtraction so that start + length is never formed in this check.
            if (length > array.Length - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (skipZeros)
            {
                double sum2 = 0;
                int end2 = start + length;
                int cnt = 0;
                for (int i = start; i < end2; i++)
                {
                    // A sample is kept if it is nonzero, or if it is zero but both neighbours are
                    // nonzero or lie outside the whole array. Isolated zeros therefore count, and
                    // runs of two or more zeros are dropped. Neighbours are read from the whole
                    // array even past the window edges. Example: [1,0,1,0,0,1] keeps indices 0, 1,
                    // 2 and 5, giving 3/4 = 0.75 against 3/6 = 0.5 without skipping.
                    if (array[i].Real != 0 || array[i].Imaginary != 0 ||
                        ((i <= 0 || array[i - 1].Real != 0 || array[i - 1].Imaginary != 0) &&
                        (i >= array.Length - 1 || array[i + 1].Real != 0 || array[i + 1].Imaginary != 0)))
                    {
                        sum2 += (array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary);
                        cnt++;
                    }
                }

                // The divisor is the kept-sample count from the loop above.
                return sum2 / cnt;
            }

            double sum = 0;
            int end = start + length;
            for (int i = start; i < end; i++)
            {
                sum += (array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary);
            }

            // Without skipping, every sample in the window counts, so the sum is divided by the
            // full length.
            return sum / length;
        }

        /// <summary>
        /// Same checks and zero-run rule as the Complex overload, applied to float parts and summed
        /// in double.
        /// </summary>
        public static double Power(this ComplexF[] array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Length == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            if (length > array.Length - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (skipZeros)
            {
                double sum2 = 0;
                int end2 = start + length;
                int cnt = 0;
                for (int i = start; i < end2; i++)
                {
                    if (array[i].Real != 0 || array[i].Imaginary != 0 ||
                        ((i <= 0 || array[i - 1].Real != 0 || array[i - 1].Imaginary != 0) &&
                        (i >= array.Length - 1 || array[i + 1].Real != 0 || array[i + 1].Imaginary != 0)))
                    {
                        sum2 += (array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary);
                        cnt++;
                    }
                }

                return sum2 / cnt;
            }

            double sum = 0;
            int end = start + length;
            for (int i = start; i < end; i++)
            {
                sum += (array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary);
            }

            return sum / length;
        }

        /// <summary>
        /// Real-valued version: the power of each sample is its square, and the same isolated-zero
        /// rule decides which samples are averaged.
        /// </summary>
        public static double Power(this double[] array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Length == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            if (length > array.Length - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (skipZeros)
            {
                double sum2 = 0;
                int end2 = start + length;
                int cnt = 0;
                for (int i = start; i < end2; i++)
                {
                    if (array[i] != 0 || ((i <= 0 || array[i - 1] != 0) && (i >= array.Length - 1 || array[i + 1] != 0)))
                    {
                        sum2 += array[i] * array[i];
                        cnt++;
                    }
                }

                return sum2 / cnt;
            }

            double sum = 0;
            int end = start + length;
            for (int i = start; i < end; i++)
            {
                sum += array[i] * array[i];
            }

            return sum / length;
        }

        /// <summary>
        /// Float version. The sum is kept in double and cast to float before the division by the
        /// count or length.
        /// </summary>
        public static float Power(this float[] array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Length == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            if (length > array.Length - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            if (skipZeros)
            {
                double sum2 = 0;
                int end2 = start + length;
                int cnt = 0;
                for (int i = start; i < end2; i++)
                {
                    if (array[i] != 0 || ((i <= 0 || array[i - 1] != 0) && (i >= array.Length - 1 || array[i + 1] != 0)))
                    {
                        sum2 += array[i] * array[i];
                        cnt++;
                    }
                }

                return (float)sum2 / cnt;
            }

            double sum = 0;
            int end = start + length;
            for (int i = start; i < end; i++)
            {
                sum += array[i] * array[i];
            }

            return (float)sum / length;
        }

        /// <summary>
        /// Returns a new array of conjugates and leaves the input unchanged.
        /// </summary>
        public static Complex[] Conjugate(this Complex[] data)
        {
            Complex[] res = new Complex[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                res[i] = data[i].Conjugate;
            }

            return res;
        }

        /// <summary>
        /// Element-wise sum. Lengths must match; there is no null check, so a null argument fails
        /// on Length.
        /// </summary>
        public static Complex[] Add(this Complex[] left, Complex[] right)
        {
            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("left");
            }

            Complex[] res = new Complex[left.Length];
            for (int i = 0; i < left.Length; i++)
            {
                res[i] = left[i] + right[i];
            }

            return res;
        }

        /// <summary>
        /// Element-wise sum after null and length checks, into a new array.
        /// </summary>
        public static double[] Add(this double[] left, double[] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            double[] res = new double[left.Length];
            for (int i = 0; i < left.Length; i++)
            {
                res[i] = left[i] + right[i];
            }

            return res;
        }

        /// <summary>
        /// Element-wise difference left minus right, with the same checks as Add.
        /// </summary>
        public static double[] Minus(this double[] left, double[] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            double[] res = new double[left.Length];
            for (int i = 0; i < left.Length; i++)
            {
                res[i] = left[i] - right[i];
            }

            return res;
        }

        /// <summary>
        /// Element-wise (Hadamard) product, not a dot product.
        /// </summary>
        public static double[] Multiply(this double[] left, double[] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            double[] res = new double[left.Length];
            for (int i = 0; i < left.Length; i++)
            {
                res[i] = left[i] * right[i];
            }

            return res;
        }

        /// <summary>
        /// Matrix (rows × cols) times a column vector of length cols. Each result entry is a row's
        /// sum of products, and the result length equals the row count.
        /// </summary>
        public static Complex[] MultiplyColumn(this Complex[,] left, Complex[] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (left.GetLength(1) != right.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            Complex[] res = new Complex[left.GetLength(0)];
            for (int i = 0; i < left.GetLength(0); i++)
            {
                Complex tmp = Complex.Zero;
                for (int j = 0; j < left.GetLength(1); j++)
                {
                    tmp += left[i, j] * right[j];
                }

                res[i] = tmp;
            }

            return res;
        }

        /// <summary>
        /// Row vector times matrix: the vector length must equal the row count, and the result has
        /// one entry per column. Entry i sums left[j]·right[j, i] over the rows.
        /// </summary>
        public static Complex[] Multiply(this Complex[] left, Complex[,] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (right.GetLength(0) != left.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            Complex[] res = new Complex[right.GetLength(1)];
            for (int i = 0; i < right.GetLength(1); i++)
            {
                Complex tmp = Complex.Zero;
                for (int j = 0; j < right.GetLength(0); j++)
                {
                    tmp += left[j] * right[j, i];
                }

                res[i] = tmp;
            }

            return res;
        }

        /// <summary>
        /// Outer product: entry (i, j) is left[i]·right[j], with no conjugation. The result is
        /// left.Length × right.Length and any lengths are accepted.
        /// </summary>
        public static Complex[,] MultiplyRow(this Complex[] left, Complex[] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            Complex[,] res = new Complex[left.Length, right.Length];
            for (int i = 0; i < left.Length; i++)
            {
                for (int j = 0; j < right.Length; j++)
                {
                    res[i, j] = left[i] * right[j];
                }
            }

            return res;
        }

        // the inner/dot product, right is conjugated here
        public static Complex DotProduct(this Complex[] left, Complex[] right)
        {
            // Example: left [i] and right [i] give i·conj(i) = i·(−i) = 1, which contrasts with
            // Multiply below. There is no null check.
            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("right");
            }

            Complex res = Complex.Zero;
            for (int i = 0; i < left.Length; i++)
            {
                res += left[i] * right[i].Conjugate;
            }

            return res;
        }

        /// <summary>
        /// Sum of plain products with no conjugation: [i]·[i] gives −1 here, against 1 from
        /// DotProduct.
        /// </summary>
        public static Complex Multiply(this Complex[] left, Complex[] right)
        {
            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException("left");
            }

            Complex res = Complex.Zero;
            for (int i = 0; i < left.Length; i++)
            {
                res += left[i] * right[i];
            }

            return res;
        }

        /// <summary>
        /// Scales every matrix entry by a real factor into a new matrix of the same shape.
        /// </summary>
        public static Complex[,] Multiply(this Complex[,] data, double factor)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Complex[,] res = new Complex[data.GetLength(0), data.GetLength(1)];
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    res[i, j] = data[i, j] * factor;
                }
            }

            return res;
        }

        /// <summary>
        /// Scales every sample by a real factor into a new array.
        /// </summary>
        public static Complex[] Multiply(this Complex[] data, double factor)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Complex[] res = new Complex[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                res[i] = data[i] * factor;
            }

            return res;
        }

        /// <summary>
        /// Scales every sample by a complex factor, which rotates as well as scales each sample.
        /// </summary>
        public static Complex[] Multiply(this Complex[] data, Complex factor)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Complex[] res = new Complex[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                res[i] = data[i] * factor;
            }

            return res;
        }

        /// <summary>
        /// Element-wise matrix difference; both dimensions must match.
        /// </summary>
        public static Complex[,] Minus(this Complex[,] left, Complex[,] right)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (right == null)
            {
                throw new ArgumentNullException("right");
            }

            if (left.GetLength(0) != right.GetLength(0) || left.GetLength(1) != right.GetLength(1))
            {
                throw new ArgumentOutOfRangeException("right");
            }

            Complex[,] res = new Complex[left.GetLength(0), left.GetLength(1)];
            for (int i = 0; i < left.GetLength(0); i++)
            {
                for (int j = 0; j < left.GetLength(1); j++)
                {
                    res[i, j] = left[i, j] - right[i, j];
                }
            }

            return res;
        }

        // left.Range cannot be null, startIndex and endIndex are all inclusive
        public static T[] Range<T>(this T[] left, int startIndex, int endIndex, bool cyclic = false)
        {
            // Copies endIndex − startIndex + 1 elements, so equal indices give one element. In
            // cyclic mode indices wrap modulo the array length. In non-cyclic mode an endIndex
            // past the array fails on the array access.
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (startIndex > endIndex)
            {
                throw new ArgumentOutOfRangeException("endIndex");
            }

            int length = endIndex - startIndex + 1;
            T[] res = new T[length];

            if (cyclic)
            {
                // A negative start is wrapped once by adding the length, so it must be at least
                // −Length to stay non-negative. Example: length 5, start −2, end 1 becomes start 3
                // and takes indices 3, 4, 0, 1.
                if (startIndex < 0)
                {
                    startIndex += left.Length;
                }

                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = left[(i + startIndex) % left.Length];
                }
            }
            else
            {
                // Without wrapping, a negative start cannot address the array.
                if (startIndex < 0)
                {
                    throw new ArgumentOutOfRangeException("startIndex");
                }

                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = left[i + startIndex];
                }
            }

            return res;
        }

        /// <summary>
        /// Cyclic shift into a new array: element i moves to (i + shift) mod n. Example: [a,b,c,d]
        /// with shift 1 gives [d,a,b,c], and shift −1 gives [b,c,d,a].
        /// </summary>
        public static T[] Shift<T>(this T[] left, int shift)
        {
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (left.Length == 0)
            {
                return left;
            }

            // C# % keeps the sign of the dividend, so a negative shift stays negative here and is
            // corrected below.
            int tmp1 = shift % left.Length;
            if (tmp1 == 0)
            {
                // A net shift of zero returns the input instance itself rather than a copy, as
                // does an empty array above.
                return left;
            }

            if (tmp1 < 0)
            {
                tmp1 += left.Length;
            }

            T[] res = new T[left.Length];
            for (int i = 0; i < left.Length; i++)
            {
                res[(i + tmp1) % left.Length] = left[i];
            }

            return res;
        }

        // inplace rotation on left array, i.e., cyclic shift
        // http://en.wikipedia.org/wiki/Cyclic_permutation
        public static void Rotate<T>(this T[] left, int shift)
        {
            // Gives the same result as Shift but in place, using one temporary per cycle. A shift
            // of s splits the indices into gcd(s, n) disjoint cycles, each visited by stepping
            // back by s.
            if (left == null)
            {
                throw new ArgumentNullException("left");
            }

            if (left.Length == 0)
            {
                return;
            }

            // make it to be positive
            int tmp1 = shift % left.Length;
            // Zero net shift leaves the array untouched.
            if (tmp1 == 0)
            {
                return;
            }

            if (tmp1 < 0)
            {
                tmp1 += left.Length;
            }

            // Example: n = 4 and shift 2 give two cycles of two elements each, {0, 2} and {1, 3}.
            // Together the cycles move every element exactly once.
            int cycleCount = Function.Gcd(tmp1, left.Length);
            for (int i = 0; i < cycleCount; i++)
            {
                int j = i;
                int k = (j + tmp1) % left.Length;
                // The value at i + shift is overwritten first, so it is saved here and written
                // last into the final slot of the cycle.
                T init = left[k];
                int prev = k;
                int step = 0;
                // Each step moves left[j] forward to k = j + shift, then steps j back by shift.
                // The loop ends when the next source would be the already-overwritten start slot
                // prev. Trace for n = 4, shift 2, i = 0: left[2] = left[0], then j becomes 2 =
                // prev and stops.
                while (j != prev)
                {
                    left[k] = left[j];
                    k = j;
                    j = (left.Length + k - tmp1) % left.Length;
                    step++;
                }

                // Closes the cycle: the saved value belongs to the last destination reached.
                left[k] = init;
            }
        }

        /// <summary>
        /// Writes one line per element using ToString. File.WriteAllLines creates or overwrites the
        /// file.
        /// </summary>
        public static void Save<T>(this T[] array, string fileName)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            File.WriteAllLines(fileName, array.Select((x) => x.ToString()));
        }

        /// <summary>
        /// Writes each sample as "real, imaginary" on its own line. This overload is chosen over
        /// the generic Save for Complex arrays.
        /// </summary>
        public static void Save(this Complex[] array, string fileName)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            File.WriteAllLines(fileName, array.Select((x) => string.Format("{0}, {1}", x.Real, x.Imaginary)));
        }

        /// <summary>
        /// Adds the samples in enumeration order starting from Complex.Zero, so an empty sequence
        /// sums to zero. The source is enumerated once.
        /// </summary>
        public static Complex Sum(this IEnumerable<Complex> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            Complex res = Complex.Zero;
            foreach (Complex c in source)
            {
                res += c;
            }

            return res;
        }
    }
}
