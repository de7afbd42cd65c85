/*
 * Drives one shaping tab, turning its RF-to-ET mappings into plot data and keeping the model's
 * selected index in step with the active tab. The x and y data sources are created once and
 * combined into Trace, which the view binds to. Each redraw replaces their arrays and raises
 * DataChanged. Redraws happen on activation, when the shaping's items change, and when a
 * VoltageMapping setting changes. Subscriptions are added on activate and removed on deactivate,
 * so only the active tab updates.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using SignalStudio.Controls;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    public class TabViewModel : Screen
    {
        private TabView m_view;
        /// <summary>
        /// Both sources start with empty arrays, so Trace can be bound before the first
        /// UpdateGraph.
        /// </summary>
        private EnumerableDataSource<double> xTrace = new EnumerableDataSource<double>(new double[0]);
        private EnumerableDataSource<double> yTrace = new EnumerableDataSource<double>(new double[0]);
        private CompositeDataSource trace;

        public ShapingModel ShapingModel { get; private set; }
        public ApplicationManager ApplicationManager { get; private set; }

        public TabViewModel(ShapingModel model)
        {
            this.ShapingModel = model;
            this.ApplicationManager = IoC.Get<IApplicationProvider>().ApplicationManager;

            this.xTrace.SetXMapping(x => x);
            this.yTrace.SetYMapping(y => y);

            this.trace = new CompositeDataSource(
                this.xTrace,
                this.yTrace);
        }

        /// <summary>
        /// Mirrors IsActive. It is notified on activation and deactivation so bindings re-read it.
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
            this.NotifyOfPropertyChange(() => this.IsEnabled);

            // Writes this tab's position into the model only when it differs, which avoids a
            // needless property change. Without an EnvelopeTrackingModel ancestor, the step is
            // skipped.
            var model = this.ShapingModel.Ancestor<EnvelopeTrackingModel>();
            if (model != null)
            {
                var index = model.Shapings.IndexOf(this.ShapingModel);
                if (model.SelectedShapingIndex != index)
                {
                    model.SelectedShapingIndex = index;
                }
            }

            this.ShapingModel.Items.CollectionChanged += this.Items_CollectionChanged;
            this.ApplicationManager.ValueChanged += this.ApplicationManager_ValueChanged;
            this.UpdateGraph();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateGraph();

            var view = this.GetView() as TabView;
            if (view != null)
            {
                view.PlotterFitToView();
            }
        }

        /// <summary>
        /// OnDeactivate clears the view's DataContext, so reattaching the same view sets it back to
        /// this view model.
        /// </summary>
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);

            if (this.m_view != null && this.m_view == view)
            {
                this.m_view.DataContext = this;
            }

            this.m_view = view as TabView;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            if (this.m_view != null)
            {
                try
                {
                    // Pending grid edits are cancelled before the DataContext is cleared. Any
                    // exception from either step is ignored.
                    this.m_view.dataGrid.CancelAddAndEdit();
                    this.m_view.DataContext = null;
                }
                catch
                {
                }
            }

            this.NotifyOfPropertyChange(() => this.IsEnabled);
            this.ShapingModel.Items.CollectionChanged -= this.Items_CollectionChanged;
            this.ApplicationManager.ValueChanged -= this.ApplicationManager_ValueChanged;
        }

        /// <summary>
        /// Only changes to settings owned by a VoltageMapping redraw the graph. The redraw is
        /// queued on the UI thread because it touches data the plot is bound to.
        /// </summary>
        private void ApplicationManager_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (e.Setting.Owner is VoltageMapping)
            {
                Execute.OnUIThreadAsync(() =>
                {
                    this.UpdateGraph();
                });
            }
        }

        public CompositeDataSource Trace
        {
            get { return this.trace; }
        }

        public bool TraceVisible { get; set; }

        /// <summary>
        /// Sorts the items by RF, ascending, so the line runs left to right. For example, items (RF
        /// 3, ET 1) and (RF 1, ET 2) give x = [1, 3] and y = [2, 1]. TraceVisible is set without a
        /// change notification.
        /// </summary>
        private void UpdateGraph()
        {
            var count = this.ShapingModel.Items.Count;
            var xData = new double[count];
            var yData = new double[count];

            var index = 0;
            foreach (var item in this.ShapingModel.Items.OrderBy(mapping => mapping.RF))
            {
                xData[index] = item.RF;
                yData[index] = item.ET;
                index++;
            }

            this.xTrace.Data = xData;
            this.yTrace.Data = yData;

            this.TraceVisible = true;

            this.xTrace.RaiseDataChanged();
            this.yTrace.RaiseDataChanged();
        }
    }
}
