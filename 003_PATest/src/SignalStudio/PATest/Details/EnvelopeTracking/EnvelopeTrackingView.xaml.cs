/*
 * Code-behind for the envelope tracking view that loads its XAML-defined layout; the envelope
 * tracking view model calls LoadComboBox on it each time a view is attached.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    #region Using Directives

    using System.Windows.Controls;
    
    using Microsoft.Win32;

    using SignalStudio.PATest.Models;

    #endregion

    /// <summary>
    /// Interaction logic for EnvelopeTrackingView.xaml.
    /// </summary>
    public partial class EnvelopeTrackingView : UserControl
    {
        public EnvelopeTrackingView()
        {
            this.InitializeComponent();
        }

        public void LoadComboBox()
        {
        }
    }
}
