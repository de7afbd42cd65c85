/*
 * Filters mouse input on the ActiveItem element before the bound chart view model or the chart's
 * child controls see it.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
    public partial class ChartView : UserControl
    {
        public ChartView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Swallows double-clicks while the bound ChartViewModel reports IsNotAvailable, so an
        /// empty chart cannot be enlarged; any other DataContext lets the click through.
        /// </summary>
        private void ActiveItem_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewModel = ActiveItem.DataContext as ChartViewModel;
            if (viewModel != null && viewModel.IsNotAvailable)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-button presses are always marked handled, so later handlers for this press never
        /// see it.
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
