/*
 * Runs a dual-band predistortion step in MATLAB through the application's MatlabServiceBase. Run
 * takes the function name from the configured command line and tries to switch MATLAB's working
 * folder to one that holds that function's .m or .p file. It then stores the six input arrays in
 * MATLAB variables named by the script model, executes the command line, and reads back two
 * predistorted arrays. Finally, it saves MATLAB's current folder to LocalSettings. If either
 * result comes back null, Run throws InvalidOperationException.
 */
using SignalStudio.MultiBandPATest.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class MatlabDualBandDPDAlgorithm : EngineBase
    {
        /// <summary>
        /// The constructor takes the MATLAB service from this application object, and Run reads the
        /// settings and the DPD script model from it.
        /// </summary>
        SignalStudio.MultiBandPATest.Models.MultiBandPATestApplication app;
        MatlabServiceBase matlabService;

        /// <summary>
        /// These input arrays are each stored under the MATLAB variable name held by the matching
        /// property of the script model.
        /// </summary>
        protected Complex[] m_PAInput1;
        protected Complex[] m_PAInput2;
        protected Complex[] m_DpdIn1;
        protected Complex[] m_DpdIn2;

        protected Complex[] m_Captured1;
        protected Complex[] m_Captured2;

        /// <summary>
        /// These are filled from MATLAB variables after the command line runs.
        /// </summary>
        protected Complex[] m_PredistortedPAInput1;
        protected Complex[] m_PredistortedPAInput2;

        public Complex[] PAInput1 { get { return this.m_PAInput1; } set { this.m_PAInput1 = value; } }
        public Complex[] PAInput2 { get { return this.m_PAInput2; } set { this.m_PAInput2 = value; } }
        public Complex[] DpdIn1 { get { return this.m_DpdIn1; } set { this.m_DpdIn1 = value; } }
        public Complex[] DpdIn2 { get { return this.m_DpdIn2; } set { this.m_DpdIn2 = value; } }

        public Complex[] Captured1 { get { return m_Captured1; } set { m_Captured1 = value; } }
        public Complex[] Captured2 { get { return m_Captured2; } set { m_Captured2 = value; } }

        public Complex[] PredistortedPAInput1 { get { return m_PredistortedPAInput1; } set { m_PredistortedPAInput1 = value; } }
        public Complex[] PredistortedPAInput2 { get { return m_PredistortedPAInput2; } set { m_PredistortedPAInput2 = value; } }
        

        public MatlabDualBandDPDAlgorithm(SignalStudio.MultiBandPATest.Models.MultiBandPATestApplication app)
        {
            this.app = app;
            matlabService = app.Get<MatlabServiceBase>();
        }

        public override void Run(Connection connection = null)
        {
            LocalSettings setting = app.Get<LocalSettings>();

            DualbandDpdMathScriptModel model = app.DigitalPredistortionModel.DualbandDpdMathScriptModel;

            // The function name is the text between '=' and '(' after Trim; for example, "y = f(a,
            // b)" gives equalIndex 2, leftParenIndex 5, substring " f" and finally "f". With no
            // '=' the name starts at index 0, and with no '(' it runs to the end of the line.
            int equalIndex = model.CommandLine.IndexOf('=');
            int leftParenIndex = model.CommandLine.IndexOf('(');
            if (leftParenIndex < 0)
            {
                leftParenIndex = model.CommandLine.Length;
            }
            int funcNameLength = leftParenIndex - 1 - equalIndex;
            // A length of zero or less, as in "y=(a)" or when '(' comes before '=', is rejected.
            if (funcNameLength <= 0)
            {
                throw new InvalidOperationException("Invalid MATLAB command line.");
            }

            string functionName = model.CommandLine.Substring(equalIndex + 1, funcNameLength).Trim();
            string currentFolder = matlabService.Invoke("pwd");
            bool ready = false;

            if (!ready)
            {
                // The folder of the configured MATLAB file is tried first.
                ready = CheckFolder(Path.GetDirectoryName(model.MatlabFilePath), functionName);
            }

            // The fixed samples folder is tried only while
            // DualBandETMathScriptModel.CommandLineChanged is false.
            if (!ready && !DualBandETMathScriptModel.CommandLineChanged)
            {
                ready = CheckFolder("C:\\ProgramData\\Keysight\\Signal Studio\\PA Test\\Samples", functionName);
            }

            if (!ready)
            {
                // Neither folder held the function, so the command runs in whatever folder MATLAB
                // is already in.
                Log.WriteLine(TraceLevel.Warning, "User defined matlab file is not found, will execute function directly");
            }

            // I/O

            matlabService.PutComplexArray(model.PAInput1, m_PAInput1);
            // The model's property values give the MATLAB variable names, so the command line must
            // use the same names.
            matlabService.PutComplexArray(model.PAInput2, m_PAInput2);
            matlabService.PutComplexArray(model.DpdIn1, m_DpdIn1);
            matlabService.PutComplexArray(model.DpdIn2, m_DpdIn2);
            matlabService.PutComplexArray(model.Captured1, m_Captured1);
            matlabService.PutComplexArray(model.Captured2, m_Captured2);
            // execute the math script
            matlabService.Execute(model.CommandLine);

            // A null read for either result variable is treated as a failed script.
            var arr = matlabService.GetComplexArray(model.PredistortedPAInput1);
            if (arr == null)
            {
                throw new InvalidOperationException("Failed to execute MATLAB script, please check the settings.");
            }
            m_PredistortedPAInput1 = arr;
            arr = matlabService.GetComplexArray(model.PredistortedPAInput2);
            if (arr == null)
            {
                throw new InvalidOperationException("Failed to execute MATLAB script, please check the settings.");
            }
            m_PredistortedPAInput2 = arr;
            // MATLAB's folder is read again after the run, since the script may have changed it,
            // and is persisted for later sessions.
            currentFolder = matlabService.Invoke("pwd");
            setting.MatlabCurrentFolder = currentFolder;
            setting.Save();
        }

        /// <summary>
        /// Returns true only when the folder holds the function as a .m or .p file, and in that
        /// case also changes MATLAB's folder to it.
        /// </summary>
        private bool CheckFolder(string savedCurrentFolder, string functionName)
        {
            bool ret = false;
            if (!String.IsNullOrEmpty(savedCurrentFolder))
            {
                ret = Exists(savedCurrentFolder, functionName);
                if (ret)
                {
                    try
                    {
                        // Single quotes are doubled so the path remains a valid MATLAB quoted
                        // string.
                        matlabService.Execute("cd '" + savedCurrentFolder.Replace("'", "''") + "'");
                        this.Log.WriteLine(TraceLevel.Verbose, ("Matlab curreng folder is: " + (string)matlabService.Invoke("pwd")));
                    }
                    catch (Exception)
                    {
                        this.Log.Info("Switching matlab workspace to: " + savedCurrentFolder);
                        // If the single cd throws, the folder is entered one segment at a time
                        // with a 200 ms pause between steps; for example, C:\a\b runs cd 'C:\',
                        // then cd 'a\', then cd 'b\'. Exceptions from these calls are not caught
                        // here.
                        string[] arr = savedCurrentFolder.Split('\\');
                        foreach (string folderPart in arr)
                        {
                            matlabService.Execute("cd '" + folderPart.Replace("'", "''") + "\\'");
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks for functionName with a .m (script) or .p (P-code) extension in the given folder.
        /// </summary>
        private static bool Exists(string currentFolder, string functionName)
        {
            functionName = functionName.Trim();
            bool ret = false;
            string dotm = Path.Combine(currentFolder, functionName + ".m");
            string dotp = Path.Combine(currentFolder, functionName + ".p");
            if (File.Exists(dotm) || File.Exists(dotp))
            {
                ret = true;
            }
            return ret;
        }
    }
}
