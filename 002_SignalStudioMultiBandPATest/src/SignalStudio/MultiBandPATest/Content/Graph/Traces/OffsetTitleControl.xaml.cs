/*
 * Code-behind for the offset title user control; its constructor only builds the XAML-defined
 * layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// OffsetTitleControl.xaml 的交互逻辑
    /// </summary>
    public partial class OffsetTitleControl : UserControl
    {
        public OffsetTitleControl()
        {
            InitializeComponent();
        }
    }
}
