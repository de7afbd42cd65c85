/*
 * Code-behind whose constructor only loads the panel's XAML controls through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.HardWare
{
	/// <summary>
	/// Vsa_Scope_SA_PAEAnalyzerView.xaml 的交互逻辑
	/// </summary>
	public partial class Vsa_Scope_SA_PAEAnalyzerView : UserControl
	{
        public Vsa_Scope_SA_PAEAnalyzerView()
		{
			InitializeComponent();
		}
	}
}
