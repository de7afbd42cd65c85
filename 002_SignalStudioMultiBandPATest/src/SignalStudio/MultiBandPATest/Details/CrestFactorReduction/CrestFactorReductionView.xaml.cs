/*
 * Builds this user control's XAML-defined content and adds no behaviour of its own.
 */
using System.Diagnostics.CodeAnalysis;
using SignalStudio.Controls;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Details.CrestFactorReduction
{
    /// <summary>
    /// Interaction logic for CrestFactorReductionView
    /// </summary>
    public partial class CrestFactorReductionView : UserControl
    {
        public CrestFactorReductionView()
        {
            InitializeComponent();            
        }
    }
}
