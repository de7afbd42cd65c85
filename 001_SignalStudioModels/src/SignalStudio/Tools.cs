namespace SignalStudio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Newtonsoft.Json;

    /// <summary>
    /// class for handy tool funtions,
    /// </summary>
    [Obfuscation(Exclude = true)]
    public sealed class Tools
    {
        /// <summary>
        /// Lock object for file writing.
        /// </summary>
        private static object syncObject = new object();

        /// <summary>
        /// Initializes a new instance of the Tools class.
        /// </summary>
        private Tools()
        {
        }

        /// <summary>
        /// Display the given value to the text writer
        /// </summary>
        /// <param name="value">value to display, could be a ICollection.</param>
        /// <param name="action"> action to perform to display</param>
        /// <param name="separator">separator to separate each item.</param>
        public static void DisplayValue(object value, Action<object> action, string separator)
        {
            // With no action nothing is written and no exception is raised.
            if (action == null)
            {
                return;
            }

            var collection = value as IEnumerable;
            if (collection != null)
            {
                // no displayed-order info.
                // could be 3-D array...
                var array = value as Array;
                // Arrays of rank 2 or more are laid out by DisplayInOrder with the natural order
                // {0, 1, ..., Rank - 1}. Rank-1 arrays and other sequences fall through to the
                // flat loop below.
                if ((array != null) && (array.Rank > 1))
                {
                    // for multidimensional arrays, we define [0,1,2,3....]
                    var order = new int[array.Rank];
                    for (int i = 0; i < order.Length; i++)
                    {
                        order[i] = i;
                    }

                    // Every index starts at zero, and DisplayInOrder sets each slot before reading
                    // the array.
                    int[] ix = new int[array.Rank];
                    Array.Clear(ix, 0, ix.Length);
                    DisplayInOrder(array, order, 0, ix, action);
                    return;
                }

                // Every item, including the last, is followed by the separator.
                foreach (var item in collection)
                {
                    action(item);
                    action(separator);
                }

                // Arrays of primitive elements end after the last separator, without a newline.
                // Any other sequence, including a jagged array, gets a closing newline. This is
                // why the bit lists DisplayOneBin prints for several values run on one line.
                if ((array == null) || (!array.GetType().GetElementType().IsPrimitive))
                {
                    action("\n");
                }
            }
            else
            {
                // Anything that is not a sequence is passed to the action whole, so a writer
                // formats it with ToString.
                action(value);
            }
        }

        /// <summary>
        /// Display a array Ordered by order parameter.
        /// </summary>
        /// <param name="value">value to display, supposed as ICollection</param>
        /// <param name="action">action to perform to display</param>
        /// <param name="separator">separator to separate each item</param>
        /// <param name="order">The dimension order to be kept when increasing the array index..</param>
        public static void DisplayValue(object value, Action<object> action, string separator, int[] order)
        {
            if (action == null)
            {
                return;
            }

            // Unlike the overload without order, this one accepts only ICollection; a lazily
            // evaluated IEnumerable goes to the action as a single object.
            var collection = value as ICollection;
            if (collection != null)
            {
                // order is used only for arrays of rank 2 or more and is ignored otherwise. It
                // must hold dimension indices of this array.
                if (collection is Array && (collection as Array).Rank > 1)
                {
                    // multidimensional arrays - for ordering, we add extra parameter
                    int[] ix = new int[(collection as Array).Rank];
                    Array.Clear(ix, 0, ix.Length);
                    DisplayInOrder(collection as Array, order, 0, ix, action);
                    return;
                }

                foreach (var item in collection)
                {
                    action(item);
                    action(separator);
                }

                // This overload always ends a flat collection with a newline, even for arrays of
                // primitives.
                action("\n");
            }
            else
            {
                action(value);
            }
        }

        /// <summary>
        /// Display a multi-dimension array Ordered by order parameter, recursively calling..
        /// </summary>
        /// <param name="data">array to display.</param>
        /// <param name="order">This parameter indicate in which order to dump.multi-dimension. </param>
        /// <param name="current">current order info.</param>
        /// <param name="ix">index list. </param>
        /// <param name="deleDisplay">action to be performted.</param>
        private static void DisplayInOrder(Array data, int[] order, int current, int[] ix, Action<object> deleDisplay)
        {
            // recursive end condition - 1 dimension below
            if (current == order.Length - 2)
            {
                // Display always in row (since console/writer drivers Windows/Unix always perform line ending in row (CR/LF..))
                // we need to make the next line with additional LF/LF.
                // (WriteLine will only handled as "/r/n"--> "/n".)
                for (int i = 0; i < data.GetLength(order[current]); i++)
                {
                    // The last two entries of order give the row and column dimensions. Each row
                    // holds every index of order[current + 1] with all other indices fixed.
                    // DisplayValue ends each row with a newline because an ArrayList is not an
                    // Array. Example: a 2x3x4 array with order {0, 1, 2} prints two headers, each
                    // followed by 3 rows of 4 values.
                    ix[order[current]] = i;
                    var list = new ArrayList();
                    for (int j = 0; j < data.GetLength(order[current + 1]); j++)
                    {
                        ix[order[current + 1]] = j;
                        list.Add(data.GetValue(ix));
                    }

                    DisplayValue(list, deleDisplay, " ");
                }

                return;
            }

            // create title for sub-category: ex:"-------3-------" 
            var type = data.GetType().ToString();
            // order needs at least two entries, each a dimension index below data.Rank. ix is
            // indexed by the values in order, and the recursion only stops at the second to last
            // entry.
            int pos = 0;
            for (int i = 0; i < order[current] + 1; i++)
            {
                // This finds the comma after which this dimension's index belongs. For
                // System.Int32[,,] and order[current] = 1, two searches land on the second comma,
                // so the header reads System.Int32[,1,].
                pos = type.IndexOf(",", pos + 1, StringComparison.Ordinal);
            }

            if (pos < 0)
            {
                // The last dimension has no comma after it, so its index goes before the closing
                // bracket: System.Int32[,,] becomes System.Int32[,,2].
                pos = type.LastIndexOf(']');
            }

            for (int i = 0; i < data.GetLength(order[current]); i++)
            {
                string nameSegment = type.Insert(pos, i.ToString(CultureInfo.InvariantCulture));
                string name = string.Format(CultureInfo.InvariantCulture, "-------------- {0} --------------\n", nameSegment);
                DisplayValue(name, deleDisplay, "\r\n");

                // go to next dimension            
                ix[order[current]] = i;
                // ix keeps the indices set by outer levels. Each deeper call overwrites only the
                // dimensions later in order, so the row loop reads the combined index.
                DisplayInOrder(data, order, current + 1, ix, deleDisplay);
            }
        }

        /// <summary>
        /// Display a value to the console in writer mode.
        /// </summary>
        /// <param name="value">value to display, could be a ICollection.</param>
        public static void Display(object value)
        {
            Action<object> action = new Action<object>(Console.Write);
            DisplayValue(value, action, " ");
        }

        /// <summary>
        /// Display a value to the console in writer mode .
        /// </summary>
        /// <param name="value">value to display, could be a ICollection.</param>
        /// <param name="order">The order of displaying items when displaying a multi-dimension items.</param>
        public static void Display(object value, int[] order)
        {
            Action<object> action = new Action<object>(Console.Write);
            DisplayValue(value, action, " ", order);
        }

        /// <summary>
        /// Display the values of two ICollections in a writer.
        /// </summary>
        /// <param name="first">the first collection.</param>
        /// <param name="second">the second collection.</param>
        public static void Display(object first, object second)
        {
            // A length of 0 means as many pairs as both lists hold from index 0.
            Display(first, 0, second, 0, 0);
        }

        /// <summary>
        /// Display the values of two ICollections in a writer from first item.
        /// </summary>
        /// <param name="first">ICollection1.</param>
        /// <param name="firstIndex">start element to display in ICollection1.</param>
        /// <param name="second">ICollection2.</param>
        /// <param name="secondIndex">start element to display in ICollection2.</param>
        /// <param name="length">length to display.</param>
        public static void Display(object first, int firstIndex, object second, int secondIndex, int length)
        {
            var list1 = first as IList;
            var list2 = second as IList;
            if (list1 != null && list2 != null)
            {
                if (length <= 0)
                {
                    // A non-positive length shows every pair both lists still have from their
                    // start indices. Example: counts 10 and 7 with start indices 2 and 0 give
                    // Math.Min(8, 7) = 7 rows. An explicit length is not clamped, so it must fit
                    // both lists.
                    length = Math.Min(list1.Count - firstIndex, list2.Count - secondIndex);
                }

                for (int i = 0; i < length; i++)
                {
                    Console.WriteLine("{0}  \t{1}", list1[firstIndex + i], list2[secondIndex + i]);
                }

                return;
            }

            // If either value is not an IList, both are printed whole on a single row.
            Console.WriteLine("{0}  \t{1}", first, second);
        }

        /// <summary>
        /// Prints at most length items of a collection starting at index, clamped to the
        /// collection's end. Example: 10 items with index 8 and length 5 print items 8 and 9.
        /// </summary>
        public static void Display(object value, int index, int length)
        {
            Action<object> action = new Action<object>(Console.Write);
            var collection = value as ICollection;
            if (collection != null)
            {
                ArrayList list = new ArrayList(collection);
                ArrayList subList = new ArrayList(length);
                int last = Math.Min(index + length, list.Count);
                for (int i = index; i < last; i++)
                {
                    subList.Add(list[i]);
                }

                DisplayValue(subList, action, " ");
                return;
            }

            // A non-collection is printed whole, and the newline separator is not written for it.
            DisplayValue(value, action, "\n");
        }

        /// <summary>
        /// Display the given value to the console as binary number.
        /// </summary>
        /// <param name="value">value to display</param>
        /// <param name="n">Number of bits to display.</param>
        /// <param name="firstMsb">indicates whether the first element displayed is Most Significant Bit</param>
        public static void DisplayBin(object value, int n, bool firstMsb)
        {
            // Each element of a collection is shown with the same n and bit order.
            var collection = value as ICollection;
            if (collection != null)
            {
                foreach (var item in collection)
                {
                    DisplayOneBin(item, n, firstMsb);
                }

                return;
            }

            DisplayOneBin(value, n, firstMsb);
        }

        /// <summary>
        /// Display the given value in binary format in console.
        /// </summary>
        /// <param name="item">value to display</param>
        /// <param name="length">length need to display, 0 means all bits in value</param>
        /// <param name="firstMsb">indicates whether the first element displayed is Most Significant Bit</param>
        private static void DisplayOneBin(object item, int length, bool firstMsb)
        {
            // Reference types, including null and strings, are skipped silently. Of the value
            // types, only the integer types listed below are accepted; others such as long, sbyte
            // or char throw.
            if (item is ValueType)
            {
                ulong unsignedValue;
                if (item is byte)
                {
                    unsignedValue = (byte)item;
                }
                else if (item is short)
                {
                    // Signed values are sign-extended when widened: (short)-1 becomes all 64 bits
                    // set, so the low bits shown are still all ones.
                    unsignedValue = (ulong)((short)item);
                }
                else if (item is int)
                {
                    unsignedValue = (ulong)((int)item);
                }
                else if (item is ushort)
                {
                    unsignedValue = (ushort)item;
                }
                else if (item is uint)
                {
                    unsignedValue = (uint)item;
                }
                else if (item is ulong)
                {
                    unsignedValue = (ulong)item;
                }
                else
                {
                    string mes = string.Format(CultureInfo.InvariantCulture, "Invalid value type.");
                    throw new ArgumentException(mes, "item");
                }

                // binary  
                if (length == 0)
                {
                    // A length of 0 means every bit of the value's own size: 8 for byte, 16 for
                    // short and ushort, 32 for int and uint, and 64 for ulong.
                    length = Marshal.SizeOf(item) * 8;
                }

                byte[] bits = new byte[length];

                // little endian  
                if (firstMsb)
                {
                    int count = 0;

                    // MSB ...LSB
                    for (int i = bits.Length - 1; i >= 0; i--)
                    {
                        // Bit i of the value goes to position length - 1 - i. Example: byte 6 with
                        // length 8 gives 0 0 0 0 0 1 1 0.
                        bits[count++] = (byte)((unsignedValue >> i) & 0x1);
                    }
                }
                else
                {
                    int count = 0;

                    // LSB ... MSB
                    for (int i = 0; i < bits.Length; i++)
                    {
                        // Bit i goes to position i, so byte 6 with length 8 gives 0 1 1 0 0 0 0 0.
                        bits[count++] = (byte)((unsignedValue >> i) & 0x1);
                    }
                }

                // bits is a byte array, so it ends with a trailing space and no newline. The
                // values from one DisplayBin call therefore follow each other on the same line.
                Display(bits);
            }
        }

        /// <summary>
        /// Display the given value to the text writer, with new line terminate.
        /// </summary>
        /// <param name="value">value to display, could be a ICollection.</param>
        public static void DisplayLine(object value)
        {
            Action<object> action = new Action<object>(Console.Write);
            DisplayValue(value, action, "\n");
        }

        /// <summary>
        /// Display a byte array in Big-endian hexadecimal format(MSB first) to the console.
        /// </summary>
        /// <param name="data">the array to display.</param>
        public static void DisplayHex(object data)
        {
            DisplayHex(data, true);
        }

        /// <summary>
        /// Display a byte array in big-endian or little-endian hexadecimal format to the console.
        /// </summary>
        /// <param name="data">the array to display.</param>
        /// <param name="msbFirst">true: MSB/Big-endian; false: LSB/Little-endian</param>
        public static void DisplayHex(object data, bool msbFirst)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var array = data as Array;
            // An empty array, or a value that is not an array, prints nothing, not even a newline.
            if (array != null && array.Length > 0)
            {
                var first = array.GetValue(0);
                var firstArray = first as Array;
                // Arrays of arrays are printed one inner array after another.
                if (firstArray != null)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        DisplayHex(array.GetValue(i));
                    }

                    return;
                }

                // Marshal.SizeOf of the boxed first element gives the byte width of every element,
                // e.g. 4 for int.
                int sizeOne = Marshal.SizeOf(first);
                byte[] bytes = new byte[array.Length * sizeOne];
                // Buffer.BlockCopy copies raw memory, so the element type must be primitive. Each
                // element's bytes come out in the host's byte order.
                Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
                if (msbFirst)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        // Reversing each element's bytes turns little-endian memory into most
                        // significant byte first. Example: int 0x01020304 is copied as 04 03 02 01
                        // on a little-endian host and shown as 01 02 03 04.
                        Array.Reverse(bytes, i * sizeOne, sizeOne);
                    }
                }

                // bytes is declared byte[], so this resolves to the byte[] overload rather than
                // recursing into this one.
                DisplayHex(bytes);
            }
        }

        /// <summary>
        /// Display a byte array in hexadecimal format to the console.
        /// </summary>
        /// <param name="data">the array to display.</param>
        public static void DisplayHex(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            int index = 0;
            foreach (var item in data)
            {
                Console.Write("{0:X2} ", item);
                // index counts bytes within the current row of 16. An extra gap follows the 8th
                // byte and a line break follows the 16th.
                index = (index + 1) % 16;
                if (index == 8)
                {
                    Console.Write("  ");
                }

                if (index == 0)
                {
                    Console.WriteLine();
                }
            }

            // The final newline is always written. An empty array therefore prints a blank line,
            // and a length that is a multiple of 16 ends with an empty line.
            Console.WriteLine();
        }

        /// <summary>
        /// Print each public field in the style of "field value1 CRLF field value2 CRLF".
        /// </summary>
        /// <param name="value">value to display.</param>
        public static void PrintField(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Type type = value.GetType();
            // Only public instance fields are listed; static fields are not.
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                Console.Write(field.Name);
                Console.Write(" \t");
                object obValue = field.GetValue(value);
                if (obValue != null)
                {
                    Display(obValue);
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine("<undefined value>");
                }
            }

            Console.WriteLine();
            // Unlike fields, properties include non-public ones. Each getter is run, so a getter
            // that throws stops the listing.
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var property in properties)
            {
                // Indexers are skipped because GetValue is called with no index arguments.
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                Console.Write(property.Name);
                Console.Write(" \t");
                object obValue = property.GetValue(value, null);
                if (obValue != null)
                {
                    Display(obValue);
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine("<undefined value>");
                }
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Dump an object to a file.
        /// </summary>
        /// <param name="path">file path to dump. </param>
        /// <param name="value">value to dump.</param>
        public static void Dump(string path, object value)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            Dump(path, value, "\r\n");
        }

        /// <summary>
        /// Dump an object to a file and using specified separator to separate each element.
        /// </summary>
        /// <param name="path"> file path to dump. </param >
        /// <param name="value"> value to dump.</param>
        /// <param name="separator"> separator to separate each element.</param>
        public static void Dump(string path, object value, string separator)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // Make sure other programs can read the file at the same time. (e.g. open it in Notepad).
            CreateDirectory(Path.GetDirectoryName(path));
            // This replaces any existing file, and each element is followed by separator.
            using (StreamWriter writer = new StreamWriter(path))
            {
                Action<object> action = new Action<object>(writer.Write);
                DisplayValue(value, action, separator);
            }
        }

        /// <summary>
        /// Dump an object to a file.
        /// </summary>
        /// <param name="path">file path to dump.</param>
        /// <param name="value">value to dump</param>
        /// <param name="order">This parameter indicates in which order to dump.</param>
        public static void Dump(string path, object value, int[] order)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            Dump(path, value, order, " ");
        }

        /// <summary>
        /// Dump an object to a file.
        /// </summary>
        /// <param name="path">file path to dump.</param>
        /// <param name="value">value to dump.</param>
        /// <param name="order">This parameter indicates in which order to dump.</param>
        /// <param name="separator">separator to separate each element.</param>
        public static void Dump(string path, object value, int[] order, string separator)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // Make sure other programs can read the file at the same time. (e.g. open it in Notepad).
            CreateDirectory(Path.GetDirectoryName(path));
            // This replaces any existing file.
            using (StreamWriter writer = new StreamWriter(path))
            {
                Action<object> action = new Action<object>(writer.Write);
                DisplayValue(value, action, separator, order);
            }
        }

        /// <summary>
        /// Dump an object to a file in binary format.
        /// </summary>
        /// <param name="path">file path to dump.</param>
        /// <param name="data">collections should be bytes.</param>
        public static void DumpBin(string path, byte[] data)
        {
            WriteBytes(path, data);
        }

        /// <summary>
        /// Create the given directory, and also creates all directories and subdirectories that are in the path.
        /// </summary>
        /// <param name="directory">full directory name to be created.</param>
        public static void CreateDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            // Forward slashes are normalised so the backslash checks below also see them.
            directory = directory.Replace('/', Path.DirectorySeparatorChar);
            // A lone backslash or a bare drive such as C: needs no creating.
            if (directory == "\\" || directory.EndsWith(":", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Trailing backslashes are removed so that the last backslash found below
                // separates the final folder from its parent. Example: C:\a\b\ becomes C:\a\b,
                // with parent C:\a.
                string fullPath = Path.GetFullPath(directory).TrimEnd('\\');
                if (!Directory.Exists(fullPath))
                {
                    int index = fullPath.LastIndexOf('\\');
                    // A full path with no backslash after its first character is left alone.
                    if (index > 0)
                    {
                        string parent = fullPath.Substring(0, index); // "\" not included
                        if (!Directory.Exists(parent))
                        {
                            Directory.CreateDirectory(parent);
                        }

                        // ArgumentException, directory is "\"
                        // IOException, unable to create directory or file
                        // UnauthorizedAccessException - unauthorized access.
                        Directory.CreateDirectory(directory);
                    }
                }
            }
            catch (IOException)
            {
                // Only IOException is caught and traced; UnauthorizedAccessException and
                // ArgumentException still propagate.
                string mes = "Failed to create " + directory;
                Trace.WriteLine(mes);
            }
        }

        /// <summary>
        /// Write byte array to the specific file.
        /// </summary>
        /// <param name="path">the file name to be written.</param>
        /// <param name="value">values to be written.</param>
        public static void WriteBytes(string path, byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Make sure other programs can read the file at the same time. (e.g. open it in Notepad).
            CreateDirectory(Path.GetDirectoryName(path));
            // FileMode.Create truncates an existing file, and FileShare.Read lets other processes
            // read it while it is being written.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.Write(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Append the value to file.
        /// </summary>
        /// <param name="path">file path to append. </param>
        /// <param name="value">value to append.</param>
        public static void Append(string path, object value)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            Append(path, value, "\r\n");
        }

        /// <summary>
        /// Append the value to file.
        /// </summary>
        /// <param name="path">file path to append. </param>
        /// <param name="value">value to append.</param>
        /// <param name="separator">separator to separate each element.</param>
        public static void Append(string path, object value, string separator)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // This appends to the file and creates it if missing. Unlike Dump, it does not create
            // the folder, so the folder must already exist.
            using (StreamWriter writer = new StreamWriter(path, true))
            {
                Action<object> action = new Action<object>(writer.Write);
                DisplayValue(value, action, separator);
            }
        }

        /// <summary>
        /// Append the value to file.
        /// </summary>
        /// <param name="path">file path to append. </param>
        /// <param name="value">value to append.</param>
        /// <param name="order">This parameter indicate in which order to Append.</param>
        public static void Append(string path, object value, int[] order)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            Append(path, value, order, " ");
        }

        /// <summary>
        /// Append the value to file.
        /// </summary>
        /// <param name="path">file path to append. </param>
        /// <param name="value">value to append.</param>
        /// <param name="order">This parameter indicate in which order to Append.</param>
        /// <param name="separator">separator to separate each element.</param>
        public static void Append(string path, object value, int[] order, string separator)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // The folder must already exist here too.
            using (StreamWriter writer = new StreamWriter(path, true))
            {
                Action<object> action = new Action<object>(writer.Write);
                DisplayValue(value, action, separator, order);
            }
        }

        /// <summary>
        /// Append the value to file.
        /// </summary>
        /// <param name="path">file path to append.</param>
        /// <param name="data">data to be appended.</param>
        public static void AppendBytes(string path, byte[] data)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // FileMode.Append creates a missing file and writes at its end; the folder is not
            // created.
            BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Append, FileAccess.Write));
            using (writer)
            {
                writer.Write(data);
            }
        }

        /// <summary>
        /// Write files with data.
        /// </summary>
        /// <param name="path">file path to write. </param>
        /// <param name="data">data to be written.</param>
        public static void WriteFile(string path, object data)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // This overwrites any existing file and does not create the folder.
            using (StreamWriter writer = new StreamWriter(path))
            {
                // A string is not an ICollection, so it is written as one line. Each element of a
                // collection gets its own line.
                var collection = data as ICollection;
                if (collection != null)
                {
                    foreach (var item in collection)
                    {
                        writer.WriteLine(item);
                    }
                }
                else
                {
                    writer.WriteLine(data);
                }
            }
        }

        /// <summary>
        /// Read bytes from the file.
        /// </summary>
        /// <param name="path">file to read. </param>
        /// <param name="count">max bytes to read.</param>
        /// <returns>data read from the file.</returns>
        public static byte[] ReadBytes(string path, int count)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            if (count < 0)
            {
                throw new ArgumentException("count should not be less than zero.");
            }

            // A missing file throws here, unlike ReadBytes(path), which returns an empty array.
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // count caps the read, and the result is never longer than the file. Example: a
            // 100-byte file with count 10 returns 10 bytes, and count 0 returns an empty array.
            // The conversion cannot overflow because the minimum is at most count.
            int length = Convert.ToInt32(Math.Min(fileStream.Length, count));
            byte[] data;
            using (BinaryReader reader = new BinaryReader(fileStream))
            {
                data = reader.ReadBytes(length);
            }

            return data;
        }

        /// <summary>
        /// Read bytes from the file.
        /// </summary>
        /// <param name="path">the file to read. </param>
        /// <returns>byte array</returns>
        public static byte[] ReadBytes(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var data = new byte[0];
            // A missing file yields an empty array rather than an exception.
            if (File.Exists(path))
            {
                FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fileStream);
                int length = (int)fileStream.Length;
                using (reader)
                {
                    data = reader.ReadBytes(length);
                }
            }

            return data;
        }

        /// <summary>
        /// Read text lines from the specified file.
        /// </summary>
        /// <param name="path">the file to read.</param>
        /// <returns>text lines in string arrays.</returns>
        public static string[] ReadTextLines(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            string[] lineArray;
            using (StreamReader reader = new StreamReader(path))
            {
                List<string> list = new List<string>();
                string str;
                // ReadLine strips line endings, and a final line ending adds no empty entry. An
                // empty file gives an empty array.
                while ((str = reader.ReadLine()) != null)
                {
                    list.Add(str);
                }

                lineArray = new string[list.Count];
                list.CopyTo(lineArray, 0);
            }

            return lineArray;
        }

        /// <summary>
        /// Reads all text from a file.
        /// </summary>
        /// <param name="path">The file to read</param>
        /// <returns>Text.</returns>
        public static string ReadAllText(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            string result = string.Empty;
            // FileShare.ReadWrite lets this open a file that another process still has open for
            // writing.
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                StreamReader reader = new StreamReader(fs);
                result = reader.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Write all text to a file with the specified file path.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="text">The text wanted to save to the file.</param>
        public static void WriteAllText(string path, string text)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var name = Path.GetFileName(path);
            // A path ending in a separator names no file, so it is rejected.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentOutOfRangeException("path");
            }

            // The lock serialises writes within this process. The temp name uses only the file
            // name, so files with the same name in different folders map to the same temp file and
            // must not overlap.
            lock (syncObject)
            {
                try
                {
                    CreateDirectory(Path.GetDirectoryName(path));
                    // The temp name carries the process id, so two processes writing files with
                    // the same name use different temp files. Example: pid 42 writing C:\x\a.txt
                    // uses pid_42_a.txt under the temp folder.
                    var fullName = GetTempPath(string.Format("pid_{0}_{1}", Process.GetCurrentProcess().Id, name));
                    System.IO.File.WriteAllText(fullName, text);
                    // File.Delete does nothing when path does not exist, so the first write to a
                    // new file also succeeds.
                    System.IO.File.Delete(path);
                    System.IO.File.Move(fullName, path);
                }
                catch (IOException ex)
                {
                    // Only IOException is wrapped; UnauthorizedAccessException and others
                    // propagate unchanged.
                    string mes = "Failed to write the file.";
                    throw new IOException(mes, ex);
                }
            }
        }

        /// <summary>
        /// Appends the specified string to the file, creating the file if it does not already exist.
        /// </summary>
        /// <param name="path">The file to append the specified string to.</param>
        /// <param name="text">The string to append to the file.</param>
        public static void AppendAllText(string path, string text)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentOutOfRangeException("path");
            }

            // This shares the lock with WriteAllText, so an append cannot run while this process
            // is replacing a file.
            lock (syncObject)
            {
                try
                {
                    CreateDirectory(Path.GetDirectoryName(path));
                    System.IO.File.AppendAllText(path, text);
                }
                catch (IOException ex)
                {
                    string mes = "Failed to write the file.";
                    throw new IOException(mes, ex);
                }
            }
        }

        /// <summary>
        /// Delete given file or a whole directory.
        /// </summary>
        /// <param name="path">file or directory to be deleted.</param>
        public static void Delete(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            path = path.Replace('/', Path.DirectorySeparatorChar);
            try
            {
                if (File.Exists(path))
                {
                    // File.Delete fails on a read-only file, so the attribute is cleared first.
                    RemoveReadOnly(new FileInfo(path));
                    File.Delete(path);
                    return;
                }

                if (!Directory.Exists(path))
                {
                    return;
                }

                // A recursive Directory.Delete fails on read-only entries, so the whole tree is
                // cleared first.
                RemoveReadOnly(path);

                // it deletes all subdirectories and their contents recursively.
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                string mes = "Failed to delete " + path;
                Trace.WriteLine(mes);
            }
        }

        /// <summary>
        /// Remove the read-only attribute of the given file/directory recursively.
        /// </summary>
        /// <param name="path">file/directory path.</param>
        public static void RemoveReadOnly(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            path = path.Replace('/', Path.DirectorySeparatorChar);
            if (File.Exists(path))
            {
                RemoveReadOnly(new FileInfo(path));
                return;
            }

            if (!Directory.Exists(path))
            {
                return;
            }

            // read-only still existed in the directory
            RemoveReadOnly(new DirectoryInfo(path));
            // Each subfolder is handled by recursion, which clears the folder and then its
            // contents. Files directly in this folder are cleared afterwards.
            var directories = Directory.GetDirectories(path, "*.*");
            foreach (var directory in directories)
            {
                RemoveReadOnly(directory);
            }

            var files = Directory.GetFiles(path, "*.*");
            foreach (var file in files)
            {
                RemoveReadOnly(new FileInfo(file));
            }
        }

        /// <summary>
        /// Removes the read-only attribute from a file information instance.
        /// </summary>
        /// <param name="fileSystemInfo">The file information instance.</param>
        private static void RemoveReadOnly(FileSystemInfo fileSystemInfo)
        {
            // Only the ReadOnly flag is removed; other attributes are kept.
            if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
        }

        /// <summary>
        /// Get assembly directory.
        /// </summary>
        /// <param name="assembly">The assembly instance.</param>
        /// <returns>The specified directory.</returns>
        public static string GetAssemblyDirectory(Assembly assembly)
        {
            string str = @"file:\";
            string path = Path.GetDirectoryName(assembly.GetName().CodeBase);
            if (path.StartsWith(str, StringComparison.Ordinal))
            {
                path = path.Remove(0, str.Length);
            }

            return path;
        }

        /// <summary>
        /// Joins given shortName to TEMP (Environment variable + LocalApplication folder + Temp) directory.
        /// </summary>
        /// <param name="shortName">The short name.</param>
        /// <returns>The full path.</returns>
        public static string GetTempPath(string shortName)
        {
            if (shortName == null)
            {
                throw new ArgumentNullException("shortName");
            }

            string temp = Environment.GetEnvironmentVariable("TEMP");
            // An unset or empty TEMP falls back to LocalApplicationData\Temp. The folder is not
            // created here.
            if (string.IsNullOrEmpty(temp))
            {
                temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            }

            return Path.Combine(temp, shortName);
        }

        /// <summary>
        /// returns full path of a process.
        /// </summary>
        /// <param name="processId">process id.</param>
        /// <returns>Returns process's full path..</returns>
        public static string GetProcessPath(int processId)
        {
            // query process path from system.
            string query = string.Format(
                "SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE ProcessId = {0}",
                processId);
            using (var searcher = new ManagementObjectSearcher(query))
            {
                using (var results = searcher.Get())
                {
                    var processInfos = from managementObject in results.Cast<ManagementObject>()
                                       select new di<string, string>((string)managementObject["ExecutablePath"], (string)managementObject["CommandLine"]);
                    // Only the first match is used. No match returns string.Empty, while a match
                    // whose ExecutablePath is null returns null.
                    var p = processInfos.FirstOrDefault();
                    if (p != null)
                    {
                        return p.Path;
                    }
                }
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The executable path and the command line of a process.
    /// </summary>
    internal class di<TPath, TCommandLine>
    {
        public di(TPath path, TCommandLine commandLine)
        {
            this.Path = path;
            this.CommandLine = commandLine;
        }

        public TPath Path { get; private set; }

        public TCommandLine CommandLine { get; private set; }
    }
}
