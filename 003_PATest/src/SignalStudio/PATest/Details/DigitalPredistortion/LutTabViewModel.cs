/*
 * Presents one IQ lookup table as a tab screen. While the tab is active, it listens for
 * application setting changes so it can refresh the tab header. On activation it points the parent
 * predistortion model's selected table index at this table. It also lets the user copy the AM/AM
 * or AM/PM rows to the clipboard as tab-separated text. Deactivation unsubscribes from the manager
 * and clears the view's data context, and the next attach of that same view restores it.
 */
namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    #region Using Directives

    using System;

    using Caliburn.Micro;

    using SignalStudio.PATest.Models;

    using Screen = Caliburn.Micro.Screen;

    #endregion

    public class LutTabViewModel : Screen
    {
        #region Constants and Fields

        /// <summary>
        /// Set on each activation from the model's ancestor chain and kept so OnDeactivate can
        /// remove the same ValueChanged handler.
        /// </summary>
        private ApplicationManager mgr;

        /// <summary>
        /// Last attached view; it is null until a LutTabView is attached, and attaching any other
        /// view type also leaves it null.
        /// </summary>
        private LutTabView m_view;

        #endregion

        #region Public Properties

        public IQLookUpTableModel IQLookUpTableModel { get; private set; }

        #endregion

        #region Constructors and Destructors

        public LutTabViewModel(IQLookUpTableModel model)
        {
            this.IQLookUpTableModel = model;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Follows the screen's IsActive state; OnActivate and OnDeactivate raise its change
        /// notification so bindings to it refresh.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this.IsActive;
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Requires an ApplicationManager ancestor; a null result would fail on the
            // subscription that follows.
            this.mgr = this.IQLookUpTableModel.Ancestor<ApplicationManager>();
            this.mgr.ValueChanged += this.mgr_ValueChanged;
            this.NotifyOfPropertyChange(() => IsEnabled);

            var parent = this.IQLookUpTableModel.Ancestor<DigitalPredistortionModel>();
            if (parent != null)
            {
                // If this table is not in the parent's list, IndexOf gives -1 and that becomes the
                // selected index.
                int index = parent.IQLookUpTableModels.IndexOf(this.IQLookUpTableModel);
                if (index != parent.SelectedLutIndex)
                {
                    parent.SelectedLutIndex = index;
                }
            }
        }

        private void mgr_ValueChanged(object sender, SignalStudio.ValueChangedEventArgs e)
        {
            // Only a change to the setting named LutType refreshes the header, and only while a
            // view is attached.
            if (e.Setting.Name == "LutType" && this.m_view != null)
            {
                this.m_view.UpdateHeader();
            }
        }
        
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // OnDeactivate sets the view's DataContext to null, so when the same view is attached
            // again its context is restored here.
            if (this.m_view != null && this.m_view == view)
            {
                this.m_view.DataContext = this;
            }
            this.m_view = view as LutTabView;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            if (this.mgr != null)
            {
                this.mgr.ValueChanged -= this.mgr_ValueChanged;
            }
            
            if (this.m_view != null)
            {
                // Pending row edits in both grids are cancelled before the context is cleared, and
                // any exception from this teardown is ignored.
                try
                {
                    this.m_view.dataGridam.CancelAddAndEdit();
                    this.m_view.dataGridpm.CancelAddAndEdit();
                    this.m_view.DataContext = null;
                }
                catch { }
            }

            // IsActive is now false, so bindings to IsEnabled see the tab as disabled.
            this.NotifyOfPropertyChange(() => IsEnabled);
        }

        public void CopyAmAm()
        {
            ModelCollection<AmamMapping> col = this.IQLookUpTableModel.AmAm;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < col.Count; i++)
            {
                // Each row becomes AMIn, a tab, AMOut, a tab and a newline, formatted with the
                // current culture; an empty table yields an empty string.
                sb.AppendFormat("{0}\t{1}\t", col[i].AMIn, col[i].AMOut);
                sb.Append("\n");
            }

            string s = sb.ToString();

            // SetText is called five times whatever the outcome, and any exception from each call
            // is swallowed, so a clipboard failure is never reported.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    System.Windows.Clipboard.SetText(s);
                }
                catch
                {
                }
            }
        }

        public void CopyAmPm()
        {
            // Same row layout as CopyAmAm, with PMOut as the second column.
            ModelCollection<AmpmMapping> col = this.IQLookUpTableModel.AmPm;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < col.Count; i++)
            {
                sb.AppendFormat("{0}\t{1}\t", col[i].AMIn, col[i].PMOut);
                sb.Append("\n");
            }

            string s = sb.ToString();

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    System.Windows.Clipboard.SetText(s);
                }
                catch
                {
                }
            }
        }
        #endregion
    }
}
