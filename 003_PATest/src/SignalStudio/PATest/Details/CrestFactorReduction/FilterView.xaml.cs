/*
 * Code-behind for the filter plot on the crest factor reduction page. On Loaded it adds a blue
 * line with circle markers over the FilterViewModel's Trace, removes the legend, fits the view and
 * marks both axes static. Close later removes the line and marker graphs. The loaded and closed
 * flags, set under syncObject, let Loaded and Close arrive in either order. Preview mouse handlers
 * mark right-button, wheel and double-click input as handled, and mouse movement asks the view
 * model to update its graph.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Diagnostics;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    /// <summary>
    /// Interaction logic for FilterView.xaml
    /// </summary>
    public partial class FilterView : UserControl
    {
        /// <summary>
        /// Set in Loaded from AddLineGraph, which returns both the line and the marker graph; Close
        /// needs both parts to remove them from the plotter.
        /// </summary>
        private LineAndMarker<MarkerPointsGraph> trace = null;

        private bool closed;
        private bool loaded;


        object syncObject = new object();

        public FilterView()
        {

            InitializeComponent();
            MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(TabView_MouseDoubleClick);
        }

        void TabView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            FilterViewModel context = this.DataContext as FilterViewModel;
            if (context == null) return;

            lock (syncObject)
            {
                loaded = true;
                if (closed) return;

                var color = Brushes.Blue;

                var varker = new Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker();
                varker.Size = 1;

                varker.Fill = color;
                varker.Pen = new Pen(color, 0.5);



                trace = plotter.AddLineGraph(context.Trace,
                        new Pen(Brushes.Blue, 1),
                        varker,
                        new PenDescription("AM Out"));


                plotter.LegendVisible = false;
                plotter.Children.Remove(plotter.Legend);

                // The plot is fitted to the trace before IsStaticAxis is set on either axis.
                plotter.FitToView();

                // The as casts skip any axis that is not the HorizontalAxis or VerticalAxis type,
                // leaving it unchanged.
                HorizontalAxis _horizontalAxis = plotter.HorizontalAxis as HorizontalAxis;
                if (null != _horizontalAxis)
                {
                    _horizontalAxis.AxisControl.IsStaticAxis = true;
                }
                VerticalAxis _verticalAxis = plotter.VerticalAxis as VerticalAxis;
                 if (null != _verticalAxis)
                {
                    _verticalAxis.AxisControl.IsStaticAxis = true;
                }
            }
        }

        /// <summary>
        /// Lets callers outside this control refit the plot to its current data.
        /// </summary>
        public void PlotterFitToView() 
        {
            plotter.FitToView();
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                if (!loaded) return;

                // Both parts have to be removed; removing only the line graph would leave the
                // marker graph among the plotter's children.
                plotter.Children.Remove(trace.MarkerGraph);
                plotter.Children.Remove(trace.LineGraph);

                trace = null;
            }
        }

        private void Graph_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking a preview event handled stops its tunnelling to child elements and
            // suppresses the matching bubbling event, so this right-button press goes no further;
            // the release, wheel and double-click handlers below do the same.
            e.Handled = true;
        }

        private void Graph_PreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void TabItem_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void TabItem_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void TabItem_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Each mouse move is marked handled and calls UpdateGraph on the view model, so that
            // method runs once per move event.
            e.Handled = true;
            FilterViewModel context = this.DataContext as FilterViewModel;
            if (context == null) return;

            context.UpdateGraph();

        }

        private void TabItem_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
