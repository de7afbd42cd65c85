using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.HardWare
{
	/// <summary>
	/// Interaction logic for Vsa_SA_PAEAnalyzerView.xaml
	/// </summary>
	public partial class Vsa_SA_PAEAnalyzerView : UserControl
	{
		public Vsa_SA_PAEAnalyzerView()
		{
			// Loads the XAML markup; named elements stay null until this runs.
			InitializeComponent();
		}
	}
}
