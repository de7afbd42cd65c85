/*
 * Code-behind for the main content view that only loads its XAML.
 */
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content
{
  public partial class MainContentView : UserControl
  {
    public MainContentView()
    {
      InitializeComponent();
    }
  }
}
