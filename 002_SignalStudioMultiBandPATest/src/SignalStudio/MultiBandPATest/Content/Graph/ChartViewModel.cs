/*
 * Shows one trace view model as the active screen of a Caliburn.Micro conductor and asks the
 * GraphViewModel to toggle grid or single display when double-clicked. Setting SelectedCatalogName
 * activates the trace in grid mode and refreshes it. OnActivate then copies this chart's IsSingle
 * flag onto the trace, so the flag must be set before activation. A chart with no trace, or whose
 * trace is unavailable, ignores double-clicks.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using SignalStudio.MultiBandPATest.Models;
namespace SignalStudio.MultiBandPATest.Content.Graph
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ChartViewModel : Conductor<Screen>
    {
        private Traces.TraceViewModel traceViewModel;
        private GraphViewModel graphViewModel;
        private string selectedCatalog;

        public bool IsNotAvailable
        {
            get
            {
                return traceViewModel == null || traceViewModel.IsNotAvailable;
            }
        }

        public bool IsSingle { get; set; }

        public string SelectedCatalogName
        {
            get
            {
                return selectedCatalog;
            }
            set
            {
                selectedCatalog = value;
                // Always forces grid mode and refreshes the trace, whatever IsSingle holds; this
                // throws if the chart was built with a null trace.
                traceViewModel.IsSingle = false;
                this.ActivateItem(traceViewModel);
                traceViewModel.UpdateGuiInfo("", true);
                NotifyOfPropertyChange(() => SelectedCatalogName);
            }
        }

        public MultiBandPATestApplication PATestApplication { get; private set; }

        public ChartViewModel(MultiBandPATestApplication app, Traces.TraceViewModel traceView)
        {
            // Resolved from the IoC container rather than passed in, so MouseDoubleClick can reach
            // the graph that hosts the charts.
            graphViewModel = IoC.Get<GraphViewModel>();
            traceViewModel = traceView;
            PATestApplication = app;
        }
        
        public void MouseDoubleClick()
        {
            if (IsNotAvailable)
            {
                return;
            }
            graphViewModel.SwitchMode(this);
        }

        protected override void OnActivate()
        {
            // Runs before base activation, so the trace already has the right mode when the
            // conductor activates it.
            traceViewModel.IsSingle = IsSingle;
            base.OnActivate();
        }
    }
}
