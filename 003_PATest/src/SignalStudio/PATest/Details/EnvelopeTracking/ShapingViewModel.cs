/*
 * Presents each envelope-tracking shaping as a tab and runs the toolbar actions that edit the
 * shaping list. While this conductor is active, it listens to the model's Shapings collection and
 * rebuilds every TabViewModel when that collection changes. It also listens to the selected-index
 * setting and switches tabs to match it. Add, Paste, Remove, Open and Save change the model first.
 * When a command then picks a tab, it relies on the rebuilt Items list lining up one-to-one with
 * Shapings, so the last tab is the newest shaping. Copy and Paste move a shaping's table through
 * the clipboard as tab-separated text.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Controls;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    public class ShapingViewModel : Conductor<IScreen>.Collection.OneActive
    {
        /// <summary>
        /// Only Add ever changes this, setting it to true; nothing shown here resets it.
        /// </summary>
        private bool debugEnabled = false;

        public bool DebugEnabled
        {
            get { return this.debugEnabled; }
        }

        public EnvelopeTrackingModel EnvelopeTrackingModel { get; private set; }
        public PATestApplication PATestApplication { get; set; }

        public ShapingViewModel(PATestApplication app)
        {
            this.PATestApplication = app;
            this.EnvelopeTrackingModel = app.EnvelopeTrackingModel;
        }

        /// <summary>
        /// The tabs are built before the handlers are attached. Unsubscribing on deactivate stops a
        /// hidden view model from rebuilding tabs.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            this.UpdateViewModel();
            this.EnvelopeTrackingModel.Shapings.CollectionChanged += this.Shapings_CollectionChanged;
            this.EnvelopeTrackingModel.SelectedShapingIndexSetting.PropertyChanged += this.SelectedShapingIndexSetting_PropertyChanged;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            this.EnvelopeTrackingModel.Shapings.CollectionChanged -= this.Shapings_CollectionChanged;
            this.EnvelopeTrackingModel.SelectedShapingIndexSetting.PropertyChanged -= this.SelectedShapingIndexSetting_PropertyChanged;
        }

        private void Shapings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateViewModel();
        }

        private void SelectedShapingIndexSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The model's index is passed through Clip before it is used to index Items.
            this.ActivateItem(this.Items[this.EnvelopeTrackingModel.SelectedShapingIndex.Clip(0, this.Items.Count, 0)]);
        }

        /// <summary>
        /// Discards all tabs and creates a new TabViewModel for each shaping in order, so tab N
        /// always shows shaping N. A tab is activated only if none is active yet. The stored index
        /// is clamped to the valid range, so with 3 tabs an index of 5 becomes 2 and -1 becomes 0.
        /// </summary>
        private void UpdateViewModel()
        {
            this.Items.Clear();
            this.Items.AddRange(this.EnvelopeTrackingModel.Shapings.Select(x => new TabViewModel(x) { DisplayName = x.Name }));
            if (this.Items.Count > 0 && this.ActiveItem == null)
            {
                int index = this.EnvelopeTrackingModel.SelectedShapingIndex;
                if (index < 0)
                {
                    index = 0;
                }

                if (index >= this.Items.Count)
                {
                    index = this.Items.Count - 1;
                }

                this.ActivateItem(this.Items[index]);
            }
        }

        /// <summary>
        /// Holding left Ctrl turns on debug mode and opens the generation dialog instead of adding
        /// a shaping. Otherwise a Table shaping is added, and its tab, expected last after the
        /// rebuild, is activated.
        /// </summary>
        public void Add()
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                this.debugEnabled = true;
                this.NotifyOfPropertyChange(() => this.DebugEnabled);
                this.Generate();
                return;
            }

            this.EnvelopeTrackingModel.AddShaping(ShapingType.Table);
            if (this.Items.Count == 0)
            {
                return;
            }

            var last = this.Items[this.Items.Count - 1];
            this.ActivateItem(last);
        }

        public void Generate()
        {
            Framework.Results.Loader.ShowDialog(IoC.Get<ShapingGenerationViewModel>());
        }

        /// <summary>
        /// RemoveShaping takes no argument, so the model decides which shaping goes. The active tab
        /// is deactivated without closing, and only when the model reports a removal.
        /// </summary>
        public void Remove()
        {
            var tab = this.ActiveItem as TabViewModel;
            if (tab == null)
            {
                return;
            }

            var removed = this.EnvelopeTrackingModel.RemoveShaping();
            if (removed)
            {
                this.DeactivateItem(tab, false);
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool; null or false means the user cancelled, and the
        /// model is not touched.
        /// </summary>
        public void Open()
        {
            var ofd = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
            var result = ofd.ShowDialog();
            if (result != null && result.Value)
            {
                this.EnvelopeTrackingModel.OpenShaping(ofd.FileName);
            }
        }

        public void Save()
        {
            var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv" };
            var result = sfd.ShowDialog();
            if (result != null && result.Value)
            {
                this.EnvelopeTrackingModel.SaveShaping(sfd.FileName);
            }
        }

        public void Apply()
        {
            this.EnvelopeTrackingModel.Apply();
        }

        /// <summary>
        /// The selected shaping's items become CSV, with commas swapped for tabs so the text pastes
        /// as columns. Nothing happens when no shaping is selected.
        /// </summary>
        public void Copy()
        {
            var shapings = this.EnvelopeTrackingModel.GetSelectedShapingModel();
            if (shapings == null)
            {
                return;
            }

            var text = shapings.Items.ToCsv().Replace(',', '\t');

            // SetText is attempted five times and every exception is swallowed, so a clipboard
            // failure never reaches the user.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tabs are turned back into commas before parsing, reversing Copy. A new shaping is
        /// created only if at least two mappings parse. The new tab is activated, and the full CSV
        /// text is then assigned to the last shaping's Text.
        /// </summary>
        public void Paste()
        {
            var text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var csvText = text.Replace('\t', ',');
            var mappings = ShapingModel.Parse(csvText);

            if (mappings.Length >= 2)
            {
                this.EnvelopeTrackingModel.AddShaping(ShapingType.Table);
                if (this.Items.Count > 0)
                {
                    this.ActivateItem(this.Items[this.Items.Count - 1]);
                }

                var shaping = this.EnvelopeTrackingModel.Shapings.LastOrDefault();
                if (shaping != null)
                {
                    shaping.Text = csvText;
                }
            }
        }

        public void Rename()
        {
            Framework.Results.Loader.ShowDialog(IoC.Get<RenamingViewModel>());
        }
    }
}
