/*
 * Code-behind for the math script view; it only loads the XAML-defined layout.
 */
namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    #region Using Directives

    using System.Windows.Controls;

    #endregion

    /// <summary>
    /// Interaction logic for MathScriptView.xaml.
    /// </summary>
    public partial class MathScriptView : UserControl
    {
        #region Constructors and Destructors

        public MathScriptView()
        {
            this.InitializeComponent();
        }

        #endregion
    }
}
