/*
 * Base class for processing engines; it derives from MarshalByRefObject, so engines can be used
 * across remoting boundaries. Each engine has a change Handler, which defaults to a shared no-op
 * delegate and is passed to sub-engines by Register. Notify records another engine as notified,
 * marks it Valid and raises its change event. ClearNotifiedItems walks that set recursively and
 * marks everything invalid again, and Dispose calls it. Subclasses implement Run and can time
 * steps with Step, which logs through Log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Diagnostics;


namespace SignalStudio
{
    public abstract class EngineBase : MarshalByRefObject, IDisposable
    {
        #region Impl.

        private String name;
        private Log log;

        public EngineBase() : this(null)
        {
        }

        public EngineBase(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;

            NotifiedItems = new HashSet<EngineBase>();
            Handler = s_emptyHandler;
        }

        /// <summary>
        /// Null when the parameterless constructor is used; Log then returns the stored field.
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; }

        public HashSet<EngineBase> NotifiedItems { get; private set; }

        public EventHandler<DataChangedEventArgs> Handler { get; set; }

        public string Name
        {
            get
            {
                // An unset or empty name falls back to the runtime type name, which is then kept.
                if (String.IsNullOrEmpty(name))
                {
                    name = this.GetType().Name;
                }

                return name;
            }
            set
            {
                name = value;
            }
        }

        public int Index { get; set; }
        public Log Log
        {
            get
            {
                // When a service provider is present, the Log it supplies takes precedence, and a
                // value assigned through the setter is not returned.
                if (ServiceProvider != null)
                {
                    return ServiceProvider.GetService(typeof(Log)) as Log;
                }

                return log;
            }
            set
            {
                log = value;
            }
        }

        public bool Valid { get; set; }

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Gives the sub-engine this engine's current Handler and the index; a later change to this
        /// Handler is not passed on.
        /// </summary>
        public T Register<T>(T subItem, int subItemIndex = 0) where T : EngineBase
        {
            subItem.Index = subItemIndex;
            subItem.Handler = Handler;

            return subItem;
        }

        public virtual bool CheckLicense(Connection connection)
        {
            return true;
        }

        public abstract void Run(Connection connection = null);

        public virtual void RaiseDataChanged()
        {
            if (Handler != null)
            {
                DataChangedEventArgs e = new DataChangedEventArgs(this);
                Handler(this, e);
            }
        }

        /// <summary>
        /// The set is changed under a lock on this engine; marking the item and raising its event
        /// happen outside the lock.
        /// </summary>
        protected virtual void Notify(EngineBase item)
        {
            lock (this)
            {
                NotifiedItems.Add(item);
            }

            item.Valid = true;
            item.RaiseDataChanged();
        }

        /// <summary>
        /// Depth first: each notified engine clears its own notified set before it is marked
        /// invalid and raises its change event.
        /// </summary>
        protected virtual void ClearNotifiedItems()
        {
            foreach (var item in NotifiedItems)
            {
                item.ClearNotifiedItems();
                item.Valid = false;
                item.RaiseDataChanged();
            }

            lock (this)
            {
                NotifiedItems.Clear();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearNotifiedItems();
            }
        }

        #endregion

        #endregion

        #region Benchmark

        /// <summary>
        /// Basic benchmark class, log how many ms was used in engine.
        /// </summary>
        public class StepTimer : IDisposable
        {
            EngineBase engine;
            string message;
            Stopwatch watch;

            /// <summary>
            /// Logs the start message when created and, on Dispose, the end message with elapsed
            /// seconds, e.g. 1500 ms logs "(1.5s)". engine.Log must not be null. Used in a using
            /// block around the step being timed.
            /// </summary>
            public StepTimer(EngineBase engine, string message)
            {
                this.engine = engine;
                this.message = message;
                engine.Log.Info("Start {0}.", message);
                watch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                watch.Stop();
                engine.Log.Info("End {0}. ({1}s)", message, watch.ElapsedMilliseconds / 1000.0);
            }
        }

        public virtual StepTimer Step(string message)
        {
            return new StepTimer(this, message);
        }

        #endregion

        /// <summary>
        /// Shared no-op handler, so RaiseDataChanged can call Handler even with no subscribers.
        /// </summary>
        static EventHandler<DataChangedEventArgs> s_emptyHandler = (sender, e) => { };
    }
}
