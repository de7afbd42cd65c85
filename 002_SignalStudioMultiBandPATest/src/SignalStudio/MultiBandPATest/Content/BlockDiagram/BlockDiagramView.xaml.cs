/*
 * Code-behind that forwards visibility changes and canvas clicks to the view model's Navigate
 * method, doing nothing unless the data context is a BlockDiagramViewModel.
 */
namespace SignalStudio.MultiBandPATest.Content.BlockDiagram {
    /// <summary>
    /// BlockDiagramView.xaml に対する相互作用ロジック
    /// </summary>
    public partial class BlockDiagramView : System.Windows.Controls.UserControl {
        public BlockDiagramView() {
            InitializeComponent();
            IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(BlockDiagramView_IsVisibleChanged);
        }

        void BlockDiagramView_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e) {
            var viewModel = DataContext as BlockDiagramViewModel;
            if (viewModel == null) return;
            // This runs on both showing and hiding and navigates back to the previous block text.
            viewModel.Navigate(viewModel.PreviousBlockText, null);
        }

        void mainCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            var viewModel = DataContext as BlockDiagramViewModel;
            if (viewModel == null) return;
            viewModel.Navigate("", null);
            // Marking the click handled stops it from bubbling to parent elements.
            e.Handled = true;
        }
    }
}
