/*
 * Code-behind for OffsetSettingControl; its only behavior is loading the XAML layout through
 * InitializeComponent when the control is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using SignalStudio.PATest.Measurement.EVM;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Interaction logic for OffsetSettingControl.xaml
    /// </summary>
    public partial class OffsetSettingControl : UserControl
    {
        public OffsetSettingControl()
        {
            this.InitializeComponent();
        }
    }
}
