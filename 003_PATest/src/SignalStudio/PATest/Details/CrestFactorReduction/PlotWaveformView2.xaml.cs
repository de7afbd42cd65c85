/*
 * Code-behind for a second waveform plot layout; its constructor only loads the XAML, so all of
 * its content and bindings come from that markup.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SignalStudio.PATest.Models;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    /// <summary>
    /// PlotWaveformView2.xaml の相互作用ロジック
    /// </summary>
    public partial class PlotWaveformView2 : UserControl
    {
        public PlotWaveformView2()
        {
            InitializeComponent();
        }
    }
}
