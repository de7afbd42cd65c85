/*
 * Publishes an object graph to other processes over a WCF named pipe. Start wraps the root object
 * in one RemotingService instance, closes any host left by an earlier Start, and opens a new
 * endpoint at the given address. Value, member and invoke requests are passed by path to an
 * Invocation built on the root. Failures are not returned to the caller; they are queued as
 * messages that a client drains with ReadError or discards with Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Single instance mode is needed to hand an existing service object to ServiceHost. With
    /// UseSynchronizationContext off, calls are not marshalled to the thread that opened the host.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    public class RemotingService : IRemotingService
    {
        private Invocation invocation;
        private Queue<string> errorQueue = new Queue<string>();

        /// <summary>
        /// One host exists per process, shared by every Start and Stop call.
        /// </summary>
        private static ServiceHost host;

        public RemotingService(object root)
        {
            this.invocation = new Invocation(root);
        }

        /// <summary>
        /// Returns false, without rethrowing, when building or opening the host throws.
        /// </summary>
        public static bool Start(object root, string address)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
            if (host != null)
            {
                RemotingService.Stop();
            }
            bool result = true;
            try
            {
                var service = new RemotingService(root);
                host = new ServiceHost(service);
                var binding = new NetNamedPipeBinding();
                // Sends time out after five minutes. The receive timeout is set to its maximum so
                // an idle client connection is not dropped.
                binding.SendTimeout = new TimeSpan(0, 5, 0);
                binding.ReceiveTimeout = TimeSpan.MaxValue;
                host.AddServiceEndpoint(typeof(IRemotingService), binding, address);
                host.Open();
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public static void Stop()
        {
            if (host == null)
            {
                return;
            }
            host.Close();
            host = null;
        }

        private void InvokeAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                WriteError(e);
            }
        }

        /// <summary>
        /// Refreshes the thread culture before running the call. On an exception the message is
        /// queued and null is returned, which GetMemberNames turns into an empty array.
        /// </summary>
        private object InvokeFunc(Func<object> func)
        {
            StaticMethods.UpdateCulture();
            try
            {
                return func();
            }
            catch (Exception e)
            {
                WriteError(e);
            }
            return null;
        }

        public void AddTypeName(string shortName, string fullName)
        {
            if (string.IsNullOrEmpty(shortName) || string.IsNullOrEmpty(fullName))
            {
                WriteError(new InvalidOperationException("Invalid name."));
                return;
            }
            this.InvokeAction(() => this.invocation.DoAddTypeName(shortName, fullName));
        }

        public string[] GetMemberNames(string path)
        {
            return this.InvokeFunc(() => this.invocation.DoGetMemberNames(path)) as string[] ?? new string[0];
        }

        public string ReadError()
        {
            if (this.errorQueue.Count <= 0)
            {
                return string.Empty;
            }
            return this.errorQueue.Dequeue();
        }

        public void Clear()
        {
            this.errorQueue.Clear();
        }

        /// <summary>
        /// Not routed through InvokeFunc, so exceptions from this call reach the caller instead of
        /// the error queue.
        /// </summary>
        public string GetPropertyTypeName(string path)
        {
            return this.invocation.DoGetPropertyTypeName(path);
        }

        public object GetValue(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return this.InvokeFunc(() => this.invocation.DoGetValue(path));
        }

        public void SetValue(string path, object value)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            this.InvokeAction(() => this.invocation.DoSetValue(path, value));
        }

        public object Invoke(string path, object[] parameters)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return this.InvokeFunc(() => this.invocation.DoInvoke(path, parameters));
        }

        /// <summary>
        /// Strips nested TargetInvocationException layers, so the queued message is the one thrown
        /// inside the reflected call. When a layer has no inner exception, the outer message is
        /// used.
        /// </summary>
        private void WriteError(Exception e)
        {
            var inner = e;
            //handle 'TargetInvocationException'
            while (inner is TargetInvocationException)
            {
                inner = inner.InnerException;
            }
            this.DoWriteError(inner == null ? e.Message : inner.Message);
        }

        private void DoWriteError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            this.errorQueue.Enqueue(message);
            // Holds at most 1000 messages: adding the 1001st drops the oldest.
            if (this.errorQueue.Count > 1000)
            {
                this.errorQueue.Dequeue();
            }
        }
    }
}
