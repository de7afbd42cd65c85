/*
 * Code-behind for the details user control. Its constructor only loads the content defined in the
 * matching XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Details
{
    /// <summary>
    /// Interaction logic for DetailsView.xaml
    /// </summary>
    public partial class DetailsView : UserControl
    {
        public DetailsView()
        {
            InitializeComponent();
        }
    }
}
