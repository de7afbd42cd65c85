/*
 * Supplies one band's ACP graph with its plotted data and read-outs: a spectrum trace without DPD,
 * one with DPD, marker lines for the carrier and up to six offset pairs, and the values shown
 * beside the plot. UpdateGuiInfo is the single refresh path. It rebuilds the traces through
 * UpdateTrace, recomputes marker positions into the shared offsetsX array through
 * UpdateChannelMask, raises change notifications for every bound property and fits the plot.
 * Activation subscribes to data and property change events, each of which queues that refresh on
 * the UI thread, and deactivation removes the same handlers. Read-outs are getters evaluated on
 * every read, with Double.MinValue meaning no value.
 */
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.Measurements;
using SignalStudio.Measurements.ACP;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Measurement.ACP;
using AcpSettings = SignalStudio.PATest.Measurement.ACP.AcpMeasurmentSetting;
using SignalStudio.MultiBandPATest.Models;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// Exported to MEF as a TraceViewModel with a NonShared creation policy, so every import gets
    /// its own instance. Each instance serves the single band given by ID, which indexes the
    /// engine's per-band measurement arrays and the per-band AcpMeasurementModels list throughout
    /// the class.
    /// </summary>
    [Export(typeof(TraceViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AcpSpectrumViewModel : TraceViewModel
    {
    
        /// <summary>
        /// The x and y halves of the without-DPD trace start as empty arrays, so the plot has a
        /// valid, empty source before any measurement arrives. UpdateTrace later swaps in new
        /// arrays through Data instead of replacing these objects, which keeps any binding to the
        /// composite valid.
        /// </summary>
        EnumerableDataSource<double>    xtrace_NoneDpd          = new EnumerableDataSource<double>(new double[0]);
        EnumerableDataSource<double>    ytrace_NoneDpd          = new EnumerableDataSource<double>(new double[0]);
        /// <summary>
        /// Stays null until the constructor combines the two halves above. Nothing in this class
        /// reads it earlier, and NoneDpdTrace returns it.
        /// </summary>
        CompositeDataSource             trace_NoneDpd           = null;
        /// <summary>
        /// Same arrangement as the without-DPD trace, fed from the with-DPD measurement instead.
        /// FinalDpdTrace exposes the composite built from these two halves.
        /// </summary>
        EnumerableDataSource<double>    xtrace_FinalDpd         = new EnumerableDataSource<double>(new double[0]);
        EnumerableDataSource<double>    ytrace_FinalDpd         = new EnumerableDataSource<double>(new double[0]);
        CompositeDataSource             trace_FinalDpd          = null;

        /// <summary>
        /// Marker x positions shared by the two mask calculators and UpdateChannelMask. For offset
        /// i (A=0 to F=5), slots 4i and 4i+1 hold the upper band's high and low edges, and 4i+2 and
        /// 4i+3 hold the lower band's high and low edges. Slot 24 is the carrier's high edge and
        /// slot 25 its low edge. When both slots of a side are exactly 0, UpdateChannelMask draws
        /// nothing for that side. The calculators write into and return this same array.
        /// </summary>
        double[]    offsetsX = new double[26];

        /// <summary>
        /// Each carrier source holds a two-point line. Left is the vertical line at the carrier's
        /// low edge (slot 25), Right the vertical line at its high edge (slot 24), and Top the
        /// horizontal line joining them near the top of the plot.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> carrier_Left    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> carrier_Right   = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> carrier_Top     = new ObservableDataSource<SpectrumPoint>();

        /// <summary>
        /// Offset sources follow one pattern for A to F. Upper* and Lower* are the bands above and
        /// below the carrier. Top is the horizontal line between a band's two edges, Left the
        /// vertical line at its low edge and Right the vertical line at its high edge. Their
        /// contents are rebuilt on every UpdateChannelMask call.
        /// </summary>
        private ObservableDataSource<SpectrumPoint> offsetA_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetA_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetA_LowerLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetB_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetB_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetB_LowerLeft   = new ObservableDataSource<SpectrumPoint>();


        private ObservableDataSource<SpectrumPoint> offsetC_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetC_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetC_LowerLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetD_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetD_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetD_LowerLeft   = new ObservableDataSource<SpectrumPoint>();


        private ObservableDataSource<SpectrumPoint> offsetE_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetE_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetE_LowerLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetF_UpperTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_UpperRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_UpperLeft   = new ObservableDataSource<SpectrumPoint>();

        private ObservableDataSource<SpectrumPoint> offsetF_LowerTop    = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_LowerRight  = new ObservableDataSource<SpectrumPoint>();
        private ObservableDataSource<SpectrumPoint> offsetF_LowerLeft   = new ObservableDataSource<SpectrumPoint>();

        /// <summary>
        /// MEF calls this constructor and supplies both arguments. The title uses id + 1, so id 0
        /// shows as "Band1 ACP". Every marker source and trace half gets its x/y mapping here,
        /// before anything is appended, so later points can be plotted as soon as they arrive.
        /// </summary>
        [ImportingConstructor()]
        public AcpSpectrumViewModel(MultiBandPATestApplication app, int id) 
        {
            ID = id;
            DisplayName = "Band" + (id + 1) + " ACP";
            PATestApp = app;

            // Each marker source plots a SpectrumPoint with Index as x and Value as y.
            // UpdateChannelMask fills Index with an x position taken from offsetsX and Value with
            // a y-axis level.
            carrier_Left.SetXMapping((SpectrumPoint p) => p.Index);
            carrier_Left.SetYMapping((SpectrumPoint p) => p.Value);

            carrier_Right.SetXMapping((SpectrumPoint p) => p.Index);
            carrier_Right.SetYMapping((SpectrumPoint p) => p.Value);

            carrier_Top.SetXMapping((SpectrumPoint p) => p.Index);
            carrier_Top.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetA_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetA_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetB_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetB_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetC_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetC_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetD_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetD_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetE_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetE_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_UpperLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_UpperLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_UpperRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_UpperRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_UpperTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_UpperTop.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_LowerLeft.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_LowerLeft.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_LowerRight.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_LowerRight.SetYMapping((SpectrumPoint p) => p.Value);

            offsetF_LowerTop.SetXMapping((SpectrumPoint p) => p.Index);
            offsetF_LowerTop.SetYMapping((SpectrumPoint p) => p.Value);

            // The trace halves hold plain doubles, so the identity mapping is used. The x half
            // supplies only x and the y half supplies only y.
            xtrace_NoneDpd.SetXMapping(y => y);
            ytrace_NoneDpd.SetYMapping(y => y);
            // The composite pairs the nth x value with the nth y value. UpdateTrace therefore
            // always gives both halves arrays of the same length.
            trace_NoneDpd = new CompositeDataSource(xtrace_NoneDpd, ytrace_NoneDpd);

            xtrace_FinalDpd.SetXMapping(y => y);
            ytrace_FinalDpd.SetYMapping(y => y);
            trace_FinalDpd = new CompositeDataSource(xtrace_FinalDpd, ytrace_FinalDpd);
        }
        
        // Update all GUI information.
        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            // Order matters here. UpdateTrace sets NoneDpdVisible and FinalDpdVisible, and the
            // trace data is replaced before those flags are notified below. UpdateChannelMask
            // reads MaxYAxie and MinYAxie, which scan the current results. When forceAll is false,
            // UpdateTrace only recomputes visibility and leaves the trace arrays untouched.
            UpdateTrace(pName, forceAll);
            UpdateChannelMask();

            // The two visibility auto-properties raise no notification in their setters, so these
            // calls are how bound views learn about values set in UpdateTrace.
            NotifyOfPropertyChange(() => this.NoneDpdVisible);
            NotifyOfPropertyChange(() => this.FinalDpdVisible);

            // Each offset's visibility is recomputed from the settings on every read, so these
            // notifications let the view pick up an offset switched on or off since the last
            // refresh.
            NotifyOfPropertyChange(() => this.OffsetA_Visible);
            NotifyOfPropertyChange(() => this.OffsetB_Visible);
            NotifyOfPropertyChange(() => this.OffsetC_Visible);
            NotifyOfPropertyChange(() => this.OffsetD_Visible);
            NotifyOfPropertyChange(() => this.OffsetE_Visible);
            NotifyOfPropertyChange(() => this.OffsetF_Visible);

            // Instrument settings prefer the without-DPD result and fall back to the with-DPD one.
            // Re-notifying them lets the view pick up whichever result is now valid.
            NotifyOfPropertyChange(() => this.CenterFreq);
            NotifyOfPropertyChange(() => this.SweepTime);
            NotifyOfPropertyChange(() => this.RBW);
            NotifyOfPropertyChange(() => this.VBW);
            NotifyOfPropertyChange(() => this.Span);

            // Power read-outs, including the visibility flags for their values and labels. The
            // flag names must match the getters exactly, including the lowercase
            // finalDPDPowerVisible, or the view misses the notification.
            NotifyOfPropertyChange(() => this.NoneTotalCarrierPower);
            NotifyOfPropertyChange(() => this.FinalTotalCarrierPower);
            NotifyOfPropertyChange(() => this.FinalPeakPower);
            NotifyOfPropertyChange(() => this.NonePeakPower);
            NotifyOfPropertyChange(() => this.MeasureNoiseBandwith);
            NotifyOfPropertyChange(() => this.finalDPDPowerVisible);
            NotifyOfPropertyChange(() => this.NonDPDPowerVisible);
            NotifyOfPropertyChange(() => this.LabelfinalDPDPowerVisible);
            NotifyOfPropertyChange(() => this.LabelNonDPDPowerVisible);
            // channel
            NotifyOfPropertyChange(() => this.NoneChannelPower_1);
            // The first channel's absolute power for both traces. The getters index
            // ChannelResult[0], so a valid result must hold at least one channel entry.
            NotifyOfPropertyChange(() => this.FinalChannelPower_1);
            // Offset A
            NotifyOfPropertyChange(() => this.FinalOffsetALowerOffsetRelativePower);
            // With-DPD offset read-outs for A to F map to Offset[0] through Offset[5] of the
            // result. The without-DPD block that follows uses the same mapping.
            NotifyOfPropertyChange(() => this.FinalOffsetALowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetAUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetAUpperOffsetAbsolutePower);
            // Offset B
            NotifyOfPropertyChange(() => this.FinalOffsetBLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetBLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetBUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetBUpperOffsetAbsolutePower);
            // Offset C
            NotifyOfPropertyChange(() => this.FinalOffsetCLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetCLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetCUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetCUpperOffsetAbsolutePower);
            // Offset D
            NotifyOfPropertyChange(() => this.FinalOffsetDLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetDLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetDUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetDUpperOffsetAbsolutePower);
            // Offset E
            NotifyOfPropertyChange(() => this.FinalOffsetELowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetELowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetEUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetEUpperOffsetAbsolutePower);
            // Offset F
            NotifyOfPropertyChange(() => this.FinalOffsetFLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetFLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.FinalOffsetFUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.FinalOffsetFUpperOffsetAbsolutePower);

            NotifyOfPropertyChange(() => this.NoneOffsetALowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetALowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetAUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetAUpperOffsetAbsolutePower);
            // Offset B
            NotifyOfPropertyChange(() => this.NoneOffsetBLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetBLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetBUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetBUpperOffsetAbsolutePower);
            // Offset C
            NotifyOfPropertyChange(() => this.NoneOffsetCLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetCLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetCUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetCUpperOffsetAbsolutePower);
            // Offset D
            NotifyOfPropertyChange(() => this.NoneOffsetDLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetDLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetDUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetDUpperOffsetAbsolutePower);
            // Offset E
            NotifyOfPropertyChange(() => this.NoneOffsetELowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetELowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetEUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetEUpperOffsetAbsolutePower);
            // Offset F
            NotifyOfPropertyChange(() => this.NoneOffsetFLowerOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetFLowerOffsetAbsolutePower);
            NotifyOfPropertyChange(() => this.NoneOffsetFUpperOffsetRelativePower);
            NotifyOfPropertyChange(() => this.NoneOffsetFUpperOffsetAbsolutePower);

            // Fitting runs last, so the plot rescales to the trace and marker data replaced above.
            // It is skipped while no AcpSpectrumView is attached, for example before
            // OnViewAttached.
            if (GetView(null) is AcpSpectrumView)
            {
                (GetView(null) as AcpSpectrumView).PlotterFitToView();
            }
        }

        /// <summary>
        /// When the view attaches, the layout is arranged according to IsSingle. A full refresh
        /// then fills the new view with the current data, since none of it may have been pushed
        /// before the view existed.
        /// </summary>
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            if (GetView(null) is AcpSpectrumView)
            {
                (GetView(null) as AcpSpectrumView).AutoLayout(this.IsSingle);
            }
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Each activation adds three handlers that only the matching OnDeactivate removes. The two
        /// calls must stay paired, or every event would queue more than one refresh.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            // Both the shared measurement model and this band's model use m_PropertyChanged. Any
            // property change on either one therefore triggers a full refresh.
            PATestApp.DataChanged += this.m_Application_DataChanged;
            PATestApp.MeasurementModel.PropertyChanged += this.m_PropertyChanged;
            PATestApp.MeasurementModel.AcpMeasurementModels[ID].PropertyChanged += this.m_PropertyChanged;
            // An immediate full refresh brings the view up to date with data that changed while
            // this view model was inactive.
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Reacts only when the sender is an ACPMeasurement whose Index equals this band's ID. Any
        /// other sender type, or another band's measurement, is ignored. Both the without-DPD and
        /// with-DPD measurements of this band pass the filter.
        /// </summary>
        private void m_Application_DataChanged(object sender, DataChangedEventArgs e)
        {
            ACPMeasurement Index = sender as ACPMeasurement;
            if (Index != null)
            {
                if (Index.Index == ID)
                {
                    // The refresh is queued on the UI thread rather than run inline. UpdateGuiInfo
                    // clears and appends observable collections and raises notifications, which
                    // belong on the UI thread, and the sender does not wait for the redraw.
                    Execute.OnUIThreadAsync(delegate
                    {
                        UpdateGuiInfo("", true);
                    });
                }
            }
        }

        /// <summary>
        /// Ignores the property name and always forces a full refresh. UpdateGuiInfo receives ""
        /// here, so UpdateTrace's early return for "Traces" never applies to these events.
        /// </summary>
        private void m_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Execute.OnUIThreadAsync(delegate
            {
                UpdateGuiInfo("", true);
            });
        }
        
        /// <summary>
        /// The view is closed before base deactivation, and the handlers are removed afterwards.
        /// Removal works only when AcpMeasurementModels[ID] is still the same object that was
        /// subscribed in OnActivate.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            if (GetView(null) is AcpSpectrumView)
            {
                (GetView(null) as AcpSpectrumView).Close();
            }
            base.OnDeactivate(close);
            PATestApp.DataChanged -= this.m_Application_DataChanged;
            PATestApp.MeasurementModel.PropertyChanged -= this.m_PropertyChanged;
            PATestApp.MeasurementModel.AcpMeasurementModels[ID].PropertyChanged -= this.m_PropertyChanged;
        }

        /// <summary>
        /// Recomputes every marker line from the settings and the current y range. Each group of
        /// sources is cleared first, so markers for an offset that was switched off disappear.
        /// Points are appended only when that group is visible and its edges are not both zero.
        /// </summary>
        private void UpdateChannelMask()
        {
            // Spectrogram state takes its positions from the plain offset frequencies and
            // bandwidths. Every other state uses the X settings together with per-offset state,
            // side and frequency definition.
            if (PATestApp.MeasurementModel.AcpMeasurementModels[ID].SignalAnalyzerState == InstrumentStateRegister.Spectrogram)
            {
                offsetsX = CaculateOffsetMaskX();
            }
            else
            {
                offsetsX = CaculateOffsetMask();
            }

            // Horizontal marker lines sit 10% of the visible range below the top. With no result,
            // MaxYAxie is 10 and MinYAxie is 10 - 200 = -190, so yValue = 10 - 200 * 0.1 = -10.
            // Each read of MinYAxie scans both traces again.
            double maxY = MaxYAxie, minY = MinYAxie;
            double yValue = maxY - (maxY - minY) * 0.1;

            // The carrier lines are always cleared. They are redrawn in spectrogram state, or in
            // other states only when a valid result supplies a Span.
            carrier_Left.Collection.Clear();
            carrier_Right.Collection.Clear();
            carrier_Top.Collection.Clear();
            if (PATestApp.MeasurementModel.AcpMeasurementModels[ID].SignalAnalyzerState == InstrumentStateRegister.Spectrogram)
            {
                // Carrier_Left uses the last slot (25, low edge) and Carrier_Right the one before
                // it (24, high edge). Each vertical line spans the full MinYAxie to MaxYAxie
                // range. carrier_Top uses the same expression as yValue.
                carrier_Left.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = this.MinYAxie },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = this.MaxYAxie } });

                carrier_Right.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = this.MinYAxie },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = this.MaxYAxie } });

                carrier_Top.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = maxY - (maxY - minY) * 0.1 },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = maxY - (maxY - minY) * 0.1 } });

            }
            else if (this.Span != Double.MinValue)
            {
                // This branch appends the same points as the spectrogram branch. It applies only
                // when Span holds a real value, since CaculateOffsetMask has just zeroed every
                // slot when Span is Double.MinValue.
                carrier_Left.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = this.MinYAxie },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = this.MaxYAxie } });

                carrier_Right.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = this.MinYAxie },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = this.MaxYAxie } });

                carrier_Top.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[offsetsX.Length - 2], Value = maxY - (maxY - minY) * 0.1 },
                         new SpectrumPoint { Index = offsetsX[offsetsX.Length - 1], Value = maxY - (maxY - minY) * 0.1 } });
            }

            // All six A sources are cleared whether or not A is visible, so hiding an offset
            // removes its lines at the next refresh.
            offsetA_UpperLeft.Collection.Clear();
            offsetA_UpperRight.Collection.Clear();
            offsetA_UpperTop.Collection.Clear();
            offsetA_LowerLeft.Collection.Clear();
            offsetA_LowerRight.Collection.Clear();
            offsetA_LowerTop.Collection.Clear();
            // Inside, each side is drawn only if at least one of its two edges is non-zero.
            // CaculateOffsetMask writes 0.0 into both edges of a side that is switched off or not
            // selected, so that side draws nothing.
            if (this.OffsetA_Visible == true)
            {
                // Caculate Offset A and draw
                if (offsetsX[0] != 0 || offsetsX[1] != 0)
                {
                    // Upper band of A: a horizontal line from slot 0 (high edge) to slot 1 (low
                    // edge) at yValue. UpperLeft is the vertical line at slot 1 and UpperRight the
                    // vertical line at slot 0.
                    offsetA_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[0], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[1], Value =  yValue} });

                    offsetA_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[1], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[1], Value = this.MaxYAxie } });

                    offsetA_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[0], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[0], Value = this.MaxYAxie } });
                }

                // Lower band of A uses slots 2 (high edge) and 3 (low edge). LowerLeft is drawn at
                // slot 3 and LowerRight at slot 2, following the same left/right rule as the upper
                // band.
                if (offsetsX[2] != 0 || offsetsX[3] != 0)
                {
                    offsetA_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[2], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[3], Value =  yValue} });

                    offsetA_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[3], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[3], Value = this.MaxYAxie } });

                    offsetA_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[2], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[2], Value = this.MaxYAxie } });
                }
            }

            // Offsets B to F repeat A's drawing with their slots shifted by four each time: B uses
            // 4-7, C 8-11, D 12-15, E 16-19 and F 20-23.
            offsetB_UpperLeft.Collection.Clear();
            offsetB_UpperRight.Collection.Clear();
            offsetB_UpperTop.Collection.Clear();
            offsetB_LowerLeft.Collection.Clear();
            offsetB_LowerRight.Collection.Clear();
            offsetB_LowerTop.Collection.Clear();
            // B is gated by OffsetB_Visible. Its pairs are slots 4/5 for the upper band and 6/7
            // for the lower band.
            if (this.OffsetB_Visible == true)
            {

                // Caculate Offset B and draw
                if (offsetsX[4] != 0 || offsetsX[5] != 0)
                {
                    offsetB_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[4], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[5], Value =  yValue} });

                    offsetB_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[5], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[5], Value = this.MaxYAxie } });

                    offsetB_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[4], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[4], Value = this.MaxYAxie } });
                }

                if (offsetsX[6] != 0 || offsetsX[7] != 0)
                {
                    offsetB_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[6], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[7], Value =  yValue} });

                    offsetB_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[7], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[7], Value = this.MaxYAxie } });

                    offsetB_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[6], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[6], Value = this.MaxYAxie } });
                }

            }

            // C uses slots 8/9 for the upper band and 10/11 for the lower band.
            offsetC_UpperLeft.Collection.Clear();
            offsetC_UpperRight.Collection.Clear();
            offsetC_UpperTop.Collection.Clear();
            offsetC_LowerLeft.Collection.Clear();
            offsetC_LowerRight.Collection.Clear();
            offsetC_LowerTop.Collection.Clear();
            if (this.OffsetC_Visible == true)
            {

                // Caculate Offset C and draw
                if (offsetsX[8] != 0 || offsetsX[9] != 0)
                {
                    offsetC_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[8], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[9], Value =  yValue} });

                    offsetC_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[9], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[9], Value = this.MaxYAxie } });

                    offsetC_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[8], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[8], Value = this.MaxYAxie } });
                }

                if (offsetsX[10] != 0 || offsetsX[11] != 0)
                {
                    offsetC_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[10], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[11], Value =  yValue} });

                    offsetC_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[11], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[11], Value = this.MaxYAxie } });

                    offsetC_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[10], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[10], Value = this.MaxYAxie } });
                }

            }

            // Caculate Offset D and draw
            offsetD_UpperLeft.Collection.Clear();
            // D uses slots 12/13 for the upper band and 14/15 for the lower band. Its first Clear
            // call sits above this line.
            offsetD_UpperRight.Collection.Clear();
            offsetD_UpperTop.Collection.Clear();
            offsetD_LowerLeft.Collection.Clear();
            offsetD_LowerRight.Collection.Clear();
            offsetD_LowerTop.Collection.Clear();
            if (this.OffsetD_Visible == true)
            {
                if (offsetsX[12] != 0 || offsetsX[13] != 0)
                {
                    offsetD_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[12], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[13], Value =  yValue} });

                    offsetD_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[13], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[13], Value = this.MaxYAxie } });

                    offsetD_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[12], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[12], Value = this.MaxYAxie } });
                }

                if (offsetsX[14] != 0 || offsetsX[15] != 0)
                {
                    offsetD_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[14], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[15], Value =  yValue} });

                    offsetD_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[15], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[15], Value = this.MaxYAxie } });

                    offsetD_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[14], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[14], Value = this.MaxYAxie } });
                }

            }

            // Caculate Offset E and draw
            offsetE_UpperLeft.Collection.Clear();
            // E uses slots 16/17 for the upper band and 18/19 for the lower band.
            offsetE_UpperRight.Collection.Clear();
            offsetE_UpperTop.Collection.Clear();
            offsetE_LowerLeft.Collection.Clear();
            offsetE_LowerRight.Collection.Clear();
            offsetE_LowerTop.Collection.Clear();
            if (this.OffsetE_Visible == true)
            {
                if (offsetsX[16] != 0 || offsetsX[17] != 0)
                {
                    offsetE_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[16], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[17], Value =  yValue} });

                    offsetE_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[17], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[17], Value = this.MaxYAxie } });

                    offsetE_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[16], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[16], Value = this.MaxYAxie } });
                }

                if (offsetsX[18] != 0 || offsetsX[19] != 0)
                {
                    offsetE_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[18], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[19], Value =  yValue} });

                    offsetE_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[19], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[19], Value = this.MaxYAxie } });

                    offsetE_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[18], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[18], Value = this.MaxYAxie } });
                }

            }

            // Caculate Offset F and draw
            offsetF_UpperLeft.Collection.Clear();
            // F uses the last offset slots, 20/21 for the upper band and 22/23 for the lower band.
            // Slots 24 and 25 belong to the carrier.
            offsetF_UpperRight.Collection.Clear();
            offsetF_UpperTop.Collection.Clear();
            offsetF_LowerLeft.Collection.Clear();
            offsetF_LowerRight.Collection.Clear();
            offsetF_LowerTop.Collection.Clear();
            if (this.OffsetF_Visible == true)
            {
                if (offsetsX[20] != 0 || offsetsX[21] != 0)
                {
                    offsetF_UpperTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[20], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[21], Value =  yValue} });

                    offsetF_UpperLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[21], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[21], Value = this.MaxYAxie } });

                    offsetF_UpperRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[20], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[20], Value = this.MaxYAxie } });
                }

                if (offsetsX[22] != 0 || offsetsX[23] != 0)
                {
                    offsetF_LowerTop.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[22], Value = yValue },
                         new SpectrumPoint { Index = offsetsX[23], Value =  yValue} });

                    offsetF_LowerLeft.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[23], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[23], Value = this.MaxYAxie } });

                    offsetF_LowerRight.AppendMany(new[] { new SpectrumPoint { Index = offsetsX[22], Value = this.MinYAxie },
                        new SpectrumPoint { Index = offsetsX[22], Value = this.MaxYAxie } });
                }

            }


        }

        /// <summary>
        /// Sets the two visibility flags from the Traces display option, then optionally rebuilds
        /// the trace arrays. Each trace is rebuilt only when updateAll is true. A trace whose
        /// measurement is missing, invalid or without trace data is set to empty arrays, so stale
        /// data never stays on the plot after a full refresh.
        /// </summary>
        private void UpdateTrace(string PropertyName, bool updateAll = false)
        {
            // With-DPD-only shows only the DPD trace, and without-DPD-only shows only the other
            // trace. Any other option shows both.
            if (MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly)
            {
                NoneDpdVisible = false;
                FinalDpdVisible = true;
            }
            else if (MeasurmentModel.Traces == MeasurementDisplayOption.WithoutDpdOnly)
            {
                NoneDpdVisible = true;
                FinalDpdVisible = false;
            }
            else
            {
                FinalDpdVisible = true;
                NoneDpdVisible = true;
            }

           

            // A change of the Traces option itself only needs the flags above, so the trace arrays
            // are kept as they are.
            if (PropertyName == "Traces")
            {
                return;
            }

            if (updateAll)
            {

                // The arrays start empty so that every failed check below still leaves a valid,
                // zero-length pair to assign.
                double[] xdata = new double[0];
                double[] ydata = new double[0];
                if (AcpMeasurementNoneDPD != null
                    && AcpMeasurementNoneDPD.Valid)
                {
                    AcpTraceResult tg = AcpMeasurementNoneDPD.Result.SpectrumTrace;
                    // ToArray copies the points into a new array, so the length used below matches
                    // the number of items enumerated in the loop.
                    SpectrumPoint[] traceData = tg != null && tg.TraceData != null ? tg.TraceData.ToArray<SpectrumPoint>() : null;
                    if (traceData != null)
                    {
                            // The points are copied into parallel x and y arrays with one index.
                            // If anything throws partway, the catch resets both arrays to empty,
                            // so the halves never hold arrays of different lengths.
                            try
                            {
                                int length = traceData.Length;
                                xdata =  new double[length];
                                ydata =  new double[length];
                                int num = 0;
                                foreach (SpectrumPoint p in traceData)
                                {
                                    xdata[num] = p.Index;
                                    ydata[num++] = p.Value;
                                }
                            }
                            catch
                            {
                                xdata = new double[0];
                                ydata = new double[0];
                            }
                    }
                }

                // New arrays are assigned first, then RaiseDataChanged is called on both halves so
                // the plot re-reads the pair. The composite object itself is never replaced.
                xtrace_NoneDpd.Data = xdata;
                ytrace_NoneDpd.Data = ydata;
                xtrace_NoneDpd.RaiseDataChanged();
                ytrace_NoneDpd.RaiseDataChanged();
            }

            {
                {
                    {
                        {
                            {
                                {
                                    // The nested braces only form a scope. The with-DPD trace is
                                    // rebuilt exactly like the without-DPD one, reading
                                    // AcpMeasurementFinalDPD instead.
                                    if (updateAll)
                                    {

                                        double[] xdata = new double[0];
                                        double[] ydata = new double[0];
                                        if (AcpMeasurementFinalDPD != null
                                            && AcpMeasurementFinalDPD.Valid)
                                        {
                                            AcpTraceResult tg = AcpMeasurementFinalDPD.Result.SpectrumTrace;
                                            SpectrumPoint[] traceData = tg != null && tg.TraceData != null ? tg.TraceData.ToArray<SpectrumPoint>() : null;
                                            if (traceData != null)
                                            {
                                                try
                                                {
                                                    int length = traceData.Length;
                                                    xdata = new double[length];
                                                    ydata = new double[length];
                                                    int num = 0;
                                                    foreach (SpectrumPoint p in traceData)
                                                    {
                                                        xdata[num] = p.Index;
                                                        ydata[num++] = p.Value;
                                                    }
                                                }
                                                catch
                                                {
                                                    xdata = new double[0];
                                                    ydata = new double[0];
                                                }
                                            }
                                        }

                                        xtrace_FinalDpd.Data = xdata;
                                        ytrace_FinalDpd.Data = ydata;
                                        xtrace_FinalDpd.RaiseDataChanged();
                                        ytrace_FinalDpd.RaiseDataChanged();

                                    }
                                    // Ends the method whether or not updateAll was set.
                                    return;
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds the same one-based title as DisplayName: ID 2 gives "Band3 ACP".
        /// </summary>
        public string MeasurementTitle
        {
            get
            {
                return "Band" + (ID + 1) + " ACP";
            }
        }
        
        /// <summary>
        /// This band's settings model, or null when MeasurmentModel is null. The list itself is
        /// indexed by ID without a bounds check.
        /// </summary>
        public AcpMeasurementModel MeasurmentSetting
        {
            get
            {
                if (this.MeasurmentModel == null)
                {
                    return null;
                }
                return this.MeasurmentModel.AcpMeasurementModels[ID];
            }
        }

        /// <summary>
        /// Returns the engine's without-DPD measurement for this band, taken from AcpMeasurePA. It
        /// returns null when the application, the engine or the array is missing, so callers only
        /// check for null and Valid.
        /// </summary>
        public ACPMeasurement AcpMeasurementNoneDPD
        {
            get
            {
                if (PATestApp == null || PATestApp.Engine == null || PATestApp.Engine.AcpMeasurePA == null)
                {
                    return null;
                }
                return PATestApp.Engine.AcpMeasurePA[ID];
            }
        }

        /// <summary>
        /// Same lookup as the without-DPD measurement, using the engine's AcpMeasureDPD array for
        /// the with-DPD measurement.
        /// </summary>
        public ACPMeasurement AcpMeasurementFinalDPD
        {
            get
            {
                if (PATestApp == null || PATestApp.Engine == null || PATestApp.Engine.AcpMeasureDPD == null)
                {
                    return null;
                }
                return PATestApp.Engine.AcpMeasureDPD[ID];
            }
        }

        /// <summary>
        /// Non-null only when the measurement exists, reports Valid and holds a result whose
        /// IsResultsValid is set. Every without-DPD read-out depends on this, and the chain is
        /// walked again on each read.
        /// </summary>
        public AcpMeasurmentResult NoneAcpResult
        {
            get
            {
                if (AcpMeasurementNoneDPD == null || !AcpMeasurementNoneDPD.Valid)
                {
                    return null;
                }
                AcpMeasurmentResult result = AcpMeasurementNoneDPD.Result;
                return result != null && result.IsResultsValid ? result : null;
            }
        }

        /// <summary>
        /// Same validity rules as NoneAcpResult, applied to the with-DPD measurement.
        /// </summary>
        public AcpMeasurmentResult FinalAcpResult
        {
            get
            {
                if (AcpMeasurementFinalDPD == null || !AcpMeasurementFinalDPD.Valid)
                {
                    return null;
                }
                AcpMeasurmentResult result = AcpMeasurementFinalDPD.Result;
                return result != null && result.IsResultsValid ? result : null;
            }
        }

        /// <summary>
        /// Settings read-outs prefer the without-DPD result, fall back to the with-DPD result, and
        /// otherwise return Double.MinValue as the no-value marker. Span's marker value is tested
        /// by UpdateChannelMask and CaculateOffsetMask.
        /// </summary>
        public double CenterFreq
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.CenterFreq;
                }
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.CenterFreq;
                }
                return Double.MinValue;
            }
        }

        /// <summary>
        /// Span sets the mask's coordinate scale, because CaculateOffsetMask places the carrier
        /// centre at Span / 2.
        /// </summary>
        public double Span
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Span;
                }
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Span;
                }
                return Double.MinValue;
            }
        }

        public double RBW
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.RBW;
                }
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.RBW;
                }
                return Double.MinValue;
            }
        }

        public double VBW
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.VBW;
                }
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.VBW;
                }
                return Double.MinValue;
            }
        }

        public double SweepTime
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.SweepTime;
                }
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.SweepTime;
                }
                return Double.MinValue;
            }
        }

        /// <summary>
        /// True only when DPD is enabled, a valid with-DPD result exists and the display option is
        /// not without-DPD-only. The label flag further down drops the result check, so the label
        /// can show while the value is hidden.
        /// </summary>
        public bool finalDPDPowerVisible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true)
                    && FinalAcpResult != null
                    && (MeasurmentModel.Traces != MeasurementDisplayOption.WithoutDpdOnly))
                {
                    return true;
                }

                return false;

            }
        }

        /// <summary>
        /// True when a valid without-DPD result exists and the display option is not with-DPD-only.
        /// </summary>
        public bool NonDPDPowerVisible
        {
            get
            {
                if ((NoneAcpResult != null)
                    && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }

                return false;

            }
        }



        /// <summary>
        /// Same as finalDPDPowerVisible without the result check. The label depends only on the DPD
        /// switch and the display option.
        /// </summary>
        public bool LabelfinalDPDPowerVisible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true)
                    && (MeasurmentModel.Traces != MeasurementDisplayOption.WithoutDpdOnly))
                {
                    return true;
                }

                return false;

            }
        }

        /// <summary>
        /// The without-DPD label is hidden only by the with-DPD-only option.
        /// </summary>
        public bool LabelNonDPDPowerVisible
        {
            get
            {
                if (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }

                return false;

            }
        }

        /// <summary>
        /// The total carrier power is hidden by the display option as well as by a missing result.
        /// The channel and offset read-outs below check only that a result exists.
        /// </summary>
        public double NoneTotalCarrierPower
        {
            get
            {
                if (NoneAcpResult != null && MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return NoneAcpResult.TotalCarrierPower;
                }
                return Double.MinValue;
            }
        }

        /// <summary>
        /// Returns Double.MinValue under without-DPD-only even when a valid with-DPD result exists.
        /// </summary>
        public double FinalTotalCarrierPower
        {
            get
            {
                if (FinalAcpResult != null && MeasurmentModel.Traces != MeasurementDisplayOption.WithoutDpdOnly)
                {
                    return FinalAcpResult.TotalCarrierPower;
                }
                return Double.MinValue;
            }
        }

        /// <summary>
        /// Both peak power read-outs always return Double.MinValue. Nothing in this class produces
        /// a peak value.
        /// </summary>
        public double FinalPeakPower
        {
            get
            {
                return Double.MinValue;
            }
        }

        public double NonePeakPower
        {
            get
            {
                return Double.MinValue;
            }
        }

        /// <summary>
        /// Outside spectrogram state the value is the carriers' bandwidth from the ACP settings. In
        /// spectrogram state it is the model's MeasureNoiseBandwidth. With no MeasurmentModel it is
        /// Double.MinValue.
        /// </summary>
        public double MeasureNoiseBandwith
        {
            get
            {
                if (MeasurmentModel != null)
                {
                    // SignalAnalyzerState is read from AcpMeasurementModels[ID] before that entry
                    // is compared with null on the next check.
                    if(MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                    {
                        if(MeasurmentModel.AcpMeasurementModels[ID] != null)
                        {
                            return MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.GetCarriersBW();

                        }
                        return Double.MinValue;
                    }
                    else
                    {
                        return MeasurmentModel.AcpMeasurementModels[ID].MeasureNoiseBandwidth;
                    }
                }
                
                return Double.MinValue;
            }
        }

        /// <summary>
        /// Reads the first channel entry only. A valid result must hold at least one entry in
        /// ChannelResult.
        /// </summary>
        public double NoneChannelPower_1
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.ChannelResult[0].ChannelAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalChannelPower_1
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.ChannelResult[0].ChannelAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// Offset letters map to zero-based result entries: A to Offset[0], B to [1] and so on up
        /// to F at [5]. Reading F needs six entries in the result's Offset array.
        /// </summary>
        public double FinalOffsetALowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[0].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetALowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[0].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetAUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[0].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetAUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[0].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// Offset B values come from Offset[1]. They are returned whenever a with-DPD result
        /// exists, whatever the display option or OffsetB_Visible says.
        /// </summary>
        public double FinalOffsetBLowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[1].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetBLowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[1].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetBUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[1].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetBUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[1].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetCLowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[2].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetCLowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[2].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetCUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[2].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetCUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[2].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetDLowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[3].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetDLowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[3].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetDUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[3].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetDUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[3].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetELowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[4].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetELowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[4].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetEUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[4].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetEUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[4].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// The last with-DPD offset values come from Offset[5], the highest index this class reads
        /// from a result.
        /// </summary>
        public double FinalOffsetFLowerOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[5].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetFLowerOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[5].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetFUpperOffsetRelativePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[5].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double FinalOffsetFUpperOffsetAbsolutePower
        {
            get
            {
                if (FinalAcpResult != null)
                {
                    return FinalAcpResult.Offset[5].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// The without-DPD offset values use the same A-to-F index mapping as the with-DPD ones,
        /// read from NoneAcpResult.
        /// </summary>
        public double NoneOffsetALowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[0].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetALowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[0].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetAUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[0].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetAUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[0].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetBLowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[1].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetBLowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[1].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetBUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[1].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetBUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[1].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetCLowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[2].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetCLowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[2].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetCUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[2].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetCUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[2].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetDLowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[3].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetDLowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[3].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetDUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[3].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetDUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[3].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetELowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[4].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetELowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[4].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetEUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[4].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetEUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[4].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// Offset F for the without-DPD trace also reads Offset[5].
        /// </summary>
        public double NoneOffsetFLowerOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[5].LowerOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetFLowerOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[5].LowerOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetFUpperOffsetRelativePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[5].UpperOffsetRelativePower;
                }

                return Double.MinValue;
            }
        }

        public double NoneOffsetFUpperOffsetAbsolutePower
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Offset[5].UpperOffsetAbsolutePower;
                }

                return Double.MinValue;
            }
        }

        /// <summary>
        /// Set only by UpdateTrace. Its setter raises no change notification, so views see a new
        /// value only after UpdateGuiInfo notifies it.
        /// </summary>
        public bool NoneDpdVisible
        {
            get;
            set;
        }

        public bool FinalDpdVisible
        {
            get;
            set;
        }

        /// <summary>
        /// Always returns the composite built in the constructor. Its contents change through the x
        /// and y halves, so a binding made once stays valid.
        /// </summary>
        public CompositeDataSource NoneDpdTrace
        {
            get { return trace_NoneDpd; }
        }

        public CompositeDataSource FinalDpdTrace
        {
            get { return trace_FinalDpd; }
        }
                     
        /// <summary>
        /// Computes marker positions for spectrogram state from the plain offset frequencies and
        /// bandwidths. When the model, the settings or either list is missing or empty, or the two
        /// lists differ in length, it returns offsetsX unchanged. The previous positions are then
        /// drawn again.
        /// </summary>
        private double[] CaculateOffsetMaskX()
        {
            if (MeasurmentModel.AcpMeasurementModels[ID] == null)
            {
                return offsetsX;
            }

            AcpSettings acpSetting = MeasurmentModel.AcpMeasurementModels[ID].AcpSettings;
            if (acpSetting == null)
            {
                return offsetsX;
            }

            // Entry i of each list belongs to the same offset. Only the lengths are compared, and
            // that check comes next.
            double[] offsetFreqs = acpSetting.GetOffsetsFreqs();
            double[] offsetBWs = acpSetting.GetOffsetsBWs();
            if (offsetFreqs == null || offsetFreqs.Length == 0 ||
                offsetBWs == null || offsetBWs.Length == 0)
            {
                return offsetsX;
            }

            if (offsetFreqs.Length != offsetBWs.Length)
            {
                return offsetsX;
            }

            // The carrier bandwidth sets slots 24/25 and, when no result supplies a span, the
            // minimum span.
            double carrierBW = acpSetting.GetCarriersBW();
            // Only the without-DPD result is consulted for the span. Without it, the -1 value
            // triggers the span derived below.
            double span = (NoneAcpResult != null) ? NoneAcpResult.Span : -1;
            if (span < 0)
            {
                // Derives a span that fits the widest offset on both sides of the centre. Offsets
                // [5, 10], bandwidths [4, 4] and carrier 4: 10 + 4 / 2 = 12, which is not below 4,
                // so span = 24 with the centre at 12.
                span = offsetFreqs[offsetFreqs.Length - 1] + offsetBWs[offsetBWs.Length - 1] / 2;
                if (span < carrierBW)
                {
                    span = carrierBW;
                }
                span = 2 * span;
            }


            // Holds the upper and lower centre of each offset: d[2i] = centre + freq and d[2i+1] =
            // centre - freq. With the example above, d = [17, 7, 22, 2, 12]. The last entry holds
            // the centre itself.
            double[] d = new double[(offsetFreqs.Length * 2) + 1];
            for (int index = 0; index < offsetFreqs.Length; ++index)
            {
                d[2 * index] = offsetFreqs[index] + span / 2;
                d[2 * index + 1] = -offsetFreqs[index] + span / 2;
            }
            d[d.Length - 1] = span / 2;
            // Gets four edges per offset plus two carrier edges, in the same slot order as
            // offsetsX. The example gives [19, 15, 9, 5, 24, 20, 4, 0, 14, 10].
            double[] d1 = new double[(d.Length) * 2];

            for (int index = 0; index < offsetBWs.Length; ++index)
            {
                d1[4 * index] = offsetBWs[index] / 2 + d[2 * index];
                d1[4 * index + 1] = -offsetBWs[index] / 2 + d[2 * index];
                d1[4 * index + 2] = offsetBWs[index] / 2 + d[2 * index + 1];
                d1[4 * index + 3] = -offsetBWs[index] / 2 + d[2 * index + 1];
            }

            // Carrier edges are the centre plus or minus half the carrier bandwidth: 12 + 2 = 14
            // and 12 - 2 = 10 in the example.
            d1[d1.Length - 2] = span / 2 + acpSetting.GetCarriersBW() / 2;
            d1[d1.Length - 1] = span / 2 - acpSetting.GetCarriersBW() / 2;

            // Copies the 4n offset edges into the first slots and the two carrier edges into slots
            // 24 and 25. Slots between 4n and 24 are not written and keep whatever an earlier call
            // stored there.
            for (int index = 0; index < d1.Length - 2; index++)
            {
                offsetsX[index] = d1[index];
            }
            offsetsX[offsetsX.Length - 2] = d1[d1.Length - 2];
            offsetsX[offsetsX.Length - 1] = d1[d1.Length - 1];

            return offsetsX;
        }

        /// <summary>
        /// Computes marker positions outside spectrogram state. The carrier centre is placed at
        /// Span / 2, so x runs from 0 to Span. Each of the six offsets is placed by its frequency
        /// definition and side, and an offset that is off or a side not selected gets zero edges.
        /// </summary>
        private double[] CaculateOffsetMask()
        {
            // When no valid result gives a Span, every slot is zeroed. Both UpdateChannelMask and
            // the zero-pair check then draw no offset or carrier lines.
            if (this.Span == Double.MinValue)
            {
                for (int i = 0; i < this.offsetsX.Length; i++)
                {
                    offsetsX[i] = 0;
                }
                return offsetsX;
            }

            // A missing model or settings object returns offsetsX as last computed. The same
            // happens below for empty or mismatched frequency and bandwidth lists.
            if (MeasurmentModel.AcpMeasurementModels[ID] == null)
            {
                return offsetsX;
            }

            AcpSettings acpSetting = MeasurmentModel.AcpMeasurementModels[ID].AcpSettings;
            if (acpSetting == null)
            {
                return offsetsX;
            }
            double[] offsetFreqX = acpSetting.GetOffsetsFreqsX();
            double[] offsetBWX = acpSetting.GetOffsetsBWsX();
            // The loop reads six entries from each of these arrays. Only the frequency and
            // bandwidth arrays are checked, and only for null, emptiness and matching length.
            ParameterOnOff[] states = acpSetting.GetOffsetsStatesX();
            OffsetSide[] offsetSide = acpSetting.GetOffsetSidesX();
            OffsetFreqDefine[] offsetFreqDefine = acpSetting.GetOffsetFreqDefinesX();
            if (offsetFreqX == null || offsetFreqX.Length == 0 ||
                offsetBWX == null || offsetBWX.Length == 0)
            {
                return offsetsX;
            }

            if (offsetFreqX.Length != offsetBWX.Length)
            {
                return offsetsX;
            }

            double carrierBW = acpSetting.GetCarriersBW();
            double sPac = 0.0;

            // Span / 2 is the carrier centre on the plot's x scale. Span 20 gives sPac 10, which
            // the examples below use.
            sPac = this.Span / 2;     //center Frequency offset

            // The loop covers offsets A to F and fills slots 0 to 23. A side or definition
            // matching none of the branches leaves that offset's slots as they were.
            for (int i = 0; i < 6; i++)
            {
                if (states[i] == ParameterOnOff.On)
                {
                    if (offsetFreqDefine[i] == OffsetFreqDefine.AbsoluteFromTwoCarrierCenter)
                    {
                        if (offsetSide[i] == OffsetSide.Asymmetric)
                        {
                            // Here freq is the band's centre distance from sPac and the bandwidth
                            // is split evenly around it. Freq 5 and bandwidth 4 give 17 and 13 for
                            // the upper band, and 7 and 3 for the lower band.
                            offsetsX[4 * i] = sPac + offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 1] = sPac + offsetFreqX[i] - offsetBWX[i] / 2.0;

                            offsetsX[4 * i + 2] = sPac - offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 3] = sPac - offsetFreqX[i] - offsetBWX[i] / 2.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Upper)
                        {
                            // The upper band only. Both lower slots are set to 0.0, which
                            // UpdateChannelMask treats as "draw nothing".
                            offsetsX[4 * i] = sPac + offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 1] = sPac + offsetFreqX[i] - offsetBWX[i] / 2.0;

                            offsetsX[4 * i + 2] = 0.0;
                            offsetsX[4 * i + 3] = 0.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Lower)
                        {
                            // The lower band only, so the upper pair is zeroed and skipped when
                            // drawing.
                            offsetsX[4 * i] = 0.0;
                            offsetsX[4 * i + 1] = 0.0;

                            offsetsX[4 * i + 2] = sPac - offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 3] = sPac - offsetFreqX[i] - offsetBWX[i] / 2.0;
                        }
                    }
                    else if (offsetFreqDefine[i] == OffsetFreqDefine.RelativeFromTwoCarrier)
                    {
                        if (offsetSide[i] == OffsetSide.Asymmetric)
                        {
                            // Here freq is where the band's inner edge starts, and the full
                            // bandwidth extends outward from it. Freq 5 and bandwidth 4 give 19
                            // and 15 for the upper band, and 5 and 1 for the lower band.
                            offsetsX[4 * i] = sPac + offsetFreqX[i] + offsetBWX[i];
                            offsetsX[4 * i + 1] = sPac + offsetFreqX[i];

                            offsetsX[4 * i + 2] = sPac - offsetFreqX[i];
                            offsetsX[4 * i + 3] = sPac - offsetFreqX[i] - offsetBWX[i];
                        }
                        else if (offsetSide[i] == OffsetSide.Upper)
                        {
                            offsetsX[4 * i] = sPac + offsetFreqX[i] + offsetBWX[i];
                            offsetsX[4 * i + 1] = sPac + offsetFreqX[i];

                            offsetsX[4 * i + 2] = 0.0;
                            offsetsX[4 * i + 3] = 0.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Lower)
                        {
                            offsetsX[4 * i] = 0.0;
                            offsetsX[4 * i + 1] = 0.0;

                            offsetsX[4 * i + 2] = sPac - offsetFreqX[i];
                            offsetsX[4 * i + 3] = sPac - offsetFreqX[i] - offsetBWX[i];
                        }
                    }
                    //carrier center 
                    else if (offsetFreqDefine[i] == OffsetFreqDefine.RelativeFromTwoCarrierCenter)
                    {
                        if (offsetSide[i] == OffsetSide.Asymmetric)
                        {
                            // Freq is measured from the carrier's edge (sPac plus or minus
                            // carrierBW / 2) to the band centre, with the bandwidth split around
                            // it. Carrier 4, freq 5 and bandwidth 4 give 19 and 15 for the upper
                            // band, and 5 and 1 for the lower band.
                            offsetsX[4 * i] = sPac + carrierBW / 2.0 + offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 1] = sPac + carrierBW / 2.0 + offsetFreqX[i] - offsetBWX[i] / 2.0;

                            offsetsX[4 * i + 2] = sPac - carrierBW / 2.0 - offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 3] = sPac - carrierBW / 2.0 - offsetFreqX[i] - offsetBWX[i] / 2.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Upper)
                        {
                            offsetsX[4 * i] = sPac + carrierBW / 2.0 + offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 1] = sPac + carrierBW / 2.0 + offsetFreqX[i] - offsetBWX[i] / 2.0;

                            offsetsX[4 * i + 2] = 0.0;
                            offsetsX[4 * i + 3] = 0.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Lower)
                        {
                            offsetsX[4 * i] = 0.0;
                            offsetsX[4 * i + 1] = 0.0;

                            offsetsX[4 * i + 2] = sPac - carrierBW / 2.0 - offsetFreqX[i] + offsetBWX[i] / 2.0;
                            offsetsX[4 * i + 3] = sPac - carrierBW / 2.0 - offsetFreqX[i] - offsetBWX[i] / 2.0;
                        }
                    }
                    else if (offsetFreqDefine[i] == OffsetFreqDefine.RelativeFromTwoCarrierEdge)
                    {

                        if (offsetSide[i] == OffsetSide.Asymmetric)
                        {
                            // Freq runs from the carrier's edge to the band's inner edge, and the
                            // full bandwidth extends outward. Carrier 4, freq 5 and bandwidth 4
                            // give 21 and 17 for the upper band, and 3 and -1 for the lower band.
                            offsetsX[4 * i] = sPac + carrierBW / 2.0 + offsetFreqX[i] + offsetBWX[i];
                            offsetsX[4 * i + 1] = sPac + carrierBW / 2.0 + offsetFreqX[i];

                            offsetsX[4 * i + 2] = sPac - carrierBW / 2.0 - offsetFreqX[i];
                            offsetsX[4 * i + 3] = sPac - carrierBW / 2.0 - offsetFreqX[i] - offsetBWX[i];
                        }
                        else if (offsetSide[i] == OffsetSide.Upper)
                        {
                            offsetsX[4 * i] = sPac + carrierBW / 2.0 + offsetFreqX[i] + offsetBWX[i];
                            offsetsX[4 * i + 1] = sPac + carrierBW / 2.0 + offsetFreqX[i];

                            offsetsX[4 * i + 2] = 0.0;
                            offsetsX[4 * i + 3] = 0.0;
                        }
                        else if (offsetSide[i] == OffsetSide.Lower)
                        {
                            offsetsX[4 * i] = 0.0;
                            offsetsX[4 * i + 1] = 0.0;

                            offsetsX[4 * i + 2] = sPac - carrierBW / 2.0 - offsetFreqX[i];
                            offsetsX[4 * i + 3] = sPac - carrierBW / 2.0 - offsetFreqX[i] - offsetBWX[i];
                        }
                    }
                }
                else
                {
                    // An offset that is switched off gets all four slots at zero, so neither of
                    // its sides is drawn.
                    offsetsX[4 * i] = 0.0;
                    offsetsX[4 * i + 1] = 0.0;

                    offsetsX[4 * i + 2] = 0.0;
                    offsetsX[4 * i + 3] = 0.0;
                }
            }

            // Carrier edges are the centre plus or minus half the carrier bandwidth. Span 20 and
            // carrier 4 give slot 24 = 12 and slot 25 = 8.
            offsetsX[25] = sPac - carrierBW / 2.0;
            offsetsX[24] = sPac + carrierBW / 2.0;

            return offsetsX;
        }

        /// <summary>
        /// The top of the y range is the without-DPD result's Ref. Without that result it is 10,
        /// even when a with-DPD result exists.
        /// </summary>
        public double MaxYAxie
        {
            get
            {
                if (NoneAcpResult != null)
                {
                    return NoneAcpResult.Ref;
                }

                return 10;

            }
        }

        /// <summary>
        /// The bottom of the y range is the lowest trace value across both valid results. With no
        /// trace data it is MaxYAxie - 200.
        /// </summary>
        public double MinYAxie
        {
            get
            {
                bool flag = true;
                double value = MaxYAxie - 200.0;

                if ((this.NoneAcpResult != null) && (this.NoneAcpResult.SpectrumTrace != null) && (this.NoneAcpResult.SpectrumTrace.TraceData != null))
                {
                    // Min over TraceData scans the whole trace on every read of this property.
                    value = this.NoneAcpResult.SpectrumTrace.TraceData.Min(i => i.Value);
                    flag = false;
                }

                if ((this.FinalAcpResult != null) && (this.FinalAcpResult.SpectrumTrace != null) && (this.FinalAcpResult.SpectrumTrace.TraceData != null))
                {
                    // When both traces exist the smaller minimum wins. Traces with minima -80 and
                    // -95 give -95. With only the with-DPD trace, its minimum is used directly.
                    double none_value = this.FinalAcpResult.SpectrumTrace.TraceData.Min(i => i.Value);
                    if (flag)
                    {
                        value = none_value;
                    }
                    else
                    {
                        value = (none_value < value) ? none_value : value;
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Each marker getter returns the same source object for the life of the view model.
        /// UpdateChannelMask changes only its contents.
        /// </summary>
        public ObservableDataSource<SpectrumPoint> Carrier_Left
        {
            get
            {
                return carrier_Left;
            }
        }

        public ObservableDataSource<SpectrumPoint> Carrier_Right
        {
            get
            {
                return carrier_Right;
            }
        }

        public ObservableDataSource<SpectrumPoint> Carrier_Top
        {
            get
            {
                return carrier_Top;
            }
        }

        /// <summary>
        /// The offset source getters follow the same rule. A view bound to any of them sees each
        /// Clear and AppendMany through the observable collection.
        /// </summary>
        public ObservableDataSource<SpectrumPoint> OffsetA_UpperTop
        {
            get
            {
                return offsetA_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_UpperRight
        {
            get
            {
                return offsetA_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_UpperLeft
        {
            get
            {
                return offsetA_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_LowerTop
        {
            get
            {
                return offsetA_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_LowerRight
        {
            get
            {
                return offsetA_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetA_LowerLeft
        {
            get
            {
                return offsetA_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_UpperTop
        {
            get
            {
                return offsetB_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_UpperRight
        {
            get
            {
                return offsetB_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_UpperLeft
        {
            get
            {
                return offsetB_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_LowerTop
        {
            get
            {
                return offsetB_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_LowerRight
        {
            get
            {
                return offsetB_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetB_LowerLeft
        {
            get
            {
                return offsetB_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_UpperTop
        {
            get
            {
                return offsetC_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_UpperRight
        {
            get
            {
                return offsetC_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_UpperLeft
        {
            get
            {
                return offsetC_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_LowerTop
        {
            get
            {
                return offsetC_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_LowerRight
        {
            get
            {
                return offsetC_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetC_LowerLeft
        {
            get
            {
                return offsetC_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_UpperTop
        {
            get
            {
                return offsetD_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_UpperRight
        {
            get
            {
                return offsetD_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_UpperLeft
        {
            get
            {
                return offsetD_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_LowerTop
        {
            get
            {
                return offsetD_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_LowerRight
        {
            get
            {
                return offsetD_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetD_LowerLeft
        {
            get
            {
                return offsetD_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_UpperTop
        {
            get
            {
                return offsetE_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_UpperRight
        {
            get
            {
                return offsetE_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_UpperLeft
        {
            get
            {
                return offsetE_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_LowerTop
        {
            get
            {
                return offsetE_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_LowerRight
        {
            get
            {
                return offsetE_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetE_LowerLeft
        {
            get
            {
                return offsetE_LowerLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_UpperTop
        {
            get
            {
                return offsetF_UpperTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_UpperRight
        {
            get
            {
                return offsetF_UpperRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_UpperLeft
        {
            get
            {
                return offsetF_UpperLeft;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_LowerTop
        {
            get
            {
                return offsetF_LowerTop;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_LowerRight
        {
            get
            {
                return offsetF_LowerRight;
            }
        }

        public ObservableDataSource<SpectrumPoint> OffsetF_LowerLeft
        {
            get
            {
                return offsetF_LowerLeft;
            }
        }

        /// <summary>
        /// Outside spectrogram state, A follows the on/off state of the first offset in the
        /// without-DPD measurement's own settings, and it is false when that measurement is
        /// missing. In spectrogram state it is true when AdjacentChannelCount is above 0.
        /// </summary>
        public bool OffsetA_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                // SignalAnalyzerState is read without a null check on AcpMeasurementModels[ID].
                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (AcpMeasurementNoneDPD != null)
                    {
                        if (AcpMeasurementNoneDPD.AcpSettings.AcpSettings.Offsets[0].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                // In spectrogram state offset k (A=0) is visible when AdjacentChannelCount > k. A
                // count of 3 shows A, B and C.
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 0;
            }
        }

        /// <summary>
        /// Unlike A, offsets B to F read their on/off state from this band's settings model,
        /// AcpMeasurementModels[ID].AcpSettings.Offsets[k], not from the measurement's settings.
        /// </summary>
        public bool OffsetB_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (MeasurmentModel.AcpMeasurementModels[ID] != null)
                    {
                        if (MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.Offsets[1].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                // In spectrogram state B needs at least two adjacent channels.
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 1;
            }
        }

        public bool OffsetC_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (MeasurmentModel.AcpMeasurementModels[ID] != null)
                    {
                        if (MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.Offsets[2].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 2;
            }
        }

        public bool OffsetD_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (MeasurmentModel.AcpMeasurementModels[ID] != null)
                    {
                        if (MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.Offsets[3].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 3;
            }
        }

        public bool OffsetE_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (MeasurmentModel.AcpMeasurementModels[ID] != null)
                    {
                        if (MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.Offsets[4].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 4;
            }
        }

        public bool OffsetF_Visible
        {
            get
            {
                if (MeasurmentModel == null)
                    return false;

                if (MeasurmentModel.AcpMeasurementModels[ID].SignalAnalyzerState != InstrumentStateRegister.Spectrogram)
                {
                    if (MeasurmentModel.AcpMeasurementModels[ID] != null)
                    {
                        if (MeasurmentModel.AcpMeasurementModels[ID].AcpSettings.Offsets[5].OffsetFreqState == ParameterOnOff.On)
                            return true;
                        return false;
                    }
                    return false;
                }
                // F, the sixth offset, needs at least six adjacent channels in spectrogram state.
                // Outside it, F follows Offsets[5].
                return MeasurmentModel.AcpMeasurementModels[ID].AdjacentChannelCount > 5;
            }
        }

    }
}
