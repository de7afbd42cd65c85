/*
 * Code-behind for OffsetTitleControlWoDPD; the constructor loads the XAML-defined content with
 * InitializeComponent, and the class adds no further logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Measurement.EVM;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for OffsetTitleControlWoDPD.xaml
    /// </summary>
    public partial class OffsetTitleControlWoDPD : UserControl
    {
        public OffsetTitleControlWoDPD()
        {
            this.InitializeComponent();
        }
    }
}
