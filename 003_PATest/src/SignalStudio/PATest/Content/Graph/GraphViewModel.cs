/*
 * Conducts the graph area between a multi-chart screen and one enlarged chart, and on each mode
 * switch or view attach replaces the details panel content with a fresh measurement screen.
 * IsSingle and ActiveChartViewModel hold the last chosen mode so that OnActivate can restore it
 * when the screen is shown again.
 */
using Caliburn.Micro;
using SignalStudio.PATest.Content.BlockDiagram;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Models;
using System.ComponentModel.Composition;
namespace SignalStudio.PATest.Content.Graph
{
    [Export]
    public class GraphViewModel : Conductor<Screen>
    {
        #region fileds
        private DetailsViewModel detailsViewModel;
        #endregion
        #region properties
        public MultiChartViewModel MultiChartViewModel { get; private set; }
        public ChartViewModel ActiveChartViewModel { get; private set; }
        public PATestApplication PATestApp { get; set; }
        public bool IsSingle { get; set; }
        #endregion
        #region ctor
        [ImportingConstructor]
        public GraphViewModel(PATestApplication app, MultiChartViewModel multiChartViewModel, DetailsViewModel viewModel)
        {
            MultiChartViewModel = multiChartViewModel;
            PATestApp = app;
            detailsViewModel = viewModel;
        }
        #endregion
        #region overrides
        protected override void OnInitialize()
        {
            base.OnInitialize();
            ActivateItem(MultiChartViewModel);
        }

        #endregion
        #region methods
        public void PreviewMouseDoubleClick()
        {
        }
        /// <summary>
        /// Flips IsSingle on every call and stores the given chart even when it is null; the single
        /// view is shown only if that chart exists and is available, otherwise the multi-chart
        /// screen is shown while IsSingle may stay true.
        /// </summary>
        public void SwitchMode(ChartViewModel newActiveChartViewModel)
        {
            IsSingle = !IsSingle;
            ActiveChartViewModel = newActiveChartViewModel;
            if (IsSingle && ActiveChartViewModel != null && !ActiveChartViewModel.IsNotAvailable)
            {
                ActiveChartViewModel.IsSingle = true;
                ActivateItem(ActiveChartViewModel);
            }
            else
            {
                ActivateItem(MultiChartViewModel);
            }
            GridMouseUp();
        }
        protected override void OnActivate()
        {
            // Applies the same test as SwitchMode without flipping the flag, so coming back to
            // this screen shows the mode chosen last.
            if (IsSingle && ActiveChartViewModel != null && !ActiveChartViewModel.IsNotAvailable)
            {
                ActiveChartViewModel.IsSingle = true;
                ActivateItem(ActiveChartViewModel);
            }
            else
            {
                ActivateItem(MultiChartViewModel);
            }
            base.OnActivate();

        }
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            GridMouseUp();
        }
        /// <summary>
        /// Builds a new MeasurementViewModel on every call and activates it in the details
        /// conductor, replacing whatever that panel showed before.
        /// </summary>
        public void GridMouseUp()
        {
            var vm = new MeasurementViewModel(PATestApp);
            (detailsViewModel as Conductor<IScreen>).ActivateItem(vm);
        }
        #endregion
    }
}
