/*
 * Drives one band's AM-PM plot. It reads the band's PA and DPD AM-PM measurements from the engine,
 * caps their PowerRef and Phase arrays, copies them into plot data sources, and decides which
 * traces and delta-EVM readouts show under the current display option. Activation subscribes to
 * the application's data changes and to the measurement model's property changes, and deactivation
 * removes those handlers. Each event queues UpdateGuiInfo on the UI thread, which refreshes both
 * traces, notifies the bound visibility and result properties, then refits the plot axes.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Measurements;
using SignalStudio.Models;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// MEF exports each instance as a TraceViewModel, and the NonShared policy gives every import
    /// its own instance, so one view model per band can exist side by side.
    /// </summary>
    [Export(typeof(TraceViewModel))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class AmPmViewModel : TraceViewModel
    {
        public void ExportTrace()
        {
        }
        /// <summary>
        /// Upper bound on the length of the point buffers handed to SelecetPoints: a measurement of
        /// 4000 points gets 1500-element buffers, while one of 800 points gets 800.
        /// </summary>
        const int MaxDispalyCount = 1500;
        /// <summary>
        /// The trace data
        /// </summary>
        EnumerableDataSource<float> xTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
        EnumerableDataSource<float> yTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
        /// <summary>
        /// Each CompositeDataSource pairs an X source with a Y source into plotted points. The
        /// Trace pairs hold float points for the PA (none-DPD) and final-DPD measurements, and the
        /// Curve pairs hold double data for the matching curves.
        /// </summary>
        CompositeDataSource trace_NoneDpd;

        EnumerableDataSource<float> xTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
        EnumerableDataSource<float> yTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
        CompositeDataSource trace_FinalDpd;

        EnumerableDataSource<double> xCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
        EnumerableDataSource<double> yCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
        CompositeDataSource curve_NoneDpd;

        EnumerableDataSource<double> xCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
        EnumerableDataSource<double> yCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
        CompositeDataSource curve_FinalDpd;

        [ImportingConstructor]
        public AmPmViewModel(MultiBandPATestApplication app, int id)
        {
            this.ID = id;
            // ID is zero-based, so id 0 is titled "Band1 AM-PM". ID also picks this band's entry
            // in the engine's AmampmPA and AmampmDPD arrays.
            this.DisplayName = "Band" + (id + 1) + " AM-PM";

            PATestApp = app;

            // init first trace
            xTrace_NoneDpd.SetXMapping( y => y  );
            yTrace_NoneDpd.SetYMapping( y => y  );
            trace_NoneDpd = new CompositeDataSource(xTrace_NoneDpd, yTrace_NoneDpd);

            xTrace_FinalDpd.SetXMapping( y => y  );
            yTrace_FinalDpd.SetYMapping( y => y  );
            trace_FinalDpd = new CompositeDataSource(xTrace_FinalDpd, yTrace_FinalDpd);

            xCurve_NoneDpd.SetXMapping(y => y );
            yCurve_NoneDpd.SetYMapping(y => y );
            curve_NoneDpd = new CompositeDataSource(xCurve_NoneDpd, yCurve_NoneDpd);

            xCurve_FinalDpd.SetXMapping(y => y);
            yCurve_FinalDpd.SetYMapping(y => y);
            curve_FinalDpd = new CompositeDataSource(xCurve_FinalDpd, yCurve_FinalDpd);

            // init final trace
            UpdateTrace("", true);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Handlers are added here and removed in OnDeactivate. Removal works because a new
            // delegate for the same method and target compares equal to the one that was added.
            PATestApp.DataChanged += new EventHandler<DataChangedEventArgs>(m_Application_DataChanged);
            PATestApp.MeasurementModel.PropertyChanged += new PropertyChangedEventHandler(m_PropertyChanged);
            // Refreshes at once, so activation shows current data without waiting for an event.
            UpdateGuiInfo("", true);
        }

        protected override void OnDeactivate(bool close)
        {
            // 隐藏窗口
            if (GetView() is AmPmView)
                (GetView() as AmPmView).Close();

            // The view is closed before base deactivation runs. The handlers are then detached, so
            // a deactivated model stops reacting to engine and model changes.
            base.OnDeactivate(close);
            PATestApp.DataChanged -= new EventHandler<DataChangedEventArgs>(m_Application_DataChanged);
            PATestApp.MeasurementModel.PropertyChanged -= new PropertyChangedEventHandler(m_PropertyChanged);
        }

        void m_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on the measurement model, whatever its name, triggers a full
            // refresh. OnUIThreadAsync queues that refresh on the UI thread because it touches
            // bound data sources and the view.
            Execute.OnUIThreadAsync(() => UpdateGuiInfo("", true));
        }

        void m_Application_DataChanged(object sender, DataChangedEventArgs e)
        {
            // Only AmampmMeasurement senders whose Index matches this band's ID cause a refresh;
            // other senders and other bands are ignored.
            var eng = sender as SignalStudio.Measurements.AmampmMeasurement;
            if (eng != null && eng.Index == ID)
            {
                Execute.OnUIThreadAsync(() => UpdateGuiInfo("", true));

            }
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // A newly attached view gets current data and a fitted axis right away.
            UpdateGuiInfo("", true);
        }

        public override void UpdateGuiInfo(string pName, bool forceAll)
        {
            // Trace data and visibility flags are updated first, because the notifications below
            // and the delta-EVM getters read those flags.
            UpdateTrace(pName, forceAll);

            // update trace visible states
            this.NotifyOfPropertyChange(() => Trace_FinalDpdVisible);
            this.NotifyOfPropertyChange(() => Trace_NoneDpdVisible);

            
            this.NotifyOfPropertyChange(() => FinalDPDDeltaEVM_CFR_Off_visible);
            this.NotifyOfPropertyChange(() => NonDPDDeltaEVM_CFR_Off_Visible);
            this.NotifyOfPropertyChange(() => LabelFinalDPDDeltaEVM_CFR_Off_visible);
            this.NotifyOfPropertyChange(() => LabelNonDPDDeltaEVM_CFR_Off_Visible);



            // The result strings depend on the visibility flags and on the display option, so they
            // are re-read after the flags change.
            this.NotifyOfPropertyChange(() => NoneDpdDeltaEvmResult);
            this.NotifyOfPropertyChange(() => FinalDpdDeltaEvmResult);

            // update axis view
            if (GetView() is AmPmView)
            {
                (GetView() as AmPmView).PlotterFitToView();
            }
        }

        void UpdateNoneDpdTrace(string PropertyName, bool updateAll = false)
        {
            // If the engine is missing, or this band's PA measurement is missing or invalid, the
            // PA sources are emptied, both PA flags are hidden and the method returns early.
            if (PATestApp.Engine == null || PATestApp.Engine.AmampmPA[ID] == null
                || !PATestApp.Engine.AmampmPA[ID].Valid)
            {
                ClearTraces("PA");
                Trace_NoneDpdVisible = false;
                Curve_NoneDpdVisible = false;
                return;
            }

            var meas = PATestApp.Engine.AmampmPA[ID];
            bool visValid = false;
            bool curveVisValid = false;

            // PowerRef and Phase must both exist and have equal length. Otherwise visValid stays
            // false, the trace is hidden and its previous data remain in the sources.
            if (meas != null && meas.PowerRef != null && meas.Phase != null
                && meas.PowerRef.Length == meas.Phase.Length)
            {
                try
                {
                    int len = Math.Min(MaxDispalyCount, meas.PowerRef.Length);

                    double[] x = meas.PowerRef;
                    float[] x1 = new float[len];

                    double[] y = meas.Phase;
                    float[] y1 = new float[len];

                    // The buffers are passed by ref to AmAmViewModel.SelecetPoints, and whatever
                    // arrays they refer to afterwards become the plotted X (power) and Y (phase)
                    // data.
                    AmAmViewModel.SelecetPoints(x, y, ref x1, ref y1);

                    xTrace_NoneDpd.Data = x1;
                    yTrace_NoneDpd.Data = y1;
                    visValid = true;
                }
                catch
                {
                    // Any exception during point selection empties the PA sources and leaves the
                    // trace hidden.
                    visValid = false;
                    ClearTraces("PA");
                }

            }

            // Check the traces option
            if (MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth
                || MeasurmentModel.Traces == MeasurementDisplayOption.WithoutDpd)
            {
                // ShowBoth and WithoutDpd show the PA trace if its data loaded; every other option
                // hides it.
                Trace_NoneDpdVisible = visValid;
                Curve_NoneDpdVisible = curveVisValid;
            }
            else
            {
                Trace_NoneDpdVisible = false;
                Curve_NoneDpdVisible = false;
            }

            // All four sources raise DataChanged so the plotter re-reads them, even when only the
            // visibility changed.
            xTrace_NoneDpd.RaiseDataChanged();
            yTrace_NoneDpd.RaiseDataChanged();
            xCurve_NoneDpd.RaiseDataChanged();
            yCurve_NoneDpd.RaiseDataChanged();
        }
        private void ClearTraces(string trace)
        {
            // "PA" empties the none-DPD sources, and any other string, "DPD" included, empties the
            // final-DPD sources. Empty arrays are assigned, not null.
            if (trace == "PA")
            {
                xTrace_NoneDpd.Data = new float[0];
                yTrace_NoneDpd.Data = new float[0];
                xCurve_NoneDpd.Data = new double[0];
                yCurve_NoneDpd.Data = new double[0];
            }
            else
            {
                xTrace_FinalDpd.Data = new float[0];
                yTrace_FinalDpd.Data = new float[0];
                xCurve_FinalDpd.Data = new double[0];
                yCurve_FinalDpd.Data = new double[0];
            }
        }
        void UpdateFinalDpdTrace(string PropertyName, bool updateAll = false)
        {
            // Mirrors UpdateNoneDpdTrace, but reads AmampmDPD instead of AmampmPA and shows the
            // trace under ShowBoth or WithDpdOnly.
            if (PATestApp.Engine == null || PATestApp.Engine.AmampmDPD[ID] == null || !PATestApp.Engine.AmampmDPD[ID].Valid)
            {
                ClearTraces("DPD");
                Trace_FinalDpdVisible = false;
                Curve_FinalDpdVisible = false;
                return;
            }

            var meas = PATestApp.Engine.AmampmDPD[ID];
            bool visValid = false;
            bool curveVisValid = false;

            if (meas != null && meas.PowerRef != null && meas.Phase != null
                && meas.PowerRef.Length == meas.Phase.Length)
            {
                try
                {
                    int len = Math.Min(MaxDispalyCount, meas.PowerRef.Length);

                    double[] x = meas.PowerRef;
                    float[] x1 = new float[len];

                    double[] y = meas.Phase;
                    float[] y1 = new float[len];

                    AmAmViewModel.SelecetPoints(x, y, ref x1, ref y1);

                    xTrace_FinalDpd.Data = x1;
                    yTrace_FinalDpd.Data = y1;
                    visValid = true;
                    visValid = true;
                }
                catch
                {
                    visValid = false;
                    ClearTraces("DPD");
                }
            }

            // Check the traces option
            if (MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth
                || MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly)
            {
                Trace_FinalDpdVisible = visValid;
                Curve_FinalDpdVisible = curveVisValid;
            }
            else
            {
                Trace_FinalDpdVisible = false;
                Curve_FinalDpdVisible = false;
            }

            xTrace_FinalDpd.RaiseDataChanged();
            yTrace_FinalDpd.RaiseDataChanged();
            xCurve_FinalDpd.RaiseDataChanged();
            yCurve_FinalDpd.RaiseDataChanged();
        }

        /// <summary>
        /// Update the trace
        /// </summary>
        /// <param name="PropertyName"></param>
        void UpdateTrace(string PropertyName, bool updateAll = false)
        {
            // The PA trace is updated before the DPD trace; the two touch separate sources and
            // flags.
            UpdateNoneDpdTrace(PropertyName, updateAll);
            UpdateFinalDpdTrace(PropertyName, updateAll);
        }

        #region Propertries
        public string MeasurementTitle
        {
            // Same text as DisplayName, built from the zero-based ID.
            get { return "Band" + (ID + 1) + " AM-PM"; }
        }

        public CompositeDataSource Trace_NoneDpd
        {
            get { return trace_NoneDpd; }
        }

        public CompositeDataSource Trace_FinalDpd
        {
            get { return trace_FinalDpd; }
        }

        /// <summary>
        /// These are auto-properties without change notification; UpdateGuiInfo raises
        /// notifications for them after each refresh.
        /// </summary>
        public bool Trace_NoneDpdVisible { get; set; }

        public bool Trace_FinalDpdVisible { get; set; }



        public string NoneDpdDeltaEvmResult
        {
            get
            {
                // The && chain reads Trace_NoneDpdVisible first, and UpdateNoneDpdTrace sets it
                // false when Engine is null, so Engine is dereferenced only if the last refresh
                // found it. A valid DeltaEvm of 1.234 shows as "1.23 %", and any failed check
                // shows "--".
                if (Trace_NoneDpdVisible && PATestApp.Engine.AmampmPA[ID] != null && PATestApp.Engine.AmampmPA[ID].Valid
                   && MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return PATestApp.Engine.AmampmPA[ID].DeltaEvm.ToString("0.00") + " %";
                }
                return "--";
            }
        }

        public string FinalDpdDeltaEvmResult
        {
            get
            {
                // Same rule as NoneDpdDeltaEvmResult, applied to the DPD measurement and blanked
                // under WithoutDpd instead of WithDpdOnly.
                if (Trace_FinalDpdVisible && PATestApp.Engine.AmampmDPD[ID] != null && PATestApp.Engine.AmampmDPD[ID].Valid
                   && MeasurmentModel.Traces != MeasurementDisplayOption.WithoutDpd)
                {
                    return PATestApp.Engine.AmampmDPD[ID].DeltaEvm.ToString("0.00") + " %";
                }
                return "--";
            }
        }

        public string NoneDpdDeltaEvmResultWithoutCFR
        {
            // Always "--"; no without-CFR value is computed here.
            get { return "--"; }
        }

        public string FinalDpdDeltaEvmResultWithoutCFR
        {
            get { return "--"; }
        }




        /// <summary>
        /// Fixed visibility: every CFR-on result is hidden.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible => false;
        public bool FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible => false;
        public bool NonDPDDeltaEVM_CFR_On_WithCFR_Visible => false;
        public bool FinalDPDDeltaEVM_CFR_On_WithCFR_Visible => false;


        /// <summary>
        /// Only the CFR-off results and labels are shown, and they are shown unconditionally.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_Off_Visible => true;
        public bool FinalDPDDeltaEVM_CFR_Off_visible => true;


        public bool LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible => false;
        public bool LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible => false;
        public bool LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible => false;
        public bool LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible => false;

        public bool LabelNonDPDDeltaEVM_CFR_Off_Visible => true;
        public bool LabelFinalDPDDeltaEVM_CFR_Off_visible => true;


        public bool Curve_NoneDpdVisible { get; set; }

        public bool Curve_FinalDpdVisible { get; set; }

        public string Polys_NoneDpd { get; set; }

        public string Polys_FinalDpd { get; set; }

        public CompositeDataSource Curve_NoneDpd
        {
            get { return curve_NoneDpd; }
        }

        public CompositeDataSource Curve_FinalDpd
        {
            get { return curve_FinalDpd; }
        }

        public bool CoefficientsVisible { get; set; }
        #endregion

    }
}
