/*
 * Supplies the RF power versus time trace from the analyzer results. UpdateGuiInfo reads the
 * current model's Results and uses the base class's GetTraceResults to take the "timeline" array
 * as x and the "RfPower" array as y. It caps both at ConstDisplayLength points, hands them to the
 * xCurve and yCurve sources and raises their change events. With no results it sets both curves to
 * empty arrays. MEF creates a separate instance for every import of PAETraceViewModel.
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
    public class RfPowervsTimeViewModel : PAETraceViewModel
    {
        private PATestApplication PATestApp;
        [ImportingConstructor]
        public RfPowervsTimeViewModel(PATestApplication app)
            : base(app)
        {
            DisplayName = "RfPowervsTime";
            PATestApp = app;
        }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            var dict = PATestApp.PAEAnalyzerManager.CurrentModel.Results;

            if (dict.Count > 0)
            {
                 KeyValuePair<string, double[]> pcxData = GetTraceResults(dict, "timeline");
                 KeyValuePair<string, double[]> pcyData = GetTraceResults(dict, "RfPower");

                double[] timelines = pcxData.Value;
                double[] rfPowers = pcyData.Value;

                double[] timelineToDisplay = null;
                double[] rfPowerToDisplay = null;
                // Whether to truncate is decided from the timeline length alone, and the same
                // count is then cut from the power array. For example, with ConstDisplayLength at
                // 1000 and 5000 timeline points, samples 0 to 999 of each array are plotted.
                if (timelines.Length > ConstDisplayLength)
                {
                    timelineToDisplay = new double[ConstDisplayLength];
                    rfPowerToDisplay = new double[ConstDisplayLength];
                    Array.Copy(timelines, 0, timelineToDisplay, 0, ConstDisplayLength);
                    Array.Copy(rfPowers, 0, rfPowerToDisplay, 0, ConstDisplayLength);
                }
                else
                {
                    // Arrays at or under the limit are passed to the curves as they are, with no
                    // copy made here.
                    timelineToDisplay = timelines;
                    rfPowerToDisplay = rfPowers;
                }


                xCurve.Data = timelineToDisplay;
                yCurve.Data = rfPowerToDisplay;
                // Both change events are raised only after both Data assignments, so the x and y
                // sources already hold matching arrays when they fire.
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }
            else
            {
                double[] arrayx = new double[0];
                double[] arrayy = new double[0];

                xCurve.Data = arrayx;
                yCurve.Data = arrayy;
                xCurve.RaiseDataChanged();
                yCurve.RaiseDataChanged();
            }

        }

        /// <summary>
        /// Unlike UpdateGuiInfo, Reset does not call RaiseDataChanged after emptying the curves.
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
