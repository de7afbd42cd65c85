/*
 * Builds the waveform plot's XAML-defined content, whose control field the view model draws on.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Details.CrestFactorReduction
{
    /// <summary>
    /// Interaction logic for PlotWaveformView
    /// </summary>
    public partial class PlotWaveformView : UserControl
    {
        public PlotWaveformView()
        {
            this.InitializeComponent();
        }
    }
}
