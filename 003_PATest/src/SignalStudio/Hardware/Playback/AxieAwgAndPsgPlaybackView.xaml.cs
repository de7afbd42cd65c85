/*
 * Code-behind for the WPF user control of this playback configuration; its constructor only loads
 * the XAML layout.
 */
using System.Windows.Controls;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Interaction logic for AxieAwgAndPsgPlaybackView.xaml
    /// </summary>
    public partial class AxieAwgAndPsgPlaybackView : UserControl
    {
        public AxieAwgAndPsgPlaybackView()
        {
            InitializeComponent();
        }
    }
}
