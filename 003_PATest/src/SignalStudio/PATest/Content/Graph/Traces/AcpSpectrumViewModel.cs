/*
 * Drives the ACP graph. It turns the adjacent-channel-power results measured without DPD and with
 * final DPD into two plotted spectrum traces, marker segments that outline the carrier and up to
 * six offset channels A to F, and numeric properties for a result table. UpdateGuiInfo is the
 * single refresh path: it rebuilds the trace arrays, recomputes the shared offsetsX edge array and
 * the markers from it, raises change notifications and fits the plot. It runs when the view
 * attaches, on activation, and on relevant setting changes queued to the UI thread. Getters report
 * double.MinValue when no usable result exists.
 */
using System;
using System.Linq;
using Microsoft.Research.DynamicDataDisplay;
using System.Collections.ObjectModel;
using SignalStudio.PATest.Measurement.ACP;
using Caliburn.Micro;
using SignalStudio.PATest.Models;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Measurement;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Exported to MEF as a TraceViewModel with a non-shared creation policy, so each import gets
    /// its own instance with its own data sources, its own offsetsX array and its own ValueChanged
    /// subscription.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(TraceViewModel))]
    public class AcpSpectrumViewModel : TraceViewModel
    {
        #region Private Fileds

        //Trace 0 None Dpd
        private readonly EnumerableDataSource<Double> xtrace_NoneDpd = new EnumerableDataSource<double>(new double[] { });
        /// <summary>
        /// Paired index by index with xtrace_NoneDpd. UpdateTrace assigns both arrays from the same
        /// loop, so they keep equal lengths, and point i of the plotted line takes its x from one
        /// array and its y from the other.
        /// </summary>
        private readonly EnumerableDataSource<Double> ytrace_NoneDpd = new EnumerableDataSource<double>(new double[] { });
        /// <summary>
        /// Joins the x and y sources into one plottable source. It is built once in the constructor
        /// and exposed through NoneDpdTrace, so the view binds to a single object. Its contents
        /// change through Data assignment and RaiseDataChanged, and the object itself is never
        /// replaced.
        /// </summary>
        private readonly CompositeDataSource trace_NoneDpd;

        //Trace 1, Dpd
        private readonly EnumerableDataSource<Double> xtrace_FinalDpd = new EnumerableDataSource<double>(new double[] { });
        /// <summary>
        /// Follows the same pairing rule as the None-DPD arrays: UpdateTrace fills this array and
        /// xtrace_FinalDpd together, with one length, in the same pass.
        /// </summary>
        private readonly EnumerableDataSource<Double> ytrace_FinalDpd = new EnumerableDataSource<double>(new double[] { });
        /// <summary>
        /// Composite for the final-DPD trace, built in the constructor and handed out unchanged
        /// through FinalDpdTrace.
        /// </summary>
        private readonly CompositeDataSource trace_FinalDpd;

        // Markers
        private double[] offsetsX = new double[26];

        /// <summary>
        /// The marker sources are all filled from the 26-slot offsetsX array declared above. Slots
        /// 4k to 4k+3 belong to offset k, where A is k = 0. Slots 4k and 4k+1 are the higher-x and
        /// lower-x edges of the upper band, and 4k+2 and 4k+3 are the same edges of the lower band.
        /// Slot 24 is the upper carrier edge and slot 25 the lower one. Carrier_Left is a vertical
        /// segment at slot 25, running from MinYAxie to MaxYAxie.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> carrier_Left = new ObservableDataSource<SpectrumPoint>();
        /// <summary>
        /// Vertical segment at offsetsX[24], the higher-x carrier edge, spanning the same y range
        /// as Carrier_Left.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> carrier_Right = new ObservableDataSource<SpectrumPoint>();
        /// <summary>
        /// Horizontal lid joining slots 24 and 25 at 90 % of the y range, drawn above the carrier
        /// between its two edges.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> carrier_Top = new ObservableDataSource<SpectrumPoint>();

        /// <summary>
        /// Offset A markers use slots 0 to 3. UpperTop is the horizontal lid across slots 0 and 1,
        /// UpperLeft is the vertical line at slot 1 and UpperRight is the one at slot 0. Left and
        /// Right therefore name the lower-x and higher-x edge of the band.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> offsetA_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        /// <summary>
        /// The lower trio of offset A uses slots 2 and 3 in the same way: a lid across both,
        /// LowerLeft at slot 3 and LowerRight at slot 2.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> offsetA_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_LowerLeft = new ObservableDataSource<SpectrumPoint>();

        /// <summary>
        /// Offset B follows the A layout shifted by four slots (4 to 7). C uses 8 to 11, D uses 12
        /// to 15, E uses 16 to 19 and F uses 20 to 23.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> offsetB_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_LowerLeft = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetC_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_LowerLeft = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetD_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_LowerLeft = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetE_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_LowerLeft = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetF_UpperTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_UpperRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_UpperLeft = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_LowerTop = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_LowerRight = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_LowerLeft = new ObservableDataSource<SpectrumPoint>();
        #endregion

        /// <summary>
        /// Set once in the constructor from the injected provider. Its ValueChanged event triggers
        /// refreshes while this pane is active; the subscription is added in OnActivate and removed
        /// in OnDeactivate.
        /// </summary>
        public ApplicationManager ApplicationManager { 
            get; private set; 
        }

        #region Initialize

        /// <summary>
        /// MEF builds this through the importing constructor, passing the application, the details
        /// pane (forwarded to the base class) and the provider of the ApplicationManager. The
        /// constructor only stores references and wires data-source mappings; no result is read
        /// until the first UpdateGuiInfo.
        /// </summary>
        [ImportingConstructor]
        public AcpSpectrumViewModel(PATestApplication app, DetailsViewModel detailsViewModel, IApplicationProvider appProvider) : base(detailsViewModel)
        {
            #region Initialize

            // Caption used as the screen's display name.
            DisplayName = "ACP";
            
            // PATestApp is read later by finalDPDPowerVisible and LabelfinalDPDPowerVisible to
            // check whether DPD is enabled on the application.
            PATestApp = app;
            this.ApplicationManager = appProvider.ApplicationManager;


            // Each marker point plots at x = SpectrumPoint.Index and y = SpectrumPoint.Value.
            // Without these mappings the ObservableDataSource would have no way to turn appended
            // SpectrumPoint objects into coordinates.
            carrier_Left.SetXMapping(p => p.Index);
            carrier_Left.SetYMapping(p => p.Value);

            carrier_Right.SetXMapping(p => p.Index);
            carrier_Right.SetYMapping(p => p.Value);

            carrier_Top.SetXMapping(p => p.Index);
            carrier_Top.SetYMapping(p => p.Value);

            // The same Index/Value mapping is applied to all 36 offset marker sources, six per
            // offset letter, in the same upper-then-lower order used when they are filled.
            offsetA_UpperLeft.SetXMapping(p => p.Index);
            offsetA_UpperLeft.SetYMapping(p => p.Value);
            offsetA_UpperRight.SetXMapping(p => p.Index);
            offsetA_UpperRight.SetYMapping(p => p.Value);
            offsetA_UpperTop.SetXMapping(p => p.Index);
            offsetA_UpperTop.SetYMapping(p => p.Value);
            offsetA_LowerLeft.SetXMapping(p => p.Index);
            offsetA_LowerLeft.SetYMapping(p => p.Value);
            offsetA_LowerRight.SetXMapping(p => p.Index);
            offsetA_LowerRight.SetYMapping(p => p.Value);
            offsetA_LowerTop.SetXMapping(p => p.Index);
            offsetA_LowerTop.SetYMapping(p => p.Value);

            offsetB_UpperLeft.SetXMapping(p => p.Index);
            offsetB_UpperLeft.SetYMapping(p => p.Value);
            offsetB_UpperRight.SetXMapping(p => p.Index);
            offsetB_UpperRight.SetYMapping(p => p.Value);
            offsetB_UpperTop.SetXMapping(p => p.Index);
            offsetB_UpperTop.SetYMapping(p => p.Value);
            offsetB_LowerLeft.SetXMapping(p => p.Index);
            offsetB_LowerLeft.SetYMapping(p => p.Value);
            offsetB_LowerRight.SetXMapping(p => p.Index);
            offsetB_LowerRight.SetYMapping(p => p.Value);
            offsetB_LowerTop.SetXMapping(p => p.Index);
            offsetB_LowerTop.SetYMapping(p => p.Value);

            offsetC_UpperLeft.SetXMapping(p => p.Index);
            offsetC_UpperLeft.SetYMapping(p => p.Value);
            offsetC_UpperRight.SetXMapping(p => p.Index);
            offsetC_UpperRight.SetYMapping(p => p.Value);
            offsetC_UpperTop.SetXMapping(p => p.Index);
            offsetC_UpperTop.SetYMapping(p => p.Value);
            offsetC_LowerLeft.SetXMapping(p => p.Index);
            offsetC_LowerLeft.SetYMapping(p => p.Value);
            offsetC_LowerRight.SetXMapping(p => p.Index);
            offsetC_LowerRight.SetYMapping(p => p.Value);
            offsetC_LowerTop.SetXMapping(p => p.Index);
            offsetC_LowerTop.SetYMapping(p => p.Value);

            offsetD_UpperLeft.SetXMapping(p => p.Index);
            offsetD_UpperLeft.SetYMapping(p => p.Value);
            offsetD_UpperRight.SetXMapping(p => p.Index);
            offsetD_UpperRight.SetYMapping(p => p.Value);
            offsetD_UpperTop.SetXMapping(p => p.Index);
            offsetD_UpperTop.SetYMapping(p => p.Value);
            offsetD_LowerLeft.SetXMapping(p => p.Index);
            offsetD_LowerLeft.SetYMapping(p => p.Value);
            offsetD_LowerRight.SetXMapping(p => p.Index);
            offsetD_LowerRight.SetYMapping(p => p.Value);
            offsetD_LowerTop.SetXMapping(p => p.Index);
            offsetD_LowerTop.SetYMapping(p => p.Value);

            offsetE_UpperLeft.SetXMapping(p => p.Index);
            offsetE_UpperLeft.SetYMapping(p => p.Value);
            offsetE_UpperRight.SetXMapping(p => p.Index);
            offsetE_UpperRight.SetYMapping(p => p.Value);
            offsetE_UpperTop.SetXMapping(p => p.Index);
            offsetE_UpperTop.SetYMapping(p => p.Value);
            offsetE_LowerLeft.SetXMapping(p => p.Index);
            offsetE_LowerLeft.SetYMapping(p => p.Value);
            offsetE_LowerRight.SetXMapping(p => p.Index);
            offsetE_LowerRight.SetYMapping(p => p.Value);
            offsetE_LowerTop.SetXMapping(p => p.Index);
            offsetE_LowerTop.SetYMapping(p => p.Value);

            offsetF_UpperLeft.SetXMapping(p => p.Index);
            offsetF_UpperLeft.SetYMapping(p => p.Value);
            offsetF_UpperRight.SetXMapping(p => p.Index);
            offsetF_UpperRight.SetYMapping(p => p.Value);
            offsetF_UpperTop.SetXMapping(p => p.Index);
            offsetF_UpperTop.SetYMapping(p => p.Value);
            offsetF_LowerLeft.SetXMapping(p => p.Index);
            offsetF_LowerLeft.SetYMapping(p => p.Value);
            offsetF_LowerRight.SetXMapping(p => p.Index);
            offsetF_LowerRight.SetYMapping(p => p.Value);
            offsetF_LowerTop.SetXMapping(p => p.Index);
            offsetF_LowerTop.SetYMapping(p => p.Value);

            // These sources hold bare doubles, so the identity mapping makes each entry of the x
            // array an x coordinate and each entry of the y array a y coordinate.
            xtrace_NoneDpd.SetXMapping(y => y);
            ytrace_NoneDpd.SetYMapping(y => y);
            // Combining the two sources after their mappings are set gives one source whose point
            // i is (xt[i], yt[i]). The field is readonly, so it can only be assigned here.
            trace_NoneDpd = new CompositeDataSource(xtrace_NoneDpd, ytrace_NoneDpd);
            
            xtrace_FinalDpd.SetXMapping(y => y);
            ytrace_FinalDpd.SetYMapping(y => y);
            trace_FinalDpd = new CompositeDataSource(xtrace_FinalDpd, ytrace_FinalDpd);
            #endregion
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Performs a full refresh on the UI thread, and the order of its steps matters.
        /// UpdateTrace sets NoneDpdVisible and FinalDpdVisible, which have no notifying setters, so
        /// the view only sees them through the NotifyOfPropertyChange calls that follow.
        /// UpdateChannelMask runs before the final fit-to-view so the new markers are inside the
        /// fitted range. pName limits which trace is rebuilt unless forceAll is true; the marker
        /// and notification parts run on every call.
        /// </summary>
        public override void UpdateGuiInfo(string pName, Boolean forceAll)
        {
            // Rebuilds only the trace named by pName, or both traces when forceAll is set. A pName
            // of "Traces" only changes trace visibility and leaves the data as it is.
            this.UpdateTrace(pName, forceAll);

            // Recomputes offsetsX and refills every carrier and offset marker source from the
            // current results and settings.
            this.UpdateChannelMask();

            // Announces the visibility flags just set by UpdateTrace, since those auto-properties
            // raise no change event themselves.
            NotifyOfPropertyChange(() => this.NoneDpdVisible);
            NotifyOfPropertyChange(() => this.FinalDpdVisible);

            // Offset visibility depends on the analyzer state, the offset settings and
            // NoneAcpResult, so the view re-reads each flag on every refresh.
            NotifyOfPropertyChange(() => this.OffsetA_Visible);
            NotifyOfPropertyChange(() => this.OffsetB_Visible);
            NotifyOfPropertyChange(() => this.OffsetC_Visible);
            NotifyOfPropertyChange(() => this.OffsetD_Visible);
            NotifyOfPropertyChange(() => this.OffsetE_Visible);
            NotifyOfPropertyChange(() => this.OffsetF_Visible);

            // Sweep parameters come from the None-DPD result when it is present, otherwise from
            // the final result, otherwise they are double.MinValue.
            NotifyOfPropertyChange(() => this.CenterFreq);
            NotifyOfPropertyChange(() => this.SweepTime);
            NotifyOfPropertyChange(() => this.RBW);
            NotifyOfPropertyChange(() => this.VBW);
            NotifyOfPropertyChange(() => this.Span);

            // Power summaries. Each of these also honours the Traces display option, so a hidden
            // trace reports double.MinValue.
            NotifyOfPropertyChange(() => this.NoneTotalCarrierPower);
            NotifyOfPropertyChange(() => this.FinalTotalCarrierPower);
            NotifyOfPropertyChange(() => this.FinalPeakPower);
            NotifyOfPropertyChange(() => this.NonePeakPower);
            NotifyOfPropertyChange(() => this.MeasureNoiseBandwith);
            
            // The lowercase finalDPDPowerVisible name must match the bound property exactly,
            // because NotifyOfPropertyChange takes the name from the lambda expression.
            NotifyOfPropertyChange(() => this.finalDPDPowerVisible);
            NotifyOfPropertyChange(() => this.NonDPDPowerVisible);
            NotifyOfPropertyChange(() => this.LabelfinalDPDPowerVisible);
            NotifyOfPropertyChange(() => this.LabelNonDPDPowerVisible);

            // Only the first channel entry is published, for both the None-DPD and final-DPD
            // results.
            NotifyOfPropertyChange(() => this.NoneChannelPower_1);
            NotifyOfPropertyChange(() => this.FinalChannelPower_1);

            // Final-DPD offset results. Letters A to F map to Offset[0] through Offset[5], each
            // with a lower and an upper side, and each side with a relative and an absolute power.
            NotifyOfPropertyChange(() => this.FinalOffsetALowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetALowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetAUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetAUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetBLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetBLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetBUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetBUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetCLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetCLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetCUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetCUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetDLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetDLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetDUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetDUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetELowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetELowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetEUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetEUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetFLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetFLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.FinalOffsetFUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetFUpperOffsetAbsolutePower);

            //None
            NotifyOfPropertyChange(() => this.NoneOffsetALowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetALowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetAUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetAUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetBLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetBLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetBUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetBUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetCLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetCLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetCUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetCUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetDLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetDLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetDUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetDUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetELowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetELowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetEUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetEUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetFLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetFLowerOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetFUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetFUpperOffsetAbsolutePower);

            //fit to view
            if (this.GetView() is AcpSpectrumView)
            {
                (this.GetView() as AcpSpectrumView).PlotterFitToView();
            }
        }
        #endregion

        #region Protected functions
        /// <summary>
        /// Runs when Caliburn attaches a view. The layout is chosen from IsSingle before the first
        /// forced refresh, so the data and markers land in the arranged plotter.
        /// </summary>
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            if (this.GetView() is AcpSpectrumView)
            {
                (this.GetView() as AcpSpectrumView).AutoLayout(this.IsSingle);
            }
            // An empty name with forceAll true rebuilds both traces, the markers and every
            // notified property.
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Each activation subscribes to ValueChanged once and each deactivation unsubscribes once.
        /// The two overrides must stay paired, or the handler would run more than once for a single
        /// change.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            ApplicationManager.ValueChanged += ApplicationManager_ValueChanged;
            // Forced refresh so that results produced while the pane was inactive are shown
            // immediately.
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Filters setting changes. A recall or reset forces a full rebuild, and a change to a
        /// setting owned by a MeasurementModel rebuilds by name. Changes from any other owner are
        /// ignored. For example, a change to the setting named AcpFinalDpdTraceValid rebuilds only
        /// the final trace, while the marker and property parts of UpdateGuiInfo still run.
        /// </summary>
        void ApplicationManager_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            bool needUpdateAll = e.Setting.IsRecall || e.Setting.IsReset;
            var needUpdate = (needUpdateAll || e.Setting.Owner is MeasurementModel);
            if (needUpdate)
            {
                // The name is copied into a local before queueing, so the queued lambda captures
                // only a string and a bool.
                var name = e.Setting.Name;
                // Execute.OnUIThreadAsync queues the refresh onto the UI thread, so the bound data
                // sources and property notifications are touched there whatever thread raised the
                // event.
                Execute.OnUIThreadAsync(() => UpdateGuiInfo(name, needUpdateAll));
            }
        }

        /// <summary>
        /// Closes the attached view, lets the base class deactivate, and then drops the
        /// ValueChanged subscription so that later setting changes no longer queue refreshes for
        /// this pane.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            if (this.GetView() is AcpSpectrumView)
            {
                (this.GetView() as AcpSpectrumView).Close();
            }
            base.OnDeactivate(close);
            ApplicationManager.ValueChanged -= ApplicationManager_ValueChanged;
        }

        #endregion
        #region Private Function
        /// <summary>
        /// Rebuilds every marker source. The edge array comes from CaculateOffsetMaskX when the
        /// analyzer state is None, and from CaculateOffsetMask otherwise. Both methods write into
        /// offsetsX in place and return that same array, so the assignment only reattaches it.
        /// Every source is cleared before it is refilled, so markers for an offset that has become
        /// hidden disappear rather than staying at their old position.
        /// </summary>
        private void UpdateChannelMask()
        {
            if (MeasurmentModel.SignalAnalyzerState == InstrumentStateRegister.None)
            {
                offsetsX = CaculateOffsetMaskX();
            }
            else
            {
                offsetsX = CaculateOffsetMask();
            }

            #region CarriersOffsetFreq

            // Sets the y extent of every vertical marker. Without a None-DPD result MaxYAxie is
            // 10, and MinYAxie falls back to the lowest final trace value or to -190.
            var maxYAxie = this.MaxYAxie;
            double minYAxie = this.MinYAxie;
            // The lid height sits at 90 % of the range. For example, Max 10 and Min -90 give 10 -
            // 100 * 0.1 = 0.
            double topY = maxYAxie - (maxYAxie - minYAxie) * 0.1;

            // The carrier sources are cleared even on paths that leave them empty, so a stale
            // outline never survives a refresh.
            this.carrier_Left.Collection.Clear();
            this.carrier_Right.Collection.Clear();
            this.carrier_Top.Collection.Clear();

            // In the None state the carrier is always outlined, at whatever slots 24 and 25 hold.
            // In other states it is drawn only when a result supplies a Span, because without one
            // CaculateOffsetMask has zeroed the whole array.
            if (MeasurmentModel.SignalAnalyzerState == InstrumentStateRegister.None)
            {

                // Slot 25 is the lower carrier edge, for example 8 for span 20 and carrier
                // bandwidth 4. The segment runs over the full y range.
                this.carrier_Left.AppendMany(new SpectrumPoint[] { 
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = minYAxie},
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = maxYAxie}
                });

                // Slot 24 is the upper carrier edge, 12 in the same example.
                this.carrier_Right.AppendMany(new SpectrumPoint[] { 
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = minYAxie},
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = maxYAxie}
                });

                // This lid repeats the topY formula inline and spans from slot 24 to slot 25.
                this.carrier_Top.AppendMany(new SpectrumPoint[] { 
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = maxYAxie - (maxYAxie - minYAxie) * 0.1},
                    new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = maxYAxie - (maxYAxie - minYAxie) * 0.1}
                });
            }
            else
            {
                // Span is double.MinValue when neither the None-DPD nor the final-DPD result is
                // available.
                if (this.Span != double.MinValue)
                {
                    this.carrier_Left.AppendMany(new SpectrumPoint[] { 
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = minYAxie},
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = maxYAxie}
                    });

                    this.carrier_Right.AppendMany(new SpectrumPoint[] { 
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = minYAxie},
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = maxYAxie}
                    });

                    this.carrier_Top.AppendMany(new SpectrumPoint[] { 
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-2], Value = maxYAxie - (maxYAxie - minYAxie) * 0.1},
                        new SpectrumPoint(){Index = this.offsetsX[this.offsetsX.Length-1], Value = maxYAxie - (maxYAxie - minYAxie) * 0.1}
                    });
                }
            }


            #endregion

            #region OffsetA

            // All six offset A sources are emptied first, so they stay empty when the offset is
            // hidden or its bands are unset.
            this.offsetA_UpperLeft.Collection.Clear();
            this.offsetA_UpperRight.Collection.Clear();
            this.offsetA_UpperTop.Collection.Clear();

            this.offsetA_LowerLeft.Collection.Clear();
            this.offsetA_LowerRight.Collection.Clear();
            this.offsetA_LowerTop.Collection.Clear();

            // OffsetA_Visible decides whether offset A is drawn at all. When it is false the
            // cleared sources stay empty.
            if (this.OffsetA_Visible)
            {
                // A pair of zero edges marks a band that the mask step left unset, for example the
                // side zeroed by a Side option or an offset whose state is not Off, so nothing is
                // drawn for it. A band with only one edge at x 0 is still drawn.
                if (this.offsetsX[0] != 0 || this.offsetsX[1] != 0)
                {
                    // Lid across the upper band at topY, from slot 0 to slot 1.
                    this.offsetA_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[0], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[1], Value = topY}
                        });
                    // Vertical edge at slot 1, the lower-x side of the upper band: 14 for span 20,
                    // offset 5 and bandwidth 2 in CenterToCenter mode.
                    this.offsetA_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[1], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[1], Value = maxYAxie}
                        });
                    // Vertical edge at slot 0, the higher-x side of the upper band: 16 in the same
                    // example.
                    this.offsetA_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[0], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[0], Value = maxYAxie}
                        });
                }

                // The lower band of offset A uses slots 2 and 3, with the same zero-pair test.
                if (this.offsetsX[2] != 0 || this.offsetsX[3] != 0)
                {
                    this.offsetA_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[2], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[3], Value = topY}
                        });
                    // LowerLeft sits at slot 3, the lower-x edge (4 in the example), and
                    // LowerRight at slot 2 (6).
                    this.offsetA_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[3], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[3], Value = maxYAxie}
                        });
                    this.offsetA_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[2], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[2], Value = maxYAxie}
                        });
                }
            }
            #endregion //OffsetA

            #region OffsetB

            this.offsetB_UpperLeft.Collection.Clear();
            this.offsetB_UpperRight.Collection.Clear();
            this.offsetB_UpperTop.Collection.Clear();

            this.offsetB_LowerLeft.Collection.Clear();
            this.offsetB_LowerRight.Collection.Clear();
            this.offsetB_LowerTop.Collection.Clear();

            // Offset B repeats the A pattern on slots 4 to 7.
            if (this.OffsetB_Visible)
            {
                if (this.offsetsX[4] != 0 || this.offsetsX[5] != 0)
                {
                    this.offsetB_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[4], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[5], Value = topY}
                        });
                    this.offsetB_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[5], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[5], Value = maxYAxie}
                        });
                    this.offsetB_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[4], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[4], Value = maxYAxie}
                        });
                }

                if (this.offsetsX[6] != 0 || this.offsetsX[7] != 0)
                {
                    this.offsetB_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[6], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[7], Value = topY}
                        });
                    this.offsetB_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[7], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[7], Value = maxYAxie}
                        });
                    this.offsetB_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[6], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[6], Value = maxYAxie}
                        });
                }
            }
            #endregion //OffsetB

            #region OffsetC

            this.offsetC_UpperLeft.Collection.Clear();
            this.offsetC_UpperRight.Collection.Clear();
            this.offsetC_UpperTop.Collection.Clear();

            this.offsetC_LowerLeft.Collection.Clear();
            this.offsetC_LowerRight.Collection.Clear();
            this.offsetC_LowerTop.Collection.Clear();
            // Offset C repeats the pattern on slots 8 to 11.
            if (this.OffsetC_Visible)
            {
                if (this.offsetsX[8] != 0 || this.offsetsX[9] != 0)
                {
                    this.offsetC_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[8], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[9], Value = topY}
                        });
                    this.offsetC_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[9], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[9], Value = maxYAxie}
                        });
                    this.offsetC_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[8], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[8], Value = maxYAxie}
                        });
                }

                if (this.offsetsX[10] != 0 || this.offsetsX[11] != 0)
                {
                    this.offsetC_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[10], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[11], Value = topY}
                        });
                    this.offsetC_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[11], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[11], Value = maxYAxie}
                        });
                    this.offsetC_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[10], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[10], Value = maxYAxie}
                        });
                }
            }
            #endregion //OffsetC

            #region OffsetD

            this.offsetD_UpperLeft.Collection.Clear();
            this.offsetD_UpperRight.Collection.Clear();
            this.offsetD_UpperTop.Collection.Clear();

            this.offsetD_LowerLeft.Collection.Clear();
            this.offsetD_LowerRight.Collection.Clear();
            this.offsetD_LowerTop.Collection.Clear();

            // Offset D repeats the pattern on slots 12 to 15.
            if (this.OffsetD_Visible)
            {
                if (this.offsetsX[12] != 0 || this.offsetsX[13] != 0)
                {
                    this.offsetD_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[12], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[13], Value = topY}
                        });
                    this.offsetD_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[13], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[13], Value = maxYAxie}
                        });
                    this.offsetD_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[12], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[12], Value = maxYAxie}
                        });
                }

                if (this.offsetsX[14] != 0 || this.offsetsX[15] != 0)
                {
                    this.offsetD_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[14], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[15], Value = topY}
                        });
                    this.offsetD_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[15], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[15], Value = maxYAxie}
                        });
                    this.offsetD_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[14], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[14], Value = maxYAxie}
                        });
                }
            }
            #endregion //OffsetD

            #region Offset E
            this.offsetE_UpperLeft.Collection.Clear();
            this.offsetE_UpperRight.Collection.Clear();
            this.offsetE_UpperTop.Collection.Clear();

            this.offsetE_LowerLeft.Collection.Clear();
            this.offsetE_LowerRight.Collection.Clear();
            this.offsetE_LowerTop.Collection.Clear();

            // Offset E repeats the pattern on slots 16 to 19.
            if (this.OffsetE_Visible)
            {
                if (this.offsetsX[16] != 0 || this.offsetsX[17] != 0)
                {
                    this.offsetE_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[16], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[17], Value = topY}
                        });
                    this.offsetE_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[17], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[17], Value = maxYAxie}
                        });
                    this.offsetE_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[16], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[16], Value = maxYAxie}
                        });
                }

                if (this.offsetsX[18] != 0 || this.offsetsX[19] != 0)
                {
                    this.offsetE_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[18], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[19], Value = topY}
                        });
                    this.offsetE_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[19], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[19], Value = maxYAxie}
                        });
                    this.offsetE_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[18], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[18], Value = maxYAxie}
                        });
                }
            }
            #endregion //OffsetE

            #region OffsetF
            this.offsetF_UpperLeft.Collection.Clear();
            this.offsetF_UpperRight.Collection.Clear();
            this.offsetF_UpperTop.Collection.Clear();

            this.offsetF_LowerLeft.Collection.Clear();
            this.offsetF_LowerRight.Collection.Clear();
            this.offsetF_LowerTop.Collection.Clear();

            // Offset F uses slots 20 to 23, the last band slots before the two carrier edges.
            if (this.OffsetF_Visible)
            {
                if (this.offsetsX[20] != 0 || this.offsetsX[21] != 0)
                {
                    this.offsetF_UpperTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[20], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[21], Value = topY}
                        });
                    this.offsetF_UpperLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[21], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[21], Value = maxYAxie}
                        });
                    this.offsetF_UpperRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[20], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[20], Value = maxYAxie}
                        });
                }

                if (this.offsetsX[22] != 0 || this.offsetsX[23] != 0)
                {
                    this.offsetF_LowerTop.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[22], Value = topY},
                            new SpectrumPoint{Index = this.offsetsX[23], Value = topY}
                        });
                    this.offsetF_LowerLeft.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[23], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[23], Value = maxYAxie}
                        });
                    this.offsetF_LowerRight.AppendMany(new SpectrumPoint[] {
                            new SpectrumPoint{Index = this.offsetsX[22], Value = minYAxie},
                            new SpectrumPoint{Index = this.offsetsX[22], Value = maxYAxie}
                        });
                }
            }
            #endregion
        }
        /// <summary>
        /// Sets trace visibility from the Traces display option. Unless only that option changed,
        /// it then rebuilds the None-DPD and final-DPD trace arrays. Each trace is rebuilt when its
        /// own validity setting is the changed property or when updateAll is true; otherwise the
        /// previously plotted data stays.
        /// </summary>
        void UpdateTrace(string PropertyName, Boolean updateAll = false)
        {
            // WithDpdOnly shows only the final trace, WithOutDpdOnly shows only the None trace,
            // and any other option shows both.
            if(MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly)
            {
                NoneDpdVisible = false;
                FinalDpdVisible = true;
            }
            else if(MeasurmentModel.Traces == MeasurementDisplayOption.WithOutDpdOnly)
            {
                NoneDpdVisible = true;
                FinalDpdVisible = false;
            }
            else
            {
                FinalDpdVisible = true;
                NoneDpdVisible = true;
            }
            // A change of the Traces option itself needs no new data, so the arrays are left
            // untouched.
            if(PropertyName == "Traces")
            {
                return;
            }

            if(PropertyName == "AcpNoneDpdTraceValid" || updateAll)
            {
                // Both arrays start empty, so a missing or invalid result clears the plotted line
                // instead of leaving old points on screen.
                double[] xt = new double[]{};
                double[] yt = new double[]{};

                // The model is checked for null before its validity flag is read. NoneAcpResult
                // repeats the flag check and adds the result-validity checks.
                if (MeasurmentModel != null && MeasurmentModel.AcpNoneDpdTraceValid)
                {
                    var specTrace = (NoneAcpResult != null && NoneAcpResult.IsResultsValid ? NoneAcpResult.SpectrumTrace : null);
                    // ToArray takes a single snapshot, so the length used to size xt and yt
                    // matches the number of points copied.
                    var traceArray = (specTrace != null && specTrace.TraceData != null) ? specTrace.TraceData.ToArray() : null;

                    if (traceArray != null)
                    {
                        // Copies each point's Index into x and its Value into y, in order. For
                        // example, points (0, -50), (1, -40), (2, -55) give xt {0, 1, 2} and yt
                        // {-50, -40, -55}.
                        try
                        {
                            int L = traceArray.Length;
                            xt = new double[L];
                            yt = new double[L];
                            int N = 0;
                            foreach (var p in traceArray)
                            {
                                xt[N] = p.Index;
                                yt[N++] = p.Value;
                            }
                        }
                        catch
                        {
                            // Any exception during the copy falls back to empty arrays, so the
                            // line is cleared rather than showing a partly filled trace.
                            xt = new double[] { };
                            yt = new double[] { };
                        }
                    }
                }
                // Both halves are replaced before either change event is raised, so when the first
                // event fires both already hold the new data.
                this.xtrace_NoneDpd.Data = xt;
                this.ytrace_NoneDpd.Data = yt;
                // RaiseDataChanged on each half signals listeners of the composite that new points
                // are available for redrawing.
                this.xtrace_NoneDpd.RaiseDataChanged();
                this.ytrace_NoneDpd.RaiseDataChanged();
            }

            // Performs the same rebuild for the final-DPD trace, keyed on AcpFinalDpdTraceValid
            // and reading FinalAcpResult.
            if (PropertyName == "AcpFinalDpdTraceValid" || updateAll)
            {
                double[] xt = new double[] { };
                double[] yt = new double[] { };
                if (MeasurmentModel != null && MeasurmentModel.AcpFinalDpdTraceValid)
                {
                    var specTrace = (FinalAcpResult != null && FinalAcpResult.IsResultsValid ? FinalAcpResult.SpectrumTrace : null);
                    var traceArray = (specTrace != null && specTrace.TraceData != null) ? specTrace.TraceData.ToArray() : null;

                    if (traceArray != null)
                    {
                        try
                        {
                            int L = traceArray.Length;
                            xt = new double[L];
                            yt = new double[L];
                            int N = 0;
                            foreach (var p in traceArray)
                            {
                                xt[N] = p.Index;
                                yt[N++] = p.Value;
                            }
                        }
                        catch
                        {
                            xt = new double[] { };
                            yt = new double[] { };
                        }
                    }
                }
                this.xtrace_FinalDpd.Data = xt;
                this.ytrace_FinalDpd.Data = yt;
                this.xtrace_FinalDpd.RaiseDataChanged();
                this.ytrace_FinalDpd.RaiseDataChanged();
            }
        }
        #endregion Private Function
        #region Public Property
        /// <summary>
        /// Returns the ACP settings of the current measurement model, or null when there is no
        /// model. Both mask calculators stop early on null.
        /// </summary>
        public AcpMeasurmentSetting MeasurmentSetting
        {
            get
            {
                return (MeasurmentModel == null ? null : MeasurmentModel.AcpSettings);
            }
        }

        /// <summary>
        /// Returns the None-DPD ACP result only when three checks pass: the model marks the None
        /// trace valid, the surrounding measurement result is valid, and the ACP result inside it
        /// is valid. Otherwise it returns null. Almost every other getter uses this null as its
        /// test for missing data.
        /// </summary>
        public AcpMeasurmentResult NoneAcpResult
        {
            get
            {
                if(!this.MeasurmentModel.AcpNoneDpdTraceValid)
                {
                    return null;
                }
                // A null or invalid NoneDpdMeasureResult yields null before its AcpResult is
                // touched.
                AcpMeasurmentResult results = (NoneDpdMeasureResult != null && NoneDpdMeasureResult.IsResultsValid ? NoneDpdMeasureResult.AcpResult : null);
                if (results == null || !results.IsResultsValid)
                {
                    return null;
                }
                return results;
            }
        }

        /// <summary>
        /// Applies the same three checks to the final-DPD result, using AcpFinalDpdTraceValid and
        /// FinalDpdMeasureResult.
        /// </summary>
        public AcpMeasurmentResult FinalAcpResult
        {
            get
            {
                if(!this.MeasurmentModel.AcpFinalDpdTraceValid)
                {
                    return null;
                }
                AcpMeasurmentResult results = (FinalDpdMeasureResult != null && FinalDpdMeasureResult.IsResultsValid ? FinalDpdMeasureResult.AcpResult : null);
                if (results == null || !results.IsResultsValid)
                {
                    return null;
                }
                return results;
            }
        }

        /// <summary>
        /// CenterFrequency Result
        /// </summary>
        public double CenterFreq
        {
            // Reads the None result first, then the final result, then falls back to
            // double.MinValue. With only a final result, the final center frequency is returned.
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.CenterFreq;
                }
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.CenterFreq;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// Span Frequency Result
        /// </summary>
        public double Span
        {
            // Span also drives CaculateOffsetMask and the carrier markers. A value of
            // double.MinValue zeroes offsetsX and, outside the None state, hides the carrier
            // outline.
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Span;
                }
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Span;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// RBW Result
        /// </summary>
        public double RBW
        {
            // Uses the same fallback order as CenterFreq.
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.RBW;
                }
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.RBW;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// VBW Result
        /// </summary>
        public double VBW
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.VBW;
                }
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.VBW;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// Sweep Time Result
        /// </summary>
        public double SweepTime
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.SweepTime;
                }
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.SweepTime;
                }
                return double.MinValue;
            }
        }        

        /// <summary>
        /// True only when DPD is enabled on the application, a final result exists and the display
        /// option is not WithOutDpdOnly.
        /// </summary>
        public bool finalDPDPowerVisible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled && this.FinalAcpResult != null && this.MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True when a None-DPD result exists and the display option is not WithDpdOnly.
        /// </summary>
        public bool NonDPDPowerVisible
        {
            get
            {
                if (this.NoneAcpResult != null && this.MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Like finalDPDPowerVisible but without requiring a result, so the label can show while
        /// the value itself is absent.
        /// </summary>
        public bool LabelfinalDPDPowerVisible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled && this.MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Hidden only when the display option is WithDpdOnly.
        /// </summary>
        public bool LabelNonDPDPowerVisible
        {
            get
            {
                if (this.MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// TotalCarrierPower Results
        /// </summary>
        public double NoneTotalCarrierPower
        {
            // A None-DPD value is given only while its trace is on display. Under WithDpdOnly this
            // returns double.MinValue even when a result exists.
            get
            {
                if (this.NoneAcpResult != null && this.MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return this.NoneAcpResult.TotalCarrierPower;
                }
                return double.MinValue;
            }
        }

        /// <summary>
        /// Mirror of NoneTotalCarrierPower for the final result, hidden under WithOutDpdOnly.
        /// </summary>
        public double FinalTotalCarrierPower
        {
            get
            {
                if (this.FinalAcpResult != null && this.MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return this.FinalAcpResult.TotalCarrierPower;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// FinalPeak Power
        /// </summary>
        public double FinalPeakPower
        {
            // Peak power comes from the surrounding measurement result, not from the ACP result.
            // It requires that measurement result to be valid, a final ACP result to exist and the
            // display option to be other than WithOutDpdOnly.
            get
            {
                if (!this.FinalDpdMeasureResult.IsResultsValid || this.FinalAcpResult == null || this.MeasurmentModel.Traces == MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return double.MinValue;
                }
                return this.FinalDpdMeasureResult.PeakPower;
            }
        }
        /// <summary>
        /// NonPeak Power
        /// </summary>
        public double NonePeakPower
        {
            // Mirror of FinalPeakPower for the None-DPD result, hidden under WithDpdOnly.
            get
            {
                if (!this.NoneDpdMeasureResult.IsResultsValid || this.NoneAcpResult == null || this.MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly)
                {
                    return double.MinValue;
                }
                return this.NoneDpdMeasureResult.PeakPower;
            }
        }

        /// <summary>
        /// Measure Noise Bandwith
        /// </summary>
        public double MeasureNoiseBandwith
        {
            // Outside the None analyzer state, the value is the carriers bandwidth from the ACP
            // settings, given only once a None-DPD result exists. In the None state the model's
            // own MeasureNoiseBandwidth is returned regardless of results. Without a model the
            // value is double.MinValue.
            get
            {
                if (this.MeasurmentModel != null)
                {
                    if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                    {
                        if (this.NoneAcpResult != null)
                        {
                            return this.MeasurmentModel.AcpSettings.GetCarriersBW();
                        }
                        return double.MinValue;
                    }
                    else
                    {
                        return MeasurmentModel.MeasureNoiseBandwidth;
                    }
                }
                return double.MinValue;
            }
        }
        #region Channel Power

        /// <summary>
        /// Channel 1 Channel Integrated Power
        /// </summary>
        public double NoneChannelPower_1
        {
            // Absolute power of the first channel entry, ChannelResult[0], of the None-DPD result.
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.ChannelResult[0].ChannelAbsolutePower;
                }
                return double.MinValue;
            }
        }
        /// <summary>
        /// Channel 1 Channel Integrated Power
        /// </summary>
        public double FinalChannelPower_1
        {
            // Absolute power of ChannelResult[0] of the final-DPD result.
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.ChannelResult[0].ChannelAbsolutePower;
                }
                return double.MinValue;
            }
        }

        #endregion

        #region Offset Results

        /// <summary>
        /// The final offset getters map letters to indices from A=0 to F=5 and return
        /// double.MinValue when there is no final result.
        /// </summary>
        public double FinalOffsetALowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[0].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetALowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[0].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetAUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[0].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetAUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[0].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetBLowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[1].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetBLowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[1].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetBUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[1].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetBUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[1].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetCLowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[2].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetCLowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[2].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetCUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[2].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetCUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[2].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetDLowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[3].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetDLowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[3].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetDUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[3].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetDUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[3].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }


        public double FinalOffsetELowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[4].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetELowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[4].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetEUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[4].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetEUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[4].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }


        public double FinalOffsetFLowerOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[5].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetFLowerOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[5].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetFUpperOffsetRelativePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[5].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double FinalOffsetFUpperOffsetAbsolutePower
        {
            get
            {
                if (this.FinalAcpResult != null)
                {
                    return this.FinalAcpResult.Offset[5].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        /// <summary>
        /// The None-DPD offset getters use the same letter-to-index mapping and the same
        /// double.MinValue fallback.
        /// </summary>
        public double NoneOffsetALowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[0].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetALowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[0].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetAUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[0].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetAUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[0].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetBLowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[1].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetBLowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[1].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetBUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[1].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetBUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[1].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetCLowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[2].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetCLowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[2].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetCUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[2].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetCUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[2].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetDLowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[3].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetDLowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[3].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetDUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[3].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetDUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[3].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }


        public double NoneOffsetELowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[4].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetELowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[4].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetEUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[4].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetEUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[4].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }


        public double NoneOffsetFLowerOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[5].LowerOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetFLowerOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[5].LowerOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetFUpperOffsetRelativePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[5].UpperOffsetRelativePower;
                }
                return double.MinValue;
            }
        }

        public double NoneOffsetFUpperOffsetAbsolutePower
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Offset[5].UpperOffsetAbsolutePower;
                }
                return double.MinValue;
            }
        }
        #endregion

        /// <summary>
        /// Plain auto-property with no change notification. UpdateTrace writes it and UpdateGuiInfo
        /// announces it.
        /// </summary>
        public Boolean NoneDpdVisible
        {
            get;
            set;
        }

        public Boolean FinalDpdVisible
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the same composite instance every time; its content changes only through
        /// UpdateTrace.
        /// </summary>
        public CompositeDataSource NoneDpdTrace
        {
            get
            {
                return this.trace_NoneDpd;
            }
        }

        public CompositeDataSource FinalDpdTrace
        {
            get
            {
                return this.trace_FinalDpd;
            }
        }

        /// <summary>
        /// Builds the edge array for the None analyzer state from the offset frequencies and
        /// bandwidths in the settings. The x axis runs from 0 to span, with the carrier centred at
        /// span/2. Worked example: offsets {5}, bandwidths {2}, carrier bandwidth 4 and no None
        /// result give span = 2 * (5 + 1) = 12. That yields slots 0 to 3 = 12, 10, 2, 0, slot 24 =
        /// 8 and slot 25 = 4.
        /// </summary>
        private double[] CaculateOffsetMaskX()
        {
            var analyzerSettings = MeasurmentSetting;
            // Missing settings return the previous edges unchanged; at first these are all zeros.
            if (null == analyzerSettings) return offsetsX;


            double[] carriersX = analyzerSettings.GetOffsetsFreqs();

            double[] offsetBWX = analyzerSettings.GetOffsetsBWs();

            // Empty lists, or frequency and bandwidth lists of different lengths, also leave the
            // edges as they were.
            if (carriersX == null || carriersX.Length == 0 || offsetBWX == null || offsetBWX.Length == 0)
            {
                return offsetsX;
            }
            if (carriersX.Length != offsetBWX.Length)
            {
                return offsetsX;
            }

            double carriersBW = analyzerSettings.GetCarriersBW();

            // A None-DPD result supplies the span. The value -1 marks its absence so that the span
            // is derived below instead.
            double span = this.NoneAcpResult != null ? this.NoneAcpResult.Span : -1;

            if (span < 0)
            {
                // The derived span starts from the outer edge of the last listed offset (its
                // frequency plus half its bandwidth), is raised to at least the carrier bandwidth,
                // and is then doubled so the view is symmetric about the centre. For example,
                // offsets {3, 5} with bandwidths {2, 4} give 5 + 2 = 7, which is kept for a
                // carrier bandwidth of 4, so the span is 14.
                span = carriersX[carriersX.Length - 1] + offsetBWX[carriersX.Length - 1] / 2;
                if (span < carriersBW) span = carriersBW;
                span = 2 * span;
            }

            // x1 holds the centre of each upper band at index 2i and each lower band at index
            // 2i+1, measured from the left edge as span/2 plus or minus the offset frequency.
            double[] x1 = new double[carriersX.Length * 2 + 1];
            int i;
            for (i = 0; i < carriersX.Length; i++)
            {
                x1[2 * i] = carriersX[i] + span / 2;
                x1[2 * i + 1] = -carriersX[i] + span / 2;
            }

            x1[x1.Length - 1] = span / 2;


            // x gets four edges per offset (upper high, upper low, lower high, lower low) and two
            // carrier slots at the end, for a length of 4n + 2.
            double[] x = new double[x1.Length * 2];

            for (int j = 0; j < offsetBWX.Length; j++)
            {
                // Each band extends half its bandwidth on each side of its centre, so offset 5
                // with bandwidth 2 around centre 11 gives 12 and 10.
                x[4 * j] = offsetBWX[j] / 2 + x1[2 * j];
                x[4 * j + 1] = -offsetBWX[j] / 2 + x1[2 * j];
                x[4 * j + 2] = offsetBWX[j] / 2 + x1[2 * j + 1];
                x[4 * j + 3] = -offsetBWX[j] / 2 + x1[2 * j + 1];
            }
            // The carrier edges sit at span/2 plus and minus half the carrier bandwidth.
            x[x.Length - 2] = span / 2 + analyzerSettings.GetCarriersBW() / 2;
            x[x.Length - 1] = span / 2 - analyzerSettings.GetCarriersBW() / 2;

            // Copies the 4n band edges into the front of offsetsX. With fewer than six offsets,
            // the later band slots keep their previous values. The two carrier edges go to slots
            // 24 and 25.
            for (int o = 0; o < x.Length - 2; o++)
            {
                this.offsetsX[o] = x[o];
            }
            offsetsX[offsetsX.Length - 2] = x[x.Length - 2];
            offsetsX[offsetsX.Length - 1] = x[x.Length - 1];

            return offsetsX;
        }
        /// <summary>
        /// Builds the edge array for the other analyzer states from per-offset settings: state,
        /// side, and the definition of how the offset frequency is measured. Without a Span every
        /// slot is zeroed. That hides every band, since they become zero pairs, and, through the
        /// Span check in UpdateChannelMask, the carrier too. The method reads entries 0 to 5 of
        /// each per-offset array, so those arrays need at least six entries.
        /// </summary>
        private double[] CaculateOffsetMask()
        {
            if (this.Span == double.MinValue)
            {
                for (int o = 0; o < offsetsX.Length; o++)
                {
                    this.offsetsX[o] = 0;
                }
                return offsetsX;
            }
            // Missing settings, or empty or mismatched frequency and bandwidth lists, return the
            // array unchanged.
            var analyzerSettings = MeasurmentSetting;
            if (null == analyzerSettings) return offsetsX;

            double[] carriersX = analyzerSettings.GetOffsetsFreqsX();
            double[] offsetBWX = analyzerSettings.GetOffsetsBWsX();
            ParameterOnOff[] offsetStateX = analyzerSettings.GetOffsetsStatesX();
            OffsetSide[] offsetSideX = analyzerSettings.GetOffsetSidesX();
            OffsetFreqDefine[] offsetFreqDefineX = analyzerSettings.GetOffsetFreqDefinesX();

            if (carriersX == null || carriersX.Length == 0 || offsetBWX == null || offsetBWX.Length == 0)
            {
                return offsetsX;
            }
            if (carriersX.Length != offsetBWX.Length)
            {
                return offsetsX;
            }

            double carriersBW = analyzerSettings.GetCarriersBW();

            double halfPoint = 0;

            // halfPoint is the carrier centre on the plot's x axis; for example, span 20 gives 10.
            halfPoint = Span / 2;
            for (int o = 0; o < 6; o++)
            {
                // Only offsets whose OffsetFreqState is Off get edges, which matches the
                // Offset*_Visible getters that also require Off. A definition or side value
                // outside the handled ones leaves that offset's four slots as they were.
                if (offsetStateX[o] == ParameterOnOff.Off)
                {
                    // CenterToCenter measures from the carrier centre to the band centre, so each
                    // band spans the offset plus or minus half its bandwidth. Span 20, offset 5
                    // and bandwidth 2 give slots 16, 14, 6 and 4.
                    if (offsetFreqDefineX[o] == OffsetFreqDefine.CenterToCenter)
                    {
                        // OffsetSide.Pos fills both the upper pair and the lower pair.
                        if (offsetSideX[o] == OffsetSide.Pos)
                        {
                            offsetsX[4 * o] = halfPoint + carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 1] = halfPoint + carriersX[o] - offsetBWX[o] / 2;
                            offsetsX[4 * o + 2] = halfPoint - carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 3] = halfPoint - carriersX[o] - offsetBWX[o] / 2;
                        }
                        else if (offsetSideX[o] == OffsetSide.Neg)
                        {
                            // OffsetSide.Neg fills only the upper pair and zeroes the lower one,
                            // so only the upper markers are drawn.
                            offsetsX[4 * o] = halfPoint + carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 1] = halfPoint + carriersX[o] - offsetBWX[o] / 2;
                            offsetsX[4 * o + 2] = 0;
                            offsetsX[4 * o + 3] = 0;
                        }
                        else if (offsetSideX[o] == OffsetSide.Both)
                        {
                            // OffsetSide.Both fills only the lower pair and zeroes the upper one,
                            // so only the lower markers are drawn.
                            offsetsX[4 * o] = 0;
                            offsetsX[4 * o + 1] = 0;
                            offsetsX[4 * o + 2] = halfPoint - carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 3] = halfPoint - carriersX[o] - offsetBWX[o] / 2;
                        }

                    }
                    else if (offsetFreqDefineX[o] == OffsetFreqDefine.CenterToEdge)
                    {
                        // CenterToEdge places the inner band edge at the offset from the carrier
                        // centre and extends the band a full bandwidth outward. Span 20, offset 5
                        // and bandwidth 2 with Pos give slots 17, 15, 5 and 3.
                        if (offsetSideX[o] == OffsetSide.Pos)
                        {
                            offsetsX[4 * o] = halfPoint + carriersX[o] + offsetBWX[o];
                            offsetsX[4 * o + 1] = halfPoint + carriersX[o] ;
                            offsetsX[4 * o + 2] = halfPoint - carriersX[o] ;
                            offsetsX[4 * o + 3] = halfPoint - carriersX[o] - offsetBWX[o];
                        }
                        else if (offsetSideX[o] == OffsetSide.Neg)
                        {
                            offsetsX[4 * o] = halfPoint + carriersX[o] + offsetBWX[o] ;
                            offsetsX[4 * o + 1] = halfPoint + carriersX[o] ;
                            offsetsX[4 * o + 2] = 0;
                            offsetsX[4 * o + 3] = 0;
                        }
                        else if (offsetSideX[o] == OffsetSide.Both)
                        {
                            offsetsX[4 * o] = 0;
                            offsetsX[4 * o + 1] = 0;
                            offsetsX[4 * o + 2] = halfPoint - carriersX[o] ;
                            offsetsX[4 * o + 3] = halfPoint - carriersX[o] - offsetBWX[o] ;
                        }
                    }
                    else if (offsetFreqDefineX[o] == OffsetFreqDefine.EdgeToCenter)
                    {
                        // EdgeToCenter adds the offset to the carrier edge (half the carrier
                        // bandwidth) and centres the band there. With carrier bandwidth 4 and the
                        // example values, the slots are 18, 16, 4 and 2.
                        if (offsetSideX[o] == OffsetSide.Pos)
                        {
                            offsetsX[4 * o] = halfPoint +carriersBW/2 + carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 1] = halfPoint + carriersBW/2 +carriersX[o] - offsetBWX[o] / 2;
                            offsetsX[4 * o + 2] = halfPoint -  carriersBW / 2 - carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 3] = halfPoint -  carriersBW / 2 - carriersX[o] - offsetBWX[o] / 2;
                        }
                        else if (offsetSideX[o] == OffsetSide.Neg)
                        {
                            offsetsX[4 * o] = halfPoint + carriersBW / 2 + carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 1] = halfPoint + carriersBW / 2 + carriersX[o] - offsetBWX[o] / 2;
                            offsetsX[4 * o + 2] = 0;
                            offsetsX[4 * o + 3] = 0;
                        }
                        else if (offsetSideX[o] == OffsetSide.Both)
                        {
                            offsetsX[4 * o] = 0;
                            offsetsX[4 * o + 1] = 0;
                            offsetsX[4 * o + 2] = halfPoint - carriersBW / 2 - carriersX[o] + offsetBWX[o] / 2;
                            offsetsX[4 * o + 3] = halfPoint - carriersBW / 2 - carriersX[o] - offsetBWX[o] / 2;
                        }
                    }
                    else if (offsetFreqDefineX[o] == OffsetFreqDefine.EdgeToEdge)
                    {
                        // EdgeToEdge starts the band at the offset beyond the carrier edge and
                        // extends it a full bandwidth outward, giving 19, 17, 3 and 1 for the same
                        // values.
                        if (offsetSideX[o] == OffsetSide.Pos)
                        {
                            offsetsX[4 * o] = halfPoint + carriersBW / 2 + carriersX[o] + offsetBWX[o] ;
                            offsetsX[4 * o + 1] = halfPoint + carriersBW / 2 + carriersX[o];
                            offsetsX[4 * o + 2] = halfPoint - carriersBW / 2 - carriersX[o];
                            offsetsX[4 * o + 3] = halfPoint - carriersBW / 2 - carriersX[o] - offsetBWX[o] ;
                        }
                        else if (offsetSideX[o] == OffsetSide.Neg)
                        {
                            offsetsX[4 * o] = halfPoint + carriersBW / 2 + carriersX[o] + offsetBWX[o] ;
                            offsetsX[4 * o + 1] = halfPoint + carriersBW / 2 + carriersX[o];
                            offsetsX[4 * o + 2] = 0;
                            offsetsX[4 * o + 3] = 0;
                        }
                        else if (offsetSideX[o] == OffsetSide.Both)
                        {
                            offsetsX[4 * o] = 0;
                            offsetsX[4 * o + 1] = 0;
                            offsetsX[4 * o + 2] = halfPoint - carriersBW / 2 - carriersX[o];
                            offsetsX[4 * o + 3] = halfPoint - carriersBW / 2 - carriersX[o] - offsetBWX[o] ;
                        }
                    }
                }
                else
                {
                    // The slots of an offset whose state is not Off are zeroed, which the drawing
                    // step treats as no band.
                    offsetsX[4 * o] = 0;
                    offsetsX[4 * o + 1] = 0;
                    offsetsX[4 * o + 2] = 0;
                    offsetsX[4 * o + 3] = 0;
                }
            }

            // Carrier edges are 10 - 2 = 8 and 10 + 2 = 12 for span 20 and carrier bandwidth 4.
            // These are the positions read by Carrier_Left and Carrier_Right.
            offsetsX[25] = halfPoint - carriersBW / 2;

            offsetsX[24] = halfPoint + carriersBW / 2;
            return offsetsX;
        }

        /// <summary>
        /// Top of the vertical marker range: the Ref level of the None-DPD result, or 10 without
        /// one.
        /// </summary>
        public double MaxYAxie
        {
            get
            {
                if (this.NoneAcpResult != null)
                {
                    return this.NoneAcpResult.Ref;
                }
                return 10;
            }
        }
        /// <summary>
        /// Bottom of the marker range: the lowest trace value over both available results, or
        /// MaxYAxie - 200 when neither has trace data. For example, a None minimum of -95 and a
        /// final minimum of -102 give -102.
        /// </summary>
        public double MinYAxie
        {
            get
            {
                // isinit stays true until the None trace supplies a value. If it is still true,
                // the final minimum replaces the default outright instead of being compared with
                // it, so a final minimum of -80 wins over the default of -190.
                Boolean isinit = true;
                double minYAxie = MaxYAxie - 200;
                if (this.NoneAcpResult != null && this.NoneAcpResult.SpectrumTrace != null && this.NoneAcpResult.SpectrumTrace.TraceData != null)
                {
                    minYAxie = this.NoneAcpResult.SpectrumTrace.TraceData.Min(i => i.Value);
                    isinit = false;
                }
                if (this.FinalAcpResult != null && this.FinalAcpResult.SpectrumTrace != null && this.FinalAcpResult.SpectrumTrace.TraceData != null)
                {
                    double FinalMin = this.FinalAcpResult.SpectrumTrace.TraceData.Min(i => i.Value);
                    if (isinit)
                    {
                        minYAxie = FinalMin;
                    }
                    else
                    {
                        minYAxie = FinalMin < minYAxie ? FinalMin : minYAxie;
                    }
                }
                return minYAxie;
            }
        }

        /// <summary>
        /// The marker source properties hand out the same instances for the life of the model, and
        /// UpdateChannelMask refills them in place.
        /// </summary>
        public ObservableDataSource<SpectrumPoint> Carrier_Left
        {
            get
            {
                return this.carrier_Left;
            }
        }
        public ObservableDataSource<SpectrumPoint> Carrier_Right
        {
            get
            {
                return this.carrier_Right;
            }
        }
        public ObservableDataSource<SpectrumPoint> Carrier_Top
        {
            get
            {
                return this.carrier_Top;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_UpperTop
        {
            get
            {
                return this.offsetA_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetA_UpperRight
        {
            get
            {
                return this.offsetA_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetA_UpperLeft
        {
            get
            {
                return this.offsetA_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetA_LowerTop
        {
            get
            {
                return this.offsetA_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetA_LowerRight
        {
            get
            {
                return this.offsetA_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetA_LowerLeft
        {
            get
            {
                return this.offsetA_LowerLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_UpperTop
        {
            get
            {
                return this.offsetB_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_UpperRight
        {
            get
            {
                return this.offsetB_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_UpperLeft
        {
            get
            {
                return this.offsetB_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_LowerTop
        {
            get
            {
                return this.offsetB_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_LowerRight
        {
            get
            {
                return this.offsetB_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetB_LowerLeft
        {
            get
            {
                return this.offsetB_LowerLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_UpperTop
        {
            get
            {
                return this.offsetC_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_UpperRight
        {
            get
            {
                return this.offsetC_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_UpperLeft
        {
            get
            {
                return this.offsetC_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_LowerTop
        {
            get
            {
                return this.offsetC_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_LowerRight
        {
            get
            {
                return this.offsetC_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetC_LowerLeft
        {
            get
            {
                return this.offsetC_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_UpperTop
        {
            get
            {
                return this.offsetD_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetD_UpperRight
        {
            get
            {
                return this.offsetD_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetD_UpperLeft
        {
            get
            {
                return this.offsetD_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetD_LowerTop
        {
            get
            {
                return this.offsetD_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetD_LowerRight
        {
            get
            {
                return this.offsetD_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetD_LowerLeft
        {
            get
            {
                return this.offsetD_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_UpperTop
        {
            get
            {
                return this.offsetE_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetE_UpperRight
        {
            get
            {
                return this.offsetE_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetE_UpperLeft
        {
            get
            {
                return this.offsetE_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetE_LowerTop
        {
            get
            {
                return this.offsetE_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetE_LowerRight
        {
            get
            {
                return this.offsetE_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetE_LowerLeft
        {
            get
            {
                return this.offsetE_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_UpperTop
        {
            get
            {
                return this.offsetF_UpperTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetF_UpperRight
        {
            get
            {
                return this.offsetF_UpperRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetF_UpperLeft
        {
            get
            {
                return this.offsetF_UpperLeft;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetF_LowerTop
        {
            get
            {
                return this.offsetF_LowerTop;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetF_LowerRight
        {
            get
            {
                return this.offsetF_LowerRight;
            }
        }
        public ObservableDataSource<SpectrumPoint> OffsetF_LowerLeft
        {
            get
            {
                return this.offsetF_LowerLeft;
            }
        }
        /// <summary>
        /// Offset A is shown only when a model exists and one of two conditions holds. Outside the
        /// None analyzer state, a None-DPD result must exist and the OffsetFreqState of offset 0
        /// must be Off. In the None state, AdjacentChannelCount must be above 0. A final-DPD result
        /// alone does not make it visible.
        /// </summary>
        public Boolean OffsetA_Visible
        {
            get
            {
                if(this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[0].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 0);
                }
            }
        }
        
        /// <summary>
        /// Applies the same rule to offset index 1; in the None state it needs AdjacentChannelCount
        /// above 1.
        /// </summary>
        public Boolean OffsetB_Visible
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[1].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 1);
                }
            }
        }

        /// <summary>
        /// Applies the rule to index 2 with a count above 2, so a count of 3 shows A, B and C.
        /// </summary>
        public Boolean OffsetC_Visible
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[2].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 2);
                }
            }
        }

        /// <summary>
        /// Applies the rule to index 3 with a count above 3.
        /// </summary>
        public Boolean OffsetD_Visible
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[3].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 3);
                }
            }
        }

        /// <summary>
        /// Applies the rule to index 4 with a count above 4.
        /// </summary>
        public Boolean OffsetE_Visible
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[4].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 4);
                }
            }
        }

        /// <summary>
        /// Applies the rule to index 5 with a count above 5, so F needs a count of at least 6.
        /// </summary>
        public Boolean OffsetF_Visible
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return false;
                }
                if (MeasurmentModel.SignalAnalyzerState != InstrumentStateRegister.None)
                {
                    if (this.NoneAcpResult != null)
                    {
                        if (this.MeasurmentModel.AcpSettings.Offsets[5].OffsetFreqState == ParameterOnOff.Off)
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return (MeasurmentModel.AdjacentChannelCount > 5);
                }
            }
        }
        #endregion
    }
}
