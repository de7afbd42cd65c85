/*
 * Computes average power (mean of squared magnitudes) for complex or real sample lists, and packs
 * complex samples into a byte buffer as pairs of 16-bit values. When skipZeros is set, the complex
 * Power overloads leave out a zero sample that has a zero neighbour, so runs of zeros do not pull
 * the average down. ConvertToWaveform writes four bytes per sample: the real part, then the
 * imaginary part, each as Int16Sample's HighByte followed by its LowByte. The double overload also
 * returns the peak amplitude it wrote.
 */
namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ListExtenstions
    {
        /// <summary>
        /// Covers the whole list with zero skipping on. An empty list throws from the checks in the
        /// full overload.
        /// </summary>
        public static double Power(this IList<Complex> array)
        {
            return Power(array, 0, array.Count, true);
        }

        /// <summary>
        /// Returns the sum of Real² + Imaginary² over the counted samples, divided by how many were
        /// counted. The result is therefore a mean, not a total.
        /// </summary>
        public static double Power(this IList<Complex> array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Count == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            // Only the upper bound is checked. A negative length makes the loop run zero times,
            // and the method returns 0.
            if (length > array.Count - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }


            double power = 0;
            int end = start + length;
            int cnt = 0;

            for (int i = start; i < end; i++)
            {

                // A sample counts unless skipping is on, the sample is zero and a neighbour is
                // zero. Neighbours are tested against the whole list, not the start..end window,
                // so an element just outside the window can decide. Example: [1,0,1] counts all
                // three samples, giving power 2/3. [1,0,0,1] drops both zeros, giving 2/2 = 1.
                if (!skipZeros ||
                    array[i].Real != 0.0 ||
                    array[i].Imaginary != 0.0 ||
                    (
                    (i <= 0 ||
                    array[i - 1].Real != 0.0 ||
                    array[i - 1].Imaginary != 0.0) &&
                    (i >= array.Count - 1 ||
                    array[i + 1].Real != 0.0 ||
                    array[i + 1].Imaginary != 0.0)
                    ))
                {
                    power += array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary;
                    cnt++;
                }

            }

            // When nothing was counted the sum is also 0, so dividing by 1 returns 0 instead of
            // NaN.
            if (cnt == 0)
            {
                cnt = 1;
            }

            return power / cnt;
        }


        /// <summary>
        /// Mean square of the values from start on.
        /// </summary>
        public static double Power(this IList<float> array, int start, int length)
        {
            // Plain mean square with no argument checks and no zero skipping. A length of 0
            // divides 0.0 by 0 and returns NaN.
            double power = 0;
            for (int i = start; i < start + length; i++)
            {
                power += array[i] * array[i];
            }

            return power / length;
        }

        public static double Power(this IList<ComplexF> array)
        {
            return Power(array, 0, array.Count, true);
        }

        /// <summary>
        /// Uses the same selection rule as the Complex overload, but the sum is kept in float. It
        /// is widened to double only on return.
        /// </summary>
        public static double Power(this IList<ComplexF> array, int start, int length, bool skipZeros)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Count == 0)
            {
                throw new ArgumentOutOfRangeException("array", "The length of the array should not be 0.");
            }

            if (start < 0)
            {
                throw new ArgumentOutOfRangeException("start");
            }

            if (length > array.Count - start)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            float power = 0;
            int end = start + length;
            int cnt = 0;

            for (int i = start; i < end; i++)
            {
                if (!skipZeros ||
                    array[i].Real != 0.0 ||
                    array[i].Imaginary != 0.0 ||
                    (
                    (i <= 0 ||
                    array[i - 1].Real != 0.0 ||
                    array[i - 1].Imaginary != 0.0) &&
                    (i >= array.Count - 1 ||
                    array[i + 1].Real != 0.0 ||
                    array[i + 1].Imaginary != 0.0)
                    ))
                {
                    power += array[i].Real * array[i].Real + array[i].Imaginary * array[i].Imaginary;
                    cnt++;
                }
            }

            if (cnt == 0)
            {
                cnt = 1;
            }

            return power / cnt;
        }

        /// <summary>
        /// Writes sourceLength samples starting at sourceOffset, four bytes each, so the
        /// destination needs destinationOffset + 4 × sourceLength bytes. The offset must be a
        /// multiple of 4 to stay on a sample boundary.
        /// </summary>
        public static int ConvertToWaveform(this IList<Complex> sourceArray,
            int sourceOffset,
            byte[] destinationArray,
            int destinationOffset,
            int sourceLength,
            double scaling)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException("sourceArray");
            }

            if (destinationArray == null)
            {
                throw new ArgumentNullException("destinationArray");
            }

            if (destinationOffset < 0 || destinationOffset % 4 != 0)
            {
                throw new ArgumentOutOfRangeException("destinationOffset");
            }

            if (sourceOffset < 0)
            {
                throw new ArgumentOutOfRangeException("sourceOffset");
            }

            Int16Sample sample = new Int16Sample();
            int pmax = 0;
            int dest = destinationOffset;
            int end = sourceOffset + sourceLength;
            for (int src = sourceOffset; src < end; src++)
            {
                // Multiplying by short.MaxValue maps ±1.0 (after scaling) to the 16-bit range. The
                // cast truncates toward zero, so Real 0.5 with scaling 1 gives 16383.
                short shi = (short)(sourceArray[src].Real * scaling * short.MaxValue);
                sample.Value = shi;
                destinationArray[dest++] = sample.HighByte;
                destinationArray[dest++] = sample.LowByte;

                short sqi = (short)(sourceArray[src].Imaginary * scaling * short.MaxValue);
                sample.Value = sqi;
                destinationArray[dest++] = sample.HighByte;
                destinationArray[dest++] = sample.LowByte;

                // Each part is halved before squaring so the sum of two squares stays within int
                // even for -32768. With halving, (-16384)² × 2 = 536,870,912. Without it, 32768² ×
                // 2 would exceed int.MaxValue.
                int testHi = shi >> 1;
                int testQi = sqi >> 1;

                int testP = testHi * testHi + testQi * testQi;

                if (pmax < testP)
                {
                    pmax = testP;
                }
            }

            // Doubling the root undoes the halving. For example, shi 20000 and sqi 0 give testP
            // 100,000,000, root 10,000 and result 20000. Odd values lose their low bit, so 20001
            // also gives 20000.
            double peakSignalAmplitude = Math.Sqrt(pmax) * 2;
            int result = Convert.ToInt32(peakSignalAmplitude);

            return result;
        }

        /// <summary>
        /// Float variant with the same byte layout and argument checks, but it tracks no peak and
        /// returns nothing.
        /// </summary>
        public static void ConvertToWaveform(this IList<ComplexF> sourceArray,
            int sourceOffset, 
            byte[] destinationArray,
            int destinationOffset,
            int sourceLength,
            float scaling)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException("sourceArray");
            }

            if (destinationArray == null)
            {
                throw new ArgumentNullException("destinationArray");
            }

            if (destinationOffset < 0 || destinationOffset % 4 != 0)
            {
                throw new ArgumentOutOfRangeException("destinationOffset");
            }

            if (sourceOffset < 0)
            {
                throw new ArgumentOutOfRangeException("sourceOffset");
            }

            Int16Sample sample = new Int16Sample();
            int dest = destinationOffset;
            int end = sourceOffset + sourceLength;
            for (int src = sourceOffset; src < end; src++)
            {
                sample.Value = (short)(sourceArray[src].Real * scaling * short.MaxValue);
                destinationArray[dest++] = sample.HighByte;
                destinationArray[dest++] = sample.LowByte;

                sample.Value = (short)(sourceArray[src].Imaginary * scaling * short.MaxValue);
                destinationArray[dest++] = sample.HighByte;
                destinationArray[dest++] = sample.LowByte;
            }
        }
    }
}
