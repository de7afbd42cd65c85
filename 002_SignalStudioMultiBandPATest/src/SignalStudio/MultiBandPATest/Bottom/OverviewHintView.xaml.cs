using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Bottom
{
    /// <summary>
    /// Interaction logic for OverviewHintView.xaml
    /// </summary>
    public partial class OverviewHintView : UserControl
    {
        /// <summary>
        /// This only loads the XAML of the overview hint.
        /// </summary>
        public OverviewHintView()
        {
            InitializeComponent();
        }
    }
}
