/*
 * Hosts the PAE graph area and chooses one child to show: the debug six-chart layout, the normal
 * two-chart layout, or one chart alone. The choice rests on two things. The analyzer manager's
 * current model has a DebugingEnabled flag that picks between the two layouts, and IsSingle is
 * flipped by SwitchMode when a chart is double-clicked. Changes to the model's debugging setting
 * are watched from construction, so the layout follows the flag while the screen lives. Each mode
 * switch and the first view attachment also put a fresh PAE measurement panel into the shared
 * details view.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.Hardware;
using SignalStudio.HardWare;
using SignalStudio.PAE;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph
{
    [Export]
    public class PAEGraphViewModel : Conductor<Screen>
    {
        private Vsa_SA_PAEAnalyzerModel Vsa_SA_PAEAnalyzerModel;
        private Vsa_BBA_SA_PAEModel Vsa_BBA_SA_PAEModel;
        private DetailsViewModel detailsViewModel;

        /// <summary>
        /// PAEMultiChartViewModel
        /// </summary>
        public PAEMultiChartViewModel PAEMultiChartViewModel { get; private set; }

        /// <summary>
        /// ActiveChartViewModel
        /// </summary>
        public PAEChartViewModel ActiveChartViewModel { get; private set; }

        /// <summary>
        /// PATestApplication
        /// </summary>
        public PATestApplication PATestApp { get; set; }

        /// <summary>
        /// PAEDebugMultiChartViewModel
        /// </summary>
        public PAEDebugMultiChartViewModel PAEDebugMultiChartViewModel { get; private set; }

        /// <summary>
        /// IsSingle
        /// </summary>
        public bool IsSingle { get; set; }

        /// <summary>
        /// Requires the current analyzer model to be a Vsa_SA_PAEAnalyzerModel, since the cast
        /// result is used directly to reach its PAE model.
        /// </summary>
        [ImportingConstructor]
        public PAEGraphViewModel(PATestApplication app, PAEMultiChartViewModel pAEMultiChartViewModel, DetailsViewModel viewModel, PAEDebugMultiChartViewModel pAEDebugMultiChartViewModel)
        {
            this.PAEMultiChartViewModel = pAEMultiChartViewModel;
            this.PATestApp = app;
            this.detailsViewModel = viewModel;
            this.PAEDebugMultiChartViewModel = pAEDebugMultiChartViewModel;
            Vsa_SA_PAEAnalyzerModel = PATestApp.PAEAnalyzerManager.CurrentModel as Vsa_SA_PAEAnalyzerModel;
            Vsa_BBA_SA_PAEModel = Vsa_SA_PAEAnalyzerModel.PAEModel;
            ((Setting)Vsa_BBA_SA_PAEModel.DebuggingEnabledSetting).PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(PaeModel_PropertyChanged);
        }

        /// <summary>
        /// Any property change on the debugging setting re-reads the flag from the manager's
        /// current model and shows the matching layout.
        /// </summary>
        private void PaeModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PATestApp.PAEAnalyzerManager.CurrentModel.DebugingEnabled)
            {
                ActivateItem(this.PAEDebugMultiChartViewModel);
            }
            else
            {
                ActivateItem(this.PAEMultiChartViewModel);
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Picks the starting layout before any chart has been chosen.
            if (PATestApp.PAEAnalyzerManager.CurrentModel.DebugingEnabled)
            {
                ActivateItem(this.PAEDebugMultiChartViewModel);
            }
            else
            {
                ActivateItem(this.PAEMultiChartViewModel);
            }
        }

        /// <summary>
        /// Change mouse double click.
        /// </summary>
        public void PreviewMouseDoubleClick()
        {
        }

        /// <summary>
        /// Switch mode.
        /// </summary>
        /// <param name="newActiveChartViewModel"></param>
        public void SwitchMode(PAEChartViewModel newActiveChartViewModel)
        {
            // Each call flips the mode. For example, with IsSingle false a double-click makes it
            // true and that chart fills the area alone. A second double-click makes it false, and
            // the two- or six-chart layout chosen by the debug flag returns.
            this.IsSingle = !this.IsSingle;
            this.ActiveChartViewModel = newActiveChartViewModel;

            // Single view also needs a chart that exists and is available; otherwise the layout is
            // shown even though IsSingle has flipped.
            if (this.IsSingle && this.ActiveChartViewModel != null && !this.ActiveChartViewModel.IsNotAvailable)
            {
                this.ActiveChartViewModel.IsSingle = true;
                this.ActivateItem(this.ActiveChartViewModel);
            }
            else if (PATestApp.PAEAnalyzerManager.CurrentModel.DebugingEnabled)
            {
                this.ActivateItem(this.PAEDebugMultiChartViewModel);
            }
            else
            {
                this.ActivateItem(this.PAEMultiChartViewModel);
            }

            // Refreshes the details pane after every switch.
            GridMouseUp();
        }

        /// <summary>
        /// OnActivate.
        /// </summary>
        protected override void OnActivate()
        {
            // Repeats the selection made in SwitchMode so that reactivating this screen restores
            // the last shown mode and chart.
            if (this.IsSingle && this.ActiveChartViewModel != null && !this.ActiveChartViewModel.IsNotAvailable)
            {
                this.ActiveChartViewModel.IsSingle = true;
                this.ActivateItem(this.ActiveChartViewModel);
            }
            else if (PATestApp.PAEAnalyzerManager.CurrentModel.DebugingEnabled)
            {
                this.ActivateItem(this.PAEDebugMultiChartViewModel);
            }
            else
            {
                this.ActivateItem(this.PAEMultiChartViewModel);
            }

            base.OnActivate();
        }

        /// <summary>
        /// OnViewAttached.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="context"></param>
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Fills the details pane once the view is attached.
            this.GridMouseUp();
        }

        /// <summary>
        /// Set detail view.
        /// </summary>
        public void GridMouseUp()
        {
            // A new view model is built each time, with configuration always visible, and it
            // replaces the details pane's active item.
            var result = new HardwareManagerViewModel(PATestApp.PAEAnalyzerManager) { AlwaysShowConfiguration = true }; 
            result.DisplayName = "PAE Measurements";
            this.detailsViewModel.ActivateItem(result);
        }
    }
}
