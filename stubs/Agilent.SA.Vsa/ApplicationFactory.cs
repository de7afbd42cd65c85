// Stand-in for Agilent.SA.Vsa.ApplicationFactory and ApplicationIdentifier of the Keysight 89600 VSA .NET API: starts
// the VSA host program or attaches to a running one. The stand-in VSA runs inside the calling process, so the
// running instances are those created here that have not quit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SA.Vsa
{
    public static class ApplicationFactory
    {
        private static readonly List<Application> running = new List<Application>();

        /// <summary>
        /// Starts a new VSA, or attaches to the running one when <paramref name="newInstance"/> is false and one runs.
        /// </summary>
        public static Application Create(bool newInstance)
        {
            lock (running)
            {
                if (!newInstance && running.Count > 0)
                {
                    return running[0];
                }

                var application = new Application();
                running.Add(application);
                return application;
            }
        }

        /// <summary>
        /// Starts or attaches to a VSA on a machine, with command line arguments for a new one and a start timeout.
        /// The stand-in runs only in this process: another machine or start arguments are not supported; it starts at once.
        /// </summary>
        public static Application Create(bool newInstance, string arguments, string machineName, int timeout)
        {
            if (!string.IsNullOrEmpty(machineName) && machineName != "." && !string.Equals(machineName, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The 89600 VSA stand-in runs on this machine only, not on " + machineName + ".");
            }

            if (!string.IsNullOrEmpty(arguments))
            {
                throw new NotSupportedException("The 89600 VSA stand-in takes no start arguments.");
            }

            return Create(newInstance);
        }

        public static ApplicationIdentifier[] GetRunningInstances()
        {
            lock (running)
            {
                return running.Select(x => new ApplicationIdentifier(x)).ToArray();
            }
        }

        internal static void Remove(Application application)
        {
            lock (running)
            {
                running.Remove(application);
            }
        }
    }

    /// <summary>
    /// Identifies a running VSA.
    /// </summary>
    public class ApplicationIdentifier
    {
        internal ApplicationIdentifier(Application application)
        {
            Application = application;
        }

        internal Application Application { get; private set; }
    }
}
