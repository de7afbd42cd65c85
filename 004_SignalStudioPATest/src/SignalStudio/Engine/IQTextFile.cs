using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SignalStudio.Engine
{
    /// <summary>
    /// An I/Q text (or CSV) file: one sample a line, I and Q separated by a comma, semicolon, tab or spaces.
    /// A line with one value is a sample with no Q; lines that are not numbers (headings) are skipped.
    /// </summary>
    public class IQTextFile : IQFile
    {
        /// <summary>
        /// Space is a separator and empty entries are removed. So "1, 2" and runs of spaces split
        /// cleanly, and "1,,2" reads as two values.
        /// </summary>
        private static readonly char[] Separators = { ',', ';', '\t', ' ' };

        private readonly string fileName;

        /// <summary>
        /// Initializes an instance of the IQTextFile class.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        public IQTextFile(string fileName)
        {
            this.fileName = fileName;
        }

        public override IEnumerable<ComplexF> ReadComplex32()
        {
            return this.ReadComplex64().Select(x => x.ToComplexF());
        }

        public override IEnumerable<Complex> ReadComplex64()
        {
            var samples = new List<Complex>();
            foreach (string line in File.ReadLines(this.fileName))
            {
                double[] values;
                if (!TryParse(line, out values))
                {
                    continue;
                }

                // Values after the second on a line are ignored.
                samples.Add(new Complex(values[0], values.Length > 1 ? values[1] : 0.0));
                // The limit is checked on each sample, so the read stops as soon as it is passed.
                // Zero or less means no limit.
                if (this.MaxNumberOfSamples > 0 && samples.Count > this.MaxNumberOfSamples)
                {
                    throw new InvalidFileException(this.fileName + " has more than " + this.MaxNumberOfSamples + " samples.");
                }
            }

            return samples;
        }

        public override void WriteComplex32(IEnumerable<ComplexF> data)
        {
            this.WriteComplex64(data.Select(x => x.ToComplex()));
        }

        public override void WriteComplex64(IEnumerable<Complex> data)
        {
            using (var writer = new StreamWriter(this.fileName))
            {
                foreach (Complex sample in data)
                {
                    // "R" with the invariant culture writes round-trip values with a point
                    // decimal, so the number never holds the comma separator.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", sample.Real, sample.Imaginary));
                }
            }
        }

        /// <summary>
        /// Parses the numbers of a line.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="values">The numbers.</param>
        /// <returns>Returns false if the line is empty or not numbers.</returns>
        internal static bool TryParse(string line, out double[] values)
        {
            string[] parts = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            values = new double[parts.Length];
            if (parts.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                // One part that does not parse rejects the whole line, so a heading such as "I,Q"
                // is skipped. NumberStyles.Float accepts signs and exponents but not thousands
                // separators.
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
