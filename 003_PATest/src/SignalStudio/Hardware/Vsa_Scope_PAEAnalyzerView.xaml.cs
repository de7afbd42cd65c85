using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.HardWare
{
	/// <summary>
	/// Interaction logic for Vsa_Scope_PAEAnalyzerView.xaml
	/// </summary>
	public partial class Vsa_Scope_PAEAnalyzerView : UserControl
	{
		public Vsa_Scope_PAEAnalyzerView()
		{
			// Loads the controls declared in the XAML; without this call the view stays empty.
			this.InitializeComponent();
		}
	}
}
