/*
 * Wraps one PAE trace in a chart that can appear in a multi-chart layout or alone. Every exported
 * trace view model is imported. Picking a catalog name makes the matching trace this conductor's
 * active item, refreshes it and marks it as not single. Because the part is NonShared, each
 * request to the container yields a separate chart with its own selection. A double-click hands
 * this chart to the shared graph view model, which toggles between single and multi view.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

using Caliburn.Micro;

using SignalStudio.PATest.Content.Graph.Traces;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph
{
    /// <summary>
    /// PAEChartViewModel class.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export]
    public class PAEChartViewModel : Conductor<IScreen>
    {
        // Private field.
        private PAETraceViewModel traceViewModel;

        /// <summary>
        /// Shared parent that decides which layout or chart is shown; MouseDoubleClick calls into
        /// it.
        /// </summary>
        private PAEGraphViewModel paeGraphViewModel;
        private IEnumerable<PAETraceViewModel> traces;
        private string selectedCatalog;

        /// <summary>
        /// UpdateModelData
        /// </summary>
        public void UpdateModelData()
        {
            foreach (var trace in this.traces)
            {
            }
        }

        /// <summary>
        /// IsNotAvailable
        /// </summary>
        public bool IsNotAvailable
        {
            get
            {
                // True until a trace has been selected, and afterwards whenever the selected trace
                // reports itself unavailable.
                return traceViewModel == null || traceViewModel.IsNotAvailable;
            }
        }

        /// <summary>
        /// IsSingle
        /// </summary>
        public bool IsSingle { get; set; }

        /// <summary>
        /// CatalogName
        /// </summary>
        public List<string> CatalogName
        {
            get
            {
                // Rebuilt on each read from the imported traces, in their import order.
                return this.traces.Select(x => x.DisplayName).ToList();
            }
        }

        /// <summary>
        /// SelectedCatalogName
        /// </summary>
        public string SelectedCatalogName
        {
            get
            {
                return this.selectedCatalog;
            }

            set
            {
                this.selectedCatalog = value;
                // The name must belong to one of the imported traces, because the lookup gives
                // null otherwise and the following lines use the result without a check.
                this.traceViewModel = this.traces.FirstOrDefault(x => x.DisplayName == value);
                this.traceViewModel.IsSingle = false;
                // Activating replaces the previously active trace, since this conductor holds one
                // item at a time.
                this.ActivateItem(traceViewModel);
                this.traceViewModel.UpdateGuiInfo("", true);
                this.NotifyOfPropertyChange(() => SelectedCatalogName);
            }
        }

        /// <summary>
        /// PATestApplication
        /// </summary>
        public PATestApplication PATestApplication { get; private set; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="app"></param>
        /// <param name="pAEgraphViewModel"></param>
        /// <param name="traces"></param>
        [ImportingConstructor]
        public PAEChartViewModel(PATestApplication app, PAEGraphViewModel pAEgraphViewModel, [ImportMany] IEnumerable<PAETraceViewModel> traces)
        {
            this.paeGraphViewModel = pAEgraphViewModel;
            this.traces = traces;
            this.PATestApplication = app;
        }

        public PAEChartViewModel Start()
        {
            // Selects the first imported trace so the chart has an active trace before it is
            // activated, which OnActivate relies on. Returning this lets callers create and start
            // a chart in one expression.
            this.SelectedCatalogName = this.traces.Select(x => x.DisplayName).FirstOrDefault();
            return this;
        }

        /// <summary>
        /// Do mouse double click.
        /// </summary>
        public void MouseDoubleClick()
        {
            if (IsNotAvailable)
            {
                return;
            }

            this.paeGraphViewModel.SwitchMode(this);
        }

        protected override void OnActivate()
        {
            // Copies the chart's mode to its trace before activation, so a trace shown alone by
            // the graph view model sees IsSingle true.
            this.traceViewModel.IsSingle = IsSingle;
            base.OnActivate();
        }
    }
}
