/*
 * Analyzer model with two extra configuration settings: a hidden start-new-copy flag that defaults
 * to false and a visible flag that defaults to true.
 */
namespace SignalStudio
{
	using Agilent.SA.Vsa;
	using System.ComponentModel.Composition;
	using System.ComponentModel.Composition.Hosting;
	using System.ComponentModel.Design;
	using System.Windows;
	using System.Xml.Serialization;

	public class VsaModel : SignalAnalyzerModel
	{
		public bool StartNewCopy
		{
			get { return StartNewCopySetting.Value; }
			set { StartNewCopySetting.Value = value; }
		}

		public bool IsVisible
		{
			get { return IsVisibleSetting.Value; }
			set { IsVisibleSetting.Value = value; }
		}

		public BoolSetting StartNewCopySetting = new BoolSetting("StartNewCopy")
			.Text("Start New Copy", "1. Configuration")
			.Init(false)
			.Visible(false);

		public BoolSetting IsVisibleSetting = new BoolSetting("IsVisible")
			.Text("Visible", "1. Configuration")
			.Init(true)
			.DisplayIndex(20);

		public VsaModel()
		{
			// Hides the identity setting and shows trigger level, changing the visibility of
			// settings inherited from the base model.
			IdentitySetting.Visible(false);
			TriggerLevelSetting.Visible(true);
		}
	}
}
