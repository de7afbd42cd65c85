/*
 * Code-behind for the multi-chart view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
  public partial class MultiChartView : UserControl
  {
    public MultiChartView()
    {
      InitializeComponent();
    }
  }
}
