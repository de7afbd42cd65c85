/*
 * Shows one PA model's settings, sorted, in a property grid. The grid is conducted by this screen,
 * so it activates and deactivates along with it.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.PA
{
    public class PAViewModel : Screen
    {
        public PAModel PAModel { get; private set; }
        public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel { get; set; }

        public PAViewModel(PAModel model)
        {
            this.PAModel = model;
            this.PropertyGridViewModel = new SignalStudio.Controls.PropertyGridViewModel(model.SortedSettings());
        }

        protected override void OnActivate()
        {
            // Conducting is set up before base activation, so the grid is included in this
            // activation.
            this.PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }
    }
}
