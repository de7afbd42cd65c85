/*
 * Code-behind for the offset result user control; its constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// OffsetResultControl.xaml 的交互逻辑
    /// </summary>
    public partial class OffsetResultControl : UserControl
    {
        public OffsetResultControl()
        {
            InitializeComponent();
        }
    }
}
