namespace SignalStudio.Engine
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class drives the MATLAB automation server (COM "Matlab.Application", the MLApp interface).
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MatlabService : MatlabServiceBase
    {
        /// <summary>
        /// The MATLAB automation server.
        /// </summary>
        private MLApp.MLApp matlab;

        /// <summary>
        /// Connects to the MATLAB automation server.
        /// </summary>
        /// <returns>The instance.</returns>
        public override MatlabServiceBase Start()
        {
            // Every member except Start and Quit calls the server directly, so each needs a
            // successful Start and no Quit since.
            try
            {
                // The server is reused, so calling Start again does not create a second instance.
                if (this.matlab == null)
                {
                    this.matlab = new MLApp.MLApp();
                }

                this.Started = true;
            }
            catch (COMException e)
            {
                // A failure is only traced. Callers learn of it through Started; exceptions other
                // than COMException still propagate.
                Trace.WriteLine(e.Message);
                // The field is cleared so that a later Start tries again.
                this.matlab = null;
                this.Started = false;
            }

            return this;
        }

        /// <summary>
        /// Executes the specified script.
        /// </summary>
        /// <param name="name">The script to be run.</param>
        /// <returns>The output of the script.</returns>
        public override string Execute(string name)
        {
            // This returns the command window output as text.
            return this.matlab.Execute(name);
        }

        /// <summary>
        /// Get or set the command window to display (1) or hide (0).
        /// </summary>
        public override int Visible
        {
            get
            {
                return this.matlab.Visible;
            }

            set
            {
                this.matlab.Visible = value;
            }
        }

        /// <summary>
        /// Executes a MATLAB function, returning the results in an output matrix.
        /// </summary>
        public override void Feval(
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
            // All 32 argument slots are forwarded; nargout sets how many results come back in
            // pvarArgOut.
            this.matlab.Feval(
                bstrName,
                nargout,
                out pvarArgOut,
                arg1,
                arg2,
                arg3,
                arg4,
                arg5,
                arg6,
                arg7,
                arg8,
                arg9,
                arg10,
                arg11,
                arg12,
                arg13,
                arg14,
                arg15,
                arg16,
                arg17,
                arg18,
                arg19,
                arg20,
                arg21,
                arg22,
                arg23,
                arg24,
                arg25,
                arg26,
                arg27,
                arg28,
                arg29,
                arg30,
                arg31,
                arg32);
        }

        /// <summary>
        /// Gets the char array from MATLAB.
        /// </summary>
        public override string GetCharArray(string name, string Workspace)
        {
            return this.matlab.GetCharArray(name, Workspace);
        }

        /// <summary>
        /// Get a matrix of double precision floating point numbers.
        /// </summary>
        public override void GetFullMatrix(string name, string Workspace, ref Array pr, ref Array pi)
        {
            // The arrays are passed by reference and receive the real and imaginary parts.
            this.matlab.GetFullMatrix(name, Workspace, ref pr, ref pi);
        }

        /// <summary>
        /// Get variable value from MATLAB.
        /// </summary>
        public override object GetVariable(string name, string Workspace)
        {
            return this.matlab.GetVariable(name, Workspace);
        }

        /// <summary>
        /// Gets a copy of the workspace data matrix for the variable.
        /// </summary>
        public override void GetWorkspaceData(string name, string Workspace, out object pdata)
        {
            this.matlab.GetWorkspaceData(name, Workspace, out pdata);
        }

        /// <summary>
        /// Maximize command window.
        /// </summary>
        public override void MaximizeCommandWindow()
        {
            this.matlab.MaximizeCommandWindow();
        }

        /// <summary>
        /// Minimize command window.
        /// </summary>
        public override void MinimizeCommandWindow()
        {
            this.matlab.MinimizeCommandWindow();
        }

        /// <summary>
        /// Put char array value in the workspace of MATLAB.
        /// </summary>
        public override void PutCharArray(string name, string Workspace, string charArray)
        {
            this.matlab.PutCharArray(name, Workspace, charArray);
        }

        /// <summary>
        /// Put matrix representation of array value in the workspace of MATLAB.
        /// </summary>
        public override void PutFullMatrix(string name, string Workspace, Array pr, Array pi)
        {
            this.matlab.PutFullMatrix(name, Workspace, pr, pi);
        }

        /// <summary>
        /// Put variant array in the workspace of MATLAB.
        /// </summary>
        public override void PutWorkspaceData(string name, string Workspace, object data)
        {
            this.matlab.PutWorkspaceData(name, Workspace, data);
        }

        /// <summary>
        /// Quits the MATLAB automation server.
        /// </summary>
        public override void Quit()
        {
            if (this.matlab != null)
            {
                // Quit is skipped when no server is held; Started is still reset.
                this.matlab.Quit();
                // The field is cleared so that the next Start creates a new server.
                this.matlab = null;
            }

            this.Started = false;
        }
    }
}
