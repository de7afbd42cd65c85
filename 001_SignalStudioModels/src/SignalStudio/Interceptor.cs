/*
 * Keeps per-tree state for models: the current transaction and its option, the root model that
 * every coupling starts from, and a type-keyed service registry. It also records the thread that
 * created it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SignalStudio
{
    public enum TransactionOption
    {
        Empty,
        Edit,
        Reset,
        Deserialize
    }

    /// <summary>
    /// Shared by every model of one tree: serializes the changes (transactions), couples each change
    /// from the root model down, and holds the services of the tree.
    /// </summary>
    public class Interceptor : MarshalByRefObject
    {
        internal int threadId = -1;
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public Interceptor()
        {
            // The creating thread's id is recorded as the main thread.
            this.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            this.Transaction = Transaction.Empty;
        }

        public IModel RootModel { get; set; }

        public int MainThreadId { get; private set; }

        public Transaction Transaction { get; set; }

        public TransactionOption Option
        {
            get { return this.Transaction.Option; }
        }

        public void Couple(Setting currentSetting)
        {
            // While no root model is set, coupling does nothing.
            if (this.RootModel != null)
            {
                this.RootModel.Couple(currentSetting);
            }
        }

        public object GetService(Type serviceType)
        {
            object service;
            // A type that was never added yields null rather than an exception.
            this.services.TryGetValue(serviceType, out service);
            return service;
        }

        public void AddService(Type serviceType, object serviceInstance)
        {
            // Adding a type a second time replaces the earlier instance.
            this.services[serviceType] = serviceInstance;
        }

        public void RemoveService(Type serviceType)
        {
            this.services.Remove(serviceType);
        }

        /// <summary>
        /// Returning a null lease keeps this remoting object from expiring while the process runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
