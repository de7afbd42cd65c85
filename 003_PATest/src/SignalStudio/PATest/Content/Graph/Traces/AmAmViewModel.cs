/*
 * Drives the AM-AM graph. It takes the without-DPD and final-DPD amplitude results, thins each
 * scatter trace to at most 1000 points, and loads those points and the fitted curves into four
 * Dynamic Data Display composite sources. It also exposes visibility flags and delta-EVM texts for
 * the view to bind. The constructor runs one full UpdateTrace; after that, OnActivate subscribes
 * to the measurement model's PropertyChanged, and each change is posted to the UI thread, where
 * UpdateGuiInfo rebuilds the affected trace and re-announces every bound property. The Normalized
 * switch chooses Pout/Pin or Pout for points and curves alike, and changes the vertical axis title
 * and YRange. OnDeactivate closes the view and removes the subscription, so activation and
 * deactivation must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Models;
using System.ComponentModel.Composition;


namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// MEF creates a new instance for every import (NonShared) and offers it under the
    /// TraceViewModel contract, so consumers find it as a trace page rather than by its own type.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(TraceViewModel))]
    public class AmAmViewModel : TraceViewModel
    {
        /// <summary>
        /// Upper limit on points per scatter trace. UpdateTrace sizes its float buffers to the
        /// smaller of this and the result length, so 4000 samples become 1000 points while 600 stay
        /// 600.
        /// </summary>
        private const int MaxDispalyCount = 1000;
        /// <summary>
        /// MEF supplies both arguments; detailsViewModel is passed on to the base class.
        /// </summary>
        [ImportingConstructor]
        public AmAmViewModel(PATestApplication app, DetailsViewModel detailsViewModel) : base(detailsViewModel)
        {
            DisplayName = "AM-AM";
            PATestApp = app;
            // The normalized view is the default. The backing field is set directly so that the
            // Normalized setter's refresh and view refit don't run before the data sources are
            // wired up.
            norminazid = true;
            //None DPD Trace data source definition
            xTrace_NoneDpd.SetXMapping(x => x);
            yTrace_NoneDpd.SetYMapping(y => y);
            trace_NoneDpd = new CompositeDataSource(xTrace_NoneDpd, yTrace_NoneDpd);

            //Final DPD Trace data source definition
            xTrace_FinalDpd.SetXMapping(x => x);
            yTrace_FinalDpd.SetYMapping(y => y);
            trace_FinalDpd = new CompositeDataSource(xTrace_FinalDpd, yTrace_FinalDpd);

            //None DPD curve data source definition
            xCurve_NoneDpd.SetXMapping(x => x);
            yCurve_NoneDpd.SetYMapping(y => y);
            curve_NoneDpd = new CompositeDataSource(xCurve_NoneDpd, yCurve_NoneDpd);

            //Final DPD curve data source definition
            xCurve_FinalDpd.SetXMapping(x => x);
            yCurve_FinalDpd.SetYMapping(y => y);
            curve_FinalDpd = new CompositeDataSource(xCurve_FinalDpd, yCurve_FinalDpd);

            // Field initializers have already created all eight sources with empty arrays, so this
            // first full refresh can fill them.
            UpdateTrace("", true);
        }        

        protected override void OnActivate()
        {
            base.OnActivate();

            // Changes on the measurement model drive all later refreshes. The handler is removed
            // in OnDeactivate, which keeps one subscription per active period.
            PATestApp.MeasurementModel.PropertyChanged += AmAmMeasurementModel_PropertyChanged;
            // A full refresh lets a page that was unsubscribed while inactive catch up on the
            // changes it missed.
            UpdateGuiInfo("", true);
        }

        protected override void OnDeactivate(bool close)
        {
            // Only an AmAmView gets Close called; any other view type is left alone.
            if(this.GetView() is AmAmView)
            {
                (this.GetView() as AmAmView).Close();
            }

            base.OnDeactivate(close);

            PATestApp.MeasurementModel.PropertyChanged -= AmAmMeasurementModel_PropertyChanged;
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // Now that a view exists, this refresh can push polynomials into it and fit the plot.
            UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Rebuilds the trace named by pName, or both traces when forceAll is true, then raises a
        /// change notice for every bound property. The order matters: the visibility and result
        /// getters read Trace_*Visible, which UpdateTrace sets. Those auto-properties raise nothing
        /// themselves, so these notifications are how the view learns of new values.
        /// </summary>
        public override void UpdateGuiInfo(string pName, Boolean forceAll)
        {
            UpdateTrace(pName, forceAll);

            //update trace control visibility
            NotifyOfPropertyChange(() => this.Trace_FinalDpdVisible);
            NotifyOfPropertyChange(() => this.Trace_NoneDpdVisible);

            //update control visibility
            NotifyOfPropertyChange(() => this.FinalDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => this.FinalDPDDeltaEVM_CFR_Off_visible);
            NotifyOfPropertyChange(() => this.FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => this.NonDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => this.NonDPDDeltaEVM_CFR_Off_Visible);
            NotifyOfPropertyChange(() => this.NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible);

            NotifyOfPropertyChange(() => this.LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => this.LabelFinalDPDDeltaEVM_CFR_Off_visible);
            NotifyOfPropertyChange(() => this.LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible);
            NotifyOfPropertyChange(() => this.LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible);
            NotifyOfPropertyChange(() => this.LabelNonDPDDeltaEVM_CFR_Off_Visible);
            NotifyOfPropertyChange(() => this.LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible);

            //update results
            NotifyOfPropertyChange(() => this.FinalDpdResult);
            NotifyOfPropertyChange(() => this.NoneDpdResult);
            NotifyOfPropertyChange(() => this.NoneDpdDeltaEvmResult);
            NotifyOfPropertyChange(() => this.FinalDpdDeltaEvmResult);
            NotifyOfPropertyChange(() => this.NoneDpdDeltaEvmResultWithoutCFR);
            NotifyOfPropertyChange(() => this.FinalDpdDeltaEvmResultWithoutCFR); 

            //update curve visibility
            NotifyOfPropertyChange(() => this.Curve_FinalDpdVisible);
            NotifyOfPropertyChange(() => this.Curve_NoneDpdVisible);
            NotifyOfPropertyChange(() => this.Polys_FinalDpd);
            NotifyOfPropertyChange(() => this.Polys_NoneDpd);

            //update coefficents
            NotifyOfPropertyChange(() => this.CoefficientsVisible);

            // Refit comes last, after new data and visibility are in place, so the axes match what
            // is shown.
            if (this.GetView() as AmAmView != null)
                (this.GetView() as AmAmView).PlotterFitToView();
        }

        /// <summary>
        /// Only forwards to the base implementation.
        /// </summary>
        public override void NotifyOfPropertyChange(string propertyName)
        {
            base.NotifyOfPropertyChange(propertyName);
        }

        /// <summary>
        /// Vertical extent of the scatter data as [low, high]. It uses the y values of both traces
        /// when the without-DPD trace has points, and the final-DPD trace alone otherwise.
        /// </summary>
        public double[] YRange
        {
            get
            {
                // Fallbacks for when there is no data: the result is [-10, 10] in either mode,
                // since in normalized mode an average of 0 gives a half-width of 10.
                double valueMax = 10.0;
                double valueMin = -10.0;
                double valueAvg = 0.0;

                IEnumerable<float> enumerableTrace_NoneDpd = yTrace_NoneDpd.Data as IEnumerable<float>;
                IEnumerable<float> enumerableTrace_FinalDpd = yTrace_FinalDpd.Data as IEnumerable<float>;

                IEnumerable<float> enumerableTrace;
                if (enumerableTrace_NoneDpd != null && enumerableTrace_NoneDpd.Count() > 0)
                {
                    enumerableTrace = Enumerable.Concat(enumerableTrace_NoneDpd, enumerableTrace_FinalDpd);
                }
                else
                {
                    enumerableTrace = enumerableTrace_FinalDpd;
                }
                // Empty data keeps the fallbacks above, because Max, Min and Average throw on an
                // empty sequence. Each of these calls enumerates the sequence again.
                if (enumerableTrace != null && enumerableTrace.Count() > 0)
                {
                    valueMax = enumerableTrace.Max();
                    valueMin = enumerableTrace.Min();
                    valueAvg = enumerableTrace.Average();
                }
               
                double[] range = new double[2];
                // Normalized mode gives a range symmetric about zero, whose half-width is the
                // larger distance from the average to either extreme. For example, values 2, 4 and
                // 9 have average 5 and distances 3 and 4, so the range is [-4, 4].
                if (Normalized)
                {
                    range[0] = -(Math.Max(Math.Abs(valueAvg - valueMin), Math.Abs(valueMax - valueAvg)));
                    range[1] = (Math.Max(Math.Abs(valueAvg - valueMin), Math.Abs(valueMax - valueAvg)));
                }
                else
                {
                    range[0] = valueMin;
                    range[1] = valueMax;
                }

                return range;
            }
                      
        }

        /// <summary>
        /// Switching modes rebuilds both traces from PowerSigOverPowerRef or PowerSig, together
        /// with the matching curve arrays. It then announces the new titles and refits the plot.
        /// </summary>
        public bool Normalized
        {
            get
            {
                return norminazid;
            }
            set
            {
                norminazid = value;
                UpdateTrace("", true);
                this.NotifyOfPropertyChange("MeasurementTitle");
                this.NotifyOfPropertyChange("VerticalAxisTitle");

                //refit the y-axis range
                if (this.GetView() as AmAmView != null)
                    (this.GetView() as AmAmView).PlotterFitToView();
            }
        }
        /// <summary>
        /// Backing field for Normalized; the constructor sets it to true.
        /// </summary>
        private Boolean norminazid;

        /// <summary>
        /// Rebuilds the without-DPD block, the final-DPD block, or both, depending on which
        /// measurement-model property changed: the block's own validity flag, Traces or
        /// AmAmPolynomialOrder, or any name when updateAll is true. Any other property name leaves
        /// every source and flag untouched.
        /// </summary>
        private void UpdateTrace(String PropertyName, Boolean updateAll = false)
        {
            if (PropertyName == "AmamNoneDpdTraceValid" || updateAll || PropertyName == "Traces" || PropertyName == "AmAmPolynomialOrder")  //update none dpd trace
            {
                // These two flags become the visibility of the trace and of the curve. They start
                // false so that every path that doesn't reach the end of the try block hides both.
                Boolean displayData = false;
                Boolean curveValid = false;
                if ((MeasurmentModel != null) && MeasurmentModel.AmamNoneDpdTraceValid)
                {
                    var measureResult = NoneDpdMeasureResult != null ? NoneDpdMeasureResult.AmResult : null;
                    // Only a valid result whose three power arrays are present and of equal length
                    // is drawn. If the flag is set but this check fails, the sources keep their
                    // previous contents and only the visibility below drops to false.
                    if (measureResult != null && measureResult.IsResultsValid &&
                        measureResult.PowerRef != null && measureResult.PowerSigOverPowerRef != null && measureResult.PowerSig != null &&
                        measureResult.PowerRef.Length == measureResult.PowerSigOverPowerRef.Length && measureResult.PowerRef.Length == measureResult.PowerSig.Length)
                    {
                        // Any exception from thinning, from the view or from the curve arrays
                        // empties all four without-DPD sources and hides both trace and curve.
                        try
                        {
                            // For example, 25000 points give a 1000-slot buffer. An empty result
                            // gives 0 slots: SelecetPoints returns at once and an empty trace is
                            // set, yet displayData still becomes true.
                            int displayCnt = Math.Min(MaxDispalyCount, measureResult.PowerRef.Length);
                            double[] sourceGraphDataX = measureResult.PowerRef;
                            float[] selectedGraphDataX = new float[displayCnt];
                            double[] sourceGraphDataY = null;
                            float[] selectedGraphDataY = new float[displayCnt];
                            double step = measureResult.PowerRef.Length / displayCnt;
                            // Normalized mode plots gain (PowerSigOverPowerRef) against reference
                            // power; otherwise it plots absolute PowerSig, matching
                            // VerticalAxisTitle.
                            if (Normalized)
                                sourceGraphDataY = measureResult.PowerSigOverPowerRef;
                            else
                                sourceGraphDataY = measureResult.PowerSig;
                            // Fills the float buffers in place. If its own checks fail, it returns
                            // without writing, which leaves the buffers zero-filled.
                            SelecetPoints(sourceGraphDataX, sourceGraphDataY, ref selectedGraphDataX, ref selectedGraphDataY);
                            xTrace_NoneDpd.Data = selectedGraphDataX;
                            yTrace_NoneDpd.Data = selectedGraphDataY;
                            displayData = true;

                            curveValid = measureResult.IsCurveAvailable;
                            if (curveValid)
                            {
                                // The view builds the polynomial display itself, and only when an
                                // AmAmView is attached.
                                if (this.GetView() as AmAmView != null)
                                    (this.GetView() as AmAmView).BuildPolysForWO(measureResult.AmamPolys);

                                // The fitted curve uses the result's curve arrays directly as
                                // doubles, without thinning.
                                xCurve_NoneDpd.Data = measureResult.CurvePowerRef;
                                yCurve_NoneDpd.Data = Normalized ? measureResult.CurvePowerSigOverPowerRef : measureResult.CurvePowerSig;
                            }
                        }
                        catch
                        {
                            curveValid = false;
                            displayData = false;
                            xTrace_NoneDpd.Data = new float[0];
                            yTrace_NoneDpd.Data = new float[0];

                            xCurve_NoneDpd.Data = new double[0];
                            yCurve_NoneDpd.Data = new double[0];
                        }
                        
                    }

                }
                else
                {
                    // With no model, or the validity flag off, all four without-DPD sources are
                    // emptied.
                    xTrace_NoneDpd.Data = new float[0];
                    yTrace_NoneDpd.Data = new float[0];

                    xCurve_NoneDpd.Data = new double[0];
                    yCurve_NoneDpd.Data = new double[0];
                }

                // The display option decides whether trace and curve are shown at all; when they
                // are allowed, they follow the outcome above.
                if (MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth || MeasurmentModel.Traces == MeasurementDisplayOption.WithOutDpdOnly)
                {
                    Trace_NoneDpdVisible = displayData;
                    Curve_NoneDpdVisible = curveValid;
                }
                else
                {
                    Trace_NoneDpdVisible = false;
                    Curve_NoneDpdVisible = false;
                }

                // DataChanged is raised on all four sources, including ones whose Data was not
                // replaced, so the plotter re-reads them.
                xTrace_NoneDpd.RaiseDataChanged();
                yTrace_NoneDpd.RaiseDataChanged();
                xCurve_NoneDpd.RaiseDataChanged();
                yCurve_NoneDpd.RaiseDataChanged();
            }

            // Same steps as the without-DPD block, but using FinalDpdMeasureResult, the final-DPD
            // sources and BuildPolysForWI.
            if (PropertyName == "AmamFinalDpdTraceValid" || updateAll || PropertyName == "Traces" || PropertyName == "AmAmPolynomialOrder") //update final dpd trace
            {
                Boolean displayData = false;
                Boolean curveValid = false;
                //update the defination of trace data source
                if ((MeasurmentModel != null) && MeasurmentModel.AmamFinalDpdTraceValid)
                {

                    var measureResult = FinalDpdMeasureResult != null ? FinalDpdMeasureResult.AmResult : null;
                    if (measureResult != null && measureResult.IsResultsValid &&
                    measureResult.PowerRef != null && measureResult.PowerSigOverPowerRef != null && measureResult.PowerSig != null &&
                    measureResult.PowerRef.Length == measureResult.PowerSigOverPowerRef.Length && measureResult.PowerRef.Length == measureResult.PowerSig.Length)
                    {
                        try
                        {
                            int displayCnt = Math.Min(MaxDispalyCount, measureResult.PowerRef.Length);
                            double[] sourceGraphDataX = measureResult.PowerRef;
                            float[] selectedGraphDataX = new float[displayCnt];
                            double[] sourceGraphDataY = null;
                            float[] selectedGraphDataY = new float[displayCnt];
                            if (Normalized)
                                sourceGraphDataY = measureResult.PowerSigOverPowerRef;
                            else
                                sourceGraphDataY = measureResult.PowerSig;
                            SelecetPoints(sourceGraphDataX, sourceGraphDataY, ref selectedGraphDataX, ref selectedGraphDataY);
                            xTrace_FinalDpd.Data = selectedGraphDataX;
                            yTrace_FinalDpd.Data = selectedGraphDataY;
                            displayData = true;
                            curveValid = measureResult.IsCurveAvailable;
                            if (curveValid)
                            {
                                if (this.GetView() as AmAmView != null)
                                    (this.GetView() as AmAmView).BuildPolysForWI(measureResult.AmamPolys);

                                xCurve_FinalDpd.Data = measureResult.CurvePowerRef;
                                yCurve_FinalDpd.Data = Normalized ? measureResult.CurvePowerSigOverPowerRef : measureResult.CurvePowerSig;
                            }
                        }
                        catch
                        {
                            // A failure here empties all four final-DPD sources and hides the
                            // trace.
                            displayData = false;
                            xTrace_FinalDpd.Data = new float[0];
                            yTrace_FinalDpd.Data = new float[0];
                            xCurve_FinalDpd.Data = new double[0];
                            yCurve_FinalDpd.Data = new double[0];
                        }
                        
                    }
                }
                else
                {
                    xTrace_FinalDpd.Data = new float[0];
                    yTrace_FinalDpd.Data = new float[0];
                    xCurve_FinalDpd.Data = new double[0];
                    yCurve_FinalDpd.Data = new double[0];
                }

                // The final-DPD trace and curve may show only for ShowBoth or WithDpdOnly.
                if ((MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth || MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly))
                {
                    Trace_FinalDpdVisible = displayData;
                    Curve_FinalDpdVisible = curveValid;
                }
                else
                {
                    Trace_FinalDpdVisible = (false);
                    Curve_FinalDpdVisible = false;
                }

                xTrace_FinalDpd.RaiseDataChanged();
                yTrace_FinalDpd.RaiseDataChanged();
                xCurve_FinalDpd.RaiseDataChanged();
                yCurve_FinalDpd.RaiseDataChanged();
            }
            
        }

        /// <summary>
        /// Fills the caller's buffers with resultX.Length points from the source, converted to
        /// float. It returns without writing when either pair is null, unequal in length or empty,
        /// or when the source is shorter than the buffers.
        /// </summary>
        public static void SelecetPoints(double[] oriX, double[] oriY, ref float[] resultX, ref float[] resultY)
        {
            if (oriX == null || oriY == null || oriX.Length != oriY.Length || oriX.Length == 0)
                return;
            if (resultX == null || resultY == null || resultX.Length != resultY.Length || resultX.Length == 0)
                return;
            if (oriX.Length < resultX.Length)
            {
                return;
            }

            int displayCnt = resultX.Length;
            int samplecount = oriX.Length;
            // Source points per slot; for example, 2500 points into 1000 slots gives 2.5.
            double step = samplecount*1.0 / displayCnt;
            // With about one source point per slot (for example 1000 into 1000), the first
            // displayCnt points are copied as they are.
            if (Math.Abs(step - 1) < 0.001)
            {
                for (int i = 0; i < displayCnt; i++)
                {
                    resultX[i] = (float)(oriX[i]);
                    resultY[i] = (float)(oriY[i]);
                }
                return;
            }

            // Fixed-stride pick. For 2500 into 1000 the stride is 2 and the indices are 0, 2, ...,
            // 1998; flooring the step keeps every index below samplecount.
            int stepInt = (int)Math.Floor(step);
            for (int i = 0; i < displayCnt; i++)
            {
                resultX[i] = (float)(oriX[i*stepInt]);
                resultY[i] = (float)(oriY[i*stepInt]);
            }

            // A second pass refills slots 0 to displayCnt-1 in order: def walks the source by the
            // stride and d is the restart offset. Source points whose X is exactly -100.0 are
            // skipped. When nothing is skipped, this pass picks the same indices as the first.
            int def = 0;
            int k = 0;
            int d = 0;
            while(k < displayCnt)
            {
                // The walk ran off the end before all slots were filled. The stride shrinks by one
                // (never below 1) and the walk restarts at the next offset. For example, stride 2
                // reaching index 2500 continues with stride 1 from index 1, which can repeat
                // points already picked.
                if (def >= samplecount)
                {
                    stepInt = stepInt>1 ? (stepInt-1) : stepInt;
                    def = ++d;
                }
                if (oriX[def] != -100.0)
                {
                    resultX[k] = (float)(oriX[def]);
                    resultY[k] = (float)(oriY[def]);
                    k++;
                }              
                def += stepInt;
            }
        }

        public string MeasurementTitle
        {
            get
            {
                return "AM-AM";
            }
        }

        /// <summary>
        /// The axis label follows Normalized: a ratio in dB, or absolute output power in dBm.
        /// </summary>
        public string VerticalAxisTitle
        {
            get
            {
                if (Normalized)
                    return "Pout/Pin(dB)";
                else
                    return "Pout(dBm)";
            }
        }

        /// <summary>
        /// Posts the refresh to the UI thread without blocking the code that raised the event, so
        /// data sources and bound properties are changed on the UI thread whichever thread raised
        /// the change.
        /// </summary>
        void AmAmMeasurementModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Caliburn.Micro.Execute.OnUIThreadAsync(() =>
                {
                    UpdateGuiInfo(e.PropertyName, false);
                }
            );
        }

        /// <summary>
        /// Scatter points of the without-DPD trace, built from xTrace_NoneDpd and yTrace_NoneDpd.
        /// The composite instance stays the same; only its parts' Data is replaced.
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
        /// Only UpdateTrace sets these flags. They raise no notification themselves; UpdateGuiInfo
        /// announces them.
        /// </summary>
        public bool Trace_NoneDpdVisible{ get; set; }
        public bool Trace_FinalDpdVisible{ get; set; }

        /// <summary>
        /// The delta-EVM visibility flags combine the CFR switch, the DPD switch (for final-DPD
        /// flags only) and the display option. The WithoutCFR pair reads the separate without-CFR
        /// results from MeasurementManager. The WithCFR and CFR_Off flags additionally need the
        /// trace to be drawn and its AmResult to be valid.
        /// </summary>
        public bool NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if (PATestApp.CrestFactorReductionModel.Enabled &&
                    PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid &&
                    PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult != null &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    PATestApp.CrestFactorReductionModel.Enabled &&
                    PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid &&
                    PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult != null &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool NonDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if (PATestApp.CrestFactorReductionModel.Enabled &&
                    Trace_NoneDpdVisible && NoneDpdMeasureResult != null &&
                    NoneDpdMeasureResult.AmResult != null && 
                    NoneDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool FinalDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    PATestApp.CrestFactorReductionModel.Enabled &&
                    Trace_FinalDpdVisible && FinalDpdMeasureResult != null &&
                    FinalDpdMeasureResult.AmResult != null &&
                    FinalDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool NonDPDDeltaEVM_CFR_Off_Visible
        {
            get
            {
                if (!PATestApp.CrestFactorReductionModel.Enabled &&
                    Trace_NoneDpdVisible && NoneDpdMeasureResult != null &&
                    NoneDpdMeasureResult.AmResult != null &&
                    NoneDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool FinalDPDDeltaEVM_CFR_Off_visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    !PATestApp.CrestFactorReductionModel.Enabled &&
                    Trace_FinalDpdVisible && FinalDpdMeasureResult != null &&
                    FinalDpdMeasureResult.AmResult != null &&
                    FinalDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Label flags depend only on the switches and the display option, so a label can show
        /// while its value text is "--". Within each DPD kind, the with-CFR and without-CFR labels
        /// share the same condition.
        /// </summary>
        public bool LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if (PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if (PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool LabelNonDPDDeltaEVM_CFR_Off_Visible
        {
            get
            {
                if (!PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool LabelFinalDPDDeltaEVM_CFR_Off_visible
        {
            get
            {
                if (PATestApp.DigitalPredistortionModel.Enabled &&
                    !PATestApp.CrestFactorReductionModel.Enabled &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// The raw without-DPD AM result, or null when there is no measure result.
        /// </summary>
        public AmamAmpmDeltaEvmResult NoneDpdResult
        {
            get
            {
                return NoneDpdMeasureResult == null ? null : NoneDpdMeasureResult.AmResult;
            }
        }

        public AmamAmpmDeltaEvmResult FinalDpdResult
        {
            get
            {
                return FinalDpdMeasureResult == null ? null : FinalDpdMeasureResult.AmResult;
            }
        }

        /// <summary>
        /// Delta EVM as a percentage with two decimals: 0.01234 gives "1.23 %", formatted in the
        /// current culture. The text is "--" when the trace is hidden, the result is missing or
        /// invalid, or only the DPD trace is selected.
        /// </summary>
        public string NoneDpdDeltaEvmResult
        {
            get
            {
                if (Trace_NoneDpdVisible &&
                    NoneDpdMeasureResult != null &&
                    NoneDpdMeasureResult.AmResult != null &&
                    NoneDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return (NoneDpdMeasureResult.AmResult.DeltaEvm * 100).ToString("0.00") + " %";
                }
                else
                    return "--";
            }
        }

        public string FinalDpdDeltaEvmResult
        {
            get
            {
                if (Trace_FinalDpdVisible &&
                    FinalDpdMeasureResult != null &&
                    FinalDpdMeasureResult.AmResult != null &&
                    FinalDpdMeasureResult.AmResult.IsResultsValid &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return (FinalDpdMeasureResult.AmResult.DeltaEvm * 100).ToString("0.00") + " %";
                }
                else
                    return "--";
            }
        }

        /// <summary>
        /// Same format, taken from MeasurementManager's without-CFR result. Unlike
        /// NoneDpdDeltaEvmResult, it doesn't depend on the trace being drawn.
        /// </summary>
        public string NoneDpdDeltaEvmResultWithoutCFR
        {
            get
            {
                if (PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid &&
                    PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult != null &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
                {
                    return (PATestApp.MeasurementManager.NoneDpdMeasureResultWithoutCFR.AmResult.DeltaEvm * 100).ToString("0.00") + " %";
                }
                else
                    return "--";
            }
        }

        public string FinalDpdDeltaEvmResultWithoutCFR
        {
            get
            {
                if (PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid &&
                    PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult != null &&
                    MeasurmentModel.Traces != MeasurementDisplayOption.WithOutDpdOnly)
                {
                    return (PATestApp.MeasurementManager.FinalDpdMeasureResultWithoutCFR.AmResult.DeltaEvm * 100).ToString("0.00") + " %";
                }
                else
                    return "--";
            }
        }

        public void ExportTrace()
        {
            
        }

        /// <summary>
        /// UpdateTrace sets the curve flags alongside the trace flags, and UpdateGuiInfo announces
        /// them.
        /// </summary>
        public bool Curve_NoneDpdVisible { get; set; }
        public bool Curve_FinalDpdVisible { get; set; }
        public string Polys_NoneDpd{get;set;}
        public string Polys_FinalDpd{get;set;} 
        /// <summary>
        /// Fitted-curve sources; their parts hold the result's curve arrays as doubles.
        /// </summary>
        public CompositeDataSource Curve_NoneDpd
        {
            get { return curve_NoneDpd; }
        }

        public CompositeDataSource Curve_FinalDpd
        {
            get { return curve_FinalDpd; }
        }


        /// <summary>
        /// Created with empty arrays by field initializers, which run before the constructor body.
        /// This lets the constructor set mappings and build the composites, and gives the plot
        /// valid empty sources until the first result arrives. Scatter traces are float because
        /// SelecetPoints thins and converts them; curves stay double.
        /// </summary>
        private EnumerableDataSource<float> xTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
        private EnumerableDataSource<float> yTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
        private CompositeDataSource trace_NoneDpd;

        private EnumerableDataSource<float> xTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
        private EnumerableDataSource<float> yTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
        private CompositeDataSource trace_FinalDpd;

        private EnumerableDataSource<double> xCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
        private EnumerableDataSource<double> yCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
        private CompositeDataSource curve_NoneDpd;

        private EnumerableDataSource<double> xCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
        private EnumerableDataSource<double> yCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
        private CompositeDataSource curve_FinalDpd;

        public bool CoefficientsVisible { get; set; }
    }
}
