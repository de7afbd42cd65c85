/*
 * Code-behind for the measurements view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SignalStudio.PATest.Content.Graph
{
  public partial class MeasurementView : UserControl
  {
    public MeasurementView()
    {
      this.InitializeComponent();
    }
  }
}
