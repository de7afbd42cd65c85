/*
 * Builds the Home screen's property grid from the configuration settings, sorted, and activates
 * that grid together with this screen.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.Home
{
    [Export]
    public class HomeViewModel : Screen
    {
        public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel { get; private set; }

        [ImportingConstructor]
        public HomeViewModel(PATestApplication app)
        {
            DisplayName = "Home";
            this.PropertyGridViewModel = new SignalStudio.Controls.PropertyGridViewModel(app.ConfigurationModel.SortedSettings());
        }

        protected override void OnActivate()
        {
            // The grid is conducted by this screen before base activation, so it takes part in
            // this activation and in later ones.
            this.PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }
    }
}
