/*
 * Code-behind for an AM-AM chart that, once loaded with an AmAmViewModel as its DataContext, adds
 * the "w/o DPD" and "with DPD" line graphs to plotterAMAM, binds their visibility to view-model
 * flags and styles the two marker graphs with the view model's colours. UserControl_Loaded and
 * Close share the closed and loaded flags under syncObject, so either can run first. A Close
 * before Loaded stops the graphs being built, and a Close after Loaded removes them and drops
 * their data sources. Button handlers pass export and coefficient-display requests to the view
 * model. The static BuildPolys writes a coefficient array into a TextBlock as a polynomial, and
 * AmPmView uses it as well.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Globalization;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for AmAmView.xaml
    /// </summary>
    public partial class AmAmView
    {
        /// <summary>
        /// Created in UserControl_Loaded and kept so Close can remove them from the plotter and
        /// clear their data sources; they stay null until then.
        /// </summary>
        LineGraph NoneLine;
        LineGraph FinalLine;

        /// <summary>
        /// Both flags are read and written only inside lock(syncObject); closed stops a later
        /// Loaded from building graphs, and loaded tells Close whether there is anything to tear
        /// down.
        /// </summary>
        bool closed = false;
        bool loaded = false;
        private Object syncObject = new Object();

        public AmAmView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without an AmAmViewModel nothing is built and loaded stays false, so a later Close
            // returns early as well.
            AmAmViewModel vm = this.DataContext as AmAmViewModel;
            if (vm == null)
                return;

            lock (syncObject)
            {
                loaded = true;
                if (closed)
                    return;

                // The lines draw whatever the view model's curve data sources hold; red and green
                // colour the lines only, while the markers below take the view model's own
                // colours.
                NoneLine = plotterAMAM.AddLineGraph(vm.Curve_NoneDpd, System.Windows.Media.Brushes.Red.Color, 1, "w/o DPD");
                FinalLine = plotterAMAM.AddLineGraph(vm.Curve_FinalDpd, System.Windows.Media.Brushes.Green.Color, 1, "with DPD");

                // Use simple binding to control the visibility of lines
                var noneDpdVisibilityBinding = new Binding
                {
                    Source = vm,
                    Path = new PropertyPath("Curve_NoneDpdVisible"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Converter = new BooleanToVisibilityConverter()
                };
                // Visibility follows Curve_NoneDpdVisible through BooleanToVisibilityConverter, so
                // false maps to Collapsed and the line is hidden without being removed from the
                // plotter.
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
                
                // Each marker is a 2-unit circle whose fill and 0.5-wide outline use the same
                // view-model brush, so the points match the colour assigned to that curve.
                var nonePen = new Pen(vm.NoneDpdColor, 0.5);
                var noneMarker = new CirclePointMarker { Size = 2.0, Fill = vm.NoneDpdColor, Pen = nonePen };
                NoneMarkerGraph.Marker = noneMarker;

                var finalPen = new Pen(vm.FinalDpdColor, 0.5);
                var finalMarker = new CirclePointMarker { Size = 2.0, Fill = vm.FinalDpdColor, Pen = finalPen };
                FinalMarkerGraph.Marker = finalMarker;

                // The legend is both hidden and removed from the plotter's children, so the curve
                // names given above never appear on the chart.
                plotterAMAM.LegendVisible = false;
                plotterAMAM.Children.Remove(plotterAMAM.Legend);

                // The fit runs after both lines are added so the visible area covers their data;
                // only after that are the axes marked static.
                plotterAMAM.FitToView();

                var h = plotterAMAM.HorizontalAxis as HorizontalAxis;
                if (h != null)
                    h.AxisControl.IsStaticAxis = true;
                var v = plotterAMAM.VerticalAxis as VerticalAxis;
                if (v != null)
                    v.AxisControl.IsStaticAxis = true;
            }
        }

        public void PlotterFitToView()
        {
            AmAmViewModel vm = this.DataContext as AmAmViewModel;
            if (vm == null)
                plotterAMAM.FitToView();

            plotterAMAM.FitToView();
        }

        /// <summary>
        /// Sets closed and, only if Loaded already built the graphs, removes both marker graphs and
        /// both lines from plotterAMAM and nulls them, clearing each line's DataSource so it no
        /// longer refers to the view model's curve.
        /// </summary>
        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                if (!loaded)
                    return;

                plotterAMAM.Children.Remove(NoneMarkerGraph);
                NoneMarkerGraph = null;

                plotterAMAM.Children.Remove(FinalMarkerGraph);
                FinalMarkerGraph = null;

                plotterAMAM.Children.Remove(NoneLine);
                NoneLine.DataSource = null;
                NoneLine = null;

                plotterAMAM.Children.Remove(FinalLine);
                FinalLine.DataSource = null;
                FinalLine = null;
            }
        }

        private void NormalizedCkBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateAmAmPlot(true);
        }

        private void NormalizedCkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateAmAmPlot(false);
        }

        private void UpdateAmAmPlot(bool isNorminazed)
        {
        }

        private void NormalizedCkBox_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            // Export is left entirely to the view model; without one the click does nothing.
            AmAmViewModel vm = this.DataContext as AmAmViewModel;
            if (vm == null)
                return;

            vm.ExportTrace();
        }

        private void ShowBtn_Click(object sender, RoutedEventArgs e)
        {
            AmAmViewModel vm = this.DataContext as AmAmViewModel;
            if (vm == null)
                return;

            // Each click flips CoefficientsVisible, and UpdateGuiInfo is called only after the
            // flag has changed.
            vm.CoefficientsVisible = !vm.CoefficientsVisible;
            vm.UpdateGuiInfo("", true);
        }

        /// <summary>
        /// WO output goes to WoAMOrder and WI output to WiAMOrder, both through the same static
        /// formatter.
        /// </summary>
        public void BuildPolysForWO(double[] polys)
        {
            BuildPolys(polys, WoAMOrder);
        }

        public void BuildPolysForWI(double[] polys)
        {
            BuildPolys(polys, WiAMOrder);
        }

        /// <summary>
        /// polys[i] is the coefficient of x to the power i, written highest power first as
        /// three-decimal runs; the leading term has no sign, later non-negative terms get "+", and
        /// negative ones keep their own "-". Example: {0.5, -1.25, 2} gives "2.000", "x",
        /// superscript "2", then "-1.250", "x", then "+0.500", reading 2.000x²-1.250x+0.500. An
        /// empty array leaves the TextBlock empty.
        /// </summary>
        public static void BuildPolys(double[] polys, TextBlock tb)
        {
            // Clearing first makes repeated calls replace the previous polynomial instead of
            // appending to it.
            tb.Inlines.Clear();

            double data = 0;
            for (int i = (polys.Length - 1); i >= 0; i--)
            {
                data = polys[i];

                string sign = data >= 0 ? "+" : string.Empty;
                string dataStr = data.ToString("0.000");
                var dataDouble = double.Parse(dataStr, CultureInfo.InvariantCulture);
                // A coefficient that rounds to zero at three decimals is given a "+" prefix even
                // when its raw value was slightly negative.
                if (dataDouble == 0)
                {
                    sign = "+";
                }

                if (i == (polys.Length - 1))
                    sign = string.Empty;

                Run run = new Run(string.Format("{0}{1}", sign, dataStr));
                tb.Inlines.Add(run);

                // "x" follows every coefficient except the constant; an exponent is added only
                // from x² up, as a bold 6-point run aligned to the text top so it reads as a
                // superscript.
                if (i > 0)
                    tb.Inlines.Add(new Run("x"));

                if (i > 1)
                {
                    Run runr = new Run(i.ToString());
                    runr.FontSize = 6;
                    runr.BaselineAlignment = BaselineAlignment.TextTop;

                    tb.Inlines.Add(new Bold(runr));
                }
            }
        }
    }
}
