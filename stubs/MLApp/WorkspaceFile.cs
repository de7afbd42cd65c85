// Stands in for the MATLAB automation server (COM "Matlab.Application", Interop.MLApp): the data file through which
// the stand-in moves values between .NET and the Octave workspace, and the conversion of those values to and from
// the shapes the automation server gives .NET (a scalar as a double, a matrix as double[,], a cell as object[,]).
namespace MLApp
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Writes and reads values in the format of signalstudio_mlapp.m: [kind rows cols] as int32, then the elements
    /// in column order (native byte order).
    /// </summary>
    internal static class WorkspaceFile
    {
        /// <summary>
        /// Moves values through a binary file in which each value is an int32 header of kind, rows
        /// and columns followed by its elements in column order, with cells nesting whole values.
        /// Write and WriteMatrix create the file from a .NET value, and Read and ReadMatrix turn it
        /// back into the shapes the automation server hands out. A 1x1 numeric value reads back as
        /// a bare scalar. A one-row char value reads back as a string, while a char value with more
        /// rows reads back as an object[rows,1] holding one string per row. A complex value is
        /// stored as its real block followed by its imaginary block, and only ReadMatrix accepts
        /// it. Null or Missing is written as an empty 0x0 double.
        /// </summary>
        private const int DoubleKind = 0;
        private const int ComplexKind = 1;
        private const int SingleKind = 2;
        private const int LogicalKind = 3;
        private const int CharKind = 4;
        private const int UInt8Kind = 5;
        private const int Int32Kind = 6;
        private const int CellKind = 7;

        /// <summary>
        /// Writes a .NET value: a scalar, a string, a one-dimensional array (a row) or a two-dimensional array.
        /// </summary>
        public static void Write(string path, object value)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                WriteValue(writer, value);
            }
        }

        /// <summary>
        /// Writes a real or complex matrix of doubles.
        /// </summary>
        public static void WriteMatrix(string path, Array pr, Array pi)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                var complex = pi != null && pi.Length > 0;
                WriteHeader(writer, complex ? ComplexKind : DoubleKind, pr);
                WriteElements(writer, pr, (w, x) => w.Write(Convert.ToDouble(x)));
                if (complex)
                {
                    WriteElements(writer, pi, (w, x) => w.Write(Convert.ToDouble(x)));
                }
            }
        }

        /// <summary>
        /// Reads a value as the automation server hands it to .NET.
        /// </summary>
        public static object Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                return ReadValue(reader);
            }
        }

        /// <summary>
        /// Reads a numeric value as a real and an imaginary matrix of doubles.
        /// </summary>
        public static void ReadMatrix(string path, out double[,] pr, out double[,] pi)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var kind = reader.ReadInt32();
                var rows = reader.ReadInt32();
                var cols = reader.ReadInt32();
                pr = new double[rows, cols];
                pi = new double[rows, cols];
                if (kind == CharKind || kind == CellKind)
                {
                    throw new InvalidCastException("The variable is not numeric.");
                }

                ReadElements(pr, () => ReadDouble(reader, kind));
                if (kind == ComplexKind)
                {
                    ReadElements(pi, () => reader.ReadDouble());
                }
            }
        }

        private static void WriteValue(BinaryWriter writer, object value)
        {
            if (value == null || value is System.Reflection.Missing)
            {
                writer.Write(DoubleKind);
                writer.Write(0);
                writer.Write(0);
            }
            else if (value is string)
            {
                var bytes = Encoding.UTF8.GetBytes((string)value);
                writer.Write(CharKind);
                writer.Write(bytes.Length == 0 ? 0 : 1);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else if (value is Array)
            {
                var array = (Array)value;
                var type = array.GetType().GetElementType();
                var kind = KindOf(type);
                WriteHeader(writer, kind, array);
                if (kind == CellKind)
                {
                    WriteElements(writer, array, WriteValue);
                }
                else
                {
                    WriteElements(writer, array, (w, x) => WriteScalar(w, kind, x));
                }
            }
            else
            {
                var kind = KindOf(value.GetType());
                writer.Write(kind);
                writer.Write(1);
                writer.Write(1);
                WriteScalar(writer, kind, value);
            }
        }

        private static int KindOf(Type type)
        {
            if (type == typeof(double))
            {
                return DoubleKind;
            }

            if (type == typeof(float))
            {
                return SingleKind;
            }

            if (type == typeof(bool))
            {
                return LogicalKind;
            }

            if (type == typeof(byte))
            {
                return UInt8Kind;
            }

            if (type == typeof(int))
            {
                return Int32Kind;
            }

            return type.IsPrimitive || type == typeof(decimal) ? DoubleKind : CellKind;
        }

        private static void WriteScalar(BinaryWriter writer, int kind, object value)
        {
            switch (kind)
            {
                case SingleKind:
                    writer.Write((float)value);
                    break;
                case LogicalKind:
                    writer.Write((byte)((bool)value ? 1 : 0));
                    break;
                case UInt8Kind:
                    writer.Write((byte)value);
                    break;
                case Int32Kind:
                    writer.Write((int)value);
                    break;
                default:
                    writer.Write(Convert.ToDouble(value));
                    break;
            }
        }

        private static void WriteHeader(BinaryWriter writer, int kind, Array array)
        {
            if (array.Rank > 2)
            {
                throw new ArgumentException("Only one- and two-dimensional arrays can be handed over.");
            }

            writer.Write(kind);
            writer.Write(array.Rank == 1 ? 1 : array.GetLength(0));
            writer.Write(array.Rank == 1 ? array.Length : array.GetLength(1));
        }

        private static void WriteElements(BinaryWriter writer, Array array, Action<BinaryWriter, object> write)
        {
            if (array.Rank == 1)
            {
                foreach (var item in array)
                {
                    write(writer, item);
                }

                return;
            }

            for (var j = 0; j < array.GetLength(1); j++)
            {
                for (var i = 0; i < array.GetLength(0); i++)
                {
                    write(writer, array.GetValue(i, j));
                }
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            var kind = reader.ReadInt32();
            var rows = reader.ReadInt32();
            var cols = reader.ReadInt32();
            switch (kind)
            {
                case CharKind:
                    var bytes = reader.ReadBytes(rows * cols);
                    if (rows <= 1)
                    {
                        return Encoding.UTF8.GetString(bytes);
                    }

                    var lines = new object[rows, 1];
                    for (var i = 0; i < rows; i++)
                    {
                        var line = new byte[cols];
                        for (var j = 0; j < cols; j++)
                        {
                            line[j] = bytes[(j * rows) + i];
                        }

                        lines[i, 0] = Encoding.UTF8.GetString(line);
                    }

                    return lines;
                case CellKind:
                    var cells = new object[rows, cols];
                    ReadElements(cells, () => ReadValue(reader));
                    return cells;
                case ComplexKind:
                    reader.ReadBytes(rows * cols * 16);
                    throw new InvalidCastException("A complex variable is read with GetFullMatrix.");
                case SingleKind:
                    return ReadMatrix(reader, rows, cols, r => r.ReadSingle());
                case LogicalKind:
                    return ReadMatrix(reader, rows, cols, r => r.ReadByte() != 0);
                case UInt8Kind:
                    return ReadMatrix(reader, rows, cols, r => r.ReadByte());
                case Int32Kind:
                    return ReadMatrix(reader, rows, cols, r => r.ReadInt32());
                default:
                    return ReadMatrix(reader, rows, cols, r => r.ReadDouble());
            }
        }

        private static object ReadMatrix<T>(BinaryReader reader, int rows, int cols, Func<BinaryReader, T> read)
        {
            if (rows == 1 && cols == 1)
            {
                return read(reader);
            }

            var matrix = new T[rows, cols];
            ReadElements(matrix, () => read(reader));
            return matrix;
        }

        private static void ReadElements<T>(T[,] matrix, Func<T> read)
        {
            for (var j = 0; j < matrix.GetLength(1); j++)
            {
                for (var i = 0; i < matrix.GetLength(0); i++)
                {
                    matrix[i, j] = read();
                }
            }
        }

        private static double ReadDouble(BinaryReader reader, int kind)
        {
            switch (kind)
            {
                case SingleKind:
                    return reader.ReadSingle();
                case LogicalKind:
                case UInt8Kind:
                    return reader.ReadByte();
                case Int32Kind:
                    return reader.ReadInt32();
                default:
                    return reader.ReadDouble();
            }
        }
    }
}
