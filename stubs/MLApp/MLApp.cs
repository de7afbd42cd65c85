// Stands in for the MATLAB automation server (COM "Matlab.Application": the MLApp interface of MATLAB's interop
// assembly Interop.MLApp), which is not here. As COM does, it attaches to the shared automation server of a running
// MATLAB session that enabled it (enableservice('AutomationServer', true) in a session that the stand-in launcher
// MATLAB/matlab runs: MATLAB/signalstudio_mlapp_server.m, reached through the FIFOs it registers); when none runs it
// starts its own server, one GNU Octave process (octave-cli) for as long as it lives. Either way the commands go to one
// Octave, so the workspace persists between calls; values move through a data file in the stand-in's own folder
// (WorkspaceFile, signalstudio_mlapp.m). Its own Octave runs without a command window.
namespace MLApp
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The MATLAB automation server.
    /// </summary>
    public class MLApp
    {
        private const string ScriptName = "signalstudio_mlapp";

        private readonly object sync = new object();
        private readonly string marker = "signalstudio-mlapp-" + Guid.NewGuid().ToString("N");
        private readonly string folder;
        private readonly string dataFile;
        private Process octave;
        private StreamWriter input;
        private TextReader output;
        private bool attached;

        /// <summary>
        /// Attaches to the shared automation server of a running MATLAB session, or starts one: an Octave process whose
        /// path holds the stand-in's script.
        /// </summary>
        public MLApp()
        {
            this.folder = Path.Combine(Path.GetTempPath(), this.marker);
            this.dataFile = Path.Combine(this.folder, "data.bin");
            Directory.CreateDirectory(this.folder);
            using (var script = typeof(MLApp).Assembly.GetManifestResourceStream(ScriptName + ".m"))
            using (var file = File.Create(Path.Combine(this.folder, ScriptName + ".m")))
            {
                script.CopyTo(file);
            }

            if (this.Attach())
            {
                return;
            }

            var startInfo = new ProcessStartInfo("octave-cli", "--no-gui --quiet --path \"" + this.folder + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            try
            {
                this.octave = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Directory.Delete(this.folder, true);
                throw new COMException("The MATLAB automation server (octave-cli) cannot be started: " + e.Message, e);
            }

            this.octave.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    Trace.WriteLine(e.Data, "octave");
                }
            };
            this.octave.BeginErrorReadLine();
            this.input = new StreamWriter(this.octave.StandardInput.BaseStream, new UTF8Encoding(false));
            this.output = this.octave.StandardOutput;
        }

        /// <summary>
        /// Gets or sets whether the command window shows (1) or not (0).
        /// </summary>
        public int Visible { get; set; }

        /// <summary>
        /// Gets the state of the command window that the last Minimize/MaximizeCommandWindow set.
        /// </summary>
        public string CommandWindowState { get; private set; } = "Normal";

        /// <summary>
        /// Executes a command in the base workspace.
        /// </summary>
        /// <param name="Name">The command.</param>
        /// <returns>The output of the command, or its error message.</returns>
        public string Execute(string Name)
        {
            string output;
            this.Request("exec", Name, string.Empty, 0, out output);
            return output;
        }

        /// <summary>
        /// Calls a function with the given arguments.
        /// </summary>
        /// <param name="bstrName">The function name.</param>
        /// <param name="nargout">The number of results.</param>
        /// <param name="pvarArgOut">The results (object[]).</param>
        public void Feval(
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
            var args = new[]
            {
                arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12, arg13, arg14, arg15, arg16,
                arg17, arg18, arg19, arg20, arg21, arg22, arg23, arg24, arg25, arg26, arg27, arg28, arg29, arg30, arg31,
                arg32,
            };
            var count = args.Length;
            while (count > 0 && (args[count - 1] == null || args[count - 1] is System.Reflection.Missing))
            {
                count--;
            }

            lock (this.sync)
            {
                WorkspaceFile.Write(this.dataFile, args.Take(count).ToArray());
                this.Call("feval", bstrName, string.Empty, nargout);
                var results = (object[,])WorkspaceFile.Read(this.dataFile);
                pvarArgOut = Enumerable.Range(0, results.Length).Select(i => results[0, i]).ToArray();
            }
        }

        /// <summary>
        /// Gets a character array.
        /// </summary>
        public string GetCharArray(string Name, string Workspace)
        {
            var value = this.GetVariable(Name, Workspace) as string;
            if (value == null)
            {
                throw new COMException(Name + " is not a character array.");
            }

            return value;
        }

        /// <summary>
        /// Puts a character array.
        /// </summary>
        public void PutCharArray(string Name, string Workspace, string charArray)
        {
            this.PutWorkspaceData(Name, Workspace, charArray ?? string.Empty);
        }

        /// <summary>
        /// Gets a numeric matrix as its real and imaginary parts (double[rows, columns] each).
        /// </summary>
        public void GetFullMatrix(string Name, string Workspace, ref Array pr, ref Array pi)
        {
            double[,] real;
            double[,] imaginary;
            lock (this.sync)
            {
                this.Call("get", Name, Workspace, 0);
                WorkspaceFile.ReadMatrix(this.dataFile, out real, out imaginary);
            }

            pr = real;
            pi = imaginary;
        }

        /// <summary>
        /// Puts a numeric matrix from its real and (if not null) imaginary parts; a one-dimensional array is a row.
        /// </summary>
        public void PutFullMatrix(string Name, string Workspace, Array pr, Array pi)
        {
            lock (this.sync)
            {
                WorkspaceFile.WriteMatrix(this.dataFile, pr, pi);
                this.Call("put", Name, Workspace, 0);
            }
        }

        /// <summary>
        /// Gets a variable: a scalar as double (float, bool, byte, int), a matrix as double[,] (...), a character
        /// array as string and a cell array as object[,].
        /// </summary>
        public object GetVariable(string Name, string Workspace)
        {
            lock (this.sync)
            {
                this.Call("get", Name, Workspace, 0);
                return WorkspaceFile.Read(this.dataFile);
            }
        }

        /// <summary>
        /// Gets a variable, as <see cref="GetVariable"/>.
        /// </summary>
        public void GetWorkspaceData(string Name, string Workspace, out object pdata)
        {
            pdata = this.GetVariable(Name, Workspace);
        }

        /// <summary>
        /// Puts a variable: a scalar, a string, a one-dimensional array (a row) or a two-dimensional array.
        /// </summary>
        public void PutWorkspaceData(string Name, string Workspace, object data)
        {
            lock (this.sync)
            {
                WorkspaceFile.Write(this.dataFile, data);
                this.Call("put", Name, Workspace, 0);
            }
        }

        /// <summary>
        /// Minimizes the command window.
        /// </summary>
        public void MinimizeCommandWindow()
        {
            this.CommandWindowState = "Minimized";
        }

        /// <summary>
        /// Maximizes the command window.
        /// </summary>
        public void MaximizeCommandWindow()
        {
            this.CommandWindowState = "Maximized";
        }

        /// <summary>
        /// Attaches to the shared automation server that a running MATLAB session of this desktop (X display) registered:
        /// the folder signalstudio-matlab-automation-[display] in the temporary folder holds the session's process id and
        /// the FIFOs of its requests (in) and answers (out). A registration whose session has ended is passed over.
        /// </summary>
        /// <returns>True when attached.</returns>
        private bool Attach()
        {
            var server = Path.Combine(Path.GetTempPath(), "signalstudio-matlab-automation-" + Environment.GetEnvironmentVariable("DISPLAY"));
            int id;
            if (!File.Exists(Path.Combine(server, "pid")) || !int.TryParse(File.ReadAllText(Path.Combine(server, "pid")).Trim(), out id))
            {
                return false;
            }

            try
            {
                this.octave = Process.GetProcessById(id);
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (!this.octave.ProcessName.StartsWith("octave", StringComparison.Ordinal))
            {
                this.octave = null;
                return false;
            }

            this.input = new StreamWriter(new FileStream(Path.Combine(server, "in"), FileMode.Open, FileAccess.Write), new UTF8Encoding(false));
            this.output = new StreamReader(new FifoStream(Path.Combine(server, "out")), Encoding.UTF8);
            this.attached = true;
            return true;
        }

        /// <summary>
        /// Quits the automation server: Octave (its own, or the MATLAB session it attached to) ends and the stand-in's
        /// folder is removed.
        /// </summary>
        public void Quit()
        {
            lock (this.sync)
            {
                if (this.octave == null)
                {
                    return;
                }

                try
                {
                    this.input.Write("exit\n");
                    this.input.Close();
                }
                catch (IOException)
                {
                }

                if (this.attached)
                {
                    // the session is not a child of this process: its answers end as it exits
                    while (this.output.ReadLine() != null)
                    {
                    }
                }
                else if (!this.octave.WaitForExit(10000))
                {
                    this.octave.Kill();
                }

                this.output.Dispose();
                this.octave.Dispose();
                this.octave = null;
                Directory.Delete(this.folder, true);
            }
        }

        private void Call(string operation, string name, string workspace, int nargout)
        {
            string output;
            if (!this.Request(operation, name, workspace, nargout, out output))
            {
                throw new COMException(output);
            }
        }

        /// <summary>
        /// Sends one request to Octave and reads its output up to the marker line.
        /// </summary>
        /// <returns>False when the request failed; the output then ends with the error message.</returns>
        private bool Request(string operation, string name, string workspace, int nargout, out string output)
        {
            lock (this.sync)
            {
                if (this.octave == null)
                {
                    throw new COMException("The MATLAB automation server has quit.");
                }

                this.input.Write(
                    "{0}({1}, {2}, {3}, {4}, {5}, {6}, {7});\n",
                    ScriptName,
                    Quote(this.marker),
                    Quote(operation),
                    Quote(name ?? string.Empty),
                    Quote(workspace ?? string.Empty),
                    Quote(this.dataFile),
                    nargout,
                    operation == "get" ? "exist(" + Quote(name ?? string.Empty) + ", 'var')" : "0");
                this.input.Flush();

                var text = new StringBuilder();
                while (true)
                {
                    var line = this.output.ReadLine();
                    if (line == null)
                    {
                        throw new COMException("The MATLAB automation server (Octave) has ended.");
                    }

                    if (line == this.marker + " 0" || line == this.marker + " 1")
                    {
                        output = text.Length > 0 ? text.ToString(0, text.Length - 1) : string.Empty;
                        return line.EndsWith(" 0");
                    }

                    text.Append(line).Append('\n');
                }
            }
        }

        /// <summary>
        /// Writes a string as an Octave expression: single-quoted lines joined by char(10).
        /// </summary>
        private static string Quote(string text)
        {
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            return "[" + string.Join(" char(10) ", lines.Select(x => "'" + x.Replace("'", "''") + "'")) + "]";
        }
    }
}
