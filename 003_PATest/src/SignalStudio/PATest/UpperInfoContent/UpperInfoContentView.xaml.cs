/*
 * WPF user control whose code-behind does nothing beyond loading its XAML-defined content.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace SignalStudio.PATest.UpperInfoContent
{
	/// <summary>
    /// UpperInfoContentView.xaml에 대한 상호 작용 논리
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
	public partial class UpperInfoContentView : UserControl
	{
		public UpperInfoContentView()
		{
			// Without this call the markup is never loaded and the control stays empty.
			this.InitializeComponent();
		}
	}
}
