/*
 * Code-behind for the user-defined view; it only loads the XAML-defined layout.
 */
namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UserDefinedView.xaml.
    /// </summary>
    public partial class UserDefinedView : UserControl
    {
        public UserDefinedView()
        {
            this.InitializeComponent();
        }
    }
}
