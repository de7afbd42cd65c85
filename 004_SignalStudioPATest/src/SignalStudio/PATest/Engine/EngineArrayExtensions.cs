using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Extension methods of the arrays that the PA Test engines (predistorters, DPD algorithms, alignment) work on.
    /// </summary>
    public static class EngineArrayExtensions
    {
        /// <summary>
        /// Gets the RMS amplitude of the samples that are not zero (<see cref="StaticMethods.Average(Complex[])"/>).
        /// </summary>
        /// <param name="inputSig">The I/Q data.</param>
        /// <returns>Returns the RMS amplitude.</returns>
        public static double Average(this Complex[] inputSig)
        {
            return StaticMethods.Average(inputSig);
        }

        /// <summary>
        /// Multiplies the first samples of I/Q data by a gain (<see cref="StaticMethods.Amplify"/>).
        /// </summary>
        /// <param name="vec">The I/Q data.</param>
        /// <param name="amplitudeGain">The gain.</param>
        /// <param name="length">The number of samples.</param>
        /// <returns>Returns the amplified samples.</returns>
        public static Complex[] Amplify(this Complex[] vec, double amplitudeGain, int length)
        {
            return StaticMethods.Amplify(vec, amplitudeGain, length);
        }

        /// <summary>
        /// Gets the mean square of the values, zeros between zeros left out (as the power of I/Q data).
        /// </summary>
        /// <param name="array">The values.</param>
        /// <returns>Returns the mean square.</returns>
        public static double Power(this double[] array)
        {
            return array.Power(0, array.Length, true);
        }

        /// <summary>
        /// Gets the index of the smallest value (the first one if several are equal).
        /// </summary>
        /// <param name="array">The values.</param>
        /// <returns>Returns the index.</returns>
        public static int IndexOfMin(this double[] array)
        {
            // An empty array returns 0, which is not a valid index. The strict < keeps the first
            // of equal values. A NaN is returned only when it is at index 0, because every
            // comparison with NaN is false.
            int index = 0;
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i] < array[index])
                {
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// Joins numbers, each formatted in the invariant culture.
        /// </summary>
        /// <param name="source">The numbers.</param>
        /// <param name="separator">The separator.</param>
        /// <param name="format">The format of a number, e.g. "E5".</param>
        /// <returns>Returns the text.</returns>
        public static string Join(this IEnumerable<double> source, string separator, string format)
        {
            // The invariant culture keeps '.' as the decimal separator on any machine. For
            // example, 0.5 with "E5" gives 5.00000E-001, and 1.5 and 2 with "F1" and ", " give
            // "1.5, 2.0".
            return string.Join(separator, source.Select(x => x.ToString(format, CultureInfo.InvariantCulture)));
        }
    }
}
