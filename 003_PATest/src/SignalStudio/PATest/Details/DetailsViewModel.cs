/*
 * Shows the busy state of the application manager taken from the injected provider. While the
 * screen is active, any property change on the manager raises a change notification for IsBusy.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace SignalStudio.PATest.Details
{
    [Export]
    public class DetailsViewModel : Conductor<IScreen>
    {
        public ApplicationManager ApplicationManager { get; private set; }
        [ImportingConstructor]
        public DetailsViewModel(IApplicationProvider p)
        {
            ApplicationManager = p.ApplicationManager;
        }
        protected override void OnActivate()
        {
            base.OnActivate();
            ApplicationManager.PropertyChanged += ApplicationManager_PropertyChanged;

        }
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // Unsubscribing stops notifications to a deactivated screen and releases the manager's
            // event reference to it.
            ApplicationManager.PropertyChanged -= ApplicationManager_PropertyChanged;
        }

        private void ApplicationManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property name triggers this, not only IsBusy.
            NotifyOfPropertyChange(() => IsBusy);
        }

        public bool IsBusy
        {
            // Read live from the manager; no value is cached here.
            get { return ApplicationManager.IsBusy; }
        }
    }
}
