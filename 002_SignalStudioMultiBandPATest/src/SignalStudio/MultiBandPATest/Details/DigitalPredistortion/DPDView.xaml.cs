using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Details.DigitalPredistortion
{
    /// <summary>
    /// Interaction logic for DpdView
    /// </summary>
    public partial class DpdView : UserControl
    {
        public DpdView()
        {
            // Builds the visual tree declared in the XAML.
            this.InitializeComponent();
        }
    }
}
