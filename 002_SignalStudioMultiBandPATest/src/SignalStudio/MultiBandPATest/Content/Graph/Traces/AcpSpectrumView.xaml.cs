/*
 * Builds the plot of an AcpSpectrumViewModel once, when the control first loads: two spectrum line
 * graphs whose visibility follows bool properties of the view model, then thirty-nine yellow mask
 * lines for the carrier edges and top and for the upper and lower sides of offsets A to F. Every
 * graph added is kept in a list so that Close can take it off the plot. A lock with loaded and
 * closed flags lets the plot be built at most once, and never after Close.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// The ACP spectrum chart of one band: the spectrum without and with DPD, the carrier and offset channel marks,
    /// and the channel and first offset powers.
    /// </summary>
    public partial class AcpSpectrumView : UserControl
    {
        /// <summary>
        /// Holds every graph added to the plot so Close can remove each one; Close empties it.
        /// </summary>
        private readonly List<PointsGraphBase> graphs = new List<PointsGraphBase>();
        private readonly object syncObject = new object();
        /// <summary>
        /// loaded and closed are read and written only under syncObject.
        /// </summary>
        private bool loaded;
        private bool closed;

        public AcpSpectrumView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as AcpSpectrumViewModel;
            // A DataContext of another type leaves the plot empty and loaded false, so a later
            // Loaded can still build it.
            if (vm == null)
                return;

            lock (syncObject)
            {
                // Loaded can be raised again when the control re-enters the visual tree; this
                // check keeps graphs from being added twice and stops any build after Close.
                if (loaded || closed)
                    return;
                loaded = true;

                AddTrace(vm.NoneDpdTrace, vm.NoneDpdColor, "w/o DPD", vm, "NoneDpdVisible");
                AddTrace(vm.FinalDpdTrace, vm.FinalDpdColor, "with DPD", vm, "FinalDpdVisible");
                AddMask(vm.Carrier_Left);
                AddMask(vm.Carrier_Right);
                AddMask(vm.Carrier_Top);
                AddMask(vm.OffsetA_UpperTop);
                AddMask(vm.OffsetA_UpperRight);
                AddMask(vm.OffsetA_UpperLeft);
                AddMask(vm.OffsetA_LowerTop);
                AddMask(vm.OffsetA_LowerRight);
                AddMask(vm.OffsetA_LowerLeft);
                AddMask(vm.OffsetB_UpperTop);
                AddMask(vm.OffsetB_UpperRight);
                AddMask(vm.OffsetB_UpperLeft);
                AddMask(vm.OffsetB_LowerTop);
                AddMask(vm.OffsetB_LowerRight);
                AddMask(vm.OffsetB_LowerLeft);
                AddMask(vm.OffsetC_UpperTop);
                AddMask(vm.OffsetC_UpperRight);
                AddMask(vm.OffsetC_UpperLeft);
                AddMask(vm.OffsetC_LowerTop);
                AddMask(vm.OffsetC_LowerRight);
                AddMask(vm.OffsetC_LowerLeft);
                AddMask(vm.OffsetD_UpperTop);
                AddMask(vm.OffsetD_UpperRight);
                AddMask(vm.OffsetD_UpperLeft);
                AddMask(vm.OffsetD_LowerTop);
                AddMask(vm.OffsetD_LowerRight);
                AddMask(vm.OffsetD_LowerLeft);
                AddMask(vm.OffsetE_UpperTop);
                AddMask(vm.OffsetE_UpperRight);
                AddMask(vm.OffsetE_UpperLeft);
                AddMask(vm.OffsetE_LowerTop);
                AddMask(vm.OffsetE_LowerRight);
                AddMask(vm.OffsetE_LowerLeft);
                AddMask(vm.OffsetF_UpperTop);
                AddMask(vm.OffsetF_UpperRight);
                AddMask(vm.OffsetF_UpperLeft);
                AddMask(vm.OffsetF_LowerTop);
                AddMask(vm.OffsetF_LowerRight);
                AddMask(vm.OffsetF_LowerLeft);

                plotterACP.LegendVisible = false;
                // Fits the view once all graphs are in, so the axes cover the traces and masks
                // together.
                plotterACP.FitToView();
            }
        }

        private void AddTrace(IPointDataSource source, SolidColorBrush brush, string description, object vm, string visibleProperty)
        {
            var graph = plotterACP.AddLineGraph(source, brush.Color, 1, description);
            // Visibility is bound one way to the named bool property of the view model, so true
            // shows the graph and false collapses it.
            BindingOperations.SetBinding(graph, UIElement.VisibilityProperty, new Binding(visibleProperty)
            {
                Source = vm,
                Mode = BindingMode.OneWay,
                Converter = new BooleanToVisibilityConverter()
            });
            graphs.Add(graph);
        }

        private void AddMask(IPointDataSource source)
        {
            // Masks get no visibility binding and an empty description, so they stay shown
            // whatever the trace flags are.
            graphs.Add(plotterACP.AddLineGraph(source, Colors.Yellow, 1, string.Empty));
        }

        public void PlotterFitToView()
        {
            plotterACP.FitToView();
        }

        /// <summary>
        /// Lays the view out for a chart shown alone (with the power results) or beside others (chart only).
        /// </summary>
        /// <param name="isSingle">Whether the chart is shown alone.</param>
        public void AutoLayout(bool isSingle)
        {
            // Only the result panel changes; the chart itself stays shown in both layouts.
            ResultPanel.Visibility = isSingle ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                foreach (var graph in graphs)
                {
                    // Each graph is taken off the plot and its data source detached, so neither
                    // the plot nor the graph keeps a reference to the view model's sources.
                    plotterACP.Children.Remove(graph);
                    graph.DataSource = null;
                }
                graphs.Clear();
            }
        }
    }
}
