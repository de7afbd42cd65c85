/*
 * Drives the AM-AM plot for one band. It holds x/y point sources for the measured trace before DPD
 * and after final DPD, fills them from the engine's per-band measurements, and raises the change
 * and visibility notifications the bound view reads. A refresh starts from activation, from view
 * attachment, from an engine data change for the same band index, or from any measurement-model
 * property change; all except the constructor's run UpdateGuiInfo on the UI thread. UpdateGuiInfo
 * recomputes both traces first and only then notifies the visibility and delta-EVM properties, so
 * those getters see the new state. Large sample arrays are thinned by SelecetPoints to at most
 * MaxDispalyCount points per trace, and Normalized switches Y between Pout/Pin and absolute Pout.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using System.Windows;
using SignalStudio.Measurements;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
  /// <summary>
  ///   Display the Am-AM of One band
  /// </summary>
  [Export(typeof(TraceViewModel))]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  public class AmAmViewModel : TraceViewModel
  {
    #region Field and Properties
    /// <summary>
    /// Upper bound on plotted points per trace; the update methods size the result arrays as the
    /// smaller of this and the sample count.
    /// </summary>
    private const int MaxDispalyCount = 1500;
    /// <summary>
    /// Backing field for Normalized; the constructor sets it to true, so a new view starts with the
    /// ratio (dB) axis.
    /// </summary>
    private bool norminazid; // store the latest normalize state

    #region before DPD
    /// <summary>
    /// Each x/y pair of sources is joined into one CompositeDataSource in the constructor, and the
    /// composite is what the view binds to. The two sources of a pair must always hold arrays of
    /// equal length.
    /// </summary>
    private EnumerableDataSource<float> xTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
    private EnumerableDataSource<float> yTrace_NoneDpd = new EnumerableDataSource<float>(new float[0]);
    private CompositeDataSource trace_NoneDpd;

    private EnumerableDataSource<float> xTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
    private EnumerableDataSource<float> yTrace_FinalDpd = new EnumerableDataSource<float>(new float[0]);
    private CompositeDataSource trace_FinalDpd;

    /// <summary>
    /// Curve sources use double rather than float; in this class ClearTraces empties them and the
    /// update methods raise their change events together with the trace sources.
    /// </summary>
    private EnumerableDataSource<double> xCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
    private EnumerableDataSource<double> yCurve_NoneDpd = new EnumerableDataSource<double>(new double[0]);
    private CompositeDataSource curve_NoneDpd;

    private EnumerableDataSource<double> xCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
    private EnumerableDataSource<double> yCurve_FinalDpd = new EnumerableDataSource<double>(new double[0]);
    private CompositeDataSource curve_FinalDpd;

    #endregion

    

    #endregion
    #region Constructors

    /// <summary>
    /// The band index `id` is zero-based: id 0 gives the display name "Band1 AM-AM".
    /// </summary>
    [ImportingConstructor]
    public AmAmViewModel(MultiBandPATestApplication app, int id)
    {
      ID = id;
      this.DisplayName = "Band" + (id + 1).ToString() + " AM-AM";
      PATestApp = app;
      norminazid = true;

      #region before DPD
      // Identity mappings: the x source supplies only X values and the y source only Y values, and
      // the composite pairs them by position.
      xTrace_NoneDpd.SetXMapping((y) => y);
      yTrace_NoneDpd.SetYMapping((y) => y);
      trace_NoneDpd = new CompositeDataSource(xTrace_NoneDpd, yTrace_NoneDpd);

      xTrace_FinalDpd.SetXMapping((y) => y);
      yTrace_FinalDpd.SetYMapping((y) => y);
      trace_FinalDpd = new CompositeDataSource(xTrace_FinalDpd, yTrace_FinalDpd);

      xCurve_NoneDpd.SetXMapping((y) => y);
      yCurve_NoneDpd.SetYMapping((y) => y);
      curve_NoneDpd = new CompositeDataSource(xCurve_NoneDpd, yCurve_NoneDpd);

      xCurve_FinalDpd.SetXMapping((y) => y);
      yCurve_FinalDpd.SetYMapping((y) => y);
      curve_FinalDpd = new CompositeDataSource(xCurve_FinalDpd, yCurve_FinalDpd);
      #endregion

      // Initialize GUI before activation
      UpdateTrace("", true);
    }

    #endregion

    #region Implementation of IActivate
    protected override void OnActivate()
    {
      // Subscribes here and unsubscribes in OnDeactivate, so each event handler is attached only
      // while the screen is active.
      base.OnActivate();

      // connect to data changed event
      PATestApp.DataChanged += m_Application_DataChanged;
      PATestApp.MeasurementModel.PropertyChanged += m_PropertyChanged;

      // Initialize GUI
      UpdateGuiInfo("", true);
    }

    /// <summary>
    /// The view is closed before the base deactivation runs. Removing both handlers afterwards
    /// stops engine and model events from refreshing a screen that is no longer active.
    /// </summary>
    protected override void OnDeactivate(bool close)
    {
      if (this.GetView() as AmAmView != null)
      {
        (this.GetView() as AmAmView).Close();
      }
      base.OnDeactivate(close);
      // disconnect from data changed event
      PATestApp.DataChanged -= m_Application_DataChanged;
      PATestApp.MeasurementModel.PropertyChanged -= m_PropertyChanged;
    }
    #endregion

    #region Event handler
    /// <summary>
    /// Only measurements whose Index equals this band's ID trigger a refresh; any sender that is
    /// not an AmampmMeasurement is ignored.
    /// </summary>
    private void m_Application_DataChanged(object sender, DataChangedEventArgs e)
    {
      var measurement = sender as AmampmMeasurement;
      if (measurement != null)
      {
        if (measurement.Index == ID)
        {
          Execute.OnUIThreadAsync(() =>
          {
            UpdateGuiInfo("", true);
          });
        }
      }
    }

    /// <summary>
    /// Any property of MeasurementModel, whatever its name, causes a full refresh, because the
    /// display option and the data both come from the model and the engine.
    /// </summary>
    private void m_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      Execute.OnUIThreadAsync(() =>
      {
        UpdateGuiInfo("", true);
      });
    }
    #endregion

    #region Updates
    /// <summary>
    /// The PA (before-DPD) trace is updated first, then the final-DPD trace. Each one reads its own
    /// measurement and can succeed or clear independently of the other.
    /// </summary>
    private void UpdateTrace(string PropertyName, bool updateAll = false)
    {
      UpdateNoneDpdTrace(PropertyName, updateAll);
      UpdateFinalDpdTrace(PropertyName, updateAll);
    }

    /// <summary>
    /// 完成UCL打开之后进行一次修改
    /// </summary>
    /// <param name="view"></param>
    /// <param name="context"></param>
    protected override void OnViewAttached(object view, object context)
    {
      // The refresh is queued rather than run inline, so it happens after attachment finishes and
      // GetView can return the AmAmView whose plotter gets fitted.
      base.OnViewAttached(view, context);
      Execute.OnUIThreadAsync(() =>
        {
          UpdateGuiInfo("", true);
        });

    }

    /// <summary>
    /// The order matters here. UpdateTrace sets Trace_*Visible before the notifications go out, and
    /// the delta-EVM getters test those flags.
    /// </summary>
    public override void UpdateGuiInfo(string pName, bool forceAll)
    {
      UpdateTrace(pName, forceAll);
      NotifyOfPropertyChange(() => this.Trace_FinalDpdVisible);
      NotifyOfPropertyChange(() => this.Trace_NoneDpdVisible);
      NotifyOfPropertyChange(() => this.FinalDPDDeltaEVM_CFR_Off_visible);
      NotifyOfPropertyChange(() => this.NonDPDDeltaEVM_CFR_Off_Visible);      
      NotifyOfPropertyChange(() => this.LabelFinalDPDDeltaEVM_CFR_Off_visible);
      NotifyOfPropertyChange(() => this.LabelNonDPDDeltaEVM_CFR_Off_Visible);    
      NotifyOfPropertyChange(() => this.NoneDpdDeltaEvmResult);
      NotifyOfPropertyChange(() => this.FinalDpdDeltaEvmResult);

      // The plot is fitted only when a view of type AmAmView is attached; otherwise this step is
      // skipped.
      if (this.GetView() as AmAmView != null)
      {
        (this.GetView() as AmAmView).PlotterFitToView();
      }
    }


    public override void NotifyOfPropertyChange(string propertyName)
    {
      base.NotifyOfPropertyChange(propertyName);
    }
    #endregion

    #region Screen Transform
    /// <summary>
    /// Y axis limits computed from the points currently held by both traces. When there are no
    /// points, the limits stay at -10 and 10.
    /// </summary>
    public double[] YRange
    {
      get
      {
        double max = 10;
        double min = -10;
        double mean = 0;

        IEnumerable<float> y1 = yTrace_NoneDpd.Data as IEnumerable<float>;
        IEnumerable<float> y2 = yTrace_FinalDpd.Data as IEnumerable<float>;
        // If the PA trace is empty, only the DPD points are used; otherwise the two sets are
        // concatenated.
        IEnumerable<float> y = (y1 == null || y1.Count() == 0) ? y2 : y1.Concat(y2);
        if (y != null && y.Count() > 0)
        {
          max = y.Max();
          min = y.Min();
          mean = y.Average();
        }

        double[] result = new double[2];
        // Normalized limits are symmetric about zero, using the larger distance from the mean. For
        // example, y = {-2, 0, 4} has mean 0.667, distances 2.667 and 3.333, so the range is
        // [-3.333, 3.333].
        if (this.Normalized)
        {
          result[0] = -Math.Max(Math.Abs(mean - min), Math.Abs(max - mean));
          result[1] = Math.Max(Math.Abs(mean - min), Math.Abs(max - mean));
        }
        else
        {
          result[0] = min;
          result[1] = max;
        }


        return result;
      }
    }

    public bool Normalized
    {
      get
      {
        return norminazid;
      }
      // Changing the mode rebuilds both traces so Y switches data array, then refreshes the titles
      // that depend on the mode and refits the plot.
      set
      {
        norminazid = value;
        UpdateTrace("", true);
        NotifyOfPropertyChange("MeasurementTitle");
        NotifyOfPropertyChange("VerticalAxisTitle");

        if (this.GetView() as AmAmView != null)
        {
          (this.GetView() as AmAmView).PlotterFitToView();
        }
      }
    }
    #endregion

    #region Phasemodulation
    private void UpdateNoneDpdTrace(string PropertyName, bool updateAll = false)
    {
      // An absent engine, an absent measurement or an invalid measurement clears and hides both PA
      // series and returns before any data-changed events are raised.
      if (PATestApp.Engine == null || PATestApp.Engine.AmampmPA[ID] == null || !PATestApp.Engine.AmampmPA[ID].Valid)
      {
        ClearTraces("PA");
        this.Trace_NoneDpdVisible = false;
        this.Curve_NoneDpdVisible = false;
        return;
      }

      AmampmMeasurement newMeasurement = PATestApp.Engine.AmampmPA[ID];
      bool traceValid = false;
      bool curveValid = false;

      // If the three arrays are missing or differ in length, the data already in the sources is
      // left in place, but traceValid stays false, so the trace is hidden.
      if (newMeasurement != null && newMeasurement.PowerRef != null && newMeasurement.PowerSigOverPowerRef != null && newMeasurement.PowerSig != null && newMeasurement.PowerRef.Length == newMeasurement.PowerSigOverPowerRef.Length&&newMeasurement.PowerRef.Length==newMeasurement.PowerSig.Length)// eliminate GUI flashing when doing calibration during measure data 
      {
        try
        {
          //显示的点的个数
          int count = Math.Min(MaxDispalyCount, newMeasurement.PowerRef.Length);
          double[] oriX = newMeasurement.PowerRef;
          float[] resultX = new float[count];
          double[] oriY = null;
          float[] resultY = new float[count];

          // With zero samples, count is 0 and this integer division throws DivideByZeroException,
          // which sends control to the catch block and clears the PA series.
          int displayPointRate = (newMeasurement.PowerRef.Length / count);

          // The Y source must match VerticalAxisTitle: the PowerSigOverPowerRef array for Pout/Pin
          // (dB), or the PowerSig array for Pout (dBm).
          if (this.Normalized)
          {
            oriY = newMeasurement.PowerSigOverPowerRef;
          }
          else
          {
            oriY = newMeasurement.PowerSig;
          }
          SelecetPoints(oriX, oriY, ref resultX, ref resultY);

          xTrace_NoneDpd.Data = resultX;
          yTrace_NoneDpd.Data = resultY;

          traceValid = true;
        }
        catch
        {
          curveValid = false;
          traceValid = false;
          ClearTraces("PA");
        }
      }

      // Valid data is shown only when the display option includes the before-DPD series.
      if (MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth || MeasurmentModel.Traces == MeasurementDisplayOption.WithoutDpd)
      {
        this.Trace_NoneDpdVisible = traceValid;
        this.Curve_NoneDpdVisible = curveValid;
      }
      else
      {
        this.Trace_NoneDpdVisible = false;
        this.Curve_NoneDpdVisible = false;
      }


      // All four sources raise their change events so the plotter redraws, including when the data
      // was cleared by the catch block.
      xTrace_NoneDpd.RaiseDataChanged();
      yTrace_NoneDpd.RaiseDataChanged();

      xCurve_NoneDpd.RaiseDataChanged();
      yCurve_NoneDpd.RaiseDataChanged();
    }

    /// <summary>
    /// Mirrors UpdateNoneDpdTrace, but uses AmampmDPD, the "DPD" clear and the WithDpdOnly display
    /// option.
    /// </summary>
    private void UpdateFinalDpdTrace(string PropertyName, bool updateAll = false)
    {
      if (PATestApp.Engine == null || PATestApp.Engine.AmampmDPD[ID] == null || !PATestApp.Engine.AmampmDPD[ID].Valid)
      {
        ClearTraces("DPD");
        this.Trace_FinalDpdVisible = false;
        this.Curve_FinalDpdVisible = false;
        return;
      }

      AmampmMeasurement newMeasurement = PATestApp.Engine.AmampmDPD[ID];
      bool traceValid = false;
      bool curveValid = false;

      if (newMeasurement != null && newMeasurement.PowerRef != null && newMeasurement.PowerSigOverPowerRef != null && newMeasurement.PowerSig != null && newMeasurement.PowerRef.Length == newMeasurement.PowerSigOverPowerRef.Length && newMeasurement.PowerRef.Length == newMeasurement.PowerSig.Length)// eliminate GUI flashing when doing calibration during measure data 
      {
        try
        {
          //显示的点的个数
          int count = Math.Min(MaxDispalyCount, newMeasurement.PowerRef.Length);
          double[] oriX = newMeasurement.PowerRef;
          float[] resultX = new float[count];
          double[] oriY = null;
          float[] resultY = new float[count];

          int displayPointRate = (newMeasurement.PowerRef.Length / count);

          if (this.Normalized)
          {
            oriY = newMeasurement.PowerSigOverPowerRef;
          }
          else
          {
            oriY = newMeasurement.PowerSig;
          }
          SelecetPoints(oriX, oriY, ref resultX, ref resultY);

          xTrace_FinalDpd.Data = resultX;
          yTrace_FinalDpd.Data = resultY;

          traceValid = true;
        }
        catch
        {
          curveValid = false;
          traceValid = false;
          ClearTraces("DPD");
        }
      }

      if (MeasurmentModel.Traces == MeasurementDisplayOption.ShowBoth || MeasurmentModel.Traces == MeasurementDisplayOption.WithDpdOnly)
      {
        this.Trace_FinalDpdVisible = traceValid;
        this.Curve_FinalDpdVisible = curveValid;
      }
      else
      {
        this.Trace_FinalDpdVisible = false;
        this.Curve_FinalDpdVisible = false;
      }

      xTrace_FinalDpd.RaiseDataChanged();
      yTrace_FinalDpd.RaiseDataChanged();

      xCurve_FinalDpd.RaiseDataChanged();
      yCurve_FinalDpd.RaiseDataChanged();
    }

    /// <summary>
    /// "PA" clears the before-DPD series; any other string clears the final-DPD series.
    /// </summary>
    private void ClearTraces(string trace)
    {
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

    /// <summary>
    /// Description: 
    /// Pick up points from original X and Y, and store the new X and Y to resultX and resultY,
    /// the array length of resultX and  resultY could be smaller than the original arrays' length.
    /// 
    /// Notice that this method would pass the row with a "-100" in the original X which caused by chip masks,
    /// So the arrays' length would not equal.
    /// The rate of picking up is determined by how many count do we want to display the original arrays.
    /// The picking up algorithm is make the result to let the align be even more even as possible.
    /// </summary>
    /// <param name="oriX"></param>
    /// <param name="oriY"></param>
    /// <param name="resultX"></param>
    /// <param name="resultY"></param>
    public static void SelecetPoints(double[] oriX, double[] oriY, ref float[] resultX, ref float[] resultY)
    {
      // If any precondition fails, the method returns without writing anything, so the caller's
      // arrays keep whatever they held before (all zeros for fresh arrays).
      if (oriX == null || oriY == null || oriX.Length != oriY.Length || oriX.Length == 0 || resultX == null || resultY == null || resultX.Length != resultY.Length || resultX.Length == 0 || oriX.Length < resultX.Length)
      {
        return;
      }

      int count = resultX.Length;

      int oriSampleCount = oriX.Length;
      double displayPointRate = (double)oriSampleCount / count;
      // If the rate is within 0.001 of 1, the first count samples are copied directly. For
      // example, 1501 samples into 1500 gives a rate of 1.00067, and indices 0 to 1499 are taken.
      // This branch does not skip -100 rows.
      if (Math.Abs(displayPointRate - 1.0) < 0.001)
      {
        for (int i = 0; i < count; i++)
        {
          resultX[i] = (float)oriX[i];
          resultY[i] = (float)oriY[i];
        }
      }
      else
      {
        // The stride is the floor of the rate. For example, 4000 samples into 1500 gives a stride
        // of 2, so indices 0, 2, 4 … 2998 fill all 1500 slots.
        int pickupRate = (int)Math.Floor(displayPointRate);
        int value = 0;
        int resultXindex = 0;
        int ctrl = 0;
        while (resultXindex < count)
        {
          // When the stride runs past the end before every slot is filled (because -100 rows were
          // skipped), the stride drops by one down to a minimum of 1, and the walk restarts at the
          // next offset, 1, then 2, and so on.
          if (value >= oriSampleCount)
          {
            pickupRate = pickupRate > 1 ? (pickupRate - 1) : pickupRate;
            value = ++ctrl;
          }
          // Samples whose X equals -100 are skipped, so they never reach the plot and do not use
          // up a slot.
          if (oriX[value] != -100)
          {
            resultX[resultXindex] = (float)oriX[value];
            resultY[resultXindex] = (float)oriY[value];
            resultXindex++;
          }
          value = value + pickupRate;
        }
      }

    }
    #endregion

    #region Calculate results
    
    /// <summary>
    /// ID is zero-based, so ID 2 gives "Band3 AM-AM".
    /// </summary>
    public string MeasurementTitle
    {
      get
      {
        return "Band" + (ID + 1).ToString() + " AM-AM";
      }
    }

    /// <summary>
    /// Follows Normalized and matches the Y array chosen in the update methods.
    /// </summary>
    public string VerticalAxisTitle
    {
      get
      {
        if (this.Normalized)
        {
          return "Pout/Pin(dB)";
        }
        return "Pout(dBm)";
      }
    }


    public CompositeDataSource Trace_NoneDpd
    {
      get
      {
        return trace_NoneDpd;
      }
    }
    public CompositeDataSource Trace_FinalDpd
    {
      get
      {
        return trace_FinalDpd;
      }
    }

    /// <summary>
    /// These visibility flags are plain auto-properties. UpdateGuiInfo sends their change
    /// notifications explicitly once both traces have been updated.
    /// </summary>
    public bool Trace_NoneDpdVisible { get; set; }

    public bool Trace_FinalDpdVisible { get; set; }

    /// <summary>
    /// Among these constant flags, only the four CFR-off values and their labels are true.
    /// </summary>
    public bool NonDPDDeltaEVM_CFR_On_WithoutCFR_Visible { get { return false; } }

    public bool FinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible { get { return false; } }

    public bool NonDPDDeltaEVM_CFR_On_WithCFR_Visible { get { return false; } }

    public bool FinalDPDDeltaEVM_CFR_On_WithCFR_Visible { get { return false; } }

    public bool NonDPDDeltaEVM_CFR_Off_Visible { get { return true; } }

    public bool FinalDPDDeltaEVM_CFR_Off_visible { get { return true; } }

    public bool LabelNonDPDDeltaEVM_CFR_On_WithoutCFR_Visible { get { return false; } }

    public bool LabelFinalDPDDeltaEVM_CFR_On_WithoutCFR_Visible { get { return false; } }

    public bool LabelNonDPDDeltaEVM_CFR_On_WithCFR_Visible { get { return false; } }

    public bool LabelFinalDPDDeltaEVM_CFR_On_WithCFR_Visible { get { return false; } }

    public bool LabelNonDPDDeltaEVM_CFR_Off_Visible { get { return true; } }

    public bool LabelFinalDPDDeltaEVM_CFR_Off_visible { get { return true; } }

    public string NoneDpdDeltaEvmResult
    {
      get
      {
        // Shows the PA delta EVM with two decimals, for example 1.234 becomes "1.23 %", only while
        // the PA trace is visible, the measurement is valid and the option is not WithDpdOnly;
        // otherwise it shows "--".
        if (this.Trace_NoneDpdVisible && PATestApp.Engine.AmampmPA[ID] != null && PATestApp.Engine.AmampmPA[ID].Valid && MeasurmentModel.Traces != MeasurementDisplayOption.WithDpdOnly)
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
        // Same rule for the final-DPD measurement; it shows "--" when the option is WithoutDpd.
        if (this.Trace_FinalDpdVisible && PATestApp.Engine.AmampmDPD[ID] != null && PATestApp.Engine.AmampmDPD[ID].Valid && MeasurmentModel.Traces != MeasurementDisplayOption.WithoutDpd)
        {
          return PATestApp.Engine.AmampmDPD[ID].DeltaEvm.ToString("0.00") + " %";
        }
        return "--";
      }
    }

    /// <summary>
    /// These without-CFR results are constant placeholders and always read "--".
    /// </summary>
    public string NoneDpdDeltaEvmResultWithoutCFR
    {
      get
      {
        return "--";
      }
    }

    public string FinalDpdDeltaEvmResultWithoutCFR
    {
      get
      {
        return "--";
      }
    }


    public void ExportTrace()
    {
    }
    #endregion

    #region Initialize Curve

    /// <summary>
    /// Curve visibility is set together with trace visibility in the update methods, but
    /// UpdateGuiInfo sends no change notification for it.
    /// </summary>
    public bool Curve_NoneDpdVisible { get; set; }
    public bool Curve_FinalDpdVisible { get; set; }

    public string Polys_NoneDpd { get; set; }
    public string Polys_FinalDpd { get; set; }

    /// <summary>
    /// Exposes the composite built in the constructor; the same instance is kept for the whole
    /// lifetime of the view model.
    /// </summary>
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
