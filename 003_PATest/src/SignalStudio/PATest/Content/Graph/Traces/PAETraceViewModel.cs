/*
 * Base screen for PAE traces. It holds x and y double sources paired in one CompositeDataSource
 * and refreshes through the virtual UpdateGuiInfo, which derived classes override because the base
 * version does nothing. It subscribes to the PAE analyzer's current model at construction. Model
 * property changes, view attachment and activation each queue a UI-thread refresh, and model
 * changes also re-raise Curve and DetailedInfo.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Measurement;
using System.ComponentModel;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.PATest.Models;
using System.Collections.Generic;
using SignalStudio.Hardware.MultiChannelAnalyzer;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    public class PAETraceViewModel : Screen
    {
        /// <summary>
        /// Caps the points a derived trace shows, so a 6000-point result is cut to its first 4000.
        /// </summary>
        public const int ConstDisplayLength = 4000;
        PATestApplication app = null;

        public PAETraceViewModel(PATestApplication _app)
        {
            app = _app;
            // Field initializers have already created xCurve and yCurve here; the identity
            // mappings use each value unchanged as its coordinate.
            xCurve.SetXMapping(y => y);
            yCurve.SetYMapping(y => y);
            curve = new CompositeDataSource(xCurve, yCurve);
            // Hooks whichever model is current at construction, and the handler stays attached
            // because OnDeactivate does nothing.
            app.PAEAnalyzerManager.CurrentModel.PropertyChanged += new PropertyChangedEventHandler(PAEMeasurementModel_PropertyChanged);
        }

        protected EnumerableDataSource<double> xCurve = new EnumerableDataSource<double>(new double[] { });
        protected EnumerableDataSource<double> yCurve = new EnumerableDataSource<double>(new double[] { });
        protected CompositeDataSource curve;
        public CompositeDataSource Curve { get { return curve; } }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Queued on the UI thread so that the first draw, after attachment, uses whatever
            // results already exist.
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGuiInfo("", false);
            });
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            Execute.OnUIThreadAsync(() =>
            {
                UpdateGuiInfo("", false);
            });
        }

        void PAEMeasurementModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Refreshes on the UI thread and then re-raises Curve and DetailedInfo, because
            // derived updates may change both.
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGuiInfo(e.PropertyName, false);
                NotifyOfPropertyChange(() => Curve);
                NotifyOfPropertyChange(() => DetailedInfo);
            });
        }

        protected override void OnDeactivate(bool close)
        {
        }

        public virtual void UpdateGuiInfo(string pName, bool forceAll)
        { }

        public bool IsSingle { get; set; }
        public bool IsNotAvailable { get; set; }
        public bool Visible { get; set; }

        public virtual void Reset()
        {
        }

        protected string detailedInfo = "";
        public string DetailedInfo
        {
            get { return detailedInfo; }
            set
            {
                detailedInfo = value;
            }
        }

        /// <summary>
        /// Scans for an exact, case-sensitive key match. When no key matches, it returns default,
        /// whose Key and Value are both null.
        /// </summary>
        protected KeyValuePair<string, double[]> GetTraceResults(Dictionary<string, double[]> Results, string TraceName)
        {
            KeyValuePair<string, double[]> result = new KeyValuePair<string, double[]>();
            foreach (var item in Results)
            {
                if (item.Key == TraceName)
                {
                    result = item;
                    break;
                }
            }
            return result;
        }
    }

}
