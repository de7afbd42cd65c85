/*
 * Code-behind for the view, which only loads its markup.
 */
namespace SignalStudio.Hardware.Capture
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using System.ComponentModel.Composition;

	/// <summary>
	/// Interaction logic for VsaCaptureView.xaml
	/// </summary>
	public partial class VsaCaptureView : UserControl
    {
        public VsaCaptureView()
        {
            InitializeComponent();
        }
    }
}
