/*
 * Supplies an AM-PM plot with two measured scatter traces and two fitted curves: one set for the
 * result without DPD and one for the final-DPD result. It also supplies formatted delta-EVM text
 * and visibility flags for the value and label fields. Measurement model property changes are
 * queued to the UI thread and passed to UpdateGuiInfo. UpdateGuiInfo first rebuilds the data
 * sources through UpdateTrace, then raises change notification for every bound property, so the
 * getters read the visibility flags UpdateTrace has just set. The subscription exists only between
 * OnActivate and OnDeactivate, and view-dependent steps (polynomial building, fitting to view) are
 * skipped while no AmPmView is attached.
 */
using System;
using System.Diagnostics;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Exported as a TraceViewModel with a non-shared policy, so each import gets its own instance
    /// with its own data sources and its own event subscription.
    /// </summary>
    [Export(typeof(TraceViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AmPmViewModel : TraceViewModel
    {
        /// <summary>
        /// Caps the size of the point buffers handed to SelecetPoints: they take the smaller of
        /// this and the result length, e.g. 5000 result points give 1000-entry buffers, while 300
        /// points give 300-entry buffers.
        /// </summary>
        private const int MaxDispalyCount = 1000;
        /// <summary>
        /// The measured trace without DPD starts as empty float arrays, so bindings have a series
        /// before any result arrives; UpdateTrace replaces these Data arrays rather than editing
        /// them.
        /// </summary>
        EnumerableDataSource<float> xTrace_NoneDpd = new EnumerableDataSource<float>(new float[] { });
        EnumerableDataSource<float> yTrace_NoneDpd = new EnumerableDataSource<float>(new float[] { });
        /// <summary>
        /// Built once in the constructor and never replaced, so a binding to Trace_NoneDpd stays
        /// valid while only the children's Data changes.
        /// </summary>
        CompositeDataSource trace_NoneDpd;

        EnumerableDataSource<float> xTrace_FinalDpd = new EnumerableDataSource<float>(new float[] { });
        EnumerableDataSource<float> yTrace_FinalDpd = new EnumerableDataSource<float>(new float[] { });
        CompositeDataSource trace_FinalDpd;

        /// <summary>
        /// The fitted curves use double sources because CurvePowerRef and CurvePhase are assigned
        /// to Data directly, without conversion.
        /// </summary>
        EnumerableDataSource<double> xCurve_NoneDpd = new EnumerableDataSource<double>(new double[] { });
        EnumerableDataSource<double> yCurve_NoneDpd = new EnumerableDataSource<double>(new double[] { });
        CompositeDataSource curve_NoneDpd;

        EnumerableDataSource<double> xCurve_FinalDpd = new EnumerableDataSource<double>(new double[] { });
        EnumerableDataSource<double> yCurve_FinalDpd = new EnumerableDataSource<double>(new double[] { });
        CompositeDataSource curve_FinalDpd;

        /// <summary>
        /// MEF supplies the application and details view model. Each x/y pair gets identity
        /// mappings so values are plotted unscaled: the x source supplies only X, the y source only
        /// Y, and the composite joins them into one series.
        /// </summary>
        [ImportingConstructor]

        public AmPmViewModel(PATestApplication app, DetailsViewModel detailsViewModel)
            : base(detailsViewModel)
        {
            DisplayName = "AM-PM";
            PATestApp = app;
            
            //updates xTrace_NoneDpd's mapping function
            xTrace_NoneDpd.SetXMapping(y => y);

            //updates yTrace_NoneDpd's mapping function
            yTrace_NoneDpd.SetYMapping(y => y);

            //adds child
            trace_NoneDpd = new CompositeDataSource(xTrace_NoneDpd, yTrace_NoneDpd);

            //updates xTrace_FinalDpd's mapping function
            xTrace_FinalDpd.SetXMapping(y => y);

            //updates yTrace_FinalDpd's mapping function
            yTrace_FinalDpd.SetYMapping(y => y);

            //adds child
            trace_FinalDpd = new CompositeDataSource(xTrace_FinalDpd, yTrace_FinalDpd);            

            //updates xCurve_NoneDpd's mapping function
            xCurve_NoneDpd.SetXMapping(y => y);

            //updates yCurve_NoneDpd's mapping function
            yCurve_NoneDpd.SetYMapping(y => y);

            //adds child
            curve_NoneDpd = new CompositeDataSource(xCurve_NoneDpd, yCurve_NoneDpd);

            //updates xCurve_FinalDpd's mapping function
            xCurve_FinalDpd.SetXMapping(y => y);

            //updates yCurve_FinalDpd's mapping function
            yCurve_FinalDpd.SetYMapping(y => y);

            //adds child
            curve_FinalDpd = new CompositeDataSource(xCurve_FinalDpd, yCurve_FinalDpd); 

            // Loads all four series once with updateAll set. No view is attached yet, so
            // polynomial building is skipped; property notification waits for UpdateGuiInfo on
            // activation.
            UpdateTrace("",true);
            Debug.Assert(PATestApp != null);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Listens only while active; the full refresh right after catches up on any changes
            // made while the model was inactive.
            PATestApp.MeasurementModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(AmPmMeasurementModel_PropertyChanged);
            UpdateGuiInfo("", true);
        }

        protected override void OnDeactivate(bool close)
        {
            // Close exists only on AmPmView; any other view type is left as it is.
            if (GetView() is AmPmView)
            {
                (GetView() as AmPmView).Close();
            }
            base.OnDeactivate(close);
            // Removing a newly created delegate works because delegates compare equal by target
            // and method.
            PATestApp.MeasurementModel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(AmPmMeasurementModel_PropertyChanged);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Refreshes once the view exists, so the view-dependent steps skipped earlier
            // (polynomial building in UpdateTrace, PlotterFitToView) now run.
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// pName is the changed measurement property, or empty with forceAll set for a full
        /// refresh. UpdateTrace must run first because several getters notified below read the
        /// Trace_*Visible flags it sets, and the plotter is refitted only after all data has
        /// changed.
        /// </summary>
        public override void UpdateGuiInfo(string pName,bool forceAll)
        {
            UpdateTrace(pName, forceAll);

            // Every bound property is re-announced on each call whatever pName was, so getters
            // that read the CFR and DPD settings are re-evaluated on any measurement change.
            NotifyOfPropertyChange(() => Trace_FinalDpdVisible);
            NotifyOfPropertyChange(() => Trace_NoneDpdVisible);            
            NotifyOfPropertyChange(() => FinalDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => FinalDPDDeltaEVM_CFR_Off_visible);
            NotifyOfPropertyChange(() => FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => NonDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => NonDPDDeltaEVM_CFR_Off_Visible);
            NotifyOfPropertyChange(() => NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => LabelFinalDPDDeltaEVM_CFR_Off_visible);
            NotifyOfPropertyChange(() => LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => LabelNonDPDDeltaEVM_CFR_Off_Visible);
            NotifyOfPropertyChange(() => LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => NoneDpdDeltaEvmResult);
            NotifyOfPropertyChange(() => FinalDpdDeltaEvmResult);
            NotifyOfPropertyChange(() => NoneDpdDeltaEvmResultWithoutCFR);
            NotifyOfPropertyChange(() => FinalDpdDeltaEvmResultWithoutCFR);
            NotifyOfPropertyChange(() => Curve_FinalDpdVisible);
            NotifyOfPropertyChange(() => Curve_NoneDpdVisible);
            NotifyOfPropertyChange(() => Polys_FinalDpd);
            NotifyOfPropertyChange(() => Polys_NoneDpd);
            NotifyOfPropertyChange(() => CoefficientsVisible);

            // Fitting is skipped while no AmPmView is attached.
            if (GetView() is AmPmView)
            {
                (GetView() as AmPmView).PlotterFitToView();
            }
        }
        
        /// <summary>
        /// Rebuilds the without-DPD and final-DPD halves independently. Each half runs only for its
        /// own validity property, "Traces", "AmPmPolynomialOrder" or updateAll. Any other name
        /// leaves both halves untouched, though UpdateGuiInfo still re-announces the bound
        /// properties.
        /// </summary>
        private void UpdateTrace(string PropertyName, bool updateAll = false)
        {
            if (PropertyName == "AmpmNoneDpdTraceValid" || updateAll == true || PropertyName == "Traces" || PropertyName == "AmPmPolynomialOrder")
            {
                // Both flags start false and become true only after data is loaded, so a result
                // that fails the checks leaves the trace and curve hidden.
                bool vXNoneDpd = false;
                bool vCurXNoneDpd = false;
                if (MeasurmentModel != null && MeasurmentModel.AmpmNoneDpdTraceValid)
                {

                    // NoneDpdMeasureResult may be null; am is then null and the check below fails.
                    AmamAmpmDeltaEvmResult am = (NoneDpdMeasureResult != null) ? NoneDpdMeasureResult.AmResult : null;
                    // PowerRef and Phase are paired into x/y points, so both must be non-null with
                    // equal lengths. When a check fails, the sources keep their previous Data and
                    // only the false flags hide them.
                    if ((am != null) && (am.IsResultsValid == true) && (am.PowerRef != null) && (am.Phase != null) && (am.PowerRef.Length == am.Phase.Length))
                    {
                        try
                        {
                            int pLen = System.Math.Min(MaxDispalyCount, am.PowerRef.Length);

                            double[] pX = am.PowerRef;
                            float[] pXXX = new float[pLen];

                            double[] pY = am.Phase;
                            float[] pYYY = new float[pLen];
                            // SelecetPoints gets the full double arrays and the pLen-sized float
                            // buffers by ref; whatever buffers it leaves are assigned as the
                            // plotted trace.
                            AmAmViewModel.SelecetPoints(pX, pY, ref pXXX, ref pYYY);

                            xTrace_NoneDpd.Data = pXXX;
                            yTrace_NoneDpd.Data = pYYY;
                            vXNoneDpd = true;

                            // The curve is shown only when the result reports one; otherwise the
                            // old curve Data is not cleared here but stays hidden through the
                            // flag.
                            vCurXNoneDpd =  am.IsCurveAvailable;
                            if (vCurXNoneDpd == true)
                            {
                                // Polynomial building needs the attached view; without one, the
                                // curve data is still loaded.
                                if (GetView() is AmPmView)
                                {
                                    (GetView() as AmPmView).BuildPolysForWO(am.AmpmPolys);
                                }
                                xCurve_NoneDpd.Data = am.CurvePowerRef;
                                yCurve_NoneDpd.Data = am.CurvePhase;
                            }
                        }
                        catch
                        {
                            // Any exception while loading empties all four sources, so no partial
                            // series is plotted, and hides the trace.
                            vXNoneDpd = false;

                            xTrace_NoneDpd.Data = new float[] { };
                            yTrace_NoneDpd.Data = new float[] { };
                            xCurve_NoneDpd.Data = new double[] { };
                            yCurve_NoneDpd.Data = new double[] { };
                        }

                    }

                }
                else
                {
                    // With no measurement model or the trace marked invalid, both the trace and
                    // the curve are emptied.
                    xTrace_NoneDpd.Data = new float[] { };
                    yTrace_NoneDpd.Data = new float[] { };
                    xCurve_NoneDpd.Data = new double[] { };
                    yCurve_NoneDpd.Data = new double[] { };
                }
                // The display option gates visibility after loading: ShowBoth or WithOutDpdOnly
                // shows the without-DPD series, and any other option hides it while its data stays
                // loaded.
                if ((MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth) || (MeasurmentModel.Traces == MeasurementDisplayOption.WithOutDpdOnly))
                {
                    Trace_NoneDpdVisible = vXNoneDpd;
                    Curve_NoneDpdVisible = vCurXNoneDpd;
                }
                else
                {
                    Trace_NoneDpdVisible = false;
                    Curve_NoneDpdVisible = false;
                }


                // Raised on every pass, even when Data was not replaced, so the plotter re-reads
                // the current arrays of all four sources.
                xTrace_NoneDpd.RaiseDataChanged();
                yTrace_NoneDpd.RaiseDataChanged();
                xCurve_NoneDpd.RaiseDataChanged();
                yCurve_NoneDpd.RaiseDataChanged();

            }

            // Same steps as the block above, applied to FinalDpdMeasureResult with
            // BuildPolysForWI; here ShowBoth or WithDpdOnly makes the series visible.
            if (PropertyName == "AmpmFinalDpdTraceValid" || updateAll == true || PropertyName == "Traces" || PropertyName == "AmPmPolynomialOrder")
            {
                bool vXFinalDpd = false;
                bool vCurXFinalDpd = false;
                if (MeasurmentModel != null && MeasurmentModel.AmpmFinalDpdTraceValid)
                {
                    AmamAmpmDeltaEvmResult am = (FinalDpdMeasureResult != null) ? FinalDpdMeasureResult.AmResult : null;

                    if ((am != null) && (am.IsResultsValid == true) && (am.PowerRef != null) && (am.Phase != null) && (am.PowerRef.Length == am.Phase.Length))
                    {
                        try
                        {
                            int pLen = System.Math.Min(MaxDispalyCount, am.PowerRef.Length);

                            double[] pX = am.PowerRef;
                            float[] pXXX = new float[pLen];

                            double[] pY = am.Phase;
                            float[] pYYY = new float[pLen];
                            AmAmViewModel.SelecetPoints(pX, pY, ref pXXX, ref pYYY);

                            xTrace_FinalDpd.Data = pXXX;
                            yTrace_FinalDpd.Data = pYYY;
                            vXFinalDpd = true;

                            vCurXFinalDpd =  am.IsCurveAvailable;
                            if (vCurXFinalDpd == true)
                            {
                                if (GetView() is AmPmView)
                                {
                                    (GetView() as AmPmView).BuildPolysForWI(am.AmpmPolys);

                                }
                                xCurve_FinalDpd.Data = am.CurvePowerRef;
                                yCurve_FinalDpd.Data = am.CurvePhase;
                            }
                        }
                        catch
                        {
                            vXFinalDpd = false;

                            xTrace_FinalDpd.Data = new float[] { };
                            yTrace_FinalDpd.Data = new float[] { };
                            xCurve_FinalDpd.Data = new double[] { };
                            yCurve_FinalDpd.Data = new double[] { };
                        }

                    }

                }
                else
                {
                    xTrace_FinalDpd.Data = new float[] { };
                    yTrace_FinalDpd.Data = new float[] { };
                    xCurve_FinalDpd.Data = new double[] { };
                    yCurve_FinalDpd.Data = new double[] { };
                }
                if ((MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth) || (MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly))
                {
                    Trace_FinalDpdVisible = vXFinalDpd;
                    Curve_FinalDpdVisible = vCurXFinalDpd;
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
            
        }

        /// <summary>
        /// e.PropertyName is captured by the queued lambda and passed with forceAll false, so
        /// UpdateTrace redraws only the halves that name affects.
        /// </summary>
        private void AmPmMeasurementModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            //marshal to the UI thread so UpdateGuiInfo calls run sequentially there;
            //the enumerable data sources are not thread safe and must not be re-entered.

            Execute.OnUIThreadAsync(() => UpdateGuiInfo(e.PropertyName,false));
        }

        #region Trace

        /// <summary>
        /// Fixed composite sources for binding, built in the constructor.
        /// </summary>
        public CompositeDataSource Trace_NoneDpd
        {
            get { return trace_NoneDpd; }
        }
        public CompositeDataSource Trace_FinalDpd
        {
            get { return trace_FinalDpd; }
        }
        /// <summary>
        /// Set by UpdateTrace without raising change notification; UpdateGuiInfo raises it
        /// afterwards.
        /// </summary>
        public bool Trace_NoneDpdVisible { get; set; }
        public bool Trace_FinalDpdVisible { get; set; }

        /// <summary>
        /// Returns null when no without-DPD measurement result exists, otherwise its AM result.
        /// </summary>
        public AmamAmpmDeltaEvmResult NoneDpdResult
        {
            get
            {
                if (NoneDpdMeasureResult == null) return null;
                return NoneDpdMeasureResult.AmResult;
            }
        }

        /// <summary>
        /// Returns null when no final-DPD measurement result exists, otherwise its AM result.
        /// </summary>
        public AmamAmpmDeltaEvmResult FinalDpdResult
        {
            get
            {
                if (FinalDpdMeasureResult == null) return null;
                return FinalDpdMeasureResult.AmResult;
            }
        }

        /// <summary>
        /// Needs the trace shown, a valid AM result and an option other than WithDpdOnly; e.g.
        /// DeltaEvm 0.01234 gives "1.23 %", anything else gives "--". The decimal separator follows
        /// the current culture.
        /// </summary>
        public string NoneDpdDeltaEvmResult
        {
            get
            {
                if ((Trace_NoneDpdVisible == true) && (NoneDpdMeasureResult != null) && (NoneDpdMeasureResult.AmResult != null) && (NoneDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return (((NoneDpdMeasureResult.AmResult.DeltaEvm)*100).ToString("0.00"))+" %";
                }
                return "--";
            }
        }

        /// <summary>
        /// Same as NoneDpdDeltaEvmResult for the final-DPD result, hidden under WithOutDpdOnly
        /// instead.
        /// </summary>
        public string FinalDpdDeltaEvmResult
        {
            get
            {
                if ((Trace_FinalDpdVisible == true) && (FinalDpdMeasureResult != null) && (FinalDpdMeasureResult.AmResult != null) && (FinalDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return (((FinalDpdMeasureResult.AmResult.DeltaEvm)*100).ToString("0.00"))+" %";
                }
                return "--";
            }
        }

        /// <summary>
        /// Reads the measurement manager's without-CFR result. Unlike the with-CFR text, it ignores
        /// trace visibility and checks validity on the result rather than on its AmResult.
        /// </summary>
        public string NoneDpdDeltaEvmResultWithoutCFR
        {
            get
            {
                if ((PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid == true) && (PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult != null) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return ((PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult.DeltaEvm)*100).ToString("0.00") + " %";
                }
                return "--";
            }
        }

        /// <summary>
        /// Final-DPD counterpart of NoneDpdDeltaEvmResultWithoutCFR, hidden under WithOutDpdOnly.
        /// </summary>
        public string FinalDpdDeltaEvmResultWithoutCFR
        {
            get
            {
                if ((PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid == true) && (PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult != null) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return ((PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult.DeltaEvm)*100).ToString("0.00") + " %";
                }
                return "--";
            }
        }

        /// <summary>
        /// The CFR_On value flags need CFR enabled and the CFR_Off flags need it disabled. The
        /// final-DPD variants also require DPD enabled and an option other than WithOutDpdOnly.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == true) && (PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid == true) && (PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult != null) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        public bool FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == true) && (PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid == true) && (PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult != null) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Adds CFR enabled to exactly the conditions under which NoneDpdDeltaEvmResult shows a
        /// number.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == true) && (Trace_NoneDpdVisible == true) && (NoneDpdMeasureResult != null) && (NoneDpdMeasureResult.AmResult != null) && (NoneDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Adds DPD and CFR enabled to the conditions under which FinalDpdDeltaEvmResult shows a
        /// number.
        /// </summary>
        public bool FinalDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == true) && (Trace_FinalDpdVisible == true) && (FinalDpdMeasureResult != null) && (FinalDpdMeasureResult.AmResult != null) && (FinalDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Shown in place of the CFR-on pair when CFR is disabled, with the same result conditions
        /// as the with-CFR value.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_Off_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == false) && (Trace_NoneDpdVisible == true) && (NoneDpdMeasureResult != null) && (NoneDpdMeasureResult.AmResult != null) && (NoneDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        public bool FinalDPDDeltaEVM_CFR_Off_visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == false) && (Trace_FinalDpdVisible == true) && (FinalDpdMeasureResult != null) && (FinalDpdMeasureResult.AmResult != null) && (FinalDpdMeasureResult.AmResult.IsResultsValid == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Label flags depend only on the CFR and DPD settings and the display option, not on
        /// results, so a label can be visible while its value reads "--".
        /// </summary>
        public bool LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        public bool LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same condition as LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible, so both CFR-on labels
        /// for the without-DPD result appear together.
        /// </summary>
        public bool LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same condition as LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible, so both final-DPD
        /// CFR-on labels appear together.
        /// </summary>
        public bool LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == true) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Complement of the CFR-on labels for the without-DPD result while the option is not
        /// WithDpdOnly.
        /// </summary>
        public bool LabelNonDPDDeltaEVM_CFR_Off_Visible
        {
            get
            {
                if ((PATestApp.CrestFactorReductionModel.Enabled == false) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Complement of the final-DPD CFR-on labels while DPD is enabled and the option is not
        /// WithOutDpdOnly.
        /// </summary>
        public bool LabelFinalDPDDeltaEVM_CFR_Off_visible
        {
            get
            {
                if ((PATestApp.DigitalPredistortionModel.Enabled == true) && (PATestApp.CrestFactorReductionModel.Enabled == false) && (MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly))
                {
                    return true;
                }
                return false;
            }
        }

        #endregion Trace

        public void ExportTrace()
        {
        }
        #region Curve

        /// <summary>
        /// Set in UpdateTrace and announced through UpdateGuiInfo, like the trace flags.
        /// </summary>
        public bool Curve_NoneDpdVisible { get; set; }
        public bool Curve_FinalDpdVisible { get; set; }

        /// <summary>
        /// Plain auto-properties with no notification of their own; bindings see a new value only
        /// when UpdateGuiInfo raises their names.
        /// </summary>
        public string Polys_NoneDpd { get; set; }
        public string Polys_FinalDpd { get; set; }

        /// <summary>
        /// Composite sources for the fitted curves, built once in the constructor; only the
        /// children's Data changes.
        /// </summary>
        public CompositeDataSource Curve_NoneDpd
        {
            get { return curve_NoneDpd; }
        }
        public CompositeDataSource Curve_FinalDpd
        {
            get { return curve_FinalDpd; }
        }
        #endregion Curve

        #region Coefficient

        /// <summary>
        /// Like Polys_*, this reaches bindings only when UpdateGuiInfo raises its name.
        /// </summary>
        public bool CoefficientsVisible { get; set; }

        #endregion Coefficient

    }
}
