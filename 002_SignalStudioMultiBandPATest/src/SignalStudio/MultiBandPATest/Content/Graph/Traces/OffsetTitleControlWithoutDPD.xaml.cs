/*
 * Code-behind for the offset title control variant without DPD; its constructor only loads the
 * XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph.Traces
{
    /// <summary>
    /// OffsetTitleControlWithoutDPD.xaml 的交互逻辑
    /// </summary>
    public partial class OffsetTitleControlWithoutDPD : UserControl
    {
        public OffsetTitleControlWithoutDPD()
        {
            InitializeComponent();
        }
    }
}
