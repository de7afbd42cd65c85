namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;

    /// <summary>
    ///StaticMethods class containing static methods
    /// </summary>
    public class StaticMethods
    {
        /// <summary>
        /// Table of the powers of ten representable as float.
        /// </summary>
        private static float[] powerTable = new float[]
        {
            1f, 10f, 100f, 1000f, 10000f, 100000f, 1e+06f, 1e+07f, 1e+08f, 1e+09f,
            1e+10f, 1e+11f, 1e+12f, 1e+13f, 1e+14f, 1e+15f, 1e+16f, 1e+17f, 1e+18f, 1e+19f,
            1e+20f, 1e+21f, 1e+22f, 1e+23f, 1e+24f, 1e+25f, 1e+26f, 1e+27f, 1e+28f, 1e+29f,
            1e+30f, 1e+31f, 1e+32f, 1e+33f, 1e+34f, 1e+35f, 1e+36f, 1e+37f, 1e+38f
        };

        /// <summary>
        /// Retrieves information about the current available memory.        
        /// </summary>
        /// <param name="lpBuffer">Contains information about the current state of both physical and virtual memory, including extended memory.</param>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        internal static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        /// <summary>
        /// Time log taking the milliseconds to execute the code.
        /// </summary>
        /// <param name="message">Message along with the time in milliseconds.</param>
        /// <param name="action">Code to be executed.</param>
        /// <returns>Elaped milliseconds.</returns>
        public static long Time(string message, Action action)
        {
            var st = Stopwatch.StartNew();
            action();

            st.Stop();
            string formattedMessage = message + "   " + st.ElapsedMilliseconds + " ms";
            // Prints only when no debugger is attached. The elapsed milliseconds are returned
            // either way.
            if (!Debugger.IsAttached)
            {
                Console.WriteLine(formattedMessage);
            }

            return st.ElapsedMilliseconds;
        }

        /// <summary>
        /// Compare the version of the application
        /// </summary>
        /// <param name="first">
        /// The first string
        /// </param>
        /// <param name="second">
        /// The second string
        /// </param>
        /// <param name="compareLetter">
        /// The compare Letter.
        /// </param>
        /// <returns>
        /// The compare version.
        /// </returns>
        public static int CompareVersion(string first, string second, bool compareLetter = false)
        {
            // A missing second version is tested first, so two empty versions give 1, not 0.
            if (string.IsNullOrEmpty(second))
            {
                return 1;
            }

            if (string.IsNullOrEmpty(first))
            {
                return -1;
            }

            // Only the first version loses a suffix after '-'. For example, "1.2-rc" becomes
            // "1.2". The second version keeps its suffix.
            int i = first.IndexOf('-');
            if (i >= 0)
            {
                first = first.Substring(0, i);
            }

            // Differing leading letters end the comparison with -1 before any numbers are read.
            if (compareLetter && char.IsLetter(first, 0) && char.IsLetter(second, 0) && first[0] != second[0])
            {
                return -1;
            }

            var numbersToCompare1 = first.Split('.');
            var numbersToCompare2 = second.Split('.');

            var i1 = numbersToCompare1.Select(x => x.ToInt32()).ToArray();
            var i2 = numbersToCompare2.Select(x => x.ToInt32()).ToArray();

            // Only the parts both versions have are compared, so "1.2" and "1.2.5" give 0.
            for (var i3 = 0; i3 < Math.Min(i1.Length, i2.Length); i3++)
            {
                if (i1[i3] < i2[i3])
                {
                    return -1;
                }

                if (i1[i3] > i2[i3])
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// MeasureSize class of static methods
        /// </summary>
        /// <typeparam name="T">
        /// Type
        /// </typeparam>
        /// <returns>
        /// The size.
        /// </returns>
        public static int MeasureSize<T>() where T : new()
        {
            // default(T) is non-null only for value types, so structs are measured as their
            // default value and classes through new T().
            var size = new MeasureSize<T>(() => default(T) != null ? default(T) : new T());
            return size.GetByteSize();
        }

        /// <summary>
        /// Field Accessor
        /// </summary>
        /// <param name="fieldInfo">
        /// The field Info.
        /// </param>
        /// <typeparam name="T">
        /// Type T
        /// </typeparam>
        /// <typeparam name="R">
        /// Type R
        /// </typeparam>
        /// <returns>
        /// Accessor for fields.
        /// </returns>
        public static Accessor<T, R> GetFieldAccessor<T, R>(FieldInfo fieldInfo)
        {
            // Both delegates are compiled here, so a field that cannot be read or written as R
            // fails now rather than on first use.
            var getter = BuildFieldGetter<T, R>(fieldInfo.DeclaringType, fieldInfo.Name);
            var setter = BuildFieldSetter<T, R>(fieldInfo.DeclaringType, fieldInfo.Name);

            var result = new Accessor<T, R>(getter, setter);
            return result;
        }

        /// <summary>
        /// Field Getter
        /// </summary>
        /// <param name="fieldInfo">
        /// The field Info.
        /// </param>
        /// <typeparam name="T">
        /// Type T
        /// </typeparam>
        /// <typeparam name="R">
        /// Type R
        /// </typeparam>
        /// <returns>
        /// The getter.
        /// </returns>
        public static Func<T, R> GetFieldGetter<T, R>(FieldInfo fieldInfo)
        {
            var getter = BuildFieldGetter<T, R>(fieldInfo.DeclaringType, fieldInfo.Name);
            return getter;
        }

        /// <summary>
        /// Get field getter
        /// </summary>
        /// <param name="fieldName">
        /// The field Name.
        /// </param>
        /// <typeparam name="T">
        /// Type T
        /// </typeparam>
        /// <typeparam name="TField">
        /// Type Field
        /// </typeparam>
        /// <returns>
        /// Inline function
        /// </returns>
        public static Func<T, TField> GetFieldGetter<T, TField>(string fieldName)
        {
            var getter = BuildFieldGetter<T, TField>(typeof(T), fieldName);
            return getter;
        }

        /// <summary>
        /// Build field getter
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="fieldName">
        /// The field Name.
        /// </param>
        /// <typeparam name="T">
        /// Type T
        /// </typeparam>
        /// <typeparam name="TField">
        /// Type Field
        /// </typeparam>
        /// <returns>
        /// Inline function
        /// </returns>
        /// <exception cref="ArgumentException">
        /// If type not found, throws exception.
        /// </exception>
        public static Func<T, TField> BuildFieldGetter<T, TField>(Type type, string fieldName)
        {
            var parameter = Expression.Parameter(typeof(T), "arg");
            MemberExpression member;

            // T may be the declaring type or a base of it. In the base case the argument is cast
            // to type first, which throws when the delegate is called with an object of another
            // type.
            if (typeof(T) == type)
            {
                member = Expression.Field(parameter, fieldName);
            }
            else if (typeof(T).IsAssignableFrom(type))
            {
                member = Expression.Field(Expression.Convert(parameter, type), fieldName);
            }
            else
            {
                throw new ArgumentException("type");
            }

            // Compiling an expression tree is costly, so keep the returned delegate instead of
            // building one per access.
            var lambda = Expression.Lambda(typeof(Func<T, TField>), member, parameter);
            var result = (Func<T, TField>)lambda.Compile();

            return result;
        }

        /// <summary>
        /// Get field setter.
        /// </summary>
        /// <param name="fieldInfo">
        /// The field Info.
        /// </param>
        /// <typeparam name="T">
        /// Type T.
        /// </typeparam>
        /// <typeparam name="TField">
        /// Type TField.
        /// </typeparam>
        /// <returns>
        /// Inline function.
        /// </returns>
        public static Action<T, TField> GetFieldSetter<T, TField>(FieldInfo fieldInfo)
        {
            var setter = BuildFieldSetter<T, TField>(fieldInfo.DeclaringType, fieldInfo.Name);
            return setter;
        }

        /// <summary>
        /// Get field setter.
        /// </summary>
        /// <param name="fieldName">
        /// The field Name.
        /// </param>
        /// <typeparam name="T">
        /// Type T.
        /// </typeparam>
        /// <typeparam name="TField">
        /// Type TField.
        /// </typeparam>
        /// <returns>
        /// Inline function.
        /// </returns>
        public static Action<T, TField> GetFieldSetter<T, TField>(string fieldName)
        {
            var setter = BuildFieldSetter<T, TField>(typeof(T), fieldName);
            return setter;
        }

        /// <summary>
        /// Build field setter.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="fieldName">
        /// The field Name.
        /// </param>
        /// <typeparam name="T">
        /// Type T.
        /// </typeparam>
        /// <typeparam name="TField">
        /// Type TField.
        /// </typeparam>
        /// <returns>
        /// Inline function.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Throws exception.
        /// </exception>
        public static Action<T, TField> BuildFieldSetter<T, TField>(Type type, string fieldName)
        {
            var x = Expression.Parameter(typeof(T), "x");
            var value = Expression.Parameter(typeof(TField), "value");

            MemberExpression member;
            if (typeof(T) == type)
            {
                member = Expression.Field(x, fieldName);
            }
            else if (typeof(T).IsAssignableFrom(type))
            {
                member = Expression.Field(Expression.Convert(x, type), fieldName);
            }
            else
            {
                throw new ArgumentException("type");
            }

            Expression body = value;
            // The field is looked up as an instance field on type itself. When its type differs
            // from TField, the value is converted inside the expression, and that conversion must
            // exist or building throws.
            FieldInfo fieldInfo = type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo.FieldType != typeof(TField))
            {
                body = Expression.Convert(value, fieldInfo.FieldType);
            }

            var setterLambda = Expression.Lambda(typeof(Action<T, TField>), Expression.Assign(member, body), x, value);
            var result = (Action<T, TField>)setterLambda.Compile();
            return result;
        }

        /// <summary>
        /// Delete a file and the directory if no more files in it.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        public static void DeleteTemp(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            File.Delete(path);

            // The directory is removed only if it is empty once the file is gone. Any other entry
            // keeps it.
            string directory = Path.GetDirectoryName(path);
            var entries = Directory.GetFileSystemEntries(directory);
            if (entries.Length == 0)
            {
                Directory.Delete(directory);
            }
        }

        /// <summary>
        /// Delete a file or a folder.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        public static void Delete(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            path = path.Replace('/', Path.DirectorySeparatorChar);
            // Failures are only traced and never rethrown, so callers cannot tell whether the path
            // is gone.
            try
            {
                if (File.Exists(path))
                {
                    // Read-only flags are cleared first, because deleting a read-only file fails
                    // with UnauthorizedAccessException.
                    RemoveReadOnly(new FileInfo(path));
                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    RemoveReadOnly(path);
                    Directory.Delete(path, true);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.WriteLine(ex.Message);
            }
            catch (IOException ex)
            {
                Trace.WriteLine("Failed to delete " + path + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Remove the read only flags from a file or a directory.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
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

            // The directory's own flag is cleared, then each subdirectory is handled recursively,
            // then the files at this level.
            RemoveReadOnly(new DirectoryInfo(path));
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
        /// Removes the read only.
        /// </summary>
        /// <param name="fileSystemInfo">
        /// The file system info.
        /// </param>
        private static void RemoveReadOnly(FileSystemInfo fileSystemInfo)
        {
            const FileAttributes AttributesToRemove = FileAttributes.ReadOnly;
            // Only ReadOnly is cleared. Hidden, System and other attributes are kept.
            if ((fileSystemInfo.Attributes & AttributesToRemove) == AttributesToRemove)
            {
                fileSystemInfo.Attributes = fileSystemInfo.Attributes & ~AttributesToRemove;
            }
        }

        /// <summary>
        /// Hold available physical memory.
        /// </summary>
        /// <returns>
        /// The Available physical memory.
        /// </returns>
        public static long AvailablePhysicalMemory()
        {
            MEMORYSTATUS buf = default(MEMORYSTATUS);
            // The Win32 call fills the struct in place. dwAvailPhys is the free physical memory in
            // bytes.
            GlobalMemoryStatus(ref buf);
            return Convert.ToInt64(buf.dwAvailPhys);
        }

        /// <summary>
        /// Get temporary path from a file.
        /// </summary>
        /// <param name="shortName">
        /// The short Name.
        /// </param>
        /// <returns>
        /// string value
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Empty string
        /// </exception>
        public static string GetTempPath(string shortName)
        {
            if (shortName == null)
            {
                throw new ArgumentNullException("shortName");
            }

            // Uses TEMP when it is set, and otherwise a Temp folder under local application data.
            // Nothing is created or checked for existence.
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            if (string.IsNullOrEmpty(tempPath))
            {
                tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            }

            return Path.Combine(tempPath, shortName);
        }

        /// <summary>
        /// This method will create the directory from the desired file path. If the file exists then skips.
        /// </summary>
        /// <param name="directory">
        /// The directory to create.
        /// </param>
        public static void CreateDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            directory = directory.Replace('/', Path.DirectorySeparatorChar);
            // A bare "\" or a drive such as "C:" is a root that needs no creating.
            if (directory == "\\" || directory.EndsWith(":", StringComparison.Ordinal))
            {
                return;
            }

            // Only IOException is traced. Access errors and bad paths still reach the caller.
            try
            {
                // Trailing separators are trimmed so the parent is found. For example, "C:\a\b\"
                // gives the parent "C:\a".
                string path = Path.GetFullPath(directory).TrimEnd('\\');
                if (Directory.Exists(path))
                {
                    return;
                }

                int index = path.LastIndexOf('\\');
                if (index > 0)
                {
                    string parent = path.Substring(0, index);
                    if (!Directory.Exists(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // The given, possibly relative, path is created. It names the same place as
                    // the resolved one.
                    Directory.CreateDirectory(directory);
                }
            }
            catch (IOException)
            {
                Trace.WriteLine("Failed to create " + directory);
            }
        }

        /// <summary>
        /// Updates the system culture
        /// </summary>
        public static void UpdateCulture()
        {
            // Only the current thread changes. If it is already invariant or en-US, the UI culture
            // is also left alone.
            if (Thread.CurrentThread.CurrentCulture == CultureInfo.InvariantCulture || Thread.CurrentThread.CurrentCulture.Name == "en-US")
            {
                return;
            }

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        }

        /// <summary>
        /// Get the assembly name from a established assebly.
        /// </summary>
        /// <param name="assembly">
        /// Assembly to consider.
        /// </param>
        /// <returns>
        /// name of an existing assembly.
        /// </returns>
        public static string GetAssemblyName(Assembly assembly)
        {
            // Keeps the text before the first comma of the full name. For example, "Lib,
            // Culture=neutral" gives "Lib".
            return assembly.FullName.Remove(assembly.FullName.IndexOf(','));
        }

        /// <summary>
        /// Get the name of the executing assembly.
        /// </summary>
        /// <returns>
        /// Name of the executing assembly.
        /// </returns>
        public static string GetExecutingAssemblyName()
        {
            return GetAssemblyName(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Get the name of a method.
        /// </summary>
        /// <param name="property">
        /// The property.
        /// </param>
        /// <typeparam name="TProperty">
        /// Generic type
        /// </typeparam>
        /// <returns>
        /// Member's name.
        /// </returns>
        public static string GetPropertyName<TProperty>(Expression<Func<TProperty>> property)
        {
            return GetMemberInfo(property).Name;
        }

        /// <summary>
        /// Get the name of a method, but in this case it has two types of input.
        /// </summary>
        /// <param name="property">
        /// The property.
        /// </param>
        /// <typeparam name="TTarget">
        /// First Generic Type.
        /// </typeparam>
        /// <typeparam name="TProperty">
        /// Second Generic Type.
        /// </typeparam>
        /// <returns>
        /// The name of the property.
        /// </returns>
        public static string GetPropertyName<TTarget, TProperty>(Expression<Func<TTarget, TProperty>> property)
        {
            return GetMemberInfo(property).Name;
        }

        /// <summary>
        /// Returns information about an expression tree node.
        /// </summary>
        /// <param name="expression">
        /// The expression.
        /// </param>
        /// <returns>
        /// Wether member info of the expression type.
        /// </returns>
        public static MemberInfo GetMemberInfo(Expression expression)
        {
            LambdaExpression lambda = (LambdaExpression)expression;

            MemberExpression memberExpression;
            // A value-type member in an object-returning lambda comes wrapped in a Convert node,
            // so that layer is removed first. A body that is not a member access throws
            // InvalidCastException.
            if (lambda.Body is UnaryExpression)
            {
                UnaryExpression unaryExpression = (UnaryExpression)lambda.Body;
                memberExpression = (MemberExpression)unaryExpression.Operand;
            }
            else
            {
                memberExpression = (MemberExpression)lambda.Body;
            }

            return memberExpression.Member;
        }

        /// <summary>
        /// Return the directory of an assembly.
        /// </summary>
        /// <param name="assembly">
        /// Assembly to know it's directory.
        /// </param>
        /// <returns>
        /// the directory location of that assembly.
        /// </returns>
        public static string GetAssemblyDirectory(Assembly assembly)
        {
            string filePrefix = @"file:\";
            string directory = assembly.GetName().CodeBase;
            string prefix2 = "file:///";
            if (directory != null && directory.StartsWith(prefix2, StringComparison.Ordinal))
            {
                directory = directory.Substring(prefix2.Length);
            }

            // GetDirectoryName turns any remaining "file:/" into "file:\", which is removed next.
            directory = Path.GetDirectoryName(directory);
            if (directory.StartsWith(filePrefix, StringComparison.Ordinal))
            {
                directory = directory.Remove(0, filePrefix.Length);
            }

            return directory;
        }

        /// <summary>
        /// Find files paths, provided a path and a specific filename with extension.
        /// </summary>
        /// <param name="directory">
        /// The directory to search in, including its subdirectories.
        /// </param>
        /// <param name="searchPattern">
        /// The specific filename with extension, ex: Settings.json.
        /// </param>
        /// <returns>
        /// List of files found in the directory and its subdirectories.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static IList<string> FindFiles(string directory, string searchPattern)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            if (searchPattern == null)
            {
                throw new ArgumentNullException("searchPattern");
            }

            var result = new List<string>();
            // The callback runs for the root and then every subdirectory, depth first. Folders
            // that deny listing their files add nothing and do not stop the search.
            TraverseDirectory(
                directory,
                result,
                (dir, currentList) =>
                {
                    if (!Directory.Exists(dir))
                    {
                        return;
                    }

                    string[] files = null;
                    try
                    {
                        files = Directory.GetFiles(dir, searchPattern);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // move on
                    }

                    if (files != null)
                    {
                        foreach (string s in files)
                        {
                            currentList.Add(s);
                        }
                    }
                });

            return result;
        }

        /// <summary>
        /// Find file names, provided a path and a specific filename with extension.
        /// </summary>
        /// <param name="currentDirectory">
        /// The directory to start the search from.
        /// </param>
        /// <param name="name">
        /// The specific filename with extension, ex: Repo.Version/TensorFlowWrapper.dll
        /// </param>
        /// <param name="up">
        /// Check if the method was called outside the recursion
        /// </param>
        /// <returns>
        /// The path where the file is located, or null if it was not found.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Throws exception.
        /// </exception>
        public static string FindFile(string currentDirectory, string name, bool up)
        {
            if (!Directory.Exists(currentDirectory))
            {
                throw new ArgumentOutOfRangeException("currentDirectory");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // An exact relative path under currentDirectory wins. Otherwise the directory part is
            // searched for, upwards when up is true, and the file is checked in the first match.
            string fileName = Path.Combine(currentDirectory, name);
            if (File.Exists(fileName))
            {
                return fileName;
            }

            // Only backslashes split the name, so "a/b.dll" stays a single part.
            name = name.Trim('\\');
            var directories = name.Split('\\');
            if (directories.Length > 1)
            {
                var restOfDirectories = Function.SubArray(directories, 0, directories.Length - 1) as string[];
                string restName = string.Join("\\", restOfDirectories);
                string matchingDirectory = FindDirectory(currentDirectory, restName, up);
                if (matchingDirectory != null)
                {
                    // The last part of the name is taken as the file name.
                    string restFileName = Path.Combine(matchingDirectory, directories[directories.Length - 1]);
                    if (File.Exists(restFileName))
                    {
                        return restFileName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get all the directories from an existing directory.
        /// </summary>
        /// <param name="directory">
        /// The path.
        /// </param>
        /// <param name="list">
        /// Non editable list of strings.
        /// </param>
        /// <param name="action">
        /// Action to be executed.
        /// </param>
        /// <typeparam name="T">
        /// Something to store in the list.
        /// </typeparam>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static void TraverseDirectory<T>(
            string directory,
            IList<T> list,
            Action<string, IList<T>> action)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // The action runs before the existence check, so it also receives directories that do
            // not exist and has to cope with them.
            action(directory, list);

            if (Directory.Exists(directory))
            {
                string[] directories = null;
                try
                {
                    directories = Directory.GetDirectories(directory);
                }
                catch (UnauthorizedAccessException)
                {
                    // move on
                }

                if (directories != null)
                {
                    foreach (var dir in directories)
                    {
                        TraverseDirectory(dir, list, action);
                    }
                }
            }
        }

        /// <summary>
        /// Find directory based on name.
        /// </summary>
        /// <param name="currentDirectory">
        /// The current directory.
        /// </param>
        /// <param name="name">
        /// Name of the directory to find.
        /// </param>
        /// <param name="up">
        /// Check if the method was called outside the recursion
        /// </param>
        /// <returns>
        /// Path to that particular directory.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Throws exception.
        /// </exception>
        public static string FindDirectory(string currentDirectory, string name, bool up)
        {
            if (!Directory.Exists(currentDirectory))
            {
                throw new ArgumentOutOfRangeException("currentDirectory");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            name = name.Trim('\\');
            var directories = name.Split('\\');
            var subDirs = Directory.GetDirectories(currentDirectory).Select(s => Path.GetFullPath(s));
            foreach (var subDir in subDirs)
            {
                // Matching is by case-insensitive suffix of the full path, so "b" also matches a
                // folder named "ab".
                if (subDir.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return subDir;
                }

                // For a multi-part name, a child matching the first part is searched for the
                // remaining parts, and that inner search never climbs upwards.
                if (directories.Length > 1 && subDir.EndsWith(directories[0], StringComparison.OrdinalIgnoreCase))
                {
                    var restOfDirectories = Function.SubArray(directories, 1, directories.Length - 1) as string[];
                    string restName = string.Join("\\", restOfDirectories);
                    string restDirectory = Path.Combine(currentDirectory, directories[0]);
                    if (Directory.Exists(restDirectory))
                    {
                        string matchingSubDir = FindDirectory(restDirectory, restName, false);
                        if (matchingSubDir != null)
                        {
                            return matchingSubDir;
                        }
                    }
                }
            }

            // With up, the same search repeats from the parent until a path ending in ':' or one
            // with no parent. Without up, it descends into each child instead.
            if (up)
            {
                if (currentDirectory.EndsWith(":", StringComparison.Ordinal))
                {
                    return null;
                }

                string parentPath = Path.GetFullPath(currentDirectory).TrimEnd('\\');
                int index = parentPath.LastIndexOf('\\');
                if (index > 0)
                {
                    string parentDir = parentPath.Substring(0, index);
                    if (Directory.Exists(parentDir))
                    {
                        return FindDirectory(parentDir, name, up);
                    }
                }
            }
            else
            {
                foreach (var subDir in subDirs)
                {
                    if (Directory.Exists(subDir))
                    {
                        string matchingSubDir = FindDirectory(subDir, name, up);
                        if (matchingSubDir != null)
                        {
                            return matchingSubDir;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// PAPR detector between two equalized complex signals
        /// </summary>
        /// <param name="sigV">
        /// The signal.
        /// </param>
        /// <param name="papr">
        /// Peak-to-Average ratio.
        /// </param>
        /// <param name="average">
        /// Average of PAPR.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static void CalculatePAPR(Complex[] sigV, out double papr, out double average)
        {
            if (sigV == null)
            {
                throw new ArgumentNullException();
            }

            papr = 0;
            average = 0;
            int length = sigV.Length;
            int num = 0;
            double mag = 0, mean = 0, max = 0;
            for (int i = 0; i < length; i++)
            {
                mag = (sigV[i].Real * sigV[i].Real) + (sigV[i].Imaginary * sigV[i].Imaginary);
                // Zero samples are left out of both the sum and the count, so gaps do not lower
                // the average.
                if (mag != 0)
                {
                    num++;
                    mean += mag;
                    if (mag > max)
                    {
                        max = mag;
                    }
                }
            }

            // Empty or all-zero input leaves both outputs at 0.
            if (num != 0)
            {
                average = mean / num;
                papr = max / average;
                // Peak power over mean power in dB. For example, a peak of 4 and a mean of 1 give
                // about 6.02 dB.
                papr = 10 * Math.Log10(papr);
                // The mean power becomes 30 + 10*log10(mean / 100). For example, a mean of 1 gives
                // 10.
                average = 30 + (10 * Math.Log10(average / 100));
            }
        }

        /// <summary>
        /// Computes PAPR value of a complex input signal.
        /// </summary>
        /// <param name="inputV">
        /// Input signal
        /// </param>
        /// <param name="rfblankingMarker">
        /// RF blanking marker. If null, no RF blanking.
        /// </param>
        /// <param name="papr">
        /// Computed PAPR value.
        /// </param>
        /// <param name="average">
        /// Average value of PAPR, depending on RF blanking marker.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Computed PAPR value is null
        /// </exception>
        public static void CalculatePAPR(Complex[] inputV, byte[] rfblankingMarker, out double papr, out double average)
        {
            if (inputV == null)
            {
                throw new NullReferenceException();
            }

            if (rfblankingMarker != null && inputV.Length != rfblankingMarker.Length)
            {
                throw new Exception("Input and marker should have equal length!");
            }

            double maxValue = 0, meanValue = 0, magnitude = 0;
            int numOfSamples = 0;
            // -1 means no result. Both stay -1 when no sample is selected, and papr stays -1 when
            // the mean power is 0.
            average = -1;
            papr = -1;
            if (rfblankingMarker != null)
            {
                for (int i = 0; i < inputV.Length; i++)
                {
                    // Only samples whose marker byte is non-zero are used. Zero-valued samples do
                    // count here, unlike the overload above.
                    if (rfblankingMarker[i] > 0)
                    {
                        magnitude = (inputV[i].Real * inputV[i].Real) + (inputV[i].Imaginary * inputV[i].Imaginary);
                        numOfSamples++;
                        meanValue += magnitude;
                        if (maxValue < magnitude)
                        {
                            maxValue = magnitude;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < inputV.Length; i++)
                {
                    magnitude = (inputV[i].Real * inputV[i].Real) + (inputV[i].Imaginary * inputV[i].Imaginary);
                    numOfSamples++;
                    meanValue += magnitude;
                    if (maxValue < magnitude)
                    {
                        maxValue = magnitude;
                    }
                }
            }

            if (numOfSamples != 0)
            {
                // Here average is the linear mean power, not the dB value of the overload above.
                average = meanValue / numOfSamples;
                if (average != 0)
                {
                    papr = 10 * Math.Log10(maxValue / average);
                }
            }
        }

        /// <summary>
        /// Calculates the gain. Used in calibration.
        /// </summary>
        /// <param name="outputSig">
        /// The output signal.
        /// </param>
        /// <param name="inputSig">
        /// The input signal.
        /// </param>
        /// <param name="powerBackoff">
        /// The indication of power calibration.
        /// </param>
        /// <param name="Threshold">
        /// The threshold parameter.
        /// </param>
        /// <returns>
        /// The calculated gain.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The parameters cannot be null.
        /// </exception>
        public static double PowerAlignment(Complex[] inputSig, Complex[] outputSig, bool powerBackoff, double Threshold)
        {
            if (inputSig == null || outputSig == null)
            {
                throw new ArgumentNullException();
            }

            // Only the overlapping length is compared.
            int CalLength = outputSig.Length < inputSig.Length ? outputSig.Length : inputSig.Length;
            double gain = 0,
                maxPowerIn = 0,
                maxPowerOut = 0,
                inPower = 0,
                outPower = 0,
                temp_inPower = 0,
                temp_outPower = 0;
            int counter = 0;
            for (int i = 0; i < CalLength; i++)
            {
                temp_inPower = (inputSig[i].Real * inputSig[i].Real) + (inputSig[i].Imaginary * inputSig[i].Imaginary);
                // A sample pair is used only when the input power exceeds Threshold. The output
                // sample at that index is taken whatever its own power.
                if (temp_inPower > Threshold)
                {
                    temp_outPower = (outputSig[i].Real * outputSig[i].Real)
                                    + (outputSig[i].Imaginary * outputSig[i].Imaginary);
                    inPower += temp_inPower;
                    outPower += temp_outPower;
                    if (maxPowerIn < temp_inPower)
                    {
                        maxPowerIn = temp_inPower;
                    }

                    if (maxPowerOut < temp_outPower)
                    {
                        maxPowerOut = temp_outPower;
                    }

                    counter = counter + 1;
                }
            }

            if (counter > 0)
            {
                inPower = inPower / counter;
                outPower = outPower / counter;
            }
            else
            {
                // When no sample passes the threshold, all powers are equal, so the gain comes out
                // as exactly 1.
                inPower = 1e-10;
                outPower = 1e-10;
                maxPowerIn = 1e-10;
                maxPowerOut = 1e-10;
            }

            // powerBackoff compares peak powers, otherwise mean powers. The square root turns a
            // power ratio into an amplitude gain, so a ratio of 4 gives 2.
            if (powerBackoff)
            {
                gain = maxPowerOut / maxPowerIn;
            }
            else
            {
                gain = outPower / inPower;
            }

            gain = Math.Sqrt(gain);
            return gain;
        }

        /// <summary>
        /// The average power over complex signal.
        /// </summary>
        /// <param name="inputSig">
        /// The input complex signal.
        /// </param>
        /// <returns>
        /// the average power in complex.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static double Average(Complex[] inputSig)
        {
            if (inputSig == null)
            {
                throw new ArgumentNullException();
            }

            int inLength = inputSig.Length;
            double average = 0,
                power = 0,
                temp_power = 0;
            int counter = 0;
            for (int i = 0; i < inLength; i++)
            {
                temp_power = (inputSig[i].Real * inputSig[i].Real) + (inputSig[i].Imaginary * inputSig[i].Imaginary);
                // Samples with power at or below 1e-9 are ignored.
                if (temp_power > 1e-9)
                {
                    power += temp_power;
                    counter++;
                }
            }

            // The result is an RMS amplitude. For example, magnitudes 3 and 4 give sqrt(12.5),
            // about 3.54. If no sample passes, 0/0 makes it NaN.
            power = power / counter;

            average = Math.Sqrt(power);
            return average;
        }

        /// <summary>
        /// Average a vector of doubles.
        /// </summary>
        /// <param name="inputSig">
        /// The input signal.
        /// </param>
        /// <returns>
        /// The average of an array of doubles.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The input cannot be null.
        /// </exception>
        public static double Average(double[] inputSig)
        {
            if (inputSig == null)
            {
                throw new ArgumentNullException();
            }

            int inLength = inputSig.Length;
            double average = 0;
            for (int i = 0; i < inLength; i++)
            {
                average += inputSig[i];
            }

            // An empty array divides by zero and gives NaN.
            average = average / inLength;

            return average;
        }

        /// <summary>
        /// Calculate the log10 of the average of an array of doubles.
        /// </summary>
        /// <param name="inputSig">
        /// The input signal.
        /// </param>
        /// <returns>
        /// log10 of the average of an array of doubles.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The input cannot be null.
        /// </exception>
        public static double AverageLog(double[] inputSig)
        {
            if (inputSig == null)
            {
                throw new ArgumentNullException();
            }

            int inLength = inputSig.Length;
            double average = 0;
            for (int i = 0; i < inLength; i++)
            {
                // Inputs are log10 values averaged in linear scale. For example, 0 and 2 give
                // log10(50.5), about 1.70. An empty array gives NaN.
                average += Math.Pow(10, inputSig[i]);
            }

            average = average / inLength;

            return Math.Log10(average);
        }

        /// <summary>
        /// Amplify a complex signl by a gain provided.
        /// </summary>
        /// <param name="vec">
        /// The signal to amplify.
        /// </param>
        /// <param name="amplitudeGain">
        /// Gain to apply.
        /// </param>
        /// <param name="length">
        /// length of the vector.
        /// </param>
        /// <returns>
        /// the amplified signal.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static Complex[] Amplify(Complex[] vec, double amplitudeGain, int length)
        {
            // A null vector or one shorter than length throws. The gain must be strictly positive,
            // and NaN is rejected as well. Only the first length samples are returned.
            if (vec == null || vec.Length < length)
            {
                throw new ArgumentNullException();
            }

            Complex[] temp = new Complex[length];
            if (!(amplitudeGain > 0))
            {
                throw new System.ArgumentException();
            }

            for (int i = 0; i < length; i++)
            {
                temp[i].Real = vec[i].Real * amplitudeGain;
                temp[i].Imaginary = vec[i].Imaginary * amplitudeGain;
            }

            return temp;
        }

        /// <summary>
        /// Stretch Arbitrary Waveform to full-scale.
        /// </summary>
        /// <param name="waveform">
        /// Arbitrary Waveform.
        /// </param>
        /// <param name="output">
        /// Scaled Arbitrary Waveform.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static void FindStretchFactor(double[] waveform, ref double output)
        {
            if (waveform == null)
            {
                throw new ArgumentNullException("waveform");
            }

            // output is both input and result. It becomes the largest absolute sample value but
            // never falls below its incoming value. For example, samples from -3 to 2 with output
            // 1 give 3.
            double streatch = output;
            int length = waveform.GetLength(0);

            int i;
            // An empty array throws here on the first element.
            double max = waveform[0], min = waveform[0];

            for (i = 0; i < length - 1; i++)
            {
                if (max < waveform[i + 1])
                {
                    max = waveform[i + 1];
                }

                if (min > waveform[i + 1])
                {
                    min = waveform[i + 1];
                }
            }

            double minimum = min, maximum = max, maxChannel;

            if (maximum >= -minimum)
            {
                maxChannel = maximum;
            }
            else
            {
                maxChannel = -minimum;
            }

            if (maxChannel < output)
            {
                output = streatch;
            }
            else
            {
                output = maxChannel;
            }
        }

        /// <summary>
        /// Convert a complex input signal to double (interleaved (Q,I) double array).
        /// </summary>
        /// <param name="src">
        /// Input Complex Array.
        /// </param>
        /// <param name="inOffset">
        /// Input Offset.
        /// </param>
        /// <param name="dst">
        /// Output signal.
        /// </param>
        /// <param name="outOffset">
        /// Output Offset.
        /// </param>
        /// <param name="numComplex">
        /// Number of complex elements.
        /// </param>
        public static void ComplexToDouble(Complex[] src, uint inOffset, double[] dst, uint outOffset, uint numComplex)
        {
            // Writes 2 * numComplex doubles from outOffset, real part first. Only the arrays' own
            // bounds are checked.
            for (uint i = 0; i < numComplex; i++)
            {
                dst[outOffset + (i * 2)] = src[inOffset + i].Real;
                dst[outOffset + (i * 2) + 1] = src[inOffset + i].Imaginary;
            }
        }

        /// <summary>
        /// Convert a 2xN double input signal to complex (interleaved (Q,I) double array).
        /// </summary>
        /// <param name="src">
        /// The input double array.
        /// </param>
        /// <param name="inOffset">
        /// Input Offset.
        /// </param>
        /// <param name="dst">
        /// The output double array.
        /// </param>
        /// <param name="outOffset">
        /// Output Offset.
        /// </param>
        /// <param name="numComplex">
        /// Number of complex elements.
        /// </param>
        public static void DoubleToComplex(double[] src, uint inOffset, Complex[] dst, uint outOffset, uint numComplex)
        {
            // Reads pairs as real then imaginary, one complex value per two doubles.
            for (uint c = 0; c < numComplex; c++)
            {
                dst[outOffset + c].Real = src[inOffset + (c * 2)];
                dst[outOffset + c].Imaginary = src[inOffset + (c * 2) + 1];
            }
        }

        /// <summary>
        /// Compute normalized difference between two signals. Used in Calibration Lab.
        /// </summary>
        /// <param name="refV">
        /// The reference signal.
        /// </param>
        /// <param name="sigV">
        /// The measured signal.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <returns>
        /// The normalized difference between to signals.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Throws exception if the input is not correct.
        /// </exception>
        public static double CalculateDeltaEvm(Complex[] refV, Complex[] sigV, int offset = 0)
        {
            if (refV == null || sigV == null || !(refV.Length == sigV.Length))
            {
                throw new ArgumentException("Input arguments are wrong!");
            }

            // offset trims that many samples from each end. For an even length, exactly half
            // leaves no samples, and the result is NaN.
            if (offset > (refV.Length / 2))
            {
                throw new ArgumentOutOfRangeException("Offset is out of range!");
            }

            double temp = 0, evm = 0;
            for (int i = offset; i < refV.Length - offset; i++)
            {
                temp += (refV[i].Real * refV[i].Real) + (refV[i].Imaginary * refV[i].Imaginary);
                evm += ((refV[i].Real - sigV[i].Real) * (refV[i].Real - sigV[i].Real))
                       + ((refV[i].Imaginary - sigV[i].Imaginary) * (refV[i].Imaginary - sigV[i].Imaginary));
            }

            // Error energy over reference energy, as a percent RMS. For example, an error energy
            // of 1 against a reference of 100 gives 10.
            double delta = (Math.Sqrt(evm / temp)) * 100;
            return delta;
        }

        /// <summary>
        /// Rho calculator.
        /// </summary>
        /// <param name="s1">
        /// The first signal.
        /// </param>
        /// <param name="s2">
        /// The second signal.
        /// </param>
        /// <returns>
        /// the value for Rho
        /// </returns>
        public static double CalculateRho(Complex[] s1, Complex[] s2)
        {
            int minLength = Math.Min(s1.Length, s2.Length);
            Complex cc = Complex.Zero;
            Complex p1 = Complex.Zero;
            Complex p2 = Complex.Zero;
            int i;
            for (i = 0; i < minLength; i++)
            {
                cc += s1[i] * (s2[i].Conjugate);
                p1 += s2[i] * (s2[i].Conjugate);
                p2 += s1[i] * (s1[i].Conjugate);
            }

            // The normalized correlation magnitude lies from 0 to 1 over the shared length. It is
            // 1 when s1 is a complex multiple of s2. The self-products are real, so only their
            // Real parts are used.
            double rho = cc.Magnitude / Math.Sqrt(p1.Real * p2.Real);
            return rho;
        }

        /// <summary>
        /// Normalized mean square error.
        /// </summary>
        /// <param name="sig1">
        /// The first signal.
        /// </param>
        /// <param name="sig2">
        /// The second signal.
        /// </param>
        /// <returns>
        /// The value of the NMSE
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Throws exception.
        /// </exception>
        public static double CalculateNMSE(Complex[] sig1, Complex[] sig2)
        {
            double nmse = 0;
            if (sig1 == null || sig2 == null)
            {
                throw new ArgumentNullException();
            }

            int minLength = Math.Min(sig1.Length, sig2.Length);
            double error = 0;
            double power = 0;
            Complex temp;

            for (int i = 0; i < minLength; i++)
            {
                temp = sig1[i] - sig2[i];
                error += temp.MagnitudeSquared;
                power += sig2[i].MagnitudeSquared;
            }

            // sig2 is the reference. Zero reference power returns the large value 1e300.
            if (0 == power)
            {
                nmse = 1e300;
                return nmse;
            }

            double tempval = error / power;
            // Ratios below 1e-300 return -3000 so log10 of 0 is never taken. For example, an error
            // of 1% of the power gives -20 dB.
            if (tempval < 1e-300)
            {
                nmse = -3000;
            }
            else
            {
                nmse = 10 * Math.Log10(tempval);
            }

            return nmse;
        }

        /// <summary>
        /// Normalize the array or complex signals by the magnitude.
        /// </summary>
        /// <param name="input">
        /// The complex signal.
        /// </param>
        /// <returns>
        /// The complex normalized by the magnitude.
        /// </returns>
        public static Complex[] Normalize(Complex[] input)
        {
            Complex[] output = new Complex[input.Length];
            double max = input.MaxMagnitude();
            // The largest magnitude becomes 1. An all-zero input gives a zero array.
            if (max > 0)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    output[i].Real = input[i].Real / max;
                    output[i].Imaginary = input[i].Imaginary / max;
                }
            }

            return output;
        }

        /// <summary>
        /// Normalize an array of doubles.
        /// </summary>
        /// <param name="input">
        /// The signal.
        /// </param>
        /// <returns>
        /// A normalized signal.
        /// </returns>
        public static double[] Normalize(double[] input)
        {
            double[] output = new double[input.Length];
            double max = input.Max();
            // Divides by the largest value, not the largest absolute one, so {-4, 2} gives {-2,
            // 1}. A non-positive maximum gives all zeros, and an empty array throws in Max.
            if (max > 0)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    output[i] = input[i] / max;
                }
            }

            return output;
        }

        /// <summary>
        /// Convert float to string representation.
        /// </summary>
        /// <param name="data">
        /// The float data.
        /// </param>
        /// <param name="step">
        /// How many floats are separated by ',' before a ';' is written. Values below 1 are treated as 1.
        /// </param>
        /// <returns>
        /// string representation.
        /// </returns>
        public static string FloatsToString(float[] data, int step)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            if (step < 1)
            {
                step = 1;
            }

            StringBuilder sb = new StringBuilder();
            int lastIndex = data.Length - 1;

            for (int i = 0; i < lastIndex; i++)
            {
                sb.Append(data[i]);
                // Every step-th value is followed by ';' instead of ','. For example, step 2 on 1
                // to 5 gives "1,2;3,4;5". Numbers use the current culture's format.
                if (i % step == step - 1)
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
        /// Adjust the power to the desired value.
        /// </summary>
        /// <param name="inputV">
        /// Input signal.
        /// </param>
        /// <param name="targetPowerindBm">
        /// Target Power.
        /// </param>
        /// <returns>
        /// A complex signal.
        /// </returns>
        public static Complex[] AdjustPower(Complex[] inputV, double targetPowerindBm)
        {
            // Uses the dB average of the zero-skipping overload. The difference is divided by 20
            // because the factor scales amplitude. For example, an average of 10 with a target of
            // 16 gives about 2.0.
            CalculatePAPR(inputV, out _, out double average);
            Complex[] outputV = new Complex[inputV.Length];

            double factor = Math.Pow(10, ((targetPowerindBm - average) / 20));
            for (int i = 0, j = inputV.Length; i < j; i++)
            {
                outputV[i].Real = inputV[i].Real * factor;
                outputV[i].Imaginary = inputV[i].Imaginary * factor;
            }

            return outputV;
        }

        /// <summary>
        /// Converts string to floats.
        /// </summary>
        /// <param name="s">
        /// Input string.
        /// </param>
        /// <returns>
        /// The floats from a string.
        /// </returns>
        public static unsafe float ParseFloat(string s)
        {
            fixed (char* p = s)
            {
                return UnsafeParseFloat(p, s.Length);
            }
        }

        /// <summary>
        /// Converts string to floats.
        /// </summary>
        /// <param name="f">
        /// Input string.
        /// </param>
        /// <param name="length">
        /// length of the string, how long it is.
        /// </param>
        /// <returns>
        /// the floats from a string.
        /// </returns>
        public static unsafe float UnsafeParseFloat(char* f, int length)
        {
            unchecked
            {
                int num5 = length;
                float num = 0f;
                int index = 0;
                int power = 0;
                bool flag = false;

                // * 1: Leading whitespace, sign, integer part
                for (; index < num5 && ((f[index] < '0' || f[index] > '9') && (f[index] != '-' && f[index] != '.')); index++)
                {
                }

                // Every character before the first digit, '-' or '.' has been skipped, including a
                // '+' sign.
                if (f[index] == '-')
                {
                    flag = true;
                    index++;
                }

                while (index < num5 && f[index] >= '0' && f[index] <= '9')
                {
                    // The integer part must fit in an int. In the unchecked block, larger values
                    // wrap around.
                    power = (power * 10) + (f[index++] - 48);
                }

                num = flag ? -power : power;

                // * 2: fractional part
                if (index < num5 && f[index] == '.')
                {
                    index++;
                    int num2 = 1;
                    power = 0;
                    while (index < num5 && f[index] >= '0' && f[index] <= '9')
                    {
                        // Digits stop adding once the divisor reaches 10^9, so at most nine
                        // fraction digits count. Later digits are read and dropped. For example,
                        // ".125" adds 125/1000.
                        if (num2 < 214748364)
                        {
                            power = (power * 10) + (f[index] - 48);
                            num2 *= 10;
                        }

                        index++;
                    }

                    // For negatives the integer part is already negative, so the fraction is
                    // subtracted. For example, "-1.5" gives -1 - 0.5.
                    num = flag ? num - (power / (float)num2) : num + (power / (float)num2);
                }

                // * 3: exponent
                if (index < num5)
                {
                    if (f[index] == 'e' || f[index] == 'E')
                    {
                        bool negativeExponent = false;
                        index++;
                        if (index < num5 && f[index] == '-')
                        {
                            negativeExponent = true;
                            index++;
                        }
                        else if (index < num5 && f[index] == '+')
                        {
                            index++;
                        }

                        power = 0;
                        while (index < num5 && f[index] >= '0' && f[index] <= '9')
                        {
                            power = (power * 10) + (f[index++] - 48);
                        }

                        if (negativeExponent)
                        {
                            // The exponent indexes powerTable, so it must be 0 to 38. For example,
                            // "2.5e-3" divides 2.5 by 1000.
                            num /= GetPowerOfTen(power);
                        }
                        else
                        {
                            num *= GetPowerOfTen(power);
                        }
                    }
                }

                return num;
            }
        }

        /// <summary>
        /// Gets the value of ten 10s to the n-power.
        /// </summary>
        /// <param name="n">
        /// The n-power.
        /// </param>
        /// <returns>
        /// The value of ten 10s to the n-power.
        /// </returns>
        public static float GetPowerOfTen(int n)
        {
            // n outside 0 to 38 throws IndexOutOfRangeException.
            return powerTable[n];
        }

        /// <summary>
        /// Converts string to floats.
        /// </summary>
        /// <param name="s">
        /// Input string.
        /// </param>
        /// <param name="length">
        /// length of the string, how long it is.
        /// </param>
        /// <returns>
        /// the floats from a string.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Throws exception.
        /// </exception>
        /// <exception cref="NullReferenceException">
        /// Throws exception.
        /// </exception>
        public static unsafe float[] StringToFloats(string s, int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            float[] result = new float[length];
            if (string.IsNullOrEmpty(s) || length == 0)
            {
                return result;
            }

            int resIndex = 0;
            int start = 0;
            int next = 0;

            fixed (char* p = s)
            {
                fixed (float* pResult = result)
                {
                    // Splits on ',' or ';' into at most length - 1 values. Parsing stops at a
                    // separator, so extra values left in the final piece are dropped. If there are
                    // fewer values, the rest of result stays 0.
                    for (int i = 0; i < s.Length && resIndex < length - 1; i++)
                    {
                        if (p[i] == ',' || p[i] == ';')
                        {
                            next = i;
                            pResult[resIndex++] = UnsafeParseFloat(p + start, next - start);
                            start = next + 1;
                        }
                    }

                    // Everything after the last split is parsed as the final value.
                    pResult[resIndex++] = UnsafeParseFloat(p + start, s.Length - start);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts string to floats.
        /// </summary>
        /// <param name="s">
        /// Input string.
        /// </param>
        /// <returns>
        /// the floats from a string.
        /// </returns>
        public static unsafe float[] StringToFloats(string s)
        {
            int length = 0;
            bool foundDigit = false;
            fixed (char* p = s)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    if (p[i] == ',' || p[i] == ';')
                    {
                        length++;
                    }

                    // The count is separators plus one, but only when a digit appears. A string
                    // with separators and no digits gives an empty array.
                    if (p[i] >= '0' && p[i] <= '9')
                    {
                        foundDigit = true;
                    }
                }

                if (foundDigit)
                {
                    length++;
                }
            }

            return StringToFloats(s, length);
        }

        /// <summary>
        /// Extracts the number from a string
        /// </summary>
        /// <param name="str"> String from which number must be extracted</param>
        /// <returns>The digits of the input string padded with '0' to ten characters, or an empty string if there are ten or more digits.</returns>
        public static string ExtractNumber(string str)
        {
            var strOut = "";

            // find the number from the string
            for (int i = 0; i < str.Length; i++)
            {
                // Char.IsNumber accepts any Unicode numeric character, not only '0' to '9'.
                if (Char.IsNumber(str, i))
                {
                    strOut += str.Substring(i, 1);
                }
            }

            var result = "";
            // For example, "ab12c3" gives "1230000000".
            if (strOut.Length < 10)
            {
                result = strOut.PadRight(10, '0');
            }

            return result;
        }
    }
}
