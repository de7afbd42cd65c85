/*
 * Supplies the V2 versus time trace by the same steps as the RF power trace. UpdateGuiInfo takes
 * the "timeline" and "V2" arrays from the current model's Results via GetTraceResults and cuts
 * both to ConstDisplayLength when the timeline is longer. It then assigns them to xCurve and
 * yCurve and raises their change events, or sets empty arrays when Results is empty. Reset empties
 * both curves. A new instance is made for every MEF import.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(PAETraceViewModel))]
    public class V2vsTimeViewModel : PAETraceViewModel
    {
        private PATestApplication PATestApp;
        [ImportingConstructor]
        public V2vsTimeViewModel(PATestApplication app)
            : base(app)
        {
            DisplayName = "V2vsTime";
            PATestApp = app;
        }


        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            var dict = PATestApp.PAEAnalyzerManager.CurrentModel.Results;

            if (dict.Count > 0)
            {
                KeyValuePair<string, double[]> pcxData = GetTraceResults(dict, "timeline");
                KeyValuePair<string, double[]> pcyData = GetTraceResults(dict, "V2");

                double[] timelines = pcxData.Value;
                double[] v2s = pcyData.Value;

                double[] timelineToDisplay = null;
                double[] v2ToDisplay = null;
                // The cut length comes from the timeline only, and the V2 array is copied with the
                // same count, so x and y stay paired point for point; e.g. a limit of 1000 keeps
                // samples 0 to 999 of each.
                if (timelines.Length > ConstDisplayLength)
                {
                    timelineToDisplay = new double[ConstDisplayLength];
                    v2ToDisplay = new double[ConstDisplayLength];
                    Array.Copy(timelines, 0, timelineToDisplay, 0, ConstDisplayLength);
                    Array.Copy(v2s, 0, v2ToDisplay, 0, ConstDisplayLength);
                }
                else
                {
                    timelineToDisplay = timelines;
                    v2ToDisplay = v2s;
                }

                xCurve.Data = timelineToDisplay;
                yCurve.Data = v2ToDisplay;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
            else
            {
                // Empty arrays clear the plot while Results holds no entries.
                double[] arrayx = new double[0];
                double[] arrayy = new double[0];

                xCurve.Data = arrayx;
                yCurve.Data = arrayy;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
        }

        /// <summary>
        /// Reset only assigns the empty arrays and raises no change events.
        /// </summary>
        public override void Reset()
        {
            double[] arrayx = new double[0];
            double[] arrayy = new double[0];

            xCurve.Data = arrayx;
            yCurve.Data = arrayy;
        }
    }
}
