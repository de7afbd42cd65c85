/*
 * Code-behind for the graph view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
  public partial class GraphView : UserControl
  {
    public GraphView()
    {
      InitializeComponent();
    }
  }
}
