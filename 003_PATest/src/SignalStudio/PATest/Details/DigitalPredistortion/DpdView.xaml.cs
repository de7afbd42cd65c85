using System.Windows.Controls;

namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    /// <summary>
    /// Interaction logic for DpdView.xaml
    /// </summary>
    public partial class DpdView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; behaviour lives in DpdViewModel.
        /// </summary>
        public DpdView()
        {
            InitializeComponent();
        }
    }
}
