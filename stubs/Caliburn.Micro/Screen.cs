// Stand-in for Caliburn.Micro's Screen and the screen interfaces (IHaveDisplayName, IActivate, IDeactivate,
// IChild, IViewAware, IScreen): activation and deactivation with their hooks, the parent, and the views that
// the view binder attaches. No view binder runs here, so a view is attached only by whoever calls AttachView.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>
    /// Denotes an instance which has a display name.
    /// </summary>
    public interface IHaveDisplayName
    {
        string DisplayName { get; set; }
    }

    /// <summary>
    /// Denotes an instance which requires activation.
    /// </summary>
    public interface IActivate
    {
        bool IsActive { get; }

        void Activate();

        event EventHandler<ActivationEventArgs> Activated;
    }

    /// <summary>
    /// Denotes an instance which requires deactivation.
    /// </summary>
    public interface IDeactivate
    {
        void Deactivate(bool close);

        event EventHandler<DeactivationEventArgs> Deactivated;
    }

    /// <summary>
    /// Denotes a node within a parent/child hierarchy.
    /// </summary>
    public interface IChild
    {
        object Parent { get; set; }
    }

    /// <summary>
    /// Denotes a class which is aware of its view(s).
    /// </summary>
    public interface IViewAware
    {
        void AttachView(object view, object context = null);

        object GetView(object context = null);
    }

    /// <summary>
    /// Denotes an instance which implements <see cref="IHaveDisplayName"/>, <see cref="IActivate"/>, <see cref="IDeactivate"/> and property change notification.
    /// </summary>
    public interface IScreen : IHaveDisplayName, IActivate, IDeactivate, System.ComponentModel.INotifyPropertyChanged
    {
    }

    /// <summary>
    /// EventArgs sent during activation.
    /// </summary>
    public class ActivationEventArgs : EventArgs
    {
        public bool WasInitialized { get; set; }
    }

    /// <summary>
    /// EventArgs sent during deactivation.
    /// </summary>
    public class DeactivationEventArgs : EventArgs
    {
        public bool WasClosed { get; set; }
    }

    /// <summary>
    /// A base implementation of <see cref="IScreen"/>.
    /// </summary>
    public class Screen : PropertyChangedBase, IScreen, IChild, IViewAware
    {
        private static readonly object DefaultContext = new object();

        private readonly Dictionary<object, object> views = new Dictionary<object, object>();
        private string displayName;
        private bool isActive;
        private object parent;

        public Screen()
        {
            this.displayName = this.GetType().FullName;
        }

        public event EventHandler<ActivationEventArgs> Activated;

        public event EventHandler<DeactivationEventArgs> Deactivated;

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        public virtual string DisplayName
        {
            get { return this.displayName; }
            set
            {
                this.displayName = value;
                this.NotifyOfPropertyChange("DisplayName");
            }
        }

        /// <summary>
        /// Gets or sets the parent (the conductor of this screen).
        /// </summary>
        public virtual object Parent
        {
            get { return this.parent; }
            set
            {
                this.parent = value;
                this.NotifyOfPropertyChange("Parent");
            }
        }

        /// <summary>
        /// Indicates whether or not this instance is currently active.
        /// </summary>
        public bool IsActive
        {
            get { return this.isActive; }
            private set
            {
                this.isActive = value;
                this.NotifyOfPropertyChange("IsActive");
            }
        }

        /// <summary>
        /// Indicates whether or not this instance is currently initialized.
        /// </summary>
        public bool IsInitialized { get; private set; }

        void IActivate.Activate()
        {
            if (this.IsActive)
            {
                return;
            }

            var initialized = false;
            if (!this.IsInitialized)
            {
                this.IsInitialized = initialized = true;
                this.OnInitialize();
            }

            this.IsActive = true;
            this.OnActivate();

            var handler = this.Activated;
            if (handler != null)
            {
                handler(this, new ActivationEventArgs { WasInitialized = initialized });
            }
        }

        void IDeactivate.Deactivate(bool close)
        {
            if (this.IsActive || (this.IsInitialized && close))
            {
                this.IsActive = false;
                this.OnDeactivate(close);

                var handler = this.Deactivated;
                if (handler != null)
                {
                    handler(this, new DeactivationEventArgs { WasClosed = close });
                }

                if (close)
                {
                    this.views.Clear();
                }
            }
        }

        /// <summary>
        /// Attaches a view to this instance and calls <see cref="OnViewAttached"/> and <see cref="OnViewLoaded"/>.
        /// </summary>
        public virtual void AttachView(object view, object context = null)
        {
            this.views[context ?? DefaultContext] = view;
            this.OnViewAttached(view, context);
            this.OnViewLoaded(view);
        }

        /// <summary>
        /// Gets a view previously attached to this instance, or null.
        /// </summary>
        public virtual object GetView(object context = null)
        {
            object view;
            this.views.TryGetValue(context ?? DefaultContext, out view);
            return view;
        }

        /// <summary>
        /// Tries to close this instance: through its conductor when it has one, else through the Close method
        /// of its view (setting the view's DialogResult when there is one), as Caliburn.Micro does.
        /// </summary>
        public virtual void TryClose(bool? dialogResult = null)
        {
            var conductor = this.Parent as IConductor;
            if (conductor != null)
            {
                conductor.DeactivateItem(this, true);
                return;
            }

            foreach (var view in this.views.Values.ToArray())
            {
                var closeMethod = view.GetType().GetMethod("Close", Type.EmptyTypes);
                if (closeMethod == null)
                {
                    continue;
                }

                var resultProperty = dialogResult == null ? null : view.GetType().GetProperty("DialogResult");
                if (resultProperty != null)
                {
                    resultProperty.SetValue(view, dialogResult, null);
                }
                else
                {
                    closeMethod.Invoke(view, null);
                }

                return;
            }
        }

        /// <summary>
        /// Called when initializing.
        /// </summary>
        protected virtual void OnInitialize()
        {
        }

        /// <summary>
        /// Called when activating.
        /// </summary>
        protected virtual void OnActivate()
        {
        }

        /// <summary>
        /// Called when deactivating.
        /// </summary>
        /// <param name="close">True if this instance is closing.</param>
        protected virtual void OnDeactivate(bool close)
        {
        }

        /// <summary>
        /// Called when a view is attached.
        /// </summary>
        protected virtual void OnViewAttached(object view, object context)
        {
        }

        /// <summary>
        /// Called when an attached view is loaded.
        /// </summary>
        protected virtual void OnViewLoaded(object view)
        {
        }
    }
}
