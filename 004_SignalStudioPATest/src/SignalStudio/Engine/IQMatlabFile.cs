using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio.Engine
{
    /// <summary>
    /// I/Q data in a MATLAB data file (<see cref="MatlabDataFile"/>): a complex vector, a real matrix of two
    /// columns (I and Q), or real variables I and Q. The scalar variables of the file (e.g. XDelta, the sample
    /// interval that the 89600 VSA saves) go to <see cref="IQFile.Data"/>, and are written from it.
    /// </summary>
    public class IQMatlabFile : IQFile
    {
        private readonly string fileName;
        private readonly string variableName;

        /// <summary>
        /// Initializes an instance of the IQMatlabFile class that finds the I/Q variable itself.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        public IQMatlabFile(string fileName)
            : this(fileName, string.Empty)
        {
        }

        /// <summary>
        /// Initializes an instance of the IQMatlabFile class.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="variableName">The name of the I/Q variable; empty to find it.</param>
        public IQMatlabFile(string fileName, string variableName)
        {
            this.fileName = fileName;
            // A null name is treated as empty, so the I/Q variable is searched for.
            this.variableName = variableName ?? string.Empty;
        }

        public override IEnumerable<ComplexF> ReadComplex32()
        {
            // Reads at double precision, then narrows each sample.
            return this.ReadComplex64().Select(x => x.ToComplexF());
        }

        public override IEnumerable<Complex> ReadComplex64()
        {
            IList<MatlabVariable> variables = MatlabDataFile.ReadVariables(this.fileName);
            // Every one-element variable goes to Data by name. This is done before the sample
            // limit check, so Data is updated even when the read then throws.
            foreach (MatlabVariable scalar in variables.Where(x => x.Real.Length == 1))
            {
                this.Data[scalar.Name] = scalar.Real[0];
            }

            Complex[] samples = ToSamples(variables);
            // A MaxNumberOfSamples of zero or less means no limit. The check comes after the whole
            // file is read.
            if (this.MaxNumberOfSamples > 0 && samples.Length > this.MaxNumberOfSamples)
            {
                throw new InvalidFileException(this.fileName + " has more than " + this.MaxNumberOfSamples + " samples.");
            }

            return samples;
        }

        public override void WriteComplex32(IEnumerable<ComplexF> data)
        {
            this.WriteComplex64(data.Select(x => x.ToComplex()));
        }

        public override void WriteComplex64(IEnumerable<Complex> data)
        {
            Complex[] samples = data.ToArray();
            // Samples are written as one complex column named Y unless a variable name was given.
            var variables = new List<MatlabVariable>
            {
                new MatlabVariable(string.IsNullOrEmpty(this.variableName) ? "Y" : this.variableName, samples.Length, 1,
                                   samples.Select(x => x.Real).ToArray(), samples.Select(x => x.Imaginary).ToArray())
            };

            foreach (KeyValuePair<string, object> item in this.Data)
            {
                if (item.Value is IConvertible)
                {
                    double value = Convert.ToDouble(item.Value, System.Globalization.CultureInfo.InvariantCulture);
                    variables.Add(new MatlabVariable(item.Key, 1, 1, new[] { value }, null));
                }
            }

            MatlabDataFile.WriteVariables(this.fileName, variables);
        }

        private Complex[] ToSamples(IList<MatlabVariable> variables)
        {
            MatlabVariable variable = null;
            if (!string.IsNullOrEmpty(this.variableName))
            {
                variable = MatlabDataFile.Find(variables, this.variableName);
            }
            else
            {
                variable = variables.FirstOrDefault(x => x.Imaginary != null && x.Real.Length > 1)
                           ?? variables.FirstOrDefault(x => x.Columns == 2 && x.Rows > 1)
                           ?? variables.FirstOrDefault(x => x.Rows == 2 && x.Columns > 2);
                if (variable == null)
                {
                    MatlabVariable i = variables.FirstOrDefault(x => x.Name == "I" || x.Name == "i");
                    MatlabVariable q = variables.FirstOrDefault(x => x.Name == "Q" || x.Name == "q");
                    if (i != null && q != null && i.Real.Length == q.Real.Length)
                    {
                        return i.Real.Select((value, index) => new Complex(value, q.Real[index])).ToArray();
                    }

                    variable = MatlabDataFile.Find(variables.Where(x => x.Real.Length > 1).ToList(), string.Empty);
                }
            }

            if (variable.Imaginary != null)
            {
                return variable.Real.Select((value, index) => new Complex(value, variable.Imaginary[index])).ToArray();
            }

            // Column-major storage: a 3×2 matrix holds I0 I1 I2 Q0 Q1 Q2, so sample 1 is Real[1]
            // and Real[4]. A 2×2 matrix also lands here.
            if (variable.Columns == 2 && variable.Rows > 1)
            {
                // Column after column: the I column, then the Q column.
                return Enumerable.Range(0, variable.Rows)
                                 .Select(n => new Complex(variable.Real[n], variable.Real[variable.Rows + n])).ToArray();
            }

            if (variable.Rows == 2 && variable.Columns > 2)
            {
                return Enumerable.Range(0, variable.Columns)
                                 .Select(n => new Complex(variable.Real[2 * n], variable.Real[2 * n + 1])).ToArray();
            }

            // Any other shape is read as real samples with Q zero.
            return variable.Real.Select(value => new Complex(value, 0)).ToArray();
        }
    }
}
