/*
 * Tests for the settings framework that the applications are built on, run against an application
 * that the shell composes from its exported parts. TestApplication holds one setting of each kind,
 * plus a nested model and a collection of models. It overrides Couple to record the name of each
 * setting that reaches it. Each test gets a fresh application from NewApplication and changes it
 * through the plain properties, which only read and write the matching setting's Value. The tests
 * then check save and recall, coupling up the model tree, range clipping, reset and CopyFrom.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.IO;
	using Xunit;

	public enum TestMode
	{
		Off,
		Arb,
		Realtime
	}

	/// <summary>
	/// A nested model with a single Gain setting. The application uses it both as its Child and as
	/// the element type of Items, so the tests can check that nested settings are saved, coupled
	/// and reset along with the parent.
	/// </summary>
	public class TestChildModel : ModelBase
	{
		/// <summary>
		/// Init takes the default, then the lower and upper bounds;
		/// ResetRestoresTheDefaultsOfResettableSettings expects Reset to bring Gain back to 1.0.
		/// </summary>
		public DoubleSetting GainSetting = new DoubleSetting("Gain").Init(1.0, 0.0, 10.0);

		public double Gain
		{
			get { return this.GainSetting.Value; }
			set { this.GainSetting.Value = value; }
		}
	}

	/// <summary>
	/// An application with a setting of each kind, composed by MEF as the shell composes the plug-ins.
	/// </summary>
	[Export(typeof(ApplicationBase))]
	public class TestApplication : ApplicationBase
	{
		public BoolSetting EnabledSetting = new BoolSetting("Enabled").Init(false);
		public DoubleSetting FrequencySetting = new DoubleSetting("Frequency").Init(1e9, 1e6, 6e9);
		public Int32Setting CountSetting = new Int32Setting("Count").Init(3, 1, 32);
		public Int64Setting LengthSetting = new Int64Setting("Length").Init(1000L, 0L, 1000000L);
		public StringSetting FileSetting = new StringSetting("File").Init(string.Empty);
		public EnumSetting<TestMode> ModeSetting = new EnumSetting<TestMode>("Mode").Init(TestMode.Arb);
		/// <summary>
		/// The lambda names the property that the setting backs. The tests expect the child's own
		/// settings to be saved, recalled, reset and coupled together with the application.
		/// </summary>
		public Setting<TestChildModel> ChildSetting = ModelBase.CreateModelSetting((TestApplication x) => x.Child).Init(new TestChildModel());
		public Setting<ModelCollection<TestChildModel>> ItemsSetting = ModelBase.CreateModelSetting((TestApplication x) => x.Items).Init(new ModelCollection<TestChildModel>());
		/// <summary>
		/// The registered action runs on the application when Action changes;
		/// AChangeCouplesThroughTheTreeAndRunsItsRegisteredAction expects one assignment to leave
		/// ActionCount at 1.
		/// </summary>
		public StringSetting ActionSetting = new StringSetting("Action").Init(string.Empty).Register<StringSetting, TestApplication>(app => app.ActionCount++);

		/// <summary>
		/// Names of the settings passed to Couple, in the order they arrived, so a test can see
		/// which changes reached the application.
		/// </summary>
		public List<string> Coupled = new List<string>();
		public int ActionCount;

		public bool Enabled { get { return EnabledSetting.Value; } set { EnabledSetting.Value = value; } }
		public double Frequency { get { return FrequencySetting.Value; } set { FrequencySetting.Value = value; } }
		public int Count { get { return CountSetting.Value; } set { CountSetting.Value = value; } }
		public long Length { get { return LengthSetting.Value; } set { LengthSetting.Value = value; } }
		public string File { get { return FileSetting.Value; } set { FileSetting.Value = value; } }
		public TestMode Mode { get { return ModeSetting.Value; } set { ModeSetting.Value = value; } }
		public TestChildModel Child { get { return ChildSetting.Value; } set { ChildSetting.Value = value; } }
		public ModelCollection<TestChildModel> Items { get { return ItemsSetting.Value; } set { ItemsSetting.Value = value; } }
		public string Action { get { return ActionSetting.Value; } set { ActionSetting.Value = value; } }

		/// <summary>
		/// The base call comes first, so the framework's own coupling still runs before the name is
		/// recorded.
		/// </summary>
		public override void Couple(Setting currentSetting)
		{
			base.Couple(currentSetting);
			this.Coupled.Add(currentSetting.Name);
		}
	}

	public class ModelFrameworkTests
	{
		// composed by the shell's part, as the program composes its plug-ins
		private static TestApplication NewApplication()
		{
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Select("Test");
			return (TestApplication)shell.Application;
		}

		[Fact]
		public void SaveAndRecallRestoreEverySettingKind()
		{
			var app = NewApplication();
			app.Enabled = true;
			app.Frequency = 2.5e9;
			app.Count = 7;
			app.Length = 4096L;
			app.File = "wave.wfm";
			app.Mode = TestMode.Realtime;
			app.Child.Gain = 4.5;
			app.Items.Add(new TestChildModel { Gain = 2.0 });
			// A new name for each run, so tests that run at the same time never share a file.
			var file = Path.Combine(Path.GetTempPath(), "framework-" + Guid.NewGuid() + ".json");
			app.Ancestor<ApplicationManager>().Save(file);

			var recalled = NewApplication();
			recalled.Ancestor<ApplicationManager>().Recall(file);
			File.Delete(file);

			Assert.True(recalled.Enabled);
			Assert.Equal(2.5e9, recalled.Frequency);
			Assert.Equal(7, recalled.Count);
			Assert.Equal(4096L, recalled.Length);
			Assert.Equal("wave.wfm", recalled.File);
			Assert.Equal(TestMode.Realtime, recalled.Mode);
			Assert.Equal(4.5, recalled.Child.Gain);
			Assert.Equal(2.0, Assert.Single(recalled.Items).Gain);
			// A recall counts as a clean state, even though it set every value.
			Assert.False(recalled.IsDirty);
		}

		[Fact]
		public void AChangeCouplesThroughTheTreeAndRunsItsRegisteredAction()
		{
			var app = NewApplication();

			app.Child.Gain = 3.0;
			app.Action = "go";

			// Gain belongs to the child, so finding it here shows that a change in a nested model
			// is coupled up to the application.
			Assert.Contains("Gain", app.Coupled);
			Assert.Equal(1, app.ActionCount);
			Assert.True(app.IsDirty);
		}

		[Fact]
		public void NumericSettingsClipToTheirRange()
		{
			var app = NewApplication();

			// Both values are out of range: 9e9 is above Frequency's upper bound of 6e9, and 0 is
			// below Count's lower bound of 1. Each is expected to end at the nearest bound, not to
			// be rejected.
			app.Frequency = 9e9;
			app.Count = 0;

			Assert.Equal(6e9, app.Frequency);
			Assert.Equal(1, app.Count);
		}

		[Fact]
		public void ResetRestoresTheDefaultsOfResettableSettings()
		{
			var app = NewApplication();
			app.Mode = TestMode.Off;
			app.Child.Gain = 8.0;
			// Name is not one of the settings declared here, and the test expects Reset to leave
			// it as it was.
			app.Name = "kept";

			app.Reset();

			Assert.Equal(TestMode.Arb, app.Mode);
			Assert.Equal(1.0, app.Child.Gain);
			Assert.Equal("kept", app.Name);
		}

		[Fact]
		public void CopyFromRefusesAModelOfAnotherTypeOrNone()
		{
			var app = NewApplication();

			// A model of another type is refused with ArgumentOutOfRangeException, and null is
			// refused with ArgumentNullException.
			Assert.Throws<ArgumentOutOfRangeException>(() => app.Child.CopyFrom(new TestApplication()));
			Assert.Throws<ArgumentNullException>(() => app.Child.CopyFrom(null));
		}
	}
}
