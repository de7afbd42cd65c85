/*
 * Code-behind for the ETPS detail view; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.Details.Etps
{
    /// <summary>
    /// Interaction logic for EtpsView.xaml
    /// </summary>
    public partial class EtpsView : System.Windows.Controls.UserControl
    {
        public EtpsView()
        {
            InitializeComponent();
        }
    }
}
