/*
 * Code-behind for an AM-PM chart built the same way as AmAmView, but on plotterAMPM with an
 * AmPmViewModel. Loaded adds the two DPD line graphs, binds their visibility to the view model and
 * styles the marker graphs, and Close tears them down. The closed and loaded flags are guarded by
 * syncObject, so the two methods can run in either order. Export and coefficient buttons defer to
 * the view model. Polynomial text goes through AmAmView.BuildPolys into the WoAMOrder and
 * WiAMOrder blocks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Microsoft.Research.DynamicDataDisplay.Charts;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for AmPmView.xaml
    /// </summary>
    public partial class AmPmView
    {
        /// <summary>
        /// Held between Loaded and Close so Close can remove them and clear their data sources;
        /// null until Loaded builds them.
        /// </summary>
        LineGraph NoneLine;
        LineGraph FinalLine;

        /// <summary>
        /// Read and written only under syncObject; closed blocks a later Loaded from building
        /// graphs, and loaded tells Close whether anything exists to remove.
        /// </summary>
        bool closed = false;
        bool loaded = false;
        private Object syncObject = new Object();

        public AmPmView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With no AmPmViewModel the method returns before taking the lock, leaving loaded
            // false, so Close does nothing either.
            AmPmViewModel vm = this.DataContext as AmPmViewModel;
            if (vm == null)
                return;

            lock (syncObject)
            {
                loaded = true;
                if (closed)
                    return;

                // Red and green set the line colours; the markers below use NoneDpdColor and
                // FinalDpdColor from the view model instead.
                NoneLine = plotterAMPM.AddLineGraph(vm.Curve_NoneDpd, System.Windows.Media.Brushes.Red.Color, 1, "w/o DPD");
                FinalLine = plotterAMPM.AddLineGraph(vm.Curve_FinalDpd, System.Windows.Media.Brushes.Green.Color, 1, "with DPD");

                // Use simple binding to control line's visibility
                var noneDpdVisibilityBinding = new Binding
                {
                    Source = vm,
                    Path = new PropertyPath("Curve_NoneDpdVisible"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Converter = new BooleanToVisibilityConverter()
                };
                // The converter maps the view model's bool to Visible or Collapsed, so hiding a
                // curve keeps it in the plotter.
                BindingOperations.SetBinding(NoneLine, UIElement.VisibilityProperty, noneDpdVisibilityBinding);

                var finalDpdVisibilityBinding = new Binding
                {
                    Source = vm,
                    Path = new PropertyPath("Curve_FinalDpdVisible"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Converter = new BooleanToVisibilityConverter()
                };
                BindingOperations.SetBinding(FinalLine, UIElement.VisibilityProperty, finalDpdVisibilityBinding);

                // Markers are 2-unit circles whose fill and 0.5-wide outline share that curve's
                // view-model brush.
                var nonePen = new Pen(vm.NoneDpdColor, 0.5);
                var noneMarker = new CirclePointMarker { Size = 2.0, Fill = vm.NoneDpdColor, Pen = nonePen };
                NoneMarkerGraph.Marker = noneMarker;

                var finalPen = new Pen(vm.FinalDpdColor, 0.5);
                var finalMarker = new CirclePointMarker { Size = 2.0, Fill = vm.FinalDpdColor, Pen = finalPen };
                FinalMarkerGraph.Marker = finalMarker;

                // Hiding and removing the legend keeps the "w/o DPD" and "with DPD" names off the
                // chart.
                plotterAMPM.LegendVisible = false;
                plotterAMPM.Children.Remove(plotterAMPM.Legend);

                // Fitting after both lines exist sizes the view to their data before the axes are
                // made static.
                plotterAMPM.FitToView();

                var h = plotterAMPM.HorizontalAxis as HorizontalAxis;
                if (h != null)
                    h.AxisControl.IsStaticAxis = true;
                var v = plotterAMPM.VerticalAxis as VerticalAxis;
                if (v != null)
                    v.AxisControl.IsStaticAxis = true;
            }
        }

        /// <summary>
        /// Unlike the AM-AM view, this fits without checking for a view model.
        /// </summary>
        public void PlotterFitToView()
        {
            plotterAMPM.FitToView();
        }

        /// <summary>
        /// Always sets closed, but removes and nulls the marker graphs and lines only if Loaded
        /// already built them.
        /// </summary>
        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                if (!loaded)
                    return;

                plotterAMPM.Children.Remove(NoneMarkerGraph);
                NoneMarkerGraph = null;

                plotterAMPM.Children.Remove(FinalMarkerGraph);
                FinalMarkerGraph = null;

                plotterAMPM.Children.Remove(NoneLine);
                NoneLine.DataSource = null;
                NoneLine = null;

                plotterAMPM.Children.Remove(FinalLine);
                FinalLine.DataSource = null;
                FinalLine = null;
            }
        }

        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored without an AmPmViewModel.
            AmPmViewModel vm = this.DataContext as AmPmViewModel;
            if (vm == null)
                return;

            vm.ExportTrace();
        }

        private void ShowBtn_Click(object sender, RoutedEventArgs e)
        {
            AmPmViewModel vm = this.DataContext as AmPmViewModel;
            if (vm == null)
                return;

            // Flips CoefficientsVisible, then calls UpdateGuiInfo after the flag has changed.
            vm.CoefficientsVisible = !vm.CoefficientsVisible;
            vm.UpdateGuiInfo("", true);
        }

        /// <summary>
        /// Reuses the static AmAmView formatter, so both views render coefficients the same way.
        /// </summary>
        public void BuildPolysForWO(double[] polys)
        {
            AmAmView.BuildPolys(polys, WoAMOrder);
        }

        public void BuildPolysForWI(double[] polys)
        {
            AmAmView.BuildPolys(polys, WiAMOrder);
        }
    }
}
