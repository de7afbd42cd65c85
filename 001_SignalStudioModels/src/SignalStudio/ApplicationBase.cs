/*
 * Base model for each application. It keeps name, selection, dirty and apply-needed state in
 * settings, holds its own service table and runs long operations under a lock shared by all
 * applications. Couple reacts to setting changes: when an application becomes selected it
 * deselects the others under the ApplicationManager, and it marks the application dirty. A Context
 * change instead clears the dirty flag during a deserialize or reset. OnSave and OnRecall are
 * hooks that ApplicationManager calls with this application's JSON entry when it writes or reads a
 * settings file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalStudio
{
    public class ApplicationBase : ModelBase
    {
        public event EventHandler<DataChangedEventArgs> DataChanged;
        public static string dpdLicense = "N7614EMBC|N7614EMBC-TRL|(N7614B-???&&N7614EMIC)|N7614B-TRL|(N7614B-~??&-F??)";
        public static string etLicense = "N7614EMBC|N7614EMBC-TRL|(N7614B-???&&N7614EMIC)|N7614B-TRL|(N7614B-~??&-E??)";

        public StringSetting NameSetting = new StringSetting("Name").Init("").Visible(false).Resettable(false);
        public BoolSetting SelectedSetting = new BoolSetting("Selected").Init(false).Visible(false).Serializable(false).Resettable(false);
        public BoolSetting IsDirtySetting = new BoolSetting("IsDirty").Init(false).Visible(false).Serializable(false);
        public BoolSetting ApplyNeededSetting = new BoolSetting("ApplyNeeded").Init(true).Visible(false).Serializable(false);
        public Setting<MatlabModel> MatlabModelSetting = new Setting<MatlabModel>("MatlabModel").Init(new MatlabModel());
        /// <summary>
        /// Static, so LockedInvoke calls on any application instance run one at a time.
        /// </summary>
        protected internal static object syncObject = new object();
        /// <summary>
        /// Services registered on this application; lookups that miss here fall through to the base
        /// model.
        /// </summary>
        private Dictionary<Type, object> serviceDict = new Dictionary<Type, object>();

        public ApplicationBase()
        {
            Version = "1.0.0.0";
            InternalVersion = "1.0.0.0";

            // Every application starts with its own Log, which the Log property and GetService
            // find first.
            this.AddService(typeof(Log), new Log());
        }

        public string Version
        {
            get; 
            set;
        }

        public string InternalVersion
        {
            get;
            set;
        }

        public string Name
        {
            get { return this.NameSetting.Value; }
            set { this.NameSetting.Value = value; }
        }

        public bool Selected
        {
            get { return this.SelectedSetting.Value; }
            set { this.SelectedSetting.Value = value; }
        }

        [JsonIgnore]
        public bool IsDirty
        {
            get { return this.IsDirtySetting.Value; }
            set { this.IsDirtySetting.Value = value; }
        }

        private ApplicationState applicationState;
        [JsonIgnore]
        public ApplicationState ApplicationState
        {
            get { return applicationState; }
            set
            {
                applicationState = value;
                // Listeners are notified on every assignment, even when the new state equals the
                // old one.
                NotifyOfPropertyChange(() => this.ApplicationState);
            }
        }

        [JsonIgnore]
        public bool CancellationPending
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool ApplyNeeded
        {
            get
            {
                return this.ApplyNeededSetting.Value;
            }
            set
            {
                this.ApplyNeededSetting.Value = !value; // to force update

                // Because of the opposite write above, setting true while already true goes true,
                // false, true, so the final write is always a change.
                this.ApplyNeededSetting.Value = value;
            }
        }

        [JsonIgnore]
        public virtual bool IsRecall
        {
            get
            {
                // True only while an interceptor is attached and its option is Deserialize;
                // without an interceptor it is false.
                return this.Interceptor != null ? this.Interceptor.Option == TransactionOption.Deserialize : false;
            }
        }

        [JsonIgnore]
        public virtual Log Log
        {
            // If no Log service is found, a new Log is created on every such access and is not
            // stored.
            get { return this.Get<Log>() ?? new Log(); }
        }

        public MatlabModel MatlabModel
        {
            get { return this.MatlabModelSetting.Value; }
            set { this.MatlabModelSetting.Value = value; }
        }

        #region Virtual Methods

        public override void AddService(Type serviceType, object serviceInstance)
        {
            // Replaces any service already registered under the same type.
            this.serviceDict[serviceType] = serviceInstance;
        }

        public override object GetService(Type serviceType)
        {
            object service;
            if (this.serviceDict.TryGetValue(serviceType, out service) == false)
            {
                service = base.GetService(serviceType);
            }
            return service;
        }

        public override void Couple(Setting currentSetting)
        {
            var appMgr = this.Ancestor<ApplicationManager>();
            // Applies only when the changed setting is Selected and it became true. The other
            // applications are set to false, and a false value never passes this check, so none of
            // them re-enters this branch.
            if (appMgr != null && currentSetting == this.SelectedSetting && this.Selected == true)
            {
                foreach (var app in appMgr.Applications)
                {
                    if (app != this)
                    {
                        app.Selected = false;
                    }
                }
            }

            if (currentSetting != null)
            {
                // by default, IsDirty is set to true when any setting is changed.
                // this can be overriden to a different value.

                if (currentSetting.Name != "Context")
                {
                    // Context is the one setting exempt from this; its effect depends on the
                    // operation in progress.
                    this.IsDirty = true;
                }
                else
                {
                    // clear flag for IsDirty when application is recalled

                    if (this.Interceptor.Option == TransactionOption.Deserialize
                        || this.Interceptor.Option == TransactionOption.Reset)
                    {
                        // A Context change during a deserialize or reset clears the flag; during
                        // any other operation it leaves IsDirty as it is.
                        this.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action under the static lock and keeps the ApplicationManager's IsBusy set for
        /// its duration. CancellationPending is cleared both before and after the action.
        /// </summary>
        public virtual void LockedInvoke(Action action, bool canThrowException = true)
        {
            lock (ApplicationBase.syncObject)
            {
                try
                {
                    this.CancellationPending = false;

                    this.Ancestor<ApplicationManager>().Do(x => x.IsBusy = true);
                    action();
                }
                catch (Exception ex)
                {
                    // On failure the state returns to Idle and the error is logged with an
                    // "Abort!" prefix before any rethrow.
                    this.ApplicationState = ApplicationState.Idle;

                    // Only the first inner exception of an AggregateException is reported; a task
                    // failure wrapping an IOException logs and rethrows the IOException.
                    var exception = ex is AggregateException ? ex.InnerException : ex;
                    // Out-of-memory failures are logged with fixed advice text instead of the
                    // runtime's message.
                    var message = exception is OutOfMemoryException ? "Out of memory. Please use a smaller waveform or decrease the oversampling ratio." : exception.Message;
                    this.Log.WriteLine(TraceLevel.Error, "Abort! " + message);

                    // With canThrowException false, the failure is only logged and the call
                    // returns normally.
                    if (canThrowException)
                    {
                        throw exception;
                    }
                }
                finally
                {
                    // Runs after a rethrow as well, so the busy flag never stays set after a
                    // failed action.
                    this.Ancestor<ApplicationManager>().Do(x => x.IsBusy = false);
                    this.CancellationPending = false;
                }
            }
        }

        public virtual void RaiseDataChanged(object sender, DataChangedEventArgs args)
        {
            // Raised synchronously on the caller's thread, passing on the given sender rather than
            // this application.
            if (this.DataChanged != null)
            {
                this.DataChanged(sender, args);
            }
        }

        /// <summary>
        /// Default does nothing. Overrides get this application's entry in the parsed settings JSON
        /// before it is written, so edits made in place end up in the file.
        /// </summary>
        public virtual void OnSave(JToken item)
        {
        }

        /// <summary>
        /// Default does nothing. Overrides get this application's entry from the file before it is
        /// deserialized, so edits made in place are what gets applied.
        /// </summary>
        public virtual void OnRecall(JToken item)
        {
        }

        #endregion
    }
}
