/*
 * Code-behind for the bottom panel view that only loads its XAML.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Bottom
{
  public partial class BottomContentView : UserControl
  {
    public BottomContentView()
    {
      InitializeComponent();
    }
  }
}
