/*
 * Draws the ACP spectrum without and with DPD on plotterACP, as a red and a green line, once the
 * AcpSpectrumViewModel is the DataContext. Each line is shown or hidden by a view model flag.
 * Loaded and Close share a lock and the loaded and closed flags, so the lines are added at most
 * once, never after Close, and removed only if they were added. Close also drops the lines' data
 * sources and clears the fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Microsoft.Research.DynamicDataDisplay;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for AcpSpectrumView.xaml
    /// </summary>
    public partial class AcpSpectrumView
    {
        LineGraph NoneLine;
        LineGraph FinalLine;

        bool closed = false;
        bool loaded = false;
        private Object syncObject = new Object();

        public AcpSpectrumView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AcpSpectrumViewModel vm = this.DataContext as AcpSpectrumViewModel;
            // Without the view model nothing is drawn and loaded stays false, so a later Loaded
            // with a DataContext can still draw.
            if (vm == null)
                return;

            lock (syncObject)
            {
                // Loaded can be raised again when the control is re-attached, and this flag keeps
                // a second pair of lines off the plotter.
                if (loaded || closed)
                    return;
                loaded = true;

                NoneLine = plotterACP.AddLineGraph(vm.NoneDpdTrace, System.Windows.Media.Brushes.Red.Color, 1, "w/o DPD");
                FinalLine = plotterACP.AddLineGraph(vm.FinalDpdTrace, System.Windows.Media.Brushes.Green.Color, 1, "with DPD");

                // Visibility follows NoneDpdVisible one way: true shows the line and false
                // collapses it.
                BindingOperations.SetBinding(NoneLine, UIElement.VisibilityProperty, new Binding
                {
                    Source = vm,
                    Path = new PropertyPath("NoneDpdVisible"),
                    Mode = BindingMode.OneWay,
                    Converter = new BooleanToVisibilityConverter()
                });
                BindingOperations.SetBinding(FinalLine, UIElement.VisibilityProperty, new Binding
                {
                    Source = vm,
                    Path = new PropertyPath("FinalDpdVisible"),
                    Mode = BindingMode.OneWay,
                    Converter = new BooleanToVisibilityConverter()
                });

                plotterACP.FitToView();
            }
        }

        public void PlotterFitToView()
        {
            plotterACP.FitToView();
        }

        /// <summary>
        /// Shows the result table under the spectrum only when the spectrum is the single chart.
        /// </summary>
        public void AutoLayout(bool isSingle)
        {
            ResultPanel.Visibility = isSingle ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Close()
        {
            lock (syncObject)
            {
                closed = true;
                // Before Loaded the line fields are still null, so there is nothing to remove.
                // Closed is already set, so a later Loaded draws nothing.
                if (!loaded)
                    return;

                plotterACP.Children.Remove(NoneLine);
                NoneLine.DataSource = null;
                NoneLine = null;

                plotterACP.Children.Remove(FinalLine);
                FinalLine.DataSource = null;
                FinalLine = null;
            }
        }
    }
}
