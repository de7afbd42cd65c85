/*
 * Holds the user-editable scaling settings for the two voltage inputs (V1, V2) and for current
 * sensing. Each public field is a setting built with a fluent chain: Init, then Text (label,
 * category, description), then DisplayIndex and, for one setting, Visible. Each typed property
 * reads and writes the matching setting's Value, so the property and the setting never hold
 * separate copies. The category strings in the chains repeat the private constants as literals, so
 * renaming a category means editing both places. Couple is overridden to do nothing, so changing
 * one setting never adjusts another here.
 */
using SignalStudio;
using System.ComponentModel.Composition;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
  [Export(typeof (ConnectionModel))]
  public class ConnectionModel : ModelBase
  {
    /// <summary>
    /// DisplayIndex values are grouped by category in tens: 10 and 11 for V1, 20 and 21 for V2, and
    /// 30 to 50 for current sensing.
    /// </summary>
    public DoubleSetting Gain1Setting = new DoubleSetting("Gain1").Init<DoubleSetting, double>(5.0, 1.0, 20.0, 0.0).Text<DoubleSetting>("Gain", "1. V1 External Scaling", "").DisplayIndex<DoubleSetting>(10);
    public DoubleSetting Offset1Setting = new DoubleSetting("Offset1").Init<DoubleSetting, double>(0.0, 0.0, 20.0, 0.0).Text<DoubleSetting>("Offset", "1. V1 External Scaling", "").DisplayIndex<DoubleSetting>(11);
    public DoubleSetting Gain2Setting = new DoubleSetting("Gain2").Init<DoubleSetting, double>(5.0, 1.0, 20.0, 0.0).Text<DoubleSetting>("Gain", "2. V2 External Scaling", "").DisplayIndex<DoubleSetting>(20);
    public DoubleSetting Offset2Setting = new DoubleSetting("Offset2").Init<DoubleSetting, double>(0.0, 0.0, 20.0, 0.0).Text<DoubleSetting>("Offset", "2. V2 External Scaling", "").DisplayIndex<DoubleSetting>(21);
    /// <summary>
    /// Hidden with Visible(false), so the UI does not offer it, but it still defaults to
    /// DirectV1V2Connection and the virtual property below still reads and writes it.
    /// </summary>
    public EnumSetting<CurrentProblingEnum> CurrentProblingSetting = new EnumSetting<CurrentProblingEnum>("CurrentProbling").Init<EnumSetting<CurrentProblingEnum>, CurrentProblingEnum>(CurrentProblingEnum.DirectV1V2Connection).Text<EnumSetting<CurrentProblingEnum>>("Current Probling Type", "3. Current Sensoring", "").DisplayIndex<EnumSetting<CurrentProblingEnum>>(30).Visible<EnumSetting<CurrentProblingEnum>>(false);
    public DoubleSetting CurrentMultiplierSetting = new DoubleSetting("CurrentMultiplier").Init<DoubleSetting, double>(1.0, 1.0, 20.0, 0.0).Text<DoubleSetting>("Multiplier", "3. Current Sensoring", "").DisplayIndex<DoubleSetting>(31);
    public DoubleSetting CurrentOffsetSetting = new DoubleSetting("CurrentOffset").Init<DoubleSetting, double>(0.0, 0.0, 20.0, 0.0).Text<DoubleSetting>("Offset (Volts)", "3. Current Sensoring", "").DisplayIndex<DoubleSetting>(40);
    /// <summary>
    /// Unlike the other double settings, this one passes a non-zero last argument to Init: (0.05,
    /// 0.01, 100.0, 0.01).
    /// </summary>
    public DoubleSetting ShuntResistorSetting = new DoubleSetting("ShuntResistor").Init<DoubleSetting, double>(0.05, 0.01, 100.0, 0.01).Text<DoubleSetting>("R (Ohms)", "3. Current Sensoring", "").DisplayIndex<DoubleSetting>(50);
    /// <summary>
    /// These constants hold the same text as the category literals passed to Text above.
    /// </summary>
    private const string catV1 = "1. V1 External Scaling";
    private const string catV2 = "2. V2 External Scaling";
    private const string catVoltageIcc = "3. Current Sensoring";

    public double Gain1
    {
      get
      {
        return this.Gain1Setting.Value;
      }
      set
      {
        this.Gain1Setting.Value = value;
      }
    }

    public double Offset1
    {
      get
      {
        return this.Offset1Setting.Value;
      }
      set
      {
        this.Offset1Setting.Value = value;
      }
    }

    public double Gain2
    {
      get
      {
        return this.Gain2Setting.Value;
      }
      set
      {
        this.Gain2Setting.Value = value;
      }
    }

    public double Offset2
    {
      get
      {
        return this.Offset2Setting.Value;
      }
      set
      {
        this.Offset2Setting.Value = value;
      }
    }

    /// <summary>
    /// Virtual, unlike the other pass-through properties, so a derived model can replace how the
    /// probing type is read or stored.
    /// </summary>
    public virtual CurrentProblingEnum CurrentProbling
    {
      get
      {
        return this.CurrentProblingSetting.Value;
      }
      set
      {
        this.CurrentProblingSetting.Value = value;
      }
    }

    public double CurrentMultiplier
    {
      get
      {
        return this.CurrentMultiplierSetting.Value;
      }
      set
      {
        this.CurrentMultiplierSetting.Value = value;
      }
    }

    public double CurrentOffset
    {
      get
      {
        return this.CurrentOffsetSetting.Value;
      }
      set
      {
        this.CurrentOffsetSetting.Value = value;
      }
    }

    public double ShuntResistor
    {
      get
      {
        return this.ShuntResistorSetting.Value;
      }
      set
      {
        this.ShuntResistorSetting.Value = value;
      }
    }

    /// <summary>
    /// Left empty on purpose: no setting here depends on another, so nothing needs updating when
    /// one changes.
    /// </summary>
    public override void Couple(Setting currentSetting)
    {
    }
  }
}
