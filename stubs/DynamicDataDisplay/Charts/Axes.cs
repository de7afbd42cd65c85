// Stand-in for DynamicDataDisplay's axes: plain WPF controls holding their axis control's settings.
using System.Windows.Controls;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    /// <summary>
    /// An axis of a chart plotter.
    /// </summary>
    public abstract class GeneralAxis : ContentControl, IPlotterElement
    {
        public ChartPlotter Plotter { get; private set; }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
            this.Plotter = plotter;
        }

        public void OnPlotterDetaching(ChartPlotter plotter)
        {
            this.Plotter = null;
        }
    }

    /// <summary>
    /// The control that draws the ticks and labels of an axis.
    /// </summary>
    public class AxisControl : Control
    {
        /// <summary>
        /// Gets or sets a value indicating whether the axis keeps its ticks when the viewport moves.
        /// </summary>
        public bool IsStaticAxis { get; set; }
    }

    /// <summary>
    /// An axis of double values.
    /// </summary>
    public abstract class NumericAxis : GeneralAxis
    {
        protected NumericAxis()
        {
            this.AxisControl = new AxisControl();
            this.Content = this.AxisControl;
        }

        public AxisControl AxisControl { get; private set; }
    }

    /// <summary>
    /// The horizontal axis of a chart plotter.
    /// </summary>
    public class HorizontalAxis : NumericAxis
    {
    }

    /// <summary>
    /// The vertical axis of a chart plotter.
    /// </summary>
    public class VerticalAxis : NumericAxis
    {
    }
}
