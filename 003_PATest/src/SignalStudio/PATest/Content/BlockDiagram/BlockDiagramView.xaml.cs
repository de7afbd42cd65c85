/*
 * Code-behind that drives block diagram navigation through its BlockDiagramViewModel data context.
 * A visibility change navigates again to the previously shown block, and a mouse down on the
 * canvas navigates with an empty block name.
 */
namespace SignalStudio.PATest.Content.BlockDiagram
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Forms;
  using SignalStudio.PATest.Models;

  /// <summary>
  /// Interaction logic for BlockDiagramView.xaml
  /// </summary>
  public partial class BlockDiagramView : System.Windows.Controls.UserControl
  {
    public BlockDiagramView()
    {
      this.InitializeComponent();
      this.IsVisibleChanged += BlockDiagramView_IsVisibleChanged;
    }

    void BlockDiagramView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      var vm = this.DataContext as BlockDiagramViewModel;

      if (vm == null)
      {
        return;
      }

      // This runs both when the view is shown and when it is hidden, so navigation is reapplied in
      // either case.
      vm.Navigate(vm.PreviousBlockText, null);
    }


    private void mainCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      var vm = this.DataContext as BlockDiagramViewModel;

      if (vm == null)
      {
        return;
      }

      vm.Navigate(string.Empty, null);

      // Marking the event handled stops the mouse down from bubbling to parent elements.
      e.Handled = true;
    }
  }
}
