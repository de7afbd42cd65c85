/*
 * Code-behind for the Hints panel view; its constructor only loads the XAML layout.
 */
namespace SignalStudio.PATest.Bottom
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Forms;

  /// <summary>
  /// Interaction logic for HintsView.xaml
  /// </summary>
  public partial class HintsView : System.Windows.Controls.UserControl
  {
    public HintsView()
    {
      this.InitializeComponent();
    }
  }
}
