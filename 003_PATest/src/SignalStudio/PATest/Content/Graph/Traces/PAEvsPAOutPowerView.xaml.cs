/*
 * Shows power-added efficiency against output power in dBm as blue circle markers. The view model
 * reads the RFPowerLog_dBm and PAE arrays from the analyzer's current results, caps them at
 * ConstDisplayLength points and pushes them into the inherited curve sources. The view's Loaded
 * handler and Close share a lock and two flags, so the marker is set only if Loaded runs before
 * Close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using System.Windows.Media;
using System.ComponentModel.Composition;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.ComponentModel;
using SignalStudio.PATest.Controls;
using System.Windows.Controls;
using SignalStudio.PATest.Measurement.EVM;
using SignalStudio.PATest.Models;
using SignalStudio.PATest.Details;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public partial class PAEvsPAOutPowerView : UserControl
    {
        private bool closed = false;
        private bool loaded = false;
        private LineGraph traceLine = new LineGraph();
        /// <summary>
        /// Guards loaded and closed so that Loaded and Close see each other's updates consistently.
        /// </summary>
        private Object syncObject = new Object();

        public PAEvsPAOutPowerView()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a PAEvsPAOutPowerViewModel as DataContext nothing is set up, and loaded
            // stays false.
            PAEvsPAOutPowerViewModel vm = this.DataContext as PAEvsPAOutPowerViewModel;
            if (vm == null)
                return;

            lock (syncObject)
            {
                loaded = true;

                // After Close has run, the marker is left unconfigured.
                if (closed)
                    return;

                //  Plotting CircleMarker
                Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker circleMarker =
                    new Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker { Size = 2.0, Fill = Brushes.Blue, Pen = new Pen(Brushes.Blue, 0.50) };
                // Small blue circles of size 2 with a thin blue outline mark each point.
                MarkerGraph.Marker = circleMarker;
            }
        }

        public void Close()
        {
            lock (syncObject)
            {
                // Marks the view as closed so that a later Loaded skips the marker setup.
                closed = true;
                if (!loaded)
                    return;
            }
        }
    }

    [Export(typeof(PAETraceViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PAEvsPAOutPowerViewModel : PAETraceViewModel
    {
        PATestApplication PATestApp;

        [ImportingConstructor]
        public PAEvsPAOutPowerViewModel(PATestApplication app, DetailsViewModel detailsViewModel)
            : base(app)
        {
            DisplayName = "PAEvsPAOutPower";
            PATestApp = app;
        }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            // Reads the current model's results on each call, so the curve follows whatever set
            // the analyzer manager now exposes.
            Dictionary<string, double[]> Results = PATestApp.PAEAnalyzerManager.CurrentModel.Results;

            // An empty result set clears both curves instead of looking up keys.
            if (Results.Count > 0)
            {
                KeyValuePair<string, double[]> dBmResult = GetTraceResults(Results, "RFPowerLog_dBm");
                KeyValuePair<string, double[]> PaeResult = GetTraceResults(Results, "PAE");
                
                double[] xArray = dBmResult.Value;
                double[] yArray = PaeResult.Value;
                double[] newXArray = null;
                double[] newYArray = null;
                // Only the first ConstDisplayLength points are copied, and yArray is copied with
                // the same count, so this path needs the PAE array to have at least that many
                // entries. For example, 6000 points give 4000, while 3000 points are shown
                // straight from the original arrays without a copy.
                if (xArray.Length > ConstDisplayLength)
                {
                    newXArray = new double[ConstDisplayLength];
                    newYArray = new double[ConstDisplayLength];
                    Array.Copy(xArray, 0, newXArray, 0, ConstDisplayLength);
                    Array.Copy(yArray, 0, newYArray, 0, ConstDisplayLength);
                }
                else
                {
                    newXArray = xArray;
                    newYArray = yArray;
                }
                xCurve.Data = newXArray;
                yCurve.Data = newYArray;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
            else
            {
                double[] xArray = new double[0];
                double[] yArray = new double[0];
                xCurve.Data = xArray;
                yCurve.Data = yArray;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
        }

        /// <summary>
        /// Clears both curves and the detailed text; unlike UpdateGuiInfo, it raises no DataChanged
        /// on either source.
        /// </summary>
        public override void Reset()
        {
            double[] xArray = new double[0];
            double[] yArray = new double[0];
            xCurve.Data = xArray;
            yCurve.Data = yArray;
            detailedInfo = "";
        }
    }
}
