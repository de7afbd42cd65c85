/*
 * Code-behind for the shaping expression dialog; it only loads the XAML-defined layout.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ShapingGenerationView.xaml.
    /// </summary>
    public partial class ShapingGenerationView : UserControl
    {
        public ShapingGenerationView()
        {
            this.InitializeComponent();
        }
    }
}
