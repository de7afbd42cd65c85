/*
 * Models a power amplifier's settings: an input power limit, an output loss, a power mode, and a
 * collection of per-band sub-models that each hold input loss, gain, input power and output power.
 * Every property reads and writes through a typed setting object. Each setting is built with Init
 * values, a label, a category, a display order and a dB or dBm converter. When a setting changes,
 * Couple uses the power mode to show either the input power or the output power of the first two
 * sub-models.
 */
using SignalStudio.Models;
using System.ComponentModel.Composition;

namespace SignalStudio.MultiBandPATest.Models
{
    public class PAModel : ModelBase
    {
        const string catGeneral = "1. General";

        public DoubleSetting PAInputPowerLimitSetting;
        public double PAInputPowerLimit { get { return PAInputPowerLimitSetting.Value; } set { PAInputPowerLimitSetting.Value = value; } }

        public DoubleSetting LossOutSetting;
        public double LossOut { get { return LossOutSetting.Value; } set { LossOutSetting.Value = value; } }

        public EnumSetting<PowerModeEnum> PowerModeSetting;
        public PowerModeEnum PowerMode { get { return PowerModeSetting.Value; } set { PowerModeSetting.Value = value; } }

        public Setting<ModelCollection<PASubSettingModel>> PASubSettingModelsSetting;
        public ModelCollection<PASubSettingModel> PASubSettingModels { get { return PASubSettingModelsSetting.Value; } set { PASubSettingModelsSetting.Value = value; } }

        public PAModel()
        {
            // Init(0, -100, 250) gives the limit a starting value of 0, with -100 and 250 as the
            // other two bounds. Display indices 10, 20 and 30 fix the order of the three general
            // settings.
            PAInputPowerLimitSetting = new DoubleSetting("PAInputPowerLimit").Init(0, -100, 250).Text("PA Input Power Limit", catGeneral).DisplayIndex(10).Converter(new DBm());
            LossOutSetting = new DoubleSetting("LossOut").Init(0, -100, 100).Text("Loss Out", catGeneral).DisplayIndex(20).Converter(new DB());
            PowerModeSetting = new EnumSetting<PowerModeEnum>("PowerMode").Text("Power Mode", catGeneral).Init(PowerModeEnum.PAInput).DisplayIndex(30);
            // The sub-model setting is created by CreateModelSetting from a property selector. It
            // is then initialised with an empty collection that has CopyFixedSizeEnabled set.
            var g = CreateModelSetting((PAModel app) => app.PASubSettingModels);
            PASubSettingModelsSetting = g.Init(new ModelCollection<PASubSettingModel> { CopyFixedSizeEnabled = true });
        }

        public override void Couple(Setting currentSetting)
        {
            var mtApp = this.Ancestor<MultiBandPATestApplication>();
            // Only PAOutput sets the flag. PAInput, which is the starting mode, and any other
            // value show input power and hide output power.
            bool isPA2Inout = PowerMode == PowerModeEnum.PAOutput;
            // Indexes 0 and 1 assume the collection holds at least two sub-models; any further
            // entries keep their visibility unchanged.
            PASubSettingModels[0].InputPowerSetting.Visible = !isPA2Inout;
            PASubSettingModels[0].OutputPowerSetting.Visible = isPA2Inout;
            PASubSettingModels[1].InputPowerSetting.Visible = !isPA2Inout;
            PASubSettingModels[1].OutputPowerSetting.Visible = isPA2Inout;
        }
    }


    /// <summary>
    /// Field initializers start each band at loss 0, gain 20, input power -10 and output power 10.
    /// Nothing here derives output power from input power and gain.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class PASubSettingModel : ModelBase
    {
        const string catB1 = "";

        public DoubleSetting LossInSetting = new DoubleSetting(nameof(LossIn)).Init(0, -100, 100).Text("Loss In", catB1).DisplayIndex(10).Converter(new DB());
        public double LossIn { get { return LossInSetting.Value; } set { LossInSetting.Value = value; } }

        public DoubleSetting PAGainSetting = new DoubleSetting(nameof(PAGain)).Init(20, 0, 100).Text("PA Gain", catB1).DisplayIndex(20).Converter(new DB());
        public double PAGain { get { return PAGainSetting.Value; } set { PAGainSetting.Value = value; } }

        public DoubleSetting InputPowerSetting = new DoubleSetting(nameof(InputPower)).Init(-10, -100, 250).Text("Input Power", catB1).DisplayIndex(30).Converter(new DBm());
        public double InputPower { get { return InputPowerSetting.Value; } set { InputPowerSetting.Value = value; } }

        public DoubleSetting OutputPowerSetting = new DoubleSetting(nameof(OutputPower)).Init(10, -100, 250).Text("Output Power", catB1).DisplayIndex(40).Converter(new DBm());
        public double OutputPower { get { return OutputPowerSetting.Value; } set { OutputPowerSetting.Value = value; } }

    }

}
