/*
 * Builds the AM/AM plot of an AmAmViewModel once, on first load, through the TraceGraphs helpers.
 * It adds marker graphs of the measured points and line graphs of the fitted curves without and
 * with DPD, each one passed the view model and the name of a property. The graphs are kept so that
 * Close can hand them to TraceGraphs.Remove.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// The AM/AM chart of one band: the measured points and the fitted curves without and with DPD.
    /// </summary>
    public partial class AmAmView : UserControl
    {
        private readonly List<PointsGraphBase> graphs = new List<PointsGraphBase>();
        private readonly object syncObject = new object();
        private bool loaded;
        private bool closed;

        public AmAmView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as AmAmViewModel;
            if (vm == null)
                return;

            lock (syncObject)
            {
                // A repeated Loaded, or one after Close, returns without adding graphs.
                if (loaded || closed)
                    return;
                loaded = true;

                graphs.Add(TraceGraphs.AddMarkers(plotterAMAM, vm.Trace_NoneDpd, vm.NoneDpdColor, vm, "Trace_NoneDpdVisible"));
                graphs.Add(TraceGraphs.AddMarkers(plotterAMAM, vm.Trace_FinalDpd, vm.FinalDpdColor, vm, "Trace_FinalDpdVisible"));
                graphs.Add(TraceGraphs.AddLine(plotterAMAM, vm.Curve_NoneDpd, vm.NoneDpdColor, "w/o DPD fit", vm, "Curve_NoneDpdVisible"));
                graphs.Add(TraceGraphs.AddLine(plotterAMAM, vm.Curve_FinalDpd, vm.FinalDpdColor, "with DPD fit", vm, "Curve_FinalDpdVisible"));
                plotterAMAM.LegendVisible = false;
                plotterAMAM.FitToView();
            }
        }

        public void PlotterFitToView()
        {
            plotterAMAM.FitToView();
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                // closed is set under the same lock that Loaded takes, so a build cannot start
                // after Close has removed the graphs.
                TraceGraphs.Remove(plotterAMAM, graphs);
            }
        }
    }
}
