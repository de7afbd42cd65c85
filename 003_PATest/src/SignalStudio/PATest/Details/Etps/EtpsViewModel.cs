/*
 * Wraps an ETPS model for its detail page: the constructor builds a property grid from the model's
 * sorted settings, and each activation makes that grid screen activate and deactivate along with
 * this one.
 */
namespace SignalStudio.PATest.Details.Etps
{
    #region Using Directives

    using Caliburn.Micro;
    using SignalStudio.Controls;
    using SignalStudio.PATest.Models;

    #endregion

    public class EtpsViewModel : Screen
    {
        #region Constructors and Destructors

        public EtpsViewModel(EtpsModel model)
        {
            this.EtpsModel = model;
            this.PropertyGridViewModel = new PropertyGridViewModel(model.SortedSettings());
        }
        #endregion

        #region Public Properties

        public EtpsModel EtpsModel { get; private set; }

        public PropertyGridViewModel PropertyGridViewModel { get; set; }

        protected override void OnActivate()
        {
            this.PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }

        #endregion
    }
}
