/*
 * Code-behind for a lookup-table tab; on load, UpdateHeader reads the LutTabViewModel bound as
 * DataContext and resolves the PATestApplication that owns its lookup-table model.
 */
using SignalStudio.PATest.Models;
using System.Windows;


namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    /// <summary>
    /// Interaction logic for LutTabView.xaml
    /// </summary>
    public partial class LutTabView
    {
        public LutTabView()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateHeader();
        }

        public void UpdateHeader()
        {
            LutTabViewModel viewModel = this.DataContext as LutTabViewModel;
            // Returns when the DataContext is not a LutTabViewModel or has no table model.
            if (viewModel == null || viewModel.IQLookUpTableModel == null)
            {
                return;
            }
            
            PATestApplication app = viewModel.IQLookUpTableModel.Ancestor<PATestApplication>();
        }
    }
}
