/*
 * Plots the frequency point table as an amplitude-versus-frequency curve. Two one-dimensional data
 * sources, one mapped to X and one to Y, are joined into the CompositeDataSource exposed as Trace.
 * While the screen is active it listens for table collection changes and for application setting
 * changes owned by a FrequencyPoint, and both call UpdateGraph to rebuild the arrays. Deactivation
 * cancels pending grid edits, unbinds the view and detaches both handlers.
 */
using SignalStudio.PATest.Models;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Win32;
using Caliburn.Micro;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    public class FilterViewModel : Screen
    {
        /// <summary>
        /// Last view attached; OnDeactivate uses it to cancel grid edits and clear its DataContext.
        /// </summary>
        FilterView m_view = null;
        public FrequencyPointTableModel FrequencyPointTableModel { get; private set; }
        public ApplicationManager ApplicationManager { get; private set; }

        /// <summary>
        /// Holds the frequencies; starts as an empty array so the plotter has a valid source before
        /// the first UpdateGraph.
        /// </summary>
        EnumerableDataSource<double> xTrace = new EnumerableDataSource<double>(new double[0]);
        EnumerableDataSource<double> yTrace = new EnumerableDataSource<double>(new double[0]);
        CompositeDataSource trace;

        public FilterViewModel(FrequencyPointTableModel model)
        {
            this.FrequencyPointTableModel = model;
            this.ApplicationManager = IoC.Get<IApplicationProvider>().ApplicationManager;

#pragma warning disable 612,618
            // Warnings 612 and 618 are obsolete-member warnings; each source feeds one coordinate
            // with an identity mapping.
            xTrace.SetXMapping(y => y);
            yTrace.SetYMapping(y => y);
#pragma warning restore 612,618

            // The composite pairs the two sources point by point, so both arrays must have equal
            // length, which UpdateGraph keeps by sizing both from one count.
            trace = new CompositeDataSource(xTrace, yTrace);
        }

        #region Element Lifetime

        /// <summary>
        /// Computed from IsActive, so OnActivate and OnDeactivate raise its change notification by
        /// hand.
        /// </summary>
        public bool IsEnabled
        {
            get { return IsActive; }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            this.NotifyOfPropertyChange(() => this.IsEnabled);

            // Subscribed only while active and removed in OnDeactivate, so an inactive screen does
            // not redraw.
            this.FrequencyPointTableModel.Items.CollectionChanged += Items_CollectionChanged;
            this.ApplicationManager.ValueChanged += ApplicationManager_ValueChanged;

            // Redraw at once, because the table may have changed while the screen was inactive.
            this.UpdateGraph();
        }

        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateGraph();

            if (this.GetView() is FilterView)
            {
                (this.GetView() as FilterView).PlotterFitToView();
            }
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            
            // Reattaching the same view restores the DataContext that OnDeactivate set to null.
            if (m_view != null && m_view == view)
            {
                m_view.DataContext = this;
            }

            m_view = view as FilterView;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            if (m_view != null)
            {
                try
                {
                    // Any pending add or edit row is cancelled before unbinding; exceptions are
                    // swallowed so the handlers below are still detached.
                    DataGridExtensions.CancelAddAndEdit(m_view.dataGrid);  
                    m_view.DataContext = null;
                }
                catch { }
            }

            this.NotifyOfPropertyChange(() => this.IsEnabled);

            this.FrequencyPointTableModel.Items.CollectionChanged -= Items_CollectionChanged;
            this.ApplicationManager.ValueChanged -= ApplicationManager_ValueChanged;
        }

        void ApplicationManager_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Only settings owned by a FrequencyPoint change the plotted curve; the redraw is
            // posted to the UI thread.
            if (e.Setting.Owner is FrequencyPoint)
            {
                Execute.OnUIThreadAsync(() => this.UpdateGraph());
            }
        }

        #endregion Element Lifetime

        public CompositeDataSource Trace
        {
            get { return this.trace; }
        }

        public bool TraceVisible { get; set; }

        #region public void UpdateGraph()

        /// <summary>
        /// Points are sorted by frequency so the line runs left to right, e.g. rows (3e9, -10) and
        /// (1e9, -5) give x {1e9, 3e9} and y {-5, -10}.
        /// </summary>
        public void UpdateGraph()
        {
            int count = FrequencyPointTableModel.Items.Count;

            double[] xPoints = new double[count];
            double[] yPoints = new double[count];

            int i = 0;

            // The typed range variable casts each item, so a non-FrequencyPoint item throws
            // InvalidCastException.
            var mappings = from FrequencyPoint mapping in this.FrequencyPointTableModel.Items
                           orderby mapping.Frequency
                           select mapping;

            foreach (var mapping in mappings)
            {
                xPoints[i] = mapping.Frequency ;
                yPoints[i] = mapping.Amplitude;
                i = i + 1;
            }

            this.xTrace.Data = xPoints;
            this.yTrace.Data = yPoints;

            this.TraceVisible = true;

            // The arrays are replaced rather than changed in place, so both sources must raise
            // DataChanged for the plotter to re-read them.
            this.xTrace.RaiseDataChanged();
            this.yTrace.RaiseDataChanged();
        }

        #endregion
    }
}
