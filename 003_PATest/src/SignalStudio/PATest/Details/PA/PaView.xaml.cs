/*
 * Code-behind for the PA detail view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.Details.PA
{
    /// <summary>
    /// Interaction logic for PaView.xaml
    /// </summary>
    public partial class PAView : System.Windows.Controls.UserControl
    {
        public PAView()
        {
            InitializeComponent();
        }
    }
}
