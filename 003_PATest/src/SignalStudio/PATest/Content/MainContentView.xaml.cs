using System.Windows.Controls;

namespace SignalStudio.PATest.Content
{
    /// <summary>
    /// Interaction logic for MainContentView.xaml
    /// </summary>
    public partial class MainContentView : UserControl
    {
        /// <summary>
        /// Only builds the control tree from the XAML; there is no logic of its own.
        /// </summary>
        public MainContentView()
        {
            this.InitializeComponent();
        }
    }
}
