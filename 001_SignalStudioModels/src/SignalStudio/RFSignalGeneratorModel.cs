/*
 * Bundles a hidden configuration-type string, an upconverter model and an AWG model into one
 * signal generator configuration. Each is held in a Setting whose Value the plain properties read
 * and write. The constructor and DeactivateSettings reset setting lists through UpdateSettingList.
 */
using System;
using System.Collections.Generic;

namespace SignalStudio
{
    public class RFSignalGeneratorModel : SignalGeneratorModel
    {
        public string ConfigurationType
        {
            get { return ConfigurationTypeSetting.Value; }
            set { ConfigurationTypeSetting.Value = value; }
        }

        public UpconverterModel UpconverterModel
        {
            get { return UpconverterModelSetting.Value; }
            set { UpconverterModelSetting.Value = value; }
        }

        public AxieAwgModel AxieAwgModel
        {
            get { return AxieAwgModelSetting.Value; }
            set { AxieAwgModelSetting.Value = value; }
        }

        public StringSetting ConfigurationTypeSetting = new StringSetting("ConfigurationType").Init("RFSignalGenerator").
            Text("Type", "", "Configuration type.").Visible(false);


        public Setting<UpconverterModel> UpconverterModelSetting = new Setting<UpconverterModel>("UpconverterModel").Init(new UpconverterModel());

        public Setting<AxieAwgModel> AxieAwgModelSetting = new Setting<AxieAwgModel>("AxieAwgModel").Init(new AxieAwgModel());
                       
        /// <summary>
        /// Field initializers run before this body, so both child models already exist when their
        /// setting lists are reset here.
        /// </summary>
        public RFSignalGeneratorModel()
        {
            UpdateSettingList(new List<Setting>());
            AxieAwgModel.UpdateSettingList(new List<Setting>());
            UpconverterModel.UpdateSettingList(new List<Setting>());
        }

        /// <summary>
        /// Without an Interceptor nothing is reset, and the base deactivation is skipped as well.
        /// </summary>
        public override void DeactivateSettings()
        {
            if (Interceptor == null)
            {
                return;
            }

            UpdateSettingList(new List<Setting>());

            base.DeactivateSettings();
        }

    }
}
