/*
 * Plots the RfPower result against the timeline from the analyzer's current model. The
 * MEF-exported view model copies or shares the two result arrays as its x and y curve data,
 * limited to ConstDisplayLength points, and raises change notifications. The view adds a blue line
 * for the view model's Curve when loaded and takes it off on Close. Because Loaded and Close may
 * come in either order, both work under one lock and check each other's flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using Microsoft.Research.DynamicDataDisplay;
using SignalStudio.PATest.Models;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;


namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for RfPowervsTimeView.xaml
    /// </summary>
    public partial class RfPowervsTimeView : UserControl
    {
        bool closed = false;
        /// <summary>
        /// Becomes true only when Loaded finds a RfPowervsTimeViewModel, whether or not Close came
        /// first.
        /// </summary>
        bool loaded = false;

        LineGraph traceLine = new LineGraph();
        object syncObject = new object();

        public RfPowervsTimeView()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RfPowervsTimeViewModel viewModel = DataContext as RfPowervsTimeViewModel;
            if (viewModel == null)
            {
                return;
            }

            lock (syncObject)
            {
                loaded = true;
                // Close came first, so nothing is added to the closed plot.
                if (closed) return;
                traceLine = this.PlotRfPowervsTime.AddLineGraph(viewModel.Curve, Brushes.Blue.Color, 1.00, " ");
                PlotRfPowervsTime.LegendVisible = false;
                CirclePointMarker marker = new CirclePointMarker();
                marker.Size = 1.00;
                marker.Fill = Brushes.Blue;
                marker.Pen = new Pen(Brushes.Blue, 0.5);
                // Point markers go on MarkerGraph, an element apart from the line added above:
                // blue circles of size 1.0 with a 0.5 outline.
                MarkerGraph.Marker = marker;
                
            }
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                if (loaded)
                {
                    PlotRfPowervsTime.Children.Remove(traceLine);
                    // The graph's data source is cleared as well as the field, so the removed
                    // graph keeps no hold on the view model's Curve.
                    traceLine.DataSource = null;
                    traceLine = null;
                }
            }
         }

    }

    [Export(typeof(PAETraceViewModel)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class RfPowervsTimeViewModel : PAETraceViewModel
    {
        PATestApplication PATestApp;
        
        [ImportingConstructor]
        public RfPowervsTimeViewModel(PATestApplication app)
            : base(app)
        {
            // Name shown for this trace.
            DisplayName = "RfPowervsTime";
            PATestApp = app;
        }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            var results = PATestApp.PAEAnalyzerManager.CurrentModel.Results;
           
            if (results.Count > 0)
            {
                var dict1 = GetTraceResults(results, "timeline");
                var dict2 = GetTraceResults(results, "RfPower");

                var Timeline = dict1.Value;
                var RF = dict2.Value;

                double[] DisplayX = null;
                double[] DisplayY = null;
                // Cut to the first ConstDisplayLength points when longer: a 2000-sample timeline
                // with a limit of 1000 keeps samples 0 to 999 on both axes.
                if (Timeline.Length > ConstDisplayLength)
                {
                    DisplayX = new double[ConstDisplayLength];
                    DisplayY = new double[ConstDisplayLength];
                    System.Array.Copy(Timeline, 0, DisplayX, 0, ConstDisplayLength);
                    System.Array.Copy(RF, 0, DisplayY, 0, ConstDisplayLength);
                }
                else
                {
                    // At or under the limit, the result arrays are shared with the curves rather
                    // than copied.
                    DisplayX = Timeline;
                    DisplayY = RF;
                }

                xCurve.Data = DisplayX;
                yCurve.Data = DisplayY;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
            else
            {
                // Empty arrays clear the plot when the model holds no results.
                double[] DisplayX = new double[0];
                double[] DisplayY = new double[0];

                xCurve.Data = DisplayX;
                yCurve.Data = DisplayY;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
        }

        public override void Reset()
        {
            // Clears the data only; unlike UpdateGuiInfo, no change is raised.
            double[] DisplayX = new double[0];
            double[] DisplayY = new double[0];
            xCurve.Data = DisplayX;
            yCurve.Data = DisplayY;
        }
    }
}
