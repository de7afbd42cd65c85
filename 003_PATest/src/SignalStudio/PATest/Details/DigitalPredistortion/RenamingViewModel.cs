/*
 * Dialog screen for renaming the currently selected lookup table. Activation copies the selected
 * table's name into TableName, OK writes TableName back and closes, and Cancel closes without
 * changes.
 */
namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    #region Using Directives

    using System.ComponentModel.Composition;
    using SignalStudio.PATest.Models;
    using Caliburn.Micro;

    #endregion

    [Export]
    public class RenamingViewModel : Screen
    {
        #region Constructors and Destructors

        [ImportingConstructor]
        public RenamingViewModel(PATestApplication app)
        {
            this.App = app;
            this.DisplayName = "Enter a New Name";
        }
        #endregion

        #region Public Properties

        public PATestApplication App { get; private set; }

        /// <summary>
        /// Null until activation fills it; it stays null if no table is selected.
        /// </summary>
        private string tableName = null;
        public string TableName
        {
            get { return tableName; }
            set
            {
                tableName = value;
                this.NotifyOfPropertyChange(() => TableName);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            IQLookUpTableModel model = App.DigitalPredistortionModel.GetSelectedLutModel();
            if (model != null)
            {
                TableName = model.Name;
            }
        }
        #endregion

        public void OK()
        {
            // The selected table is looked up again at OK time, so the name goes to whichever
            // table is selected then; with no selection the dialog only closes.
            IQLookUpTableModel model = App.DigitalPredistortionModel.GetSelectedLutModel();
            if (model != null)
            {
                model.Name = TableName;
            }

            TryClose();
        }

        public void Cancel()
        {
            TryClose();
        }
    }
}
