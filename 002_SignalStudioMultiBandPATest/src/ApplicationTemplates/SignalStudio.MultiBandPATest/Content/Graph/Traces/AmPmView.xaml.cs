using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// The AM/PM chart of one band: the measured points and the fitted curves without and with DPD.
    /// </summary>
    public partial class AmPmView : UserControl
    {
        private readonly List<PointsGraphBase> graphs = new List<PointsGraphBase>();
        private readonly object syncObject = new object();
        private bool loaded;
        private bool closed;

        public AmPmView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as AmPmViewModel;
            if (vm == null)
                return;

            lock (syncObject)
            {
                if (loaded || closed)
                    return;
                loaded = true;

                graphs.Add(AddMarkers(vm.Trace_NoneDpd, vm.NoneDpdColor, vm, "Trace_NoneDpdVisible"));
                graphs.Add(AddMarkers(vm.Trace_FinalDpd, vm.FinalDpdColor, vm, "Trace_FinalDpdVisible"));
                graphs.Add(AddLine(vm.Curve_NoneDpd, vm.NoneDpdColor, "w/o DPD fit", vm, "Curve_NoneDpdVisible"));
                graphs.Add(AddLine(vm.Curve_FinalDpd, vm.FinalDpdColor, "with DPD fit", vm, "Curve_FinalDpdVisible"));
                plotterAMPM.LegendVisible = false;
                plotterAMPM.FitToView();
            }
        }

        private PointsGraphBase AddMarkers(IPointDataSource source, Brush brush, object vm, string visibleProperty)
        {
            var graph = new MarkerPointsGraph { DataSource = source, Marker = new CirclePointMarker { Size = 2.0, Fill = brush, Pen = new Pen(brush, 0.5) } };
            plotterAMPM.Children.Add(graph);
            BindVisibility(graph, vm, visibleProperty);
            return graph;
        }

        private PointsGraphBase AddLine(IPointDataSource source, SolidColorBrush brush, string description, object vm, string visibleProperty)
        {
            var graph = plotterAMPM.AddLineGraph(source, brush.Color, 1, description);
            BindVisibility(graph, vm, visibleProperty);
            return graph;
        }

        private static void BindVisibility(UIElement graph, object vm, string visibleProperty)
        {
            BindingOperations.SetBinding(graph, UIElement.VisibilityProperty, new Binding(visibleProperty)
            {
                Source = vm,
                Mode = BindingMode.OneWay,
                Converter = new BooleanToVisibilityConverter()
            });
        }

        public void PlotterFitToView()
        {
            plotterAMPM.FitToView();
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                foreach (var graph in graphs)
                {
                    plotterAMPM.Children.Remove(graph);
                    graph.DataSource = null;
                }
                graphs.Clear();
            }
        }
    }
}
