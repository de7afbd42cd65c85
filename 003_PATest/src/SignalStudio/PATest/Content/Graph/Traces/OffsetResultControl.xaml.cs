/*
 * Code-behind for OffsetResultControl; the constructor only loads the XAML-defined content through
 * InitializeComponent, and the class holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Measurement.EVM;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for OffsetResultControl.xaml
    /// </summary>
    public partial class OffsetResultControl : UserControl
    {
        public OffsetResultControl()
        {
            this.InitializeComponent();
        }
    }
}
