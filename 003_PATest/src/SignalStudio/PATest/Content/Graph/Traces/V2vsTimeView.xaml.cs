/*
 * Code-behind for the V2 versus time plot. On Loaded it adds a blue line graph over the
 * V2vsTimeViewModel's Curve, hides the legend and gives MarkerGraph a small blue circle marker;
 * Close removes that line graph and detaches its data source. The loaded and closed flags, changed
 * under syncObject, let the two calls come in either order: after an early Close, Loaded adds
 * nothing, and a Close before Loaded leaves the plot untouched.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for V2vsTimeView.xaml
    /// </summary>
    public partial class V2vsTimeView : UserControl
    {
        private bool closed;
        private bool loaded;
        private LineGraph traceLine = new LineGraph();

        object syncObject = new object();

        public V2vsTimeView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
            V2vsTimeViewModel context = this.DataContext as V2vsTimeViewModel;
            // Returning here leaves loaded false, so a later Close does not touch the plot.
            if (context == null) return;

            lock (syncObject)
            {
                loaded = true;
                if (closed) return;


                traceLine = PlotV2vsTime.AddLineGraph(context.Curve, Brushes.Blue.Color, 1, " ");
                PlotV2vsTime.LegendVisible = false;


                Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker markerx = new Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker();
                markerx.Size = 1;

                markerx.Fill = Brushes.Blue;
                markerx.Pen = new Pen(Brushes.Blue, 0.5);

                MarkerGraph.Marker = markerx;
            }

        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                if (!loaded) return;

                PlotV2vsTime.Children.Remove(traceLine);
                traceLine.DataSource = null;
                traceLine = null;
            }
        }
    }
}
