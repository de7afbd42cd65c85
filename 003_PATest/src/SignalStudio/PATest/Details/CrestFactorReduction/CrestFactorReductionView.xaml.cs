/*
 * Holds the crest factor reduction detail page: a bare code-behind view and its MEF-exported
 * Caliburn.Micro screen. The screen is built from a CrestFactorReductionModel and creates three
 * children: a property grid over the model's sorted settings, a waveform plot bound to the model's
 * PATestApplication ancestor, and a filter plot over the model's FrequencyMaskFilter. It ties
 * their lifecycle to its own on activation. ExportWaveform asks the user for a .wfm path and
 * passes it to the owning application.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    /// <summary>
    /// Interaction logic for CrestFactorReductionView.xaml
    /// </summary>
    public partial class CrestFactorReductionView : UserControl
    {
        public CrestFactorReductionView()
        {
            InitializeComponent();
        }
    }

    //-------------------------------------------------------------------------------

    [Export]

    public class CrestFactorReductionViewModel : Screen
    {

        [ImportingConstructor]
        public CrestFactorReductionViewModel(CrestFactorReductionModel model)
        {
            CrestFactorReductionModel = model; 
            PropertyGridViewModel = new SignalStudio.Controls.PropertyGridViewModel(model.SortedSettings());
            PlotWaveformViewModel = new PlotWaveformViewModel(model.Ancestor<PATestApplication>());
            FilterViewModel = new FilterViewModel(model.FrequencyMaskFilter);
        }

        public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel { get; private set; }
        public PlotWaveformViewModel PlotWaveformViewModel { get; private set; }

        public FilterViewModel FilterViewModel { get; private set; }

        public CrestFactorReductionModel CrestFactorReductionModel { get; private set; }


        protected override void OnActivate()
        {

            // ConductWith makes each child activate and deactivate with this screen, so the
            // waveform plot's OnDeactivate, which unsubscribes its handlers and disposes its host,
            // runs when this screen deactivates.
            PropertyGridViewModel.ConductWith(this);
            PlotWaveformViewModel.ConductWith(this);
            FilterViewModel.ConductWith(this);
            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            

            base.OnDeactivate(close);
        }


        public void ExportWaveform()
        {
            // While CFR is disabled the method returns before showing the dialog.
            if (CrestFactorReductionModel.Enabled == false) return;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "*.wfm|*.wfm";

            if (dlg.ShowDialog() == true)
            {
                // If the model's Owner is not a PATestApplication, the chosen file name is dropped
                // and no export call is made.
                var _app = CrestFactorReductionModel.Owner as PATestApplication;
                if (null != _app)
                {
                    _app.ExportCfrOutput(dlg.FileName);
                }
            }
        }
    }
}
