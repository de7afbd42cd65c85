/*
 * Drives the main content area: it switches the active screen among block diagram, graph and PAE
 * result, points the hints and details panels at matching content, and keeps the toolbar toggle
 * buttons in step. Screen activation is queued as tasks on the UI synchronization context captured
 * at call time, so it runs after the current call returns, while the toggle button is checked at
 * once. On activation it listens to the application manager, envelope tracking and PAE analyzer
 * settings and re-raises their changes as IsBusy and PAEEnabled notifications. Attaching the view
 * opens the block diagram first.
 */
using Caliburn.Micro;
using SignalStudio.Hardware;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.PATest.Bottom;
using SignalStudio.PATest.Content.BlockDiagram;
using SignalStudio.PATest.Content.Graph;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Models;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.Content
{
    [Export]
    public class MainContentViewModel : Conductor<IScreen>
    {
        public BlockDiagramViewModel BlockDiagramViewModel { get; private set; }
        public GraphViewModel GraphViewModel { get; private set; }
        public HintsViewModel HintsViewModel { get; private set; }
        public PATestApplication PATestApplication { get; private set; }
        public ApplicationManager ApplicationManager { get; private set; }
        public PAEGraphViewModel PAEGraphViewModel { get; set; }
        public DetailsViewModel DetailsViewModel { get; private set; }

        #region ctor

        /// <summary>
        /// Only stores the injected collaborators; wiring the child screens and subscribing to
        /// events wait until OnActivate.
        /// </summary>
        [ImportingConstructor]
        public MainContentViewModel(IApplicationProvider provider,
                                    PATestApplication paTestApplication,
                                    BlockDiagramViewModel blockDiagramViewModel,
                                    GraphViewModel graphViewModel,
                                    HintsViewModel hintsViewModel,
                                    PAEGraphViewModel pAEGraphViewModel,
                                    DetailsViewModel detailsViewModel)
        {
            ApplicationManager = provider.ApplicationManager;
            PATestApplication = paTestApplication;

            BlockDiagramViewModel = blockDiagramViewModel;
            GraphViewModel = graphViewModel;
            HintsViewModel = hintsViewModel;
            PAEGraphViewModel = pAEGraphViewModel;
            DetailsViewModel = detailsViewModel;
        }
        #endregion

        #region methods
        public void NavigateToDiagram()
        {
            // Queued on the UI context rather than run inline, so activation happens after this
            // method returns; FromCurrentSynchronizationContext throws if the calling thread has
            // no synchronization context.
            Task.Factory.StartNew(() =>
                {
                    ActivateItem(this.BlockDiagramViewModel);
                    BlockDiagramViewModel.NavigateToPreviousBlock();
                },
                CancellationToken.None, TaskCreationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());

            // Checks the matching toolbar toggle right away, before the queued activation runs;
            // nothing happens while no view is attached.
            var view = GetView() as MainContentView;
            if (view != null)
            {
                view.NavigateToDiagram.IsChecked = true;
            }
        }
        public void NavigateToGraph()
        {
            Task.Factory.StartNew(() =>
                {
                    ActivateItem(this.GraphViewModel);
                    // A new hints screen is made on each navigation, pointing at the measurement
                    // help text in this assembly's resources.
                    var vm = new HintsContentViewModel
                    {
                        ResourceUri = "SignalStudio.PATest;component/Resources/Hints/Measurement.rtf",
                    };
                    HintsViewModel.ActivateItem(vm);
                },
                CancellationToken.None, TaskCreationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());

            var view = GetView() as MainContentView;
            if (view != null)
            {
                view.NavigateToGraph.IsChecked = true;
            }
        }
        public void NavigateToPAEResult()
        {
            Task.Factory.StartNew(() =>
            {
                ActivateItem(this.PAEGraphViewModel);

                var vm = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/PAEAnalyzer.rtf",
                };
                HintsViewModel.ActivateItem(vm);

                // Details show the PAE analyzer's hardware manager with configuration always
                // visible, replacing the measurement screen the graph puts there.
                var detailsVm = new HardwareManagerViewModel(PATestApplication.PAEAnalyzerManager)
                {
                    AlwaysShowConfiguration = true,
                    DisplayName = "PAE Measurements",
                };
                DetailsViewModel.ActivateItem(detailsVm);
            },
                CancellationToken.None, TaskCreationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());

            var view = GetView() as MainContentView;
            if (view != null)
            {
                view.NavigateToPAEResult.IsChecked = true;
            }
        }

        /// <summary>
        /// Asks the block diagram to go to its configuration block without changing which screen
        /// this conductor shows.
        /// </summary>
        public void Home()
        {
            BlockDiagramViewModel.Navigate(BlockNames.Configuration, null);
        }

        protected override void OnActivate()
        {
            // ConductWith ties the child screens' activation and deactivation to this conductor's
            // own lifecycle.
            this.BlockDiagramViewModel.ConductWith(this);
            this.GraphViewModel.ConductWith(this);

            base.OnActivate();

            // Three sources share one handler; OnDeactivate removes only the application manager
            // subscription, so the other two stay attached and are added again on each activation.
            this.ApplicationManager.PropertyChanged += ApplicationManager_PropertyChanged;
            PATestApplication.EnvelopeTrackingModel.EnabledSetting.PropertyChanged += ApplicationManager_PropertyChanged;
            this.PATestApplication.PAEAnalyzerManager.CurrentModel.InstrumentModel.IsEnabledSetting.PropertyChanged += ApplicationManager_PropertyChanged;
        }
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            this.ApplicationManager.PropertyChanged -= ApplicationManager_PropertyChanged;
        }

        /// <summary>
        /// Ignores which property changed and re-raises both derived properties for any change from
        /// any source.
        /// </summary>
        private void ApplicationManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => IsBusy);
            NotifyOfPropertyChange(() => PAEEnabled);
        }

        public bool PAEEnabled
        {
            // Reads the envelope tracking flag, not the PAE analyzer setting that also triggers
            // this notification.
            get { return PATestApplication.EnvelopeTrackingModel.Enabled; }
        }
        public bool IsBusy
        {
            get { return this.ApplicationManager.IsBusy; }
        }
        public override void DeactivateItem(IScreen item, bool close)
        {
            base.DeactivateItem(item, close);
        }
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Opens the block diagram as soon as the view is attached, which also checks its
            // toolbar toggle.
            NavigateToDiagram();
        }
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            var MyMainContentView = view as MainContentView;
            if (MyMainContentView != null)
            {
                // Hides the toolbar template's overflow grid by name; if the template has no
                // element called OverflowGrid, nothing changes.
                ToolBar MyToolBar = MyMainContentView.MyToolBar;
                var overflowGrid = MyToolBar.Template.FindName("OverflowGrid", MyToolBar) as FrameworkElement;
                if (overflowGrid != null) overflowGrid.Visibility = Visibility.Collapsed;
            }
        }
        #endregion
    }
}
