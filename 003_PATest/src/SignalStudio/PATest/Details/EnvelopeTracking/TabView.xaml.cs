/*
 * Draws one shaping as a blue line with small circle markers, with the legend removed and the view
 * fitted to the data. Building the graph on Loaded and removing it in Close share a lock and two
 * flags, so they work in either order. If Close runs first, Loaded skips building the graph. If
 * Close runs before Loaded, Close returns without touching the trace, which is still null. The
 * preview mouse handlers mark events as handled so the plot ignores right-click, wheel, move and
 * double-click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    /// <summary>
    /// Interaction logic for TabView.xaml
    /// </summary>
    public partial class TabView : System.Windows.Controls.UserControl
    {
        private object syncObject = new object();
        private LineAndMarker<MarkerPointsGraph> trace;
        private bool closed = false;
        private bool loaded = false;

        public TabView()
        {
            this.InitializeComponent();
            this.MouseDoubleClick += this.TabView_MouseDoubleClick;
        }

        private void TabView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The graph is bound to the view model's Trace, so later data changes redraw it without
        /// rebuilding the graph. Without a TabViewModel DataContext, nothing is drawn and the
        /// loaded flag stays false.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as TabViewModel;
            if (viewModel == null)
            {
                return;
            }

            lock (this.syncObject)
            {
                // The flag is set before the closed check, so a later Close knows Loaded has
                // already run, even when the graph was skipped.
                this.loaded = true;
                if (this.closed)
                {
                    return;
                }

                var color = Brushes.Blue;
                var cm = new CirclePointMarker
                {
                    Size = 1.0,
                    Fill = color,
                    Pen = new Pen(color, 0.5)
                };

                this.trace = this.plotter.AddLineGraph(
                    viewModel.Trace,
                    new Pen(color, 1.0),
                    cm,
                    new PenDescription("AM Out"));

                this.plotter.LegendVisible = false;
                this.plotter.Children.Remove(this.plotter.Legend);

                this.plotter.FitToView();

                var hAxis = this.plotter.HorizontalAxis as HorizontalAxis;
                if (hAxis != null)
                {
                    hAxis.AxisControl.IsStaticAxis = true;
                }

                var vAxis = this.plotter.VerticalAxis as VerticalAxis;
                if (vAxis != null)
                {
                    vAxis.AxisControl.IsStaticAxis = true;
                }
            }
        }

        public void PlotterFitToView()
        {
            this.plotter.FitToView();
        }

        /// <summary>
        /// Removes both the marker and line graphs of the trace from the plotter and drops the
        /// reference. It does this only after Loaded has built them.
        /// </summary>
        public void Close()
        {
            lock (this.syncObject)
            {
                this.closed = true;
                if (!this.loaded)
                {
                    return;
                }

                this.plotter.Children.Remove(this.trace.MarkerGraph);
                this.plotter.Children.Remove(this.trace.LineGraph);

                this.trace = null;
            }
        }

        /// <summary>
        /// Marking the right-button events handled keeps them from reaching the plotter's own
        /// handlers.
        /// </summary>
        private void Graph_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Graph_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void TabItem_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TabItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void TabItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        private void TabItem_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
