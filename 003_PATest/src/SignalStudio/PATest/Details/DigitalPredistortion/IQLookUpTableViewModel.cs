/*
 * Shows the DPD model's IQ lookup tables as tabs, one LutTabViewModel per table, with one active
 * at a time. The tabs are rebuilt from the model's collection on activation and on every
 * collection change while active. Commands hand add, remove, CSV open and save, extract and apply
 * to the model. Copy and Paste move a table through the clipboard as tab-separated text.
 */
using SignalStudio.PATest.Models;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Framework.Results;

namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    public class IQLookUpTableViewModel : Conductor<IScreen>.Collection.OneActive
    {
        public bool DebugEnabled
        {
            get { return System.Diagnostics.Debugger.IsAttached; }
        }

        public DigitalPredistortionModel DigitalPredistortionModel { get; private set; }

        public PATestApplication PATestApplication { get; private set; }

        public IQLookUpTableViewModel(PATestApplication app)
        {
            this.PATestApplication = app;
            this.DigitalPredistortionModel = this.PATestApplication.DigitalPredistortionModel;
        }

        #region Element Lifetime

        /// <summary>
        /// Mirrors IsActive; no change notification is raised for it here.
        /// </summary>
        public bool IsEnabled
        {
            get { return IsActive; }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Rebuilt before subscribing, so the tabs match the model as it stands at activation.
            this.UpdateViewModel();

            this.DigitalPredistortionModel.IQLookUpTableModels.CollectionChanged += LUTs_CollectionChanged;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            this.DigitalPredistortionModel.IQLookUpTableModels.CollectionChanged -= LUTs_CollectionChanged;
        }

        private void LUTs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateViewModel();
        }

        /// <summary>
        /// Discards and recreates every tab, so no per-tab view state survives a rebuild. A tab is
        /// activated only when none is active: SelectedLutIndex is clamped to the tab range, e.g. 5
        /// with three tabs gives 2 and -1 gives 0.
        /// </summary>
        private void UpdateViewModel()
        {
            this.Items.Clear();
            this.Items.AddRange(from x in this.DigitalPredistortionModel.IQLookUpTableModels
                                select new LutTabViewModel(x) { DisplayName = x.Name });

            if (this.Items.Count > 0 && this.ActiveItem == null)
            {
                int index = this.DigitalPredistortionModel.SelectedLutIndex;
                if (index < 0) { index = 0; }
                if (index >= this.Items.Count) { index = this.Items.Count - 1; }
                this.ActivateItem(this.Items[index]);
            }
        }
        #endregion Element Lifetime

        /// <summary>
        /// After the model adds a table, the last tab is activated; with no tabs it returns.
        /// </summary>
        public void Add()
        {
            this.DigitalPredistortionModel.AddLut();
            if (this.Items.Count == 0)
            {
                return;
            }

            IScreen lastItem = this.Items[this.Items.Count - 1];
            this.ActivateItem(lastItem);
        }

        public void Remove()
        {
            // Removal needs an active LutTabViewModel; RemoveLut takes no argument, and the tab is
            // deactivated without closing only when RemoveLut reports success.
            LutTabViewModel activeItem = this.ActiveItem as LutTabViewModel;
            if (activeItem == null)
            {
                return;
            }

            if (this.DigitalPredistortionModel.RemoveLut())
            {
                this.DeactivateItem(activeItem, false);
            }
        }

        public void Open()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "CSV (*.csv)|*.csv";

            bool? result = dialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                // Loading is left to the model; cancelling the dialog changes nothing.
                this.DigitalPredistortionModel.OpenLut(dialog.FileName);
            }
        }

        public void Save()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV (*.csv)|*.csv";

            bool? result = dialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                this.DigitalPredistortionModel.SaveLut(dialog.FileName);
            }
        }

        /// <summary>
        /// Returns "Untitled" unless a table already has that name (case-insensitive), then the
        /// first free name of Untitled1..UntitledN, where N counts names starting with "Untitled".
        /// Since "Untitled" is one of the N, a free name always exists. Example: Untitled and
        /// Untitled1 give N=2, so Untitled1 is taken and Untitled2 is returned.
        /// </summary>
        string BuildValidName()
        {
            string validName = "Untitled";
            IQLookUpTableModel[] peers = this.DigitalPredistortionModel.IQLookUpTableModels.Where(x => x.Name != null && x.Name.StartsWith(validName, StringComparison.OrdinalIgnoreCase)).ToArray();

            if (peers.Length != 0)
            {
                if (peers.Any(x => validName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    for (int i = 0; i < peers.Length; i++)
                    {
                        validName = "Untitled" + (i + 1);
                        if (!peers.Any(x => validName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            break;
                        }
                    }
                }
            }

            return validName;
        }

        public void Extract()
        {
            try
            {
                this.DigitalPredistortionModel.Extract();
            }
            catch (Exception exception)
            {
                // Extraction errors go to the model's Log service instead of being rethrown.
                this.DigitalPredistortionModel.Get<Log>().Error(exception);
            }
        }

        public void Apply()
        {
            this.DigitalPredistortionModel.ApplyLut();
        }

        public void Copy()
        {
            // Copying needs a selected table; with none it does nothing.
            IQLookUpTableModel lutModel = this.DigitalPredistortionModel.GetSelectedLutModel();
            if (lutModel == null)
            {
                return;
            }          

            StringBuilder stringBuilder = new StringBuilder();
            // Writes one row per index up to the longer list: AM-AM input and output, a tab, then
            // AM-PM input and phase. The shorter list is padded with empty cells, e.g. AmAm with 3
            // rows and AmPm with 2 give a third row with AM-PM cells left blank.
            for (int i = Math.Max(lutModel.AmAm.Count, lutModel.AmPm.Count), j = 0; j < i; j++)
            {
                if (j < lutModel.AmAm.Count)
                {
                    stringBuilder.AppendFormat("{0}\t{1}\t", lutModel.AmAm[j].AMIn, lutModel.AmAm[j].AMOut);
                }
                else
                {
                    stringBuilder.Append("\t\t");
                }

                if (j < lutModel.AmPm.Count)
                {
                    stringBuilder.AppendFormat("{0}\t{1}", lutModel.AmPm[j].AMIn, lutModel.AmPm[j].PMOut);
                }
                else
                {
                    stringBuilder.Append("\t");
                }

                stringBuilder.Append("\n");
            }

            string text = stringBuilder.ToString();
            // SetText is called five times and the exception from each attempt is swallowed, so a
            // failure to open the clipboard does not abort the command.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    System.Windows.Clipboard.SetText(text);
                }
                catch
                {

                }
            }
        }

        public void Paste()
        {
            string text = System.Windows.Clipboard.GetText();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Tabs become commas, so text in Copy's layout is handed to the model as CSV.
            string csvText = text.Replace('\t', ',');

            // Add creates a new table, and the last table in the model's collection is taken as
            // that new one; empty clipboard text adds nothing.
            this.Add();
            IQLookUpTableModel lutModel = this.DigitalPredistortionModel.IQLookUpTableModels.LastOrDefault();
            if (lutModel != null)
            {
                lutModel.Text = csvText;
            }
            
        }

        public void Rename()
        {
            // The renaming dialog's view model is resolved from the IoC container.
            Loader.ShowDialog(IoC.Get<RenamingViewModel>());
        }
    }
}
