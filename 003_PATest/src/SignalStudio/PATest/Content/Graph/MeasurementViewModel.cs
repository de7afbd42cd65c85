/*
 * Screen for the Measurements panel that shows the application's MeasurementModel through a
 * property grid and a trace display option. It also exports measured traces to a CSV file. Play
 * raises PlayExecuted, which the constructor wires to the export handler, so the Export Trace
 * button starts export. Play2 raises its own event, with no handler attached here.
 */
using System;
using System.Collections.Generic;
using SignalStudio.PATest.Models;
using Caliburn.Micro;
using System.Linq.Expressions;
using System.Diagnostics;
using SignalStudio.PATest.Content.Graph.Traces;
using System.ComponentModel;

namespace SignalStudio.PATest.Content.Graph
{
  public class MeasurementViewModel : Screen
  {
    public MeasurementViewModel(PATestApplication paTestApp)
    {
      this.PATestApp = paTestApp;
      this.MeasurementModel = this.PATestApp.MeasurementModel;

      this.DisplayName = string.Empty;
      this.PropertyGridViewModel = new SignalStudio.Controls.PropertyGridViewModel(this.MeasurementModel.SortedSettings());
      this.DisplayName = "Measurements";
      this.PlayText = "Export Trace";
      this.PlayExecuted += vm_PlayExecuted;
    }

    public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel
    {
      get;
      private set;
    }

    public IEnumerable<ValueDescription> DisplayOptions
    {
      get
      {
        return Graph.Traces.EnumHelper.GetAllValuesAndDescriptions<MeasurementDisplayOption>();
      }
    }

    /// <summary>
    /// The value is stored directly on the shared MeasurementModel, and the change notification
    /// lets bound controls refresh.
    /// </summary>
    public MeasurementDisplayOption Traces
    {
      get
      {
        return this.MeasurementModel.Traces;
      }

      set
      {
        this.MeasurementModel.Traces = value;
        this.NotifyOfPropertyChange(() => this.Traces);
      }
    }

    public MeasurementModel MeasurementModel
    {
      get;
      private set;
    }

    public PATestApplication PATestApp
    {
      get;
      set;
    }

    public bool EnableExportTrace
    {
      get { return true; }
    }

    /// <summary>
    /// Export stops silently when there is no ApplicationManager ancestor or the GUI is busy. It
    /// stops with a warning when none of the five trace validity flags is set; one valid trace is
    /// enough to continue.
    /// </summary>
    void vm_PlayExecuted(object sender, EventArgs e)
    {
      var appManager = this.PATestApp.Ancestor<ApplicationManager>();

      if (appManager == null || appManager.IsGuiBusy)
      {
        return;
      }

      if (!PATestApp.MeasurementModel.AmamNoneDpdTraceValid &&
        !PATestApp.MeasurementModel.AmamFinalDpdTraceValid &&
        !PATestApp.MeasurementModel.AcpNoneDpdTraceValid &&
        !PATestApp.MeasurementModel.AcpFinalDpdTraceValid &&
        !PATestApp.MeasurementModel.EvmTraceValid)
      {
        PATestApp.Log.WriteLine(TraceLevel.Warning, "Can't export measurement results while it is empty.");
        return;
      }

      var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
      saveFileDialog.Filter = "CSV (*.csv)|*.csv";
      // ShowDialog returns a nullable bool, and only an explicit true continues.
      Nullable<bool> dialogResult = saveFileDialog.ShowDialog();

      if (dialogResult == true)
      {
        // A false result is logged as a warning, and a thrown exception is logged as an error with
        // its message, instead of being shown as a dialog.
        try
        {
          var saveResult = PATestApp.MeasurementModel.ExportMeasurementTrace(saveFileDialog.FileName);

          if (!saveResult)
          {
            PATestApp.Log.WriteLine(TraceLevel.Warning, "Measurement results export error.");
          }
        }
        catch (Exception ex)
        {
          PATestApp.Log.WriteLine(TraceLevel.Error, ex.Message);
        }
      }
    }

    /// <summary>
    /// The property grid is conducted by this screen, so it activates and deactivates along with
    /// it. EnableExportTrace is announced again after activation so bindings requery it.
    /// </summary>
    protected override void OnActivate()
    {
      this.PropertyGridViewModel.ConductWith(this);
      base.OnActivate();
      this.NotifyOfPropertyChange(() => EnableExportTrace);
    }

    public string PlayText
    {
      get;
      set;
    }

    public event EventHandler PlayExecuted;

    /// <summary>
    /// Raising is skipped when there are no subscribers.
    /// </summary>
    public void Play()
    {
      if (this.PlayExecuted != null)
      {
        this.PlayExecuted(this, new EventArgs());
      }
    }

    public string Play2Text
    {
      get;
      set;
    }

    public event EventHandler Play2Executed;

    public void Play2()
    {
      if (this.Play2Executed != null)
      {
        this.Play2Executed(this, new EventArgs());
      }
    }
  }
}
