/*
 * Plots dynamic EVM against either output power (ChannelPower) or input power (InputPower). It
 * does this with two float sources joined in one CompositeDataSource. While the screen is active,
 * it listens to the measurement model's PropertyChanged, moves each event to the UI thread and
 * hands it to UpdateGuiInfo. That method re-raises the axis title, rebuilds the trace through
 * UpdateTrace and refits the plotter. Changing XAxis forces a full rebuild at once. The
 * subscription is added in OnActivate and removed in OnDeactivate, so activations and
 * deactivations must pair up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Measurement;
using System.ComponentModel;
using SignalStudio.PATest.Details;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.PATest.Controls;
using SignalStudio.PATest.Measurement.EVM;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    [Export(typeof(TraceViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DynamicEvmViewModel : TraceViewModel
    {
        /// <summary>
        /// Lists every XAxisType value with its description for an axis selector to bind to, and
        /// builds the list again on each read.
        /// </summary>
        public IEnumerable<ValueDescription> XAxisTypes { get { return EnumHelper.GetAllValuesAndDescriptions<XAxisType>(); } }

        private XAxisType p_eClass;
        /// <summary>
        /// A new value rebuilds the trace at once with forceAll true, so the x data switches source
        /// without waiting for fresh measurement data; setting the same value does nothing.
        /// </summary>
        public XAxisType XAxis
        {
            get { return p_eClass; }
            set
            {
                if (p_eClass != value)
                {
                    p_eClass = value;
                    UpdateGuiInfo("", true);
                    NotifyOfPropertyChange(() => XAxis);
                }
            }
        }

        /// <summary>
        /// Empty arrays let the plot start with no points until a result arrives.
        /// </summary>
        EnumerableDataSource<float> xTrace = new EnumerableDataSource<float>(new float[] { });
        EnumerableDataSource<float> yTrace = new EnumerableDataSource<float>(new float[] { });
        CompositeDataSource trace;

        [ImportingConstructor]
        public DynamicEvmViewModel(SignalStudio.PATest.Models.PATestApplication app, DetailsViewModel detailsViewModel)
            : base(detailsViewModel)
        {
            DisplayName = "Dynamic-EVM";
            PATestApp = app;

            // Identity mappings use each x value as the X coordinate and each y value as the Y
            // coordinate; field initializers have already created both sources by the time this
            // runs.
            xTrace.SetXMapping(y => y);
            yTrace.SetYMapping(y => y);
            trace = new CompositeDataSource(xTrace, yTrace);
        }
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
        }
        protected override void OnActivate()
        {
            base.OnActivate();
            // A handler is added on each activation and OnDeactivate removes it, so each
            // activation must be matched by a deactivation or the handlers build up.
            PATestApp.MeasurementModel.PropertyChanged += new PropertyChangedEventHandler(EvmMeasurementModel_PropertyChanged);
        }

        void EvmMeasurementModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Model events may arrive off the UI thread, so the update is queued onto it because
            // it touches the data sources and the view.
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGuiInfo(e.PropertyName, false);
            });
        }
        protected override void OnDeactivate(bool close)
        {
            // Only a DynamicEvmView is closed, and this happens before the base deactivation and
            // the unsubscribe.
            if (GetView() is DynamicEvmView)
            {
                (GetView() as DynamicEvmView).Close();
            }
            base.OnDeactivate(close);
            // A newly built delegate removes the earlier one because delegates compare equal by
            // target and method.
            PATestApp.MeasurementModel.PropertyChanged -= new PropertyChangedEventHandler(EvmMeasurementModel_PropertyChanged);
        }

        public void ExportTrace()
        {
        }

        public string VerticalAxisTitle
        {
            get
            {
                // Raw format puts a prefix, decoded from a fixed two-byte UTF-16 sequence, in
                // front of the same "EVM(%)" text used by the other formats.
                if (PATestApp.MeasurementModel.WaveformFormat != WaveformFormat.Raw)
                {
                    return "EVM(%)";
                }
                else
                {
                    byte[] unicodeBytes = new byte[] { 0x94, 0x03 };
                    return Encoding.Unicode.GetString(unicodeBytes) + "EVM(%)";
                }
            }
        }

        public bool TraceVisible { get; set; }

        public CompositeDataSource Trace { get { return trace; } }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            // This is raised on every call because the title depends on WaveformFormat and nothing
            // else here announces that it changed.
            NotifyOfPropertyChange("VerticalAxisTitle");

            UpdateTrace(pName, forceAll);
            // Refitting after each update rescales the axes to fit the current point set.
            if (GetView() is DynamicEvmView)
            {
                (GetView() as DynamicEvmView).PlotterFitToView();
            }
        }

        public DynamicEvmMeasurementResult DynamicEvmMeasurementResult
        {
            get
            {
                // Returns null when PATestApp.IsNull() reports true, and UpdateTrace treats that
                // as having no result.
                if (PATestApp.IsNull())
                    return null;
                return PATestApp.DynamicEvmMeasurementResult;
            }
        }

        /// <summary>
        /// Acts only on EvmNewDataAppended events or when updateAll is set. Both sources are
        /// cleared when the model is missing, reports no new data, or the trace list is empty. A
        /// null or invalid result leaves the previous points in place with TraceVisible false.
        /// Every case that acts ends by raising DataChanged on both sources.
        /// </summary>
        private void UpdateTrace(String PropertyName, bool updateAll = false)
        {
            if (PropertyName == "EvmNewDataAppended" || updateAll)
            {
                bool visible = false;
                if (MeasurmentModel.IsNotNull() && MeasurmentModel.EvmNewDataAppended)
                {
                    DynamicEvmMeasurementResult dEvmResult = DynamicEvmMeasurementResult;
                    if (dEvmResult.IsNotNull() && dEvmResult.IsResultsValid)
                    {
                        var data = dEvmResult.TraceData;

                        if (data.IsNotNull() && data.Count() > 0)
                        {
                            try
                            {
                                // These projections are deferred, so the data is read by index
                                // each time the plotter enumerates them.
                                if (XAxis == XAxisType.PAout)
                                {
                                    // Stream x
                                    xTrace.Data = Enumerable.Range(0, data.Count()).Select(j => (float)data.ElementAt(j).ChannelPower);
                                }
                                else
                                {
                                    // Stream x
                                    xTrace.Data = Enumerable.Range(0, data.Count()).Select(j => (float)data.ElementAt(j).InputPower);
                                }

                                // Stream y
                                yTrace.Data = Enumerable.Range(0, data.Count()).Select(j => (float)data.ElementAt(j).RMS_EVM_Avg);

                                // Raw values are scaled by 100, so 0.025 becomes 2.5. Enumerating
                                // yTrace.Data here also fixes the scaled values in an array.
                                if (PATestApp.MeasurementModel.WaveformFormat == WaveformFormat.Raw)
                                {
                                    float[] rawDEVM = new float[data.Count()];
                                    int i = 0;
                                    foreach (var value in yTrace.Data)
                                    {
                                        rawDEVM[i++] = (float)value * 100;
                                    }
                                    yTrace.Data = Enumerable.Range(0, rawDEVM.Length).Select(j => rawDEVM[j]);
                                }
                                visible = true;
                            }
                            catch
                            {
                                // Any exception while building the trace empties both sources and
                                // hides the trace.
                                visible = false;
                                xTrace.Data = new float[] { };
                                yTrace.Data = new float[] { };
                            }
                        }
                        else
                        {
                            xTrace.Data = new float[] { };
                            yTrace.Data = new float[] { };
                        }
                    }
                }
                else
                {
                    xTrace.Data = new float[] { };
                    yTrace.Data = new float[] { };
                }

                // This is true only when both sources were assigned without an exception.
                TraceVisible = visible;
                xTrace.RaiseDataChanged();
                yTrace.RaiseDataChanged();
            }
        }

    }
}
