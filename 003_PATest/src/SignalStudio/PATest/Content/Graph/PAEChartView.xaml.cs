/*
 * Code-behind for the PAE chart view that filters mouse input on its active item. Double-clicks
 * are swallowed while the PAEChartViewModel reports IsNotAvailable.
 */
using System.Windows;
using System.Windows.Input;

namespace SignalStudio.PATest.Content.Graph
{
  public partial class PAEChartView
  {
    public PAEChartView()
    {
      InitializeComponent();
    }

    private void ActiveItem_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var viewModel = this.ActiveItem.DataContext as PAEChartViewModel;

      if (viewModel != null && viewModel.IsNotAvailable)
      {
        e.Handled = true;
      }
    }

    /// <summary>
    /// Handling both preview events stops every right-button press and release from reaching the
    /// active item.
    /// </summary>
    private void ActiveItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      e.Handled = true;
    }

    private void ActiveItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      e.Handled = true;
    }
  }
}
