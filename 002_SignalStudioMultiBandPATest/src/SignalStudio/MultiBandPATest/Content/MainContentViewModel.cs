/*
 * Hosts the main content area as a Caliburn conductor with one active screen, switching between
 * the block diagram and the graph. All child view models and the application manager arrive
 * through MEF constructor injection. Attaching the view navigates to the diagram at once. Each
 * navigation queues the screen switch onto the caller's synchronization context and ticks the
 * matching toolbar toggle immediately. On activation the diagram, graph and hints screens are
 * conducted with this screen, and on load the toolbar's overflow area is hidden.
 */
using System.ComponentModel.Composition;
using System.Management.Instrumentation;
using System.Threading;
using System.Threading.Tasks;
using SignalStudio.MultiBandPATest.Content.BlockDiagram;
using SignalStudio.MultiBandPATest.Content.Graph;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.MultiBandPATest.Bottom;
using HintsContentViewModel = SignalStudio.PATest.Bottom.HintsContentViewModel;
using SignalStudio.MultiBandPATest.Details;
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Content;

namespace SignalStudio.MultiBandPATest.Content
{
    [Export]
    public class MainContentViewModel : Conductor<IScreen>
    {
        public BlockDiagramViewModel BlockDiagramViewModel { get; private set; }
        public GraphViewModel GraphViewModel { get; private set; }
        public HintsViewModel HintsViewModel { get; private set; }
        public DetailsViewModel DetailsViewModel { get; private set; }
        public MultiBandPATestApplication MultiBandPATestApplication { get; private set; }
        public ApplicationManager ApplicationManager { get; private set; }

        [ImportingConstructor]
        public MainContentViewModel(IApplicationProvider provider, MultiBandPATestApplication app,
            BlockDiagramViewModel blockDiagramViewModel, DetailsViewModel detailsViewModel,
            GraphViewModel graphViewModel, HintsViewModel hintsViewModel)
        {
            this.ApplicationManager = provider.ApplicationManager;
            MultiBandPATestApplication = app;
            BlockDiagramViewModel = blockDiagramViewModel;
            DetailsViewModel = detailsViewModel;
            GraphViewModel = graphViewModel;
            HintsViewModel = hintsViewModel;
        }

        public void NavigateToDiagram()
        {
            // The switch is queued as a task on the caller's synchronization context, so it runs
            // after this method returns and after the toggle below is checked. The caller must be
            // on a thread with a synchronization context, such as the UI thread, or
            // FromCurrentSynchronizationContext throws.
            Task.Factory.StartNew(() =>
                {
                    ActivateItem(BlockDiagramViewModel);
                    BlockDiagramViewModel.NavigateToPreviousBlock();
                },
                CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

            if (GetView() is MainContentView view)
                view.NavigateToDiagram.IsChecked = true;
        }

        public void NavigateToGraph()
        {
            Task.Factory.StartNew(() =>
                {
                    ActivateItem(GraphViewModel);
                    // Entering the graph also switches the hints pane to the measurement hint
                    // document.
                    var hint = new HintsContentViewModel
                        {ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/Measurement.rtf"};
                    HintsViewModel.ActivateItem(hint);
                },
                CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

            if (GetView() is MainContentView view)
                view.NavigateToGraph.IsChecked = true;
        }

        public void Home()
        {
        }

        #region Caliburn

        protected override void OnActivate()
        {
            // Conducting the children with this screen makes them activate and deactivate along
            // with it, not only when one is switched in as the active item.
            BlockDiagramViewModel.ConductWith(this);
            GraphViewModel.ConductWith(this);
            HintsViewModel.ConductWith(this);
            base.OnActivate();
        }

        public override void DeactivateItem(IScreen item, bool close)
        {
            base.DeactivateItem(item, close);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Opening the view always starts on the block diagram.
            NavigateToDiagram();
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            if (view is MainContentView view2)
            {
                var toolBar = view2.MyToolBar;
                // FindName looks up the named part in the toolbar's template and yields null if
                // the template has none, in which case nothing is hidden.
                var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as
                    System.Windows.FrameworkElement;
                if (overflowGrid != null)
                    overflowGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #endregion
    }
}
