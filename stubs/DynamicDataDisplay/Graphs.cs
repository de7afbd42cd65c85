// Stand-in for DynamicDataDisplay's graphs (LineGraph, MarkerPointsGraph, LineAndMarker<T>) and their
// descriptions: plain WPF elements holding their data source, pen, marker and description. They draw nothing.
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// The description of a graph, as the legend shows it.
    /// </summary>
    public abstract class Description
    {
        protected Description(string brief)
        {
            this.Brief = brief;
        }

        public string Brief { get; private set; }
    }

    /// <summary>
    /// The description of a graph drawn with a pen.
    /// </summary>
    public class PenDescription : Description
    {
        public PenDescription(string description)
            : base(description)
        {
        }
    }

    /// <summary>
    /// A graph of the points of a data source.
    /// </summary>
    public abstract class PointsGraphBase : FrameworkElement, IPlotterElement
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(
            "DataSource", typeof(IPointDataSource), typeof(PointsGraphBase), new FrameworkPropertyMetadata(null));

        public IPointDataSource DataSource
        {
            get { return (IPointDataSource)this.GetValue(DataSourceProperty); }
            set { this.SetValue(DataSourceProperty, value); }
        }

        public Description Description { get; set; }

        public ChartPlotter Plotter { get; private set; }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
            this.Plotter = plotter;
        }

        public void OnPlotterDetaching(ChartPlotter plotter)
        {
            this.Plotter = null;
        }
    }

    /// <summary>
    /// A line through the points of a data source.
    /// </summary>
    public class LineGraph : PointsGraphBase
    {
        public Pen LinePen { get; set; }
    }

    /// <summary>
    /// A marker at each point of a data source.
    /// </summary>
    public class MarkerPointsGraph : PointsGraphBase
    {
        public PointMarker Marker { get; set; }
    }

    /// <summary>
    /// A line graph and a marker graph of one data source.
    /// </summary>
    public sealed class LineAndMarker<T>
    {
        public LineGraph LineGraph { get; set; }

        public T MarkerGraph { get; set; }
    }
}
