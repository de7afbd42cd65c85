/*
 * Loads the measurement view's XAML.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
    public partial class MeasurementView : UserControl
    {
        public MeasurementView()
        {
            InitializeComponent();
        }
    }
}
