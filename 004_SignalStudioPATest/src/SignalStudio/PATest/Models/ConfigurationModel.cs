/*
 * Holds the basic application settings: signal mode plus three flags, the deployment flags and the
 * stopwatch flag. Apart from Mode, these flags are hidden by default. ActivateSettings shows the
 * two deployment flags only while a debugger is attached. Couple pushes the stopwatch choice into
 * the owning application's log, and an app.config entry takes priority over the setting.
 */
using SignalStudio;
using System.Configuration;
using System.Diagnostics;

namespace SignalStudio.PATest.Models
{
  public class ConfigurationModel : ModelBase
  {
    public EnumSetting<Mode> ModeSettings = new EnumSetting<Mode>("Mode").Init<EnumSetting<Mode>, Mode>(Mode.Arb).Text<EnumSetting<Mode>>("Mode", "1. Basic", "Select the ARB or real-time signal generation mode.");
    /// <summary>
    /// Has no Init call, unlike RestartAfterDeployment, which starts true.
    /// </summary>
    public BoolSetting AlwaysDeploySettings = new BoolSetting("AlwaysDeploy").Text<BoolSetting>("Always Deploy", "1. Basic", "Always deploy real-time application files to the instrument.").Visible<BoolSetting>(false);
    public BoolSetting RestartAfterDeploymentEnabledSettings = new BoolSetting("RestartAfterDeploymentEnabled").Init<BoolSetting, bool>(true).Text<BoolSetting>("Restart After Deployment", "1. Basic", "Restart After Deployment.").Visible<BoolSetting>(false);
    public BoolSetting StopwatchEnabledSettings = new BoolSetting("StopwatchEnabled").Text<BoolSetting>("Stopwatch", "1. Basic", "Enables or disables stopwatch.").Visible<BoolSetting>(false);
    private const string catBasic = "1. Basic";

    public Mode Mode
    {
      get
      {
        return this.ModeSettings.Value;
      }
      set
      {
        this.ModeSettings.Value = value;
      }
    }

    public bool AlwaysDeploy
    {
      get
      {
        return this.AlwaysDeploySettings.Value;
      }
      set
      {
        this.AlwaysDeploySettings.Value = value;
      }
    }

    public bool RestartAfterDeploymentEnabled
    {
      get
      {
        return this.RestartAfterDeploymentEnabledSettings.Value;
      }
      set
      {
        this.RestartAfterDeploymentEnabledSettings.Value = value;
      }
    }

    public bool StopwatchEnabled
    {
      get
      {
        return this.StopwatchEnabledSettings.Value;
      }
      set
      {
        this.StopwatchEnabledSettings.Value = value;
      }
    }

    public override void ActivateSettings(Interceptor interceptor, IModel owner = null)
    {
      base.ActivateSettings(interceptor, owner);
      // StopwatchEnabled stays hidden even under a debugger. Only the two deployment flags are
      // revealed.
      if (!Debugger.IsAttached)
        return;
      this.AlwaysDeploySettings.Visible = true;
      this.RestartAfterDeploymentEnabledSettings.Visible = true;
    }

    /// <summary>
    /// Runs after base.Couple on every setting change and does nothing unless the owner is a
    /// PATestApplication.
    /// </summary>
    public override void Couple(Setting currentSetting)
    {
      base.Couple(currentSetting);
      PATestApplication owner = this.Owner as PATestApplication;
      if (owner == null)
        return;
      string appSetting = ConfigurationManager.AppSettings["EnableTestTimeLogging"];
      // When the "EnableTestTimeLogging" key is present, it overrides the setting. Any case of
      // "true" enables the stopwatch, and every other value, including an empty one, disables it.
      if (appSetting != null)
      {
        owner.Log.StopwatchEnabled = appSetting.ToUpper() == "TRUE";
      }
      else
      {
        owner.Log.StopwatchEnabled = this.StopwatchEnabled;
      }
    }
  }
}
