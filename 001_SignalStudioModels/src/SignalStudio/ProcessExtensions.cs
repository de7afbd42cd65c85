using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Management;
using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// Process helpers built on ntdll and WMI, so they work only on Windows.
    /// </summary>
    public static class ProcessExtensions
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct ParentProcessUtilities
        {
            // These members must match PROCESS_BASIC_INFORMATION
            internal IntPtr Reserved1;
            internal IntPtr PebBaseAddress;
            internal IntPtr Reserved2_0;
            internal IntPtr Reserved2_1;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;

            /// <summary>
            /// Undocumented ntdll export. The struct size passed in must match what the OS writes
            /// for this class.
            /// </summary>
            [DllImport("ntdll.dll")]
            private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);
            /// <summary>
            /// Gets the parent process of the current process.
            /// </summary>
            /// <returns>An instance of the Process class.</returns>
            public static Process GetParentProcess()
            {
                return GetParentProcess(Process.GetCurrentProcess().Handle);
            }
            /// <summary>
            /// Gets the parent process of specified process.
            /// </summary>
            /// <param name="id">The process id.</param>
            /// <returns>An instance of the Process class.</returns>
            public static Process GetParentProcess(int id)
            {
                // GetProcessById throws ArgumentException when no process has this id.
                Process process = Process.GetProcessById(id);
                return GetParentProcess(process.Handle);
            }
            /// <summary>
            /// Gets the parent process of a specified process.
            /// </summary>
            /// <param name="handle">The process handle.</param>
            /// <returns>An instance of the Process class.</returns>
            public static Process GetParentProcess(IntPtr handle)
            {
                ParentProcessUtilities pbi = new ParentProcessUtilities();
                int returnLength;
                // Class 0 asks for the PROCESS_BASIC_INFORMATION layout this struct mirrors. The
                // handle needs query access.
                int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
                if (status != 0)
                    throw new Win32Exception(status);

                try
                {
                    // If the parent has already exited, GetProcessById throws ArgumentException,
                    // which is turned into null.
                    return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
                }
                catch (ArgumentException)
                {
                    // not found
                    return null;
                }
            }
        }

        #region Parent

        /// <summary>
        /// Gets a process' parent process.
        /// </summary>
        /// <param name="process">Instance of the current <see cref="Process"/>.</param>
        /// <returns><see cref="Process"/> who started the current process or null.</returns>
        /// <exception cref="Win32Exception">If unable to get process information.</exception>
        public static Process Parent(this Process process)
        {
            if (process == null || process.HasExited)
                return null;   // process is not running, it can't have a parent process.

            // Reading Handle needs access to the process; the explorer lookup is used when it
            // yields no handle.
            if (process.Handle == IntPtr.Zero)
            {
                // Try to find a matching parent
                return GetExplorer(process, true);
            }

            Process parent = ParentProcessUtilities.GetParentProcess(process.Handle);
            return parent;
        }

        #endregion Parent

        #region GetExplorer

        /// <summary>
        /// Gets the Windows explorer for the user that is running this process.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="matchByName">if set to <c>true</c> then match by name.</param>
        /// <returns>The parent process or null.</returns>
        private static Process GetExplorer(Process process, bool matchByName = false)
        {
            // Takes whichever explorer process the OS lists first. With several user sessions,
            // that may not be the current user's.
            Process[] candidates = Process.GetProcessesByName("explorer");
            Process myExplorer = candidates.FirstOrDefault();
            if (myExplorer == null)
                return null;

            // A second WMI query runs only when the id match fails and matchByName is set.
            var isSubProcess = GetChildProcesses(myExplorer).Any(x => x.Id == process.Id);

            // check by name
            if (!isSubProcess && matchByName)
                isSubProcess = GetChildProcesses(myExplorer).Any(x => x.ProcessName == process.ProcessName);

            if (!isSubProcess)
                return null;

            return myExplorer;
        }
        #endregion GetExplorer

        #region GetChildProcesses

        /// <summary>
        /// Gets the child processes.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <returns>A list of process objects.</returns>
        public static IEnumerable<Process> GetChildProcesses(this Process process)
        {
            var processes = new List<Process>();
            // One WMI query per call. A child that exits between the query and the lookup makes
            // GetProcessById throw.
            var searcher = new ManagementObjectSearcher(string.Format("Select * From Win32_Process Where ParentProcessID={0}", process.Id));

            foreach (ManagementObject mo in searcher.Get())
            {
                processes.Add(Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])));
            }

            return processes;
        }

        #endregion GetChildProcesses

    }
}
