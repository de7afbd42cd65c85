/*
 * Code-behind for a plotter that draws a view model's trace as a line with circle markers. Loading
 * and closing may arrive in either order, so both run under one lock and record flags. If Close
 * comes first, loading adds nothing; if loading comes first, Close removes the graphs it added.
 * Export is delegated to the view model.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls;

using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using System.Windows.Input;


namespace SignalStudio.PATest.Content.Graph.Traces
{
    public partial class DynamicEvmView : UserControl
    {
        /// <summary>
        /// Set by loading and read by Close, both under syncObject.
        /// </summary>
        private volatile bool loaded;
        private volatile bool closed;
        private readonly object syncObject = new object();
        /// <summary>
        /// Holds the line and marker graphs added on load so Close can remove both; it is null
        /// after Close.
        /// </summary>
        private LineAndMarker<MarkerPointsGraph> traceLine;

        public DynamicEvmView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DynamicEvmViewModel spectViewModel = this.DataContext as DynamicEvmViewModel;
            // Without the expected data context nothing is drawn, and loaded stays false, so a
            // later Close has nothing to remove.
            if (spectViewModel == null)
            {
                return;
            }

            lock (this.syncObject)
            {
                this.loaded = true;
                if (this.closed)
                {
                    return;
                }

                // Add polyline.
                CirclePointMarker circleMarker = new CirclePointMarker();
                circleMarker.Size = 4;
                circleMarker.Fill = spectViewModel.NoneDpdColor;
                circleMarker.Pen = new Pen(spectViewModel.NoneDpdColor, 0.5);

                // The view model's NoneDpdColor is used for the line, the marker fill and the
                // marker outline alike.
                traceLine = this.plotterEVM.AddLineGraph(spectViewModel.Trace, new Pen(spectViewModel.NoneDpdColor, 1), circleMarker, new PenDescription("Sin"));

                // Remove the legend graph.
                this.plotterEVM.LegendVisible = false;
                this.plotterEVM.Children.Remove(this.plotterEVM.Legend);

                // Fits the view to the trace data before the axes are made static.
                this.plotterEVM.FitToView();

                // Set the horizontal axis is static to improve the performance.
                var horizontalAxis = this.plotterEVM.HorizontalAxis as HorizontalAxis;
                // Only axes of these types are changed; other axis types are left as they are.
                if (horizontalAxis != null)
                {
                    horizontalAxis.AxisControl.IsStaticAxis = true;
                }

                var verticalAxis = this.plotterEVM.VerticalAxis as VerticalAxis;
                if (verticalAxis != null)
                {
                    verticalAxis.AxisControl.IsStaticAxis = true;
                }
            }
        }

        /// <summary>
        /// Fit the plotter to view.
        /// </summary>
        public void PlotterFitToView()
        {
            this.plotterEVM.FitToView();
        }

        /// <summary>
        /// Close.
        /// </summary>
        public void Close()
        {
            // Clear objects in plotter.
            lock (this.syncObject)
            {
                this.closed = true;
                // Before loading there are no graphs to remove. Setting closed first makes a later
                // load skip drawing.
                if (!this.loaded)
                {
                    return;
                }

                // Clear linegraph.
                this.plotterEVM.Children.Remove(this.traceLine.MarkerGraph);
                this.plotterEVM.Children.Remove(this.traceLine.LineGraph);
                this.traceLine = null;
            }
        }

        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            DynamicEvmViewModel spectViewModel = this.DataContext as DynamicEvmViewModel;
            if (spectViewModel == null)
            {
                return;
            }

            spectViewModel.ExportTrace();
        }

        private void HorizontalAxisTitle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
