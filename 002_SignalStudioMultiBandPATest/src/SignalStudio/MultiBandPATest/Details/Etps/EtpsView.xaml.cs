using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Details.Etps
{
    /// <summary>
    /// Interaction logic for EtpsView.xaml
    /// </summary>
    public partial class EtpsView : UserControl
    {
        public EtpsView()
        {
            // InitializeComponent loads the XAML; named elements are null until it runs.
            InitializeComponent();
        }
    }
}
