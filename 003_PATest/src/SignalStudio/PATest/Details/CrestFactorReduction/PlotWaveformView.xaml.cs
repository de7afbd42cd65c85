/*
 * Code-behind for the CFR waveform plot that only loads its XAML; PlotWaveformViewModel reaches
 * its control, FormHost and FormHostParent elements.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    /// <summary>
    /// Interaction logic for PlotWaveformView.xaml
    /// </summary>
    public partial class PlotWaveformView : UserControl
    {
        public PlotWaveformView()
        {
            InitializeComponent();
        }
    }
}
