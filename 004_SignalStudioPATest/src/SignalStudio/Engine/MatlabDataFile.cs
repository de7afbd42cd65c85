/*
 * Reads and writes numeric variables in level 5 MAT-files. Reading loads the whole file and checks
 * the 128-byte header for little endian byte order. It then walks the data elements, inflating
 * compressed ones and parsing them in the same way. Each matrix element is turned into a
 * MatlabVariable, which holds a name, a row count, a column count, and real and imaginary values
 * in column order; cell, structure, character and sparse arrays are dropped. Writing produces a
 * header followed by one uncompressed double matrix for each variable. ReadSingle picks one
 * variable with Find and keeps only its real part. WriteDouble writes a single column vector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Reads and writes the numeric variables of a MATLAB data file (MAT-file level 5, as MATLAB's save writes it
    /// by default, compressed or not).
    /// </summary>
    public class MatlabDataFile
    {
        private const int MiInt8 = 1;
        private const int MiUInt8 = 2;
        private const int MiInt16 = 3;
        private const int MiUInt16 = 4;
        private const int MiInt32 = 5;
        private const int MiUInt32 = 6;
        private const int MiSingle = 7;
        private const int MiDouble = 9;
        private const int MiInt64 = 12;
        private const int MiUInt64 = 13;
        private const int MiMatrix = 14;
        private const int MiCompressed = 15;
        /// <summary>
        /// This is the class code of double arrays. ReadMatrix also takes every class from it up to
        /// 15 as numeric, and WriteMatrix always writes this class.
        /// </summary>
        private const int MxDoubleClass = 6;
        /// <summary>
        /// This bit of the array flags word marks that an imaginary part follows the real part.
        /// </summary>
        private const int ComplexFlag = 0x0800;

        private readonly string fileName;
        private readonly string variableName;

        /// <summary>
        /// Initializes an instance of the MatlabDataFile class for the first numeric variable of a file.
        /// </summary>
        /// <param name="fileName">The name of the MAT-file.</param>
        public MatlabDataFile(string fileName)
            : this(fileName, string.Empty)
        {
        }

        /// <summary>
        /// Initializes an instance of the MatlabDataFile class for a variable of a file.
        /// </summary>
        /// <param name="fileName">The name of the MAT-file.</param>
        /// <param name="variableName">The name of the variable; empty for the first numeric variable.</param>
        public MatlabDataFile(string fileName, string variableName)
        {
            this.fileName = fileName;
            // A null name is stored as empty, which makes Find take the first numeric variable.
            this.variableName = variableName ?? string.Empty;
        }

        /// <summary>
        /// Reads the (real part of the) variable.
        /// </summary>
        /// <returns>Returns the values, column after column.</returns>
        public IEnumerable<float> ReadSingle()
        {
            // The whole file is read again on every call, and any imaginary part is dropped.
            MatlabVariable variable = Find(ReadVariables(this.fileName), this.variableName);
            return variable.Real.Select(value => (float)value);
        }

        /// <summary>
        /// Writes the values as a column vector to a new file; the variable is named as given, or "data".
        /// </summary>
        /// <param name="data">The values.</param>
        public void WriteDouble(double[] data)
        {
            // The values become a matrix of data.Length rows and one column. The null imaginary
            // part makes WriteMatrix write a real array.
            var variable = new MatlabVariable(string.IsNullOrEmpty(this.variableName) ? "data" : this.variableName,
                                              data.Length, 1, data, null);
            WriteVariables(this.fileName, new[] { variable });
        }

        /// <summary>
        /// Finds a variable by its name, or the first one if the name is empty.
        /// </summary>
        internal static MatlabVariable Find(IList<MatlabVariable> variables, string name)
        {
            // The list holds only numeric variables, so an empty name skips all others. Names are
            // compared case-sensitively.
            MatlabVariable variable = string.IsNullOrEmpty(name)
                                          ? variables.FirstOrDefault()
                                          : variables.FirstOrDefault(x => x.Name == name);
            if (variable == null)
            {
                throw new InvalidFileException(string.IsNullOrEmpty(name)
                                                   ? "The MATLAB file has no numeric variable."
                                                   : "The MATLAB file has no numeric variable " + name + ".");
            }

            return variable;
        }

        /// <summary>
        /// Reads the numeric (full, not sparse) variables of a MAT-file; others are skipped.
        /// </summary>
        internal static IList<MatlabVariable> ReadVariables(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            // The header is 128 bytes long. 'I' then 'M' in its last two bytes means the file was
            // written little endian, which is the byte order this reader decodes; the reverse
            // order is rejected.
            if (bytes.Length < 128 || bytes[126] != (byte)'I' || bytes[127] != (byte)'M')
            {
                throw new InvalidFileException(fileName + " is not a MATLAB 5 data file (little endian).");
            }

            var variables = new List<MatlabVariable>();
            ReadElements(bytes, 128, bytes.Length, variables);
            return variables;
        }

        /// <summary>
        /// Writes variables (double, real or complex) to a new MAT-file.
        /// </summary>
        internal static void WriteVariables(string fileName, IEnumerable<MatlabVariable> variables)
        {
            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                // The text is cut to 116 bytes and padded with spaces, so the version word and the
                // byte-order mark always fall at bytes 124 to 127.
                string text = string.Format(CultureInfo.InvariantCulture,
                                            "MATLAB 5.0 MAT-file, Platform: PCWIN64, Created on: {0:ddd MMM dd HH:mm:ss yyyy}",
                                            DateTime.Now);
                byte[] header = Enumerable.Repeat((byte)' ', 116).ToArray();
                Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, 116), header, 0);
                writer.Write(header);
                // Eight zero bytes stand for an empty subsystem data offset. Next come the version
                // word 0x0100 and the 'I','M' mark that ReadVariables checks.
                writer.Write(new byte[8]);
                writer.Write((short)0x0100);
                writer.Write((byte)'I');
                writer.Write((byte)'M');

                foreach (MatlabVariable variable in variables)
                {
                    WriteMatrix(writer, variable);
                }
            }
        }

        private static void ReadElements(byte[] bytes, int position, int end, List<MatlabVariable> variables)
        {
            // The loop runs while a full 8-byte tag fits, so a shorter tail is ignored.
            while (position + 8 <= end)
            {
                int type, size, dataStart;
                ReadTag(bytes, position, out type, out size, out dataStart);
                if (type == MiCompressed)
                {
                    // zlib: two bytes of header, then deflate.
                    using (var input = new MemoryStream(bytes, dataStart + 2, size - 2))
                    using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                    using (var output = new MemoryStream())
                    {
                        deflate.CopyTo(output);
                        byte[] inflated = output.ToArray();
                        // The inflated bytes hold ordinary elements with no file header, so
                        // parsing restarts at offset 0 and adds to the same list.
                        ReadElements(inflated, 0, inflated.Length, variables);
                    }

                    // Compressed elements are not padded, so the next element follows right after
                    // the data.
                    position = dataStart + size;
                }
                else
                {
                    if (type == MiMatrix)
                    {
                        MatlabVariable variable = ReadMatrix(bytes, dataStart, dataStart + size);
                        if (variable != null)
                        {
                            variables.Add(variable);
                        }
                    }

                    // All other elements, including ones that are skipped, are padded to a
                    // multiple of 8 bytes.
                    position = dataStart + Padded(size);
                }
            }
        }

        /// <summary>
        /// The subelements are read in a fixed order: array flags, dimensions, name, real part,
        /// then an optional imaginary part. The end offset is used only to check whether an
        /// imaginary part is present.
        /// </summary>
        private static MatlabVariable ReadMatrix(byte[] bytes, int position, int end)
        {
            int type, size, dataStart;

            ReadTag(bytes, position, out type, out size, out dataStart);
            // The low byte of the flags word is the array class.
            int flags = BitConverter.ToInt32(bytes, dataStart);
            int matrixClass = flags & 0xFF;
            bool complex = (flags & ComplexFlag) != 0;
            position = Next(dataStart, size, position);
            if (matrixClass < MxDoubleClass || matrixClass > 15)
            {
                // Cell, structure, object, character or sparse arrays.
                return null;
            }

            ReadTag(bytes, position, out type, out size, out dataStart);
            int[] dimensions = ToDoubles(bytes, dataStart, size, type).Select(x => (int)x).ToArray();
            position = Next(dataStart, size, position);

            ReadTag(bytes, position, out type, out size, out dataStart);
            // A name of up to four characters comes as a small element; ReadTag handles both
            // forms.
            string name = Encoding.ASCII.GetString(bytes, dataStart, size);
            position = Next(dataStart, size, position);

            ReadTag(bytes, position, out type, out size, out dataStart);
            double[] real = ToDoubles(bytes, dataStart, size, type);
            position = Next(dataStart, size, position);

            double[] imaginary = null;
            if (complex && position < end)
            {
                ReadTag(bytes, position, out type, out size, out dataStart);
                imaginary = ToDoubles(bytes, dataStart, size, type);
            }

            // Only the first dimension is kept, and columns are derived from the value count. For
            // example, a 3×4×2 array has 24 values and becomes 3 rows and 8 columns. With zero
            // rows, columns is also 0.
            int rows = dimensions.Length > 0 ? dimensions[0] : real.Length;
            int columns = rows > 0 ? real.Length / rows : 0;
            return new MatlabVariable(name, rows, columns, real, imaginary);
        }

        private static void ReadTag(byte[] bytes, int position, out int type, out int size, out int dataStart)
        {
            // A nonzero upper half of the first word marks the small form. For example, 0x00030001
            // means type 1, size 3, with the data in the next four bytes.
            int tag = BitConverter.ToInt32(bytes, position);
            if ((tag >> 16) != 0)
            {
                // Small data element: size and type in one word, the data in the next four bytes.
                type = tag & 0xFFFF;
                size = (tag >> 16) & 0xFFFF;
                dataStart = position + 4;
            }
            else
            {
                type = tag;
                size = BitConverter.ToInt32(bytes, position + 4);
                dataStart = position + 8;
            }
        }

        private static int Next(int dataStart, int size, int position)
        {
            // A small element always takes 8 bytes. Otherwise the size is 8 for the tag plus the
            // padded data; for example, size 12 at position 0 gives 8 + 16 = 24.
            return dataStart == position + 4 ? position + 8 : dataStart + Padded(size);
        }

        private static int Padded(int size)
        {
            // This rounds up to a multiple of 8, so 13 becomes 16, 16 stays 16 and 0 stays 0.
            return (size + 7) & ~7;
        }

        /// <summary>
        /// The size is in bytes, and the count of values is the size divided by the width of the
        /// type; any remaining bytes are ignored. BitConverter uses the machine byte order.
        /// </summary>
        private static double[] ToDoubles(byte[] bytes, int start, int size, int type)
        {
            switch (type)
            {
                case MiInt8:
                    // The cast to sbyte keeps the sign, so 0xFF reads as -1.
                    return Enumerable.Range(0, size).Select(i => (double)(sbyte)bytes[start + i]).ToArray();
                case MiUInt8:
                    return Enumerable.Range(0, size).Select(i => (double)bytes[start + i]).ToArray();
                case MiInt16:
                    return Enumerable.Range(0, size / 2).Select(i => (double)BitConverter.ToInt16(bytes, start + 2 * i)).ToArray();
                case MiUInt16:
                    return Enumerable.Range(0, size / 2).Select(i => (double)BitConverter.ToUInt16(bytes, start + 2 * i)).ToArray();
                case MiInt32:
                    return Enumerable.Range(0, size / 4).Select(i => (double)BitConverter.ToInt32(bytes, start + 4 * i)).ToArray();
                case MiUInt32:
                    return Enumerable.Range(0, size / 4).Select(i => (double)BitConverter.ToUInt32(bytes, start + 4 * i)).ToArray();
                case MiSingle:
                    return Enumerable.Range(0, size / 4).Select(i => (double)BitConverter.ToSingle(bytes, start + 4 * i)).ToArray();
                case MiDouble:
                    return Enumerable.Range(0, size / 8).Select(i => BitConverter.ToDouble(bytes, start + 8 * i)).ToArray();
                case MiInt64:
                    return Enumerable.Range(0, size / 8).Select(i => (double)BitConverter.ToInt64(bytes, start + 8 * i)).ToArray();
                case MiUInt64:
                    return Enumerable.Range(0, size / 8).Select(i => (double)BitConverter.ToUInt64(bytes, start + 8 * i)).ToArray();
                default:
                    throw new InvalidFileException("Unknown data type " + type + " in the MATLAB file.");
            }
        }

        /// <summary>
        /// The matrix size counts all bytes after the matrix tag. The flags subelement takes 16,
        /// the dimensions 16, the name tag 8 plus the padded name, the real tag 8 plus the data,
        /// and the imaginary part, if any, another 8 plus data. For example, the name "data" with
        /// 100 reals gives 16 + 16 + 8 + 8 + 8 + 800 = 856.
        /// </summary>
        private static void WriteMatrix(BinaryWriter writer, MatlabVariable variable)
        {
            byte[] name = Encoding.ASCII.GetBytes(variable.Name);
            bool complex = variable.Imaginary != null;
            int size = 16 + 16 + 8 + Padded(name.Length) + 8 + variable.Real.Length * 8;
            if (complex)
            {
                size += 8 + variable.Imaginary.Length * 8;
            }

            writer.Write(MiMatrix);
            writer.Write(size);

            writer.Write(MiUInt32);
            writer.Write(8);
            // After the flags word comes a zero word, which fills the 8-byte flags subelement.
            writer.Write(MxDoubleClass | (complex ? ComplexFlag : 0));
            writer.Write(0);

            writer.Write(MiInt32);
            writer.Write(8);
            writer.Write(variable.Rows);
            writer.Write(variable.Columns);

            // The name always gets a full 8-byte tag, even when it is four characters or shorter,
            // and it is padded with zero bytes.
            writer.Write(MiInt8);
            writer.Write(name.Length);
            writer.Write(name);
            writer.Write(new byte[Padded(name.Length) - name.Length]);

            WriteDoubles(writer, variable.Real);
            if (complex)
            {
                WriteDoubles(writer, variable.Imaginary);
            }
        }

        private static void WriteDoubles(BinaryWriter writer, double[] values)
        {
            // The data of doubles is always a multiple of 8 bytes, so it needs no padding.
            // BinaryWriter writes in little endian order, which matches the 'IM' mark.
            writer.Write(MiDouble);
            writer.Write(values.Length * 8);
            foreach (double value in values)
            {
                writer.Write(value);
            }
        }
    }

    /// <summary>
    /// A numeric variable of a MATLAB data file: its values column after column.
    /// </summary>
    internal class MatlabVariable
    {
        /// <summary>
        /// Real and Imaginary hold the values in column order. Imaginary is null for a real
        /// variable.
        /// </summary>
        public MatlabVariable(string name, int rows, int columns, double[] real, double[] imaginary)
        {
            this.Name = name;
            this.Rows = rows;
            this.Columns = columns;
            this.Real = real;
            this.Imaginary = imaginary;
        }

        public string Name { get; private set; }

        public int Rows { get; private set; }

        public int Columns { get; private set; }

        public double[] Real { get; private set; }

        public double[] Imaginary { get; private set; }
    }
}
