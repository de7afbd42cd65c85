using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest
{
    /// <summary>
    /// Interaction logic for MultibandPATestView.xaml
    /// </summary>
    public partial class MultiBandPATestView : UserControl
    {

        /// <summary>
        /// The class name must match x:Class in the XAML so the generated partial joins it.
        /// </summary>
        public MultiBandPATestView()
        {
            InitializeComponent();
        }
    }
}
