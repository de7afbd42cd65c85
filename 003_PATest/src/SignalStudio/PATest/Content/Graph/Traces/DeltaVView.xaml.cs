/*
 * Plots the V1-V2 result against the timeline from the analyzer's current model. The view model,
 * exported through MEF as a PAETraceViewModel, fills its x and y curve data from the "timeline"
 * and "V1-V2" results and raises change notifications. Once loaded, the view adds a blue line for
 * the view model's Curve to its plot. Loaded and Close share a lock and two flags, so whichever
 * runs second sees what the first did.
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
    /// Interaction logic for DeltaVView.xaml
    /// </summary>
    public partial class DeltaVView : UserControl
    {
        bool closed = false;
        /// <summary>
        /// Set by Loaded only when the DataContext is a DeltaVViewModel, even after Close has run;
        /// Close removes the line only when this is true.
        /// </summary>
        bool loaded = false;

        LineGraph traceLine = new LineGraph();
        object syncObject = new object();

        public DeltaVView()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DeltaVViewModel viewModel = DataContext as DeltaVViewModel;
            // Any other DataContext, null included, leaves loaded false, so a later Close removes
            // nothing.
            if (viewModel == null)
            {
                return;
            }

            lock (syncObject)
            {
                loaded = true;
                if (closed) return;
                traceLine = this.PlotDeltaV.AddLineGraph(viewModel.Curve, Brushes.Blue.Color, 1.00, " ");
                PlotDeltaV.LegendVisible = false;
                CirclePointMarker marker = new CirclePointMarker();
                marker.Size = 1.00;
                marker.Fill = Brushes.Blue;
                marker.Pen = new Pen(Brushes.Blue, 0.5);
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
                    PlotDeltaV.Children.Remove(traceLine);
                    // Clears the removed graph's data source and the field, so neither still
                    // refers to the view model's Curve.
                    traceLine.DataSource = null;
                    traceLine = null;
                }
            }
         }

    }

    [Export(typeof(PAETraceViewModel)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class DeltaVViewModel : PAETraceViewModel
    {
        PATestApplication PATestApp;
        
        [ImportingConstructor]
        public DeltaVViewModel(PATestApplication app)
            : base(app)
        {
            DisplayName = "V1-V2";
            PATestApp = app;
        }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            var results = PATestApp.PAEAnalyzerManager.CurrentModel.Results;
            try
            {
                if (results.Count > 0)
                {
                    var dict1 = GetTraceResults(results, "timeline");
                    var dict2 = GetTraceResults(results, "V1-V2");

                    var Timeline = dict1.Value;
                    var V1V2 = dict2.Value;

                    double[] DisplayX = null;
                    double[] DisplayY = null;
                    // Longer timelines are cut to their first ConstDisplayLength points: with a
                    // limit of 1000 and 1500 samples, samples 0 to 999 are shown.
                    if (Timeline.Length > ConstDisplayLength)
                    {
                        DisplayX = new double[ConstDisplayLength];
                        DisplayY = new double[ConstDisplayLength];
                        // The y array is cut by the timeline's length test, so it must also hold
                        // at least ConstDisplayLength values.
                        System.Array.Copy(Timeline, 0, DisplayX, 0, ConstDisplayLength);
                        System.Array.Copy(V1V2, 0, DisplayY, 0, ConstDisplayLength);
                    }
                    else
                    {
                        DisplayX = Timeline;
                        DisplayY = V1V2;
                    }

                    xCurve.Data = DisplayX;
                    yCurve.Data = DisplayY;
                    // Both Data properties are set before either change is raised, so no
                    // notification fires while x and y differ.
                    xCurve.RaiseDataChanged();
                    yCurve.RaiseDataChanged();
                }
                else
                {
                    double[] DisplayX = new double[0];
                    double[] DisplayY = new double[0];

                    xCurve.Data = DisplayX;
                    yCurve.Data = DisplayY;
                    xCurve.RaiseDataChanged();
                    yCurve.RaiseDataChanged();
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is logged as a warning, then rethrown as InvalidOperationException
                // with only the message, so callers never see the original exception type or
                // stack.
                PATestApp.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, ex.Message);
                throw new System.InvalidOperationException(ex.Message);
            }
            
        }

        

        /// <summary>
        /// Empties both curves; unlike UpdateGuiInfo, it raises no data change.
        /// </summary>
        public override void Reset()
        {
            double[] DisplayX = new double[0];
            double[] DisplayY = new double[0];
            xCurve.Data = DisplayX;
            yCurve.Data = DisplayY;
        }
    }
}
