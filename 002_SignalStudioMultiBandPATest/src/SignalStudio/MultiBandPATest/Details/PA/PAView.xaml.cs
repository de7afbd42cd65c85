/*
 * Hosts the PA settings page: the view model gathers the PA model's general settings and every
 * band's sub-settings into one list, relabels their categories, and hands that list to a property
 * grid which it activates along with itself.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Details.PA
{
    /// <summary>
    /// Interaction logic for PAView.xaml
    /// </summary>
    public partial class PAView : UserControl
    {
        public PAView()
        {
            InitializeComponent();
        }
    }

    public class PAViewModel : Screen
    {
        public PAModel PAModel { get; private set; }
        public Controls.PropertyGridViewModel PropertyGridViewModel { get; set; }

        public PAViewModel(PAModel model)
        {
            PAModel = model;

            // Sorted, General first
            var settings = new List<Setting>();

            foreach (var setting in PAModel.SettingList)
            {
                // Category is written onto the model's own Setting objects, and the number prefix
                // makes the general group sort ahead of the bands.
                setting.Category = "1. General";
                settings.Add(setting);
            }

            for (var i = 0; i < PAModel.PASubSettingModels.Count; i++)
            {
                foreach (var setting in PAModel.PASubSettingModels[i].SettingList)
                {
                    // Band index i gets prefix i+2 so it follows General; e.g. i=0 gives "2.
                    // Band1" and i=1 gives "3. Band2".
                    setting.Category = string.Format("{0}. Band{1}", (i + 2), (i + 1));
                    settings.Add(setting);
                }
            }

            PropertyGridViewModel = new Controls.PropertyGridViewModel(settings);

        }

        protected override void OnActivate()
        {
            // ConductWith ties the grid's activation lifecycle to this screen.
            PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }

    }
}
