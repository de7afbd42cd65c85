namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// This class represents matlab automation server.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MatlabServiceBase
    {
        /// <summary>
        /// The empty matlab service.
        /// </summary>
        public static readonly MatlabServiceBase Empty = new MatlabServiceBase();

        /// <summary>
        /// The temporary variable name.
        /// </summary>
        private const string tempVariableName = "signalstudio_temp_variable";

        /// <summary>
        /// The temporary variable name of the real part.
        /// </summary>
        private const string tempReal = "signalstudio_temp_real";

        /// <summary>
        /// The temporary variable name of the imaginary part.
        /// </summary>
        private const string tempImag = "signalstudio_temp_imag";

        /// <summary>
        /// Gets or sets a value indicating whether started successfully.
        /// </summary>
        public bool Started { get; set; }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <returns>The instance.</returns>
        public virtual MatlabServiceBase Start()
        {
            // The base does nothing and leaves Started unchanged. The Empty instance depends on
            // these no-op members.
            return this;
        }

        /// <summary>
        /// Executes the specified script.
        /// </summary>
        /// <param name="name">The script name to be run.</param>
        /// <returns>
        /// Returns the result of the script.
        /// </returns>
        public virtual string Execute(string name)
        {
            return string.Empty;
        }

        /// <summary>
        /// Get or set the command window to display or hide.
        /// </summary>
        /// <value>
        /// <list type="bullet">
        /// <item>
        /// <term>0</term>
        /// <description>Hides MATLAB from view.</description>
        /// </item>
        /// <item>
        /// <term>1</term>
        /// <description>Displays MATLAB.</description>
        /// </item>
        /// </list>
        /// </value>
        public virtual int Visible
        {
            get;
            set;
        }

        /// <summary>
        /// Executes a MATLAB function, returning the results in an output matrix.
        /// </summary>
        /// <param name="bstrName">The bstrName is the name of an M-function (script). This function is on the MATLAB path.</param>
        /// <param name="nargout">The nargout is the number of expected return values.</param>
        /// <param name="pvarArgOut">The pvarArgOut is a MATLAB variant array of all function return values.</param>
        /// <param name="arg1">The first argument.</param>
        /// <param name="arg2">The second argument.</param>
        /// <param name="arg3">The third argument.</param>
        /// <param name="arg4">The fourth argument.</param>
        /// <param name="arg5">The fifth argument.</param>
        /// <param name="arg6">The sixth argument.</param>
        /// <param name="arg7">The seventh argument.</param>
        /// <param name="arg8">The eighth argument.</param>
        /// <param name="arg9">The ninth argument.</param>
        /// <param name="arg10">The tenth argument.</param>
        /// <param name="arg11">The eleventh argument.</param>
        /// <param name="arg12">The twelfth argument.</param>
        /// <param name="arg13">The thirteenth argument.</param>
        /// <param name="arg14">The fourteenth argument.</param>
        /// <param name="arg15">The fifteenth argument.</param>
        /// <param name="arg16">The sixteenth argument.</param>
        /// <param name="arg17">The seventeenth argument.</param>
        /// <param name="arg18">The eighteenth argument.</param>
        /// <param name="arg19">The nineteenth argument.</param>
        /// <param name="arg20">The twentieth argument.</param>
        /// <param name="arg21">The twenty-first argument.</param>
        /// <param name="arg22">The twenty-second argument.</param>
        /// <param name="arg23">The twenty-third argument.</param>
        /// <param name="arg24">The twenty-fourth argument.</param>
        /// <param name="arg25">The twenty-fifth argument.</param>
        /// <param name="arg26">The twenty-sixth argument.</param>
        /// <param name="arg27">The twenty-seventh argument.</param>
        /// <param name="arg28">The twenty-eighth argument.</param>
        /// <param name="arg29">The twenty-ninth argument.</param>
        /// <param name="arg30">The thirtieth argument.</param>
        /// <param name="arg31">The thirty-first argument.</param>
        /// <param name="arg32">The thirty-second argument.</param>
        public virtual void Feval(
            string bstrName,
            int nargout,
            out object pvarArgOut,
            object arg1 = null,
            object arg2 = null,
            object arg3 = null,
            object arg4 = null,
            object arg5 = null,
            object arg6 = null,
            object arg7 = null,
            object arg8 = null,
            object arg9 = null,
            object arg10 = null,
            object arg11 = null,
            object arg12 = null,
            object arg13 = null,
            object arg14 = null,
            object arg15 = null,
            object arg16 = null,
            object arg17 = null,
            object arg18 = null,
            object arg19 = null,
            object arg20 = null,
            object arg21 = null,
            object arg22 = null,
            object arg23 = null,
            object arg24 = null,
            object arg25 = null,
            object arg26 = null,
            object arg27 = null,
            object arg28 = null,
            object arg29 = null,
            object arg30 = null,
            object arg31 = null,
            object arg32 = null)
        {
            // Base stubs return null or empty outputs, so callers see "no data" rather than an
            // exception.
            pvarArgOut = null;
        }

        /// <summary>
        /// Gets the char array from MATLAB.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="Workspace">The workspace.</param>
        /// <returns>The char array value.</returns>
        public virtual string GetCharArray(string name, string Workspace)
        {
            return string.Empty;
        }

        /// <summary>
        /// Get a matrix of double precision floating point numbers.
        /// </summary>
        /// <param name="name">Represents the name of the MATLAB variable.</param>
        /// <param name="Workspace">Represnets the MATLAB workspace </param>
        /// <param name="pr">Represents a matrix of real numbers. Can be null if none are present.</param>
        /// <param name="pi">Represents a matrix of imaginary numbers. Can be null if none are present.</param>
        public virtual void GetFullMatrix(string name, string Workspace, ref System.Array pr, ref System.Array pi)
        {
        }

        /// <summary>
        /// Get variable value from MATLAB.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="Workspace">Workspace</param>
        /// <returns>The exact type of the matrix depends on the values in the matrix.</returns>
        public virtual object GetVariable(string name, string Workspace)
        {
            return null;
        }

        /// <summary>
        /// Gets a copy of the workspace data matrix for the variable in the local or global Workspace of MATLAB.
        /// This method provides backward compatibility and is included primarily for use with one-dimensional arrays.
        /// </summary>
        /// <param name="name">Represents the name of the MATLAB variable.</param>
        /// <param name="Workspace">Represnets the MATLAB workspace.</param>
        /// <param name="pdata">Represents a matrix of data for a variable.</param>
        public virtual void GetWorkspaceData(string name, string Workspace, out object pdata)
        {
            pdata = null;
        }

        /// <summary>
        /// Maximize command window.
        /// </summary>
        public virtual void MaximizeCommandWindow()
        {
        }

        /// <summary>
        /// Minimize command window.
        /// </summary>
        public virtual void MinimizeCommandWindow()
        {
        }

        /// <summary>
        /// Put char array value in the workspace of MATLAB.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="Workspace">Workspace.</param>
        /// <param name="charArray">Char array value.</param>
        public virtual void PutCharArray(string name, string Workspace, string charArray)
        {
        }

        /// <summary>
        /// Put matrix representation of array value in the workspace of MATLAB.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="Workspace">Workspace.</param>
        /// <param name="pr">Represents a matrix of real numbers. Can be null if none are present.</param>
        /// <param name="pi">Represents a matrix of imaginary numbers. Can be null if none are present.</param>
        public virtual void PutFullMatrix(string name, string Workspace, System.Array pr, System.Array pi)
        {
        }

        /// <summary>
        /// Put variant array in the workspace of MATLAB.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="Workspace">Workspace</param>
        /// <param name="data">Data of the variable.</param>
        public virtual void PutWorkspaceData(string name, string Workspace, object data)
        {
        }

        /// <summary>
        /// Quit this instance.
        /// </summary>
        public virtual void Quit()
        {
        }

        /// <summary>
        /// Gets the variable names.
        /// </summary>
        /// <returns>Returns the variable names.</returns>
        public virtual IEnumerable<string> GetVariableNames()
        {
            // The names are read from column 0 of the "who" result, one row per name. A null
            // result yields no names.
            var result = this.Invoke("who");
            if (result != null)
            {
                for (var i = 0; i < result.GetLength(0); i++)
                {
                    var item = result[i, 0] as string;

                    yield return item;
                }
            }
        }

        /// <summary>
        /// Gets the complex array.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>Complex array.</returns>
        public virtual Complex[] GetComplexArray(string variableName)
        {
            // Each part makes its own round trip through the shared temp global. A type other than
            // double, float or int converts to null and gives an empty array.
            dynamic real = ConvertToDoubleArray(this.Invoke(string.Format("real({0})", variableName)));
            dynamic imag = ConvertToDoubleArray(this.Invoke(string.Format("imag({0})", variableName)));
            var array = new Complex[0];
            if (real == null || imag == null)
            {
                return array;
            }

            // An n×1 column is read down the rows and a 1×n row across the columns. A 1×1 takes
            // the first branch and yields one element. Any other shape yields an empty array. imag
            // must have the same shape as real.
            if (real.GetLength(1) == 1)
            {
                array = new Complex[real.GetLength(0)];
                for (var i = 0; i < array.Length; i++)
                {
                    array[i].Real = real[i, 0];
                    array[i].Imaginary = imag[i, 0];
                }
            }
            else if (real.GetLength(0) == 1)
            {
                array = new Complex[real.GetLength(1)];
                for (var i = 0; i < array.Length; i++)
                {
                    array[i].Real = real[0, i];
                    array[i].Imaginary = imag[0, i];
                }
            }

            return array;
        }

        /// <summary>
        /// Convert a matrix to double matrix.
        /// </summary>
        /// <param name="arrayObject">Array object.</param>
        /// <returns>Double matrix.</returns>
        [Obfuscation(Exclude = true)]
        private static double[,] ConvertToDoubleArray(object arrayObject)
        {
            // A double[,] is returned as the same instance, while float[,] and int[,] are copied
            // element by element. Any other type, such as byte[,] or a scalar, yields null.
            double[,] array = arrayObject as double[,];
            if (array != null)
            {
                return array;
            }

            if (arrayObject is float[,])
            {
                float[,] floatArray = arrayObject as float[,];
                array = new double[floatArray.GetLength(0), floatArray.GetLength(1)];
                for (int i = 0; i < floatArray.GetLength(0); i++)
                {
                    for (int j = 0; j < floatArray.GetLength(1); j++)
                    {
                        array[i, j] = floatArray[i, j];
                    }
                }
            }

            if (arrayObject is int[,])
            {
                int[,] intArray = arrayObject as int[,];
                array = new double[intArray.GetLength(0), intArray.GetLength(1)];
                for (int i = 0; i < intArray.GetLength(0); i++)
                {
                    for (int j = 0; j < intArray.GetLength(1); j++)
                    {
                        array[i, j] = intArray[i, j];
                    }
                }
            }

            return array;
        }

        /// <summary>
        /// Put complex array to MATLAB workspace.
        /// </summary>
        /// <param name="variableName">Variable name.</param>
        /// <param name="array">Array.</param>
        public virtual void PutComplexArray(string variableName, Complex[] array)
        {
            // Returns silently when not started or the name is blank; the array itself is not
            // checked.
            if (!this.Started)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(variableName))
            {
                return;
            }

            var clearTempVariable = true;
            if (clearTempVariable)
            {
                // Any existing variable of that name is cleared first. If it survives, this is
                // only traced and the put goes ahead.
                var variableList = this.GetVariableNames();
                if (variableList.Contains(variableName))
                {
                    this.Execute(string.Format("clear {0}", variableName));
                }

                variableList = this.GetVariableNames();
                if (variableList.Contains(variableName))
                {
                    Trace.WriteLine(string.Format("{0} cannot be cleared.", variableName));
                }
            }

            // Declaring the globals in the base workspace links them there, so the assignment
            // below can read the values put into the global workspace.
            this.Execute(string.Format("global {0};", tempReal));
            this.Execute(string.Format("global {0};", tempImag));
            this.PutWorkspaceData(tempReal, "global", array.Real());
            this.PutWorkspaceData(tempImag, "global", array.Imaginary());
            // j is the imaginary unit. The non-conjugate transpose .' keeps the signs of the
            // imaginary parts, which ' would negate.
            this.Execute(string.Format("{0} = ({1} + j*{2}).';", variableName, tempReal, tempImag));

            if (clearTempVariable)
            {
                // The temp globals are cleared only if the target variable now exists; otherwise
                // they stay in MATLAB.
                var variableList = this.GetVariableNames();
                if (variableList.Contains(variableName))
                {
                    this.Execute(string.Format("clear {0};", tempReal));
                    this.Execute(string.Format("clear {0};", tempImag));
                }
            }
        }

        /// <summary>
        /// Get double array from the value of a specific variable name.
        /// </summary>
        /// <param name="variableName">The variable name in MATLAB.</param>
        /// <returns>
        /// Double array.
        /// </returns>
        public virtual double[] GetDoubleArray(string variableName)
        {
            dynamic variable = ConvertToDoubleArray(this.Invoke(variableName));

            if (variable == null)
            {
                return null;
            }

            return ConvertToArray((double[,])variable);
        }

        /// <summary>
        /// Get byte array of the specific variable.
        /// </summary>
        /// <param name="variableName">The variable name.</param>
        /// <returns>Byte array.</returns>
        public virtual byte[] GetByteArray(string variableName)
        {
            // Only a uint8 matrix (byte[,]) is accepted, with no conversion; anything else returns
            // null.
            var variable = this.Invoke(variableName);
            var matrix = variable as byte[,];
            if (matrix == null)
            {
                return null;
            }

            return ConvertToArray<byte>(matrix);
        }

        /// <summary>
        /// Get double value from MATLAB.
        /// </summary>
        /// <param name="variableName">Variable name.</param>
        /// <param name="workSpaceName">Work space name.</param>
        /// <returns>Double value.</returns>
        public virtual double GetDoubleValue(string variableName, string workSpaceName)
        {
            try
            {
                // Any failure, such as a missing or non-scalar variable, returns 0, which a caller
                // cannot tell apart from a real zero.
                dynamic variable = this.GetVariable(variableName, workSpaceName);
                return (double)variable;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Put double array to MATLAB workspace.
        /// </summary>
        /// <param name="variableName">Variable name.</param>
        /// <param name="array">Array.</param>
        public virtual void PutDoubleArray(string variableName, double[] array)
        {
            if (!this.Started)
            {
                return;
            }

            // The same global round trip as PutComplexArray. The .' transpose flips the
            // orientation the data arrives in.
            this.Execute(string.Format("global {0};", tempVariableName));
            this.PutWorkspaceData(tempVariableName, "global", array);
            this.Execute(string.Format("{0} = ({1}).';", variableName, tempVariableName));
        }

        /// <summary>
        /// Convert a matrix to normal.
        /// </summary>
        /// <typeparam name="T">Generic type.</typeparam>
        /// <param name="array">Array.</param>
        /// <returns>Double array.</returns>
        public static T[] ConvertToArray<T>(T[,] array)
        {
            // Only n×1 or 1×n matrices are flattened, e.g. a 3×1 gives three elements and a 2×3
            // gives none. A null array throws.
            var convertedArray = new T[0];
            if (array.GetLength(1) == 1)
            {
                convertedArray = new T[array.GetLength(0)];
                for (var i = 0; i < convertedArray.Length; i++)
                {
                    convertedArray[i] = array[i, 0];
                }
            }
            else if (array.GetLength(0) == 1)
            {
                convertedArray = new T[array.GetLength(1)];
                for (var i = 0; i < convertedArray.Length; i++)
                {
                    convertedArray[i] = array[0, i];
                }
            }

            return convertedArray;
        }

        /// <summary>
        /// Invokes the specified statement in MATLAB.
        /// </summary>
        /// <param name="statement">The statement.</param>
        /// <returns>The value.</returns>
        public virtual dynamic Invoke(string statement)
        {
            // Every call assigns the same global, so Invoke calls must not interleave, or one
            // result replaces another.
            this.Execute(string.Format("global {0};", tempVariableName));
            this.Execute(
                string.Format(
                "{0} = {1};", 
                tempVariableName, 
                statement.TrimEnd(new[] { ';' })));
            dynamic value = this.GetVariable(tempVariableName, "global");

            return value;
        }

        /// <summary>
        /// Determines whether the specific variable name is complex.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>
        ///    <c>true</c> if the specified variable name is complex; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsComplex(string variableName)
        {
            // Only a result that arrives as bool counts. Anything else, including null, returns
            // false.
            dynamic isComplex = this.Invoke(string.Format("not(isreal({0})) && isfloat({0})", variableName));
            if (isComplex is bool)
            {
                return Convert.ToBoolean(isComplex);
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specific variable name is byte array.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>
        ///    <c>true</c> if the specified variable name is byte array; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsByte(string variableName)
        {
            return this.IsType("isa({0},'uint8')", variableName);
        }

        /// <summary>
        /// Determines whether the specific variable name is float number.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>
        ///    <c>true</c> if the specified variable name is float; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsFloat(string variableName)
        {
            return this.IsType("isreal({0}) && isfloat({0})", variableName);
        }

        /// <summary>
        /// Determines whether the specific variable name is of specific type.
        /// </summary>
        /// <param name="expression">The type check expression.</param>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>
        ///    <c>true</c> if the specified variable name is of this type; otherwise, <c>false</c>.
        /// </returns>
        private bool IsType(string expression, string variableName)
        {
            // Shared by IsByte and IsFloat under the same rule: a non-bool result means false.
            dynamic isComplex = this.Invoke(string.Format(expression, variableName));
            if (isComplex is bool)
            {
                return Convert.ToBoolean(isComplex);
            }

            return false;
        }

        /// <summary>
        /// Sizes of matrix.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>The size of the variable.</returns>
        public virtual Tuple<long, long> SizeOfMatrix(string variableName)
        {
            // Only the first two dimensions are read, so an N-D array reports rows and columns
            // only. A null result gives (0, 0).
            dynamic size = this.Invoke(string.Format("size({0})", variableName));
            if (size != null)
            {
                dynamic row = Convert.ToInt64(size[0, 0]);
                dynamic col = Convert.ToInt64(size[0, 1]);
                return new Tuple<long, long>(row, col);
            }

            return new Tuple<long, long>(0, 0);
        }

        /// <summary>
        /// Sizes of array.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns>Size of the array.</returns>
        public virtual long SizeOfArray(string variableName)
        {
            var size = this.SizeOfMatrix(variableName);
            // A 1×n row reports n; anything else reports its row count, e.g. 4×3 gives 4 and 1×1
            // gives 1.
            if (size.Item1 == 1)
            {
                return size.Item2;
            }

            return size.Item1;
        }
    }
}
