// Stand-in for DynamicDataDisplay's ChartPlotter: a plain WPF control holding its children (graphs, axes,
// legend) and its viewport. It draws nothing; FitToView fits the viewport to the data of its graphs.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Common;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// An element of a chart plotter.
    /// </summary>
    public interface IPlotterElement
    {
        ChartPlotter Plotter { get; }

        void OnPlotterAttached(ChartPlotter plotter);

        void OnPlotterDetaching(ChartPlotter plotter);
    }

    /// <summary>
    /// The children of a chart plotter: they are attached to the plotter while they are in it.
    /// </summary>
    public sealed class PlotterChildrenCollection : D3Collection<IPlotterElement>
    {
        private readonly ChartPlotter plotter;

        internal PlotterChildrenCollection(ChartPlotter plotter)
        {
            this.plotter = plotter;
        }

        protected override void OnItemAdded(IPlotterElement item)
        {
            item.OnPlotterAttached(this.plotter);
        }

        protected override void OnItemRemoving(IPlotterElement item)
        {
            item.OnPlotterDetaching(this.plotter);
        }
    }

    /// <summary>
    /// The visible rectangle of a plotter, in data coordinates.
    /// </summary>
    public class Viewport2D
    {
        public Rect Visible { get; set; }
    }

    /// <summary>
    /// The legend of a chart plotter.
    /// </summary>
    public class Legend : ContentControl, IPlotterElement
    {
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
    /// A chart with a horizontal and a vertical axis and a legend.
    /// </summary>
    [ContentProperty("Children")]
    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            this.Viewport = new Viewport2D { Visible = new Rect(0, 0, 1, 1) };
            this.Children = new PlotterChildrenCollection(this);
            this.HorizontalAxis = new HorizontalAxis();
            this.VerticalAxis = new VerticalAxis();
            this.Legend = new Legend();
            this.Children.Add(this.HorizontalAxis);
            this.Children.Add(this.VerticalAxis);
            this.Children.Add(this.Legend);
        }

        /// <summary>
        /// The graphs, axes and legend of the plotter.
        /// </summary>
        public PlotterChildrenCollection Children { get; private set; }

        public Viewport2D Viewport { get; private set; }

        public GeneralAxis HorizontalAxis { get; private set; }

        public GeneralAxis VerticalAxis { get; private set; }

        public Legend Legend { get; private set; }

        public bool LegendVisible
        {
            get { return this.Legend.Visibility == Visibility.Visible; }
            set { this.Legend.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Fits the viewport to the points of the graphs' data sources.
        /// </summary>
        public void FitToView()
        {
            var points = this.Children.OfType<PointsGraphBase>()
                .Where(x => x.DataSource != null)
                .SelectMany(x => x.DataSource.GetPoints())
                .Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y))
                .ToArray();

            if (points.Length == 0)
            {
                return;
            }

            var bounds = new Rect(points[0], points[0]);
            foreach (var point in points)
            {
                bounds.Union(point);
            }

            this.Viewport.Visible = bounds;
        }
    }
}
