// Stand-in for DynamicDataDisplay's Plotter2DExtensions: AddLineGraph makes the graphs of a data source and adds them to the plotter.
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Microsoft.Research.DynamicDataDisplay
{
    public static class Plotter2DExtensions
    {
        /// <summary>
        /// Adds a line graph of the data source, drawn in the color and thickness given.
        /// </summary>
        public static LineGraph AddLineGraph(this ChartPlotter plotter, IPointDataSource pointSource, Color lineColor, double lineThickness, string description)
        {
            var graph = new LineGraph
            {
                DataSource = pointSource,
                LinePen = new Pen(new SolidColorBrush(lineColor), lineThickness),
                Description = new PenDescription(description),
            };

            plotter.Children.Add(graph);
            return graph;
        }

        /// <summary>
        /// Adds a line graph and a marker graph of the data source.
        /// </summary>
        public static LineAndMarker<MarkerPointsGraph> AddLineGraph(this ChartPlotter plotter, IPointDataSource pointSource, Pen linePen, PointMarker marker, Description description)
        {
            var result = new LineAndMarker<MarkerPointsGraph>
            {
                LineGraph = new LineGraph { DataSource = pointSource, LinePen = linePen, Description = description },
                MarkerGraph = new MarkerPointsGraph { DataSource = pointSource, Marker = marker, Description = description },
            };

            plotter.Children.Add(result.LineGraph);
            plotter.Children.Add(result.MarkerGraph);
            return result;
        }
    }
}
