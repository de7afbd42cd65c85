using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

namespace SignalStudio
{
    /// <summary>
    /// The Connection class represents the GPIB or RS232 connection to the signal generator
    /// and signal analyzer.
    /// </summary>
    public class Connection : IDisposable, IServiceProvider
    {
        /// <summary>
        /// Keyed by the simple type name, not the full type, so two service types with the same
        /// name in different namespaces share one entry.
        /// </summary>
        private IDictionary<string, object> dict = new Dictionary<string, object>();

        public Connection()
        {
        }

        /// <summary>
        /// Get and set signal generator instance
        /// </summary>
        public SignalGenerator SG { get; set; }

        /// <summary>
        /// Get and set awg instance
        /// </summary>
        public ArbitraryWaveformGenerator Awg { get; set; }

        /// <summary>
        /// Get and set signal analyzer instance
        /// </summary>
        public SignalAnalyzer SA { get; set; }

        /// <summary>
        /// Get and set signal generator multiple sources instance
        /// </summary>
        public SignalGenerator[] SGArray { get; set; }

        /// <summary>
        /// Get and set signal analyzer instance
        /// </summary>
        public ISignalAnalyzer SignalAnalyzer { get; set; }

        /// <summary>
        /// Get and set signal generator instance
        /// </summary>
        public ISignalGenerator SignalGenerator { get; set; }

        /// <summary>
        /// An empty array counts the same as no array, so multiple sources are enabled only with at
        /// least one element.
        /// </summary>
        public virtual bool MultipleSourcesEnabled()
        {
            return SGArray != null && SGArray.Length > 0;
        }

        /// <summary>
        /// Gets the service instance from class respectively
        /// </summary>
        /// <param name="serviceType"></param>
        /// <returns></returns>
        public virtual object GetService(Type serviceType)
        {
            object result = null;
            // serviceType must not be null. An unregistered type yields null.
            this.dict.TryGetValue(serviceType.Name, out result);
            return result;
        }

        /// <summary>
        /// Add a new service
        /// </summary>
        /// <param name="serviceType"></param>
        /// <param name="serviceInstance"></param>
        public virtual void AddService(Type serviceType, object serviceInstance)
        {
            // Overwrites any instance already registered under the same type name.
            this.dict[serviceType.Name] = serviceInstance;
        }

        /// <summary>
        /// Removes a selected service
        /// </summary>
        /// <param name="serviceType"></param>
        public virtual void RemoveService(Type serviceType)
        {
            // Removing an unregistered type does nothing.
            if (this.dict.ContainsKey(serviceType.Name))
            {
                this.dict.Remove(serviceType.Name);
            }
        }

        /// <summary>
        /// Get a service object for the given type
        /// </summary>
        /// <typeparam name="T">Specified service type</typeparam>
        /// <returns>The single instance</returns>
        public T Get<T>() where T : class
        {
            // Null both when nothing is registered and when the stored object is not a T.
            return GetService(typeof(T)) as T;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The instruments are closed before the registered services are disposed. Null entries
            // in SGArray are skipped.
            if (disposing)
            {
                if (SG != null)
                {
                    SG.Close();
                }
                if (Awg != null)
                {
                    Awg.Close();
                }
                if (SA != null)
                {
                    SA.Close();
                }
                if (SGArray != null)
                {
                    foreach (var sg in SGArray)
                    {
                        if (sg != null)
                        {
                            sg.Close();
                        }
                    }
                }
                // Only services that implement IDisposable are disposed. Others stay registered
                // and untouched.
                foreach (var disposableResource in dict.Values.OfType<IDisposable>())
                {
                    disposableResource.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
