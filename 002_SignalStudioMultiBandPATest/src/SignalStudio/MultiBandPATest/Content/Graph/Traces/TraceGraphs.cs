/*
 * Puts measured points and fitted curves on a DynamicDataDisplay ChartPlotter for the trace views,
 * and takes them off again. Each Add method creates the graph, attaches it and binds its
 * Visibility to a named boolean property of the view model. It then returns the graph, so the
 * caller can keep it in the list that Remove later takes. Remove detaches every graph from the
 * plotter and from its data source, and empties the list.
 */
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
    /// The graphs that the AM/AM and AM/PM charts put on their plotters, each shown while its view model property is true.
    /// </summary>
    internal static class TraceGraphs
    {
        public static PointsGraphBase AddMarkers(ChartPlotter plotter, IPointDataSource source, Brush brush, object vm, string visibleProperty)
        {
            // Points are drawn as circles of size 2, filled and outlined 0.5 wide in the same
            // brush, with no line between them.
            var graph = new MarkerPointsGraph { DataSource = source, Marker = new CirclePointMarker { Size = 2.0, Fill = brush, Pen = new Pen(brush, 0.5) } };
            plotter.Children.Add(graph);
            BindVisibility(graph, vm, visibleProperty);
            return graph;
        }

        public static PointsGraphBase AddLine(ChartPlotter plotter, IPointDataSource source, SolidColorBrush brush, string description, object vm, string visibleProperty)
        {
            var graph = plotter.AddLineGraph(source, brush.Color, 1, description);
            BindVisibility(graph, vm, visibleProperty);
            return graph;
        }

        public static void Remove(ChartPlotter plotter, List<PointsGraphBase> graphs)
        {
            foreach (var graph in graphs)
            {
                plotter.Children.Remove(graph);
                graph.DataSource = null;
            }
            // Clearing the list makes a second Remove on the same list do nothing.
            graphs.Clear();
        }

        private static void BindVisibility(UIElement graph, object vm, string visibleProperty)
        {
            // The path is the property name as a string, so it must match the view model's
            // property exactly. True gives Visible and false gives Collapsed.
            BindingOperations.SetBinding(graph, UIElement.VisibilityProperty, new Binding(visibleProperty)
            {
                Source = vm,
                Mode = BindingMode.OneWay,
                Converter = new BooleanToVisibilityConverter()
            });
        }
    }
}
