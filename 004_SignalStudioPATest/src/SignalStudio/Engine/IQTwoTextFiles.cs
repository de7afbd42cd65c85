using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SignalStudio.Engine
{
    /// <summary>
    /// I/Q data in two text files, the I values in the first and the Q values in the second, one value a line.
    /// The two file names are given together, separated by a comma.
    /// </summary>
    public class IQTwoTextFiles : IQFile
    {
        private readonly string iFileName;
        private readonly string qFileName;

        /// <summary>
        /// Initializes an instance of the IQTwoTextFiles class.
        /// </summary>
        /// <param name="fileNames">The names of the I file and of the Q file, separated by a comma.</param>
        public IQTwoTextFiles(string fileNames)
        {
            // For example, "i.txt, q.txt" gives "i.txt" and "q.txt". A file name containing a
            // comma cannot be given.
            string[] names = fileNames.Split(',').Select(x => x.Trim()).ToArray();
            if (names.Length != 2)
            {
                throw new ArgumentException("Two file names separated by a comma are expected.", "fileNames");
            }

            this.iFileName = names[0];
            this.qFileName = names[1];
        }

        public override IEnumerable<ComplexF> ReadComplex32()
        {
            return this.ReadComplex64().Select(x => x.ToComplexF());
        }

        public override IEnumerable<Complex> ReadComplex64()
        {
            List<double> i = ReadValues(this.iFileName);
            List<double> q = ReadValues(this.qFileName);
            // Each file skips its own non-number lines. The counts are compared after skipping, so
            // lines are paired by position among the values.
            if (i.Count != q.Count)
            {
                throw new InvalidFileException("The I and Q files have different numbers of values.");
            }

            if (this.MaxNumberOfSamples > 0 && i.Count > this.MaxNumberOfSamples)
            {
                throw new InvalidFileException("The files have more than " + this.MaxNumberOfSamples + " samples.");
            }

            return i.Select((value, index) => new Complex(value, q[index])).ToArray();
        }

        public override void WriteComplex32(IEnumerable<ComplexF> data)
        {
            this.WriteComplex64(data.Select(x => x.ToComplex()));
        }

        public override void WriteComplex64(IEnumerable<Complex> data)
        {
            using (var i = new StreamWriter(this.iFileName))
            using (var q = new StreamWriter(this.qFileName))
            {
                foreach (Complex sample in data)
                {
                    i.WriteLine(sample.Real.ToString("R", CultureInfo.InvariantCulture));
                    q.WriteLine(sample.Imaginary.ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }

        private static List<double> ReadValues(string fileName)
        {
            var values = new List<double>();
            foreach (string line in File.ReadLines(fileName))
            {
                double[] numbers;
                if (IQTextFile.TryParse(line, out numbers))
                {
                    // Only the first value of a line is taken.
                    values.Add(numbers[0]);
                }
            }

            return values;
        }
    }
}
