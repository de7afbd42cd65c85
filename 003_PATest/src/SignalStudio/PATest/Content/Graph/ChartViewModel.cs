/*
 * Shows one trace at a time in a chart, chosen by display name from every imported TraceViewModel.
 * Start selects the first trace, and setting SelectedCatalogName activates the chosen trace and
 * refreshes it. OnActivate copies this chart's IsSingle onto the current trace, and a double click
 * asks the graph to switch modes. Start must run before activation, because OnActivate reads the
 * selected trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using Caliburn.Micro;
using SignalStudio.PATest.Models;
using SignalStudio.PATest.Content.Graph.Traces;

namespace SignalStudio.PATest.Content.Graph
{
    /// <summary>
    /// NonShared gives each import its own chart with its own selection.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ChartViewModel : Conductor<IScreen>
    {
        private TraceViewModel traceViewModel;
        private GraphViewModel graphViewModel;
        private IEnumerable<TraceViewModel> traces;
        private string selectedCatalog;

        public void UpdateModelData()
        {
            foreach (var trace in traces)
            {
            }
        }

        /// <summary>
        /// This is true until Start or SelectedCatalogName picks a trace.
        /// </summary>
        public bool IsNotAvailable
        {
            get { return traceViewModel == null || traceViewModel.IsNotAvailable; }
        }

        public bool IsSingle { get; set; }

        public List<String> CatalogName
        {
            get { return traces.Select(x => x.DisplayName).ToList(); }
        }

        /// <summary>
        /// The setter expects a name present in CatalogName. It sets the chosen trace's IsSingle to
        /// false before activating it, and OnActivate may set it again later.
        /// </summary>
        public string SelectedCatalogName
        {
            get { return selectedCatalog; }
            set
            {
                selectedCatalog = value;
                traceViewModel = traces.FirstOrDefault(x => x.DisplayName == value);
                traceViewModel.IsSingle = false;
                ActivateItem(traceViewModel);
                traceViewModel.UpdateGuiInfo(null, true);
                NotifyOfPropertyChange(() => SelectedCatalogName);
            }
        }

        public PATestApplication PATestApplication { get; private set; }

        [ImportingConstructor]
        public ChartViewModel(PATestApplication app, GraphViewModel graphViewModel, [ImportMany]IEnumerable<TraceViewModel> traces)
        {
            this.graphViewModel = graphViewModel;
            this.traces = traces;
            this.PATestApplication = app;
        }

        public ChartViewModel Start()
        {
            SelectedCatalogName = traces.Select(x => x.DisplayName).FirstOrDefault();
            return this;
        }

        public void MouseDoubleClick()
        {
            if (IsNotAvailable)
                return;

            // The graph receives this chart so it knows which one to switch.
            graphViewModel.SwitchMode(this);
        }

        protected override void OnActivate()
        {
            traceViewModel.IsSingle = IsSingle;
            base.OnActivate();
        }
    }
}
