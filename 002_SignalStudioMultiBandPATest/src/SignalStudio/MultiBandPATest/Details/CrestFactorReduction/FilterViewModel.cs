/*
 * Feeds the filter view a plot of amplitude against frequency, rebuilt from a table of frequency
 * points. Two single-axis sources, joined into one composite, carry the x and y arrays. While
 * active, the screen redraws on the table's collection changes and on the application manager's
 * value changes. Activation subscribes to both. Deactivation unsubscribes and detaches the view's
 * DataContext.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.Controls;
using SignalStudio.PATest.Details;
using System.Collections.Specialized;

namespace SignalStudio.MultiBandPATest.Details.CrestFactorReduction
{
    public class FilterViewModel : Screen
    {
        public FrequencyPointTableModel FrequencyPointTableModel { get; private set; }
        public ApplicationManager ApplicationManager { get; private set; }
        private FilterView m_view;
        private EnumerableDataSource<double> xTrace;
        private EnumerableDataSource<double> yTrace;
        private CompositeDataSource trace;

        public FilterViewModel(FrequencyPointTableModel model)
        {
            xTrace = new EnumerableDataSource<double>(new double[0]);
            yTrace = new EnumerableDataSource<double>(new double[0]);

            this.FrequencyPointTableModel = model;
            // The application manager is taken from the Caliburn IoC container, which must be
            // configured before this model is built.
            this.ApplicationManager = IoC.Get<IApplicationProvider>().ApplicationManager;
            // Each source maps its values to one axis, and the composite pairs them by position,
            // so the n-th x and the n-th y form one point.
            xTrace.SetXMapping((double y) => y);
            yTrace.SetYMapping((double y) => y);

            trace = new CompositeDataSource(xTrace, yTrace);
        }

        /// <summary>
        /// Change notifications for this property are raised by hand on activation and
        /// deactivation.
        /// </summary>
        public bool IsEnabled { get { return IsActive; } }
        protected override void OnActivate()
        {
            base.OnActivate();
            NotifyOfPropertyChange(() => IsEnabled);
            this.FrequencyPointTableModel.Items.CollectionChanged += Items_CollectionChanged;
            this.ApplicationManager.ValueChanged += new EventHandler<ValueChangedEventArgs>(ApplicationManager_ValueChanged);
            UpdateGraph();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateGraph();
            if (this.GetView() is FilterView)
            {
                    (this.GetView() as FilterView).PlotterFitToView();
            }
        }
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);

            // Re-attaching the same view hands it this model again as DataContext, which
            // OnDeactivate clears. A view that is not a FilterView is stored as null.
            if (this.m_view != null && this.m_view == view)
                this.m_view.DataContext = this;

            this.m_view = view as FilterView;
        }
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            if (this.m_view != null)
            {
                try
                {
                    // Pending row edits are cancelled before the DataContext is cleared. Any
                    // exception here is ignored, so deactivation still unsubscribes.
                    this.m_view.dataGrid.CancelAddAndEdit();
                    this.m_view.DataContext = null;
                }
                catch { }
            }
            NotifyOfPropertyChange(() => IsEnabled);
            this.FrequencyPointTableModel.Items.CollectionChanged -= Items_CollectionChanged;
            // A new delegate for the same method still removes the one added on activation,
            // because delegates compare by target and method.
            this.ApplicationManager.ValueChanged -= new EventHandler<ValueChangedEventArgs>(ApplicationManager_ValueChanged);
        }
        private void ApplicationManager_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Only changes to settings owned by a FrequencyPoint cause a redraw, and the redraw is
            // queued to the UI thread.
            if (e.Setting.Owner is FrequencyPoint)
            {
                Execute.OnUIThreadAsync(() =>
                {
                    UpdateGraph();
                });
            }
        }

        #region Graph

        public CompositeDataSource Trace { get { return trace; } }
        public bool TraceVisible { get; set; }

        public void UpdateGraph()
        {

            var length = this.FrequencyPointTableModel.Items.Count;
            double[] xData = new double[length];
            double[] yData = new double[length];

            int index = 0;

            // Points are sorted by frequency so the line runs left to right. Frequencies 3, 1, 2
            // with amplitudes a, b, c give x [1, 2, 3] and y [b, c, a]. An empty table gives two
            // empty arrays.
            foreach (FrequencyPoint mapping in this.FrequencyPointTableModel.Items.OrderBy(mapping => mapping.Frequency))
            {
                xData[index] = mapping.Frequency;
                yData[index] = mapping.Amplitude;
                ++index;
            }
            xTrace.Data = xData;
            yTrace.Data = yData;
            TraceVisible = true;
            xTrace.RaiseDataChanged();
            yTrace.RaiseDataChanged();

        }
        #endregion Graph

    }
}
