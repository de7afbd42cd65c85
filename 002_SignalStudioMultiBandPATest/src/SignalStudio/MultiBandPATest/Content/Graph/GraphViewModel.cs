/*
 * Hosts the chart area, showing either the grid of charts or one chart enlarged, and refreshes the
 * measurement settings in the details pane. SwitchMode flips IsSingle on every call and records
 * the chart that asked; that chart is shown only if it is set and available, otherwise the grid is
 * shown. OnActivate makes the same choice, so a reactivated graph returns to its last mode.
 */
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Details;
using System.ComponentModel.Composition;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
    [Export]
    public class GraphViewModel : Conductor<Screen>
    {
        public MultiChartViewModel MultiChartViewModel { get; private set; }
        public ChartViewModel ActiveChartViewModel { get; private set; }

        public MultiBandPATestApplication PATestApp { get; set; }
        public bool IsSingle { get; set; }

        [ImportingConstructor]
        public GraphViewModel(MultiBandPATestApplication app, MultiChartViewModel multiChartViewModel)
        {
            MultiChartViewModel = multiChartViewModel;
            PATestApp = app;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // The grid is the first screen shown.
            ActivateItem(MultiChartViewModel);
        }

        public void PreviewMouseDoubleClick()
        {

        }

        public void SwitchMode(ChartViewModel newActiveChartViewModel)
        {
            // The flag toggles before availability is checked; for example, from false with an
            // unavailable chart it becomes true while the grid is shown, and the next call sets it
            // back to false.
            IsSingle = !IsSingle;
            ActiveChartViewModel = newActiveChartViewModel;

            if (IsSingle && ActiveChartViewModel != null && !ActiveChartViewModel.IsNotAvailable)
            {
                // The chart keeps this flag, so its OnActivate puts its trace into single mode.
                ActiveChartViewModel.IsSingle = true;
                ActivateItem(ActiveChartViewModel);
            }
            else
            {
                ActivateItem(MultiChartViewModel);
            }
            // Every mode switch rebuilds the measurement panel.
            GridMouseUp();
        }

        protected override void OnActivate()
        {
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
            // The measurement panel first appears once the view is attached.
            GridMouseUp();
        }

        /// <summary>
        /// Builds a new MeasurementViewModel from the application on each call and activates it in
        /// the details conductor resolved from the IoC container.
        /// </summary>
        public void GridMouseUp()
        {
            var details = IoC.Get<DetailsViewModel>();

            var measurementViewModel = new MeasurementViewModel(PATestApp);

            details.ActivateItem(measurementViewModel); 
        }
    }
}
