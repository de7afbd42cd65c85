using System.Collections.Generic;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Details.DigitalPredistortion
{
    /// <summary>
    /// The details of the dual-band DPD block: the general DPD settings and the model of each band, and the
    /// MATLAB script settings used when the algorithm is a user-defined MATLAB script.
    /// </summary>
    public class DpdViewModel : Screen
    {
        public DpdViewModel(MultiBandPATestApplication app)
        {
            App = app;
            DigitalPredistortionModel = app.DigitalPredistortionModel;

            var settings = new List<Setting>(DigitalPredistortionModel.SortedSettings());
            // The general settings come first, and each band's model is numbered from 2 so it
            // sorts after them. For example, index 0 gets "2. Band 1 Model". The category is
            // written onto the model's own setting objects and replaces any earlier value.
            for (int i = 0; i < DigitalPredistortionModel.DpdExtractionModels.Count; i++)
            {
                foreach (var setting in DigitalPredistortionModel.DpdExtractionModels[i].SortedSettings())
                {
                    setting.Category = string.Format("{0}. Band {1} Model", i + 2, i + 1);
                    settings.Add(setting);
                }
            }

            PropertyGridViewModel = new PropertyGridViewModel(settings);
            DualBandDPDMathScriptViewModel = new PropertyGridViewModel(DigitalPredistortionModel.DualbandDpdMathScriptModel.SortedSettings());
        }

        public MultiBandPATestApplication App { get; private set; }

        public DigitalPredistortionModel DigitalPredistortionModel { get; private set; }

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        /// <summary>
        /// Gets the settings of the user-defined MATLAB script of the dual-band DPD.
        /// </summary>
        public PropertyGridViewModel DualBandDPDMathScriptViewModel { get; private set; }

        protected override void OnActivate()
        {
            // Both grids are conducted with this screen, so they activate and deactivate with it.
            // This is done before base.OnActivate so they take part in this activation.
            PropertyGridViewModel.ConductWith(this);
            DualBandDPDMathScriptViewModel.ConductWith(this);
            base.OnActivate();
        }
    }
}
