/*
 * Code-behind for the waveform processing view; its constructor only loads its XAML layout.
 */
using SignalStudio.Controls;

namespace SignalStudio.PATest.Details.Processing
{
    /// <summary>
    /// ProcessingView.xaml の相互作用ロジック
    /// </summary>
    public partial class ProcessingView
    {
        public ProcessingView()
        {
            InitializeComponent();
        }
    }
}
