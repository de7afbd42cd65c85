/*
 * Code-behind for the I/Q correction view; its constructor only loads the XAML-defined layout
 * through InitializeComponent.
 */
using System.Windows;
using SignalStudio.Hardware.Capture;
using SignalStudio.Framework;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// IQCalibrationView.xaml の相互作用ロジック
    /// </summary>
    public partial class IQCalibrationView
    {
        public IQCalibrationView()
        {
            InitializeComponent();
        }
    }
}
