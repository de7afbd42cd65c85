/*
 * Wraps a MATLAB automation service for the model layer: each public operation runs inside
 * BeginEdit and forwards to the service from Get<MatlabServiceBase>(), or MatlabServiceBase.Empty
 * when none is found. Start first calls Prepare, which launches a MATLAB process only when the
 * saved process id is not among the running MATLAB processes, waits for a marker figure window and
 * writes the new process id into every application's LocalSettings. Start then has the service
 * start, changes MATLAB to the configured startup directory, and closes the current figure when a
 * process was just launched. CancellationPending lets another thread end the window wait.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace SignalStudio
{
    public class MatlabModel : ModelBase
    {
        /// <summary>
        /// Polled between window waits in Prepare; setting it true aborts the wait with
        /// OperationCanceledException. Prepare sets it back to false before and after waiting.
        /// </summary>
        public bool CancellationPending { get; set; }

        public bool Started
        {
            get
            {
                return Service().Started;
            }
        }

        /// <summary>
        /// Resolved on every call, so callers never get null here.
        /// </summary>
        public MatlabServiceBase Service()
        {
            return this.Get<MatlabServiceBase>() ?? MatlabServiceBase.Empty;
        }

        public MatlabModel()
        {

        }

        /// <summary>
        /// NoInlining keeps GetCurrentMethod reporting this method, which is what BeginEdit
        /// receives; the other forwarding methods use the same pattern.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
            // Prepare runs before and outside BeginEdit; true means a MATLAB instance was just
            // launched.
            bool needClearFigures = Prepare();

            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[0]))
            {
                Service().Start();

                if (Service().Started)
                {
                    var localSettings = this.Get<LocalSettings>();
                    if (localSettings != null && !String.IsNullOrEmpty(localSettings.MatlabStartupDiretory) && Directory.Exists(localSettings.MatlabStartupDiretory))
                    {
                        try
                        {
                            // Single quotes are doubled to escape them inside the MATLAB string
                            // literal, e.g. C:\it's becomes 'C:\it''s'.
                            Service().Execute("cd '" + localSettings.MatlabStartupDiretory.Replace("'", "''") + "'");
                        }
                        catch (Exception)
                        {
                            // If the full path fails, walk into it one backslash-separated segment
                            // at a time with a trailing backslash and a 200 ms pause, e.g.
                            // C:\data\run gives cd 'C:\', cd 'data\', cd 'run\'; errors here are
                            // not caught.
                            var directories = localSettings.MatlabStartupDiretory.Split('\\');

                            foreach (var directory in directories)
                            {
                                Service().Execute("cd '" + directory.Replace("'", "''") + @"\'");
                                System.Threading.Thread.Sleep(200); 
                            }
                        }
                  
                    }

                    if (needClearFigures)
                    {
                        // After a fresh launch the current figure is expected to be the marker
                        // figure opened by the startup command.
                        Service().Execute("close gcf;");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there are no LocalSettings or the saved MatlabProcessId matches a
        /// running MATLAB process; otherwise launches MATLAB and returns true, or throws
        /// OperationCanceledException when cancelled during the wait.
        /// </summary>
        private bool Prepare()
        {
            var localSettings = this.Get<LocalSettings>();

            if (localSettings == null)
                return false;

            var startedProcessId = localSettings.MatlabProcessId;
            var processes = Process.GetProcessesByName("MATLAB");
            if (processes.Any(x => x.Id == startedProcessId))
                return false;

            Service().Started = false;

            var WindowsNameRandom = "Signal Studio Started MATLAB";
            // The -r command enables the automation server and opens a figure titled with the
            // marker text that the window wait looks for.
            var arguments = String.Format(@"-sd ""c:\\"" -r ""enableservice('AutomationServer',true);figure('Name', '{0}')""", WindowsNameRandom);
            Process.Start("matlab", arguments); 

            try
            {
                CancellationPending = false;
 
                // At most 100 waits of 3000 ms, about five minutes; if the window never appears
                // the loop just ends and Prepare still returns true.
                for (var i = 0; i < 100; ++i)
                {
                    if (WindowHelper.WaitForWindow(s => s.Contains(WindowsNameRandom), 3000))
                    {
                        break;
                    }

                    if (CancellationPending)
                        throw new OperationCanceledException();
                }
            }
            finally
            {
                CancellationPending = false;
                
                var newProcesses = Process.GetProcessesByName("MATLAB"); 
                // The new id is the first MATLAB process id absent before the launch; if none
                // appeared, FirstOrDefault gives 0.
                var startedProcessIdActual = newProcesses.Select(x => x.Id).Except(processes.Select(x => x.Id)).FirstOrDefault();

                // Runs in finally, so the id is saved for every application even when the wait was
                // cancelled.
                var appManager = this.Ancestor<ApplicationManager>();
                if (appManager != null)
                {
                    foreach (var app in appManager.Applications)
                    {
                        var appSetting = app.Get<LocalSettings>();
                        if (appSetting != null)
                        {
                            appSetting.MatlabProcessId = startedProcessIdActual;
                            appSetting.Save();
                        }
                    }
                }
            }

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual IEnumerable<string> GetVariableNames()
        {
            IEnumerable<string> names = null;
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[0]))
            {
                names = Service().GetVariableNames();
            }
            return names;
        }

        /// <summary>
        /// Only the variable name goes to BeginEdit; the array is passed straight to the service.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void PutComplexArray(string variableName, Complex[] array)
        {
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { variableName }))
            {
                Service().PutComplexArray(variableName, array);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual Complex[] GetComplexArray(string variableName)
        {
            Complex[] array = null;
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { variableName }))
            {
                array = Service().GetComplexArray(variableName);
            }
            return array;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void PutByteArray(string variableName, byte[] array)
        {
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { variableName }))
            {
                Service().PutWorkspaceData(variableName, "base", array);
                // Replaces the stored variable with its non-conjugate transpose, turning a row
                // into a column or the reverse.
                Service().Execute(String.Format("{0} = {0}.';", variableName));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void PutWorkspaceData(string variableName, object data)
        {
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { variableName }))
            {
                Service().PutWorkspaceData(variableName, "base", data);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual object Invoke(string statement)
        {
            object result = null;
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { statement }))
            {
                result = Service().Invoke(statement);
            }
            return result;
        }
    }
}
