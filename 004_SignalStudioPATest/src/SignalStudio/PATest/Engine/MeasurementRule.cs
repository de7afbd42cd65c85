/*
 * Base for measurement rules that run through EngineBase and store a numeric Result along with
 * optional extra data. Read is the entry point: it records whether the GUI should update, then
 * runs the rule.
 */
using SignalStudio.PATest.Models;
using System.Collections.Generic;

namespace SignalStudio.PATest.Engine
{
  public abstract class MeasurementRule : EngineBase
  {
    public MeasurementRule(PATestApplication app)
    {
      this.App = app;
      this.Data = new Dictionary<string, object>();
      this.TempGuiUpdate = false;
    }

    public double Papr { get; set; }

    public double Limit { get; set; }

    public PATestApplication App { get; private set; }

    public double Result { get; protected set; }

    public Dictionary<string, object> Data { get; set; }

    public bool TempGuiUpdate { get; set; }

    /// <summary>
    /// Sets TempGuiUpdate before Run so the run can check it. The flag is not reset afterwards and
    /// stays set until the next Read.
    /// </summary>
    public virtual double Read(bool guiUpdate = false)
    {
      this.TempGuiUpdate = guiUpdate;
      this.Run();
      return this.Result;
    }

    public virtual void SetAverage(bool state)
    {
    }

    /// <summary>
    /// Scales the lower-minus-upper difference by 10. For example, Lower 3 and Upper 1 give 20.
    /// </summary>
    public double Diff
    {
      get
      {
        return 10.0 * (this.Lower - this.Upper);
      }
    }

    public double Lower { get; set; }

    public double Upper { get; set; }

    public double ChannelPower { get; set; }
  }
}
