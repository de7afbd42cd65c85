/*
 * Code-behind for the connection view; the constructor only loads the XAML-defined layout.
 */
namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
    using System.Windows.Controls;

    public partial class ConnectionView : UserControl
    {
        public ConnectionView()
        {
            this.InitializeComponent();
        }
    }
}
