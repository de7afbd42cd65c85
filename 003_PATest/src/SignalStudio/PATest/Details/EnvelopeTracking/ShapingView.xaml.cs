/*
 * Code-behind for the shaping tab-strip view; it only loads the markup, and its behaviour comes
 * from its view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    /// <summary>
    /// Interaction logic for ShapingView.xaml
    /// </summary>
    public partial class ShapingView : System.Windows.Controls.UserControl
    {
        public ShapingView()
        {
            InitializeComponent();
        }
    }
}
