/*
 * Holds the settings for calling an external script that computes the DPD output: the command line
 * plus the variable names passed in and read back. Editing the command opens a modal file picker
 * for .m or .p files. The picker stores the chosen path in FileName and returns a command text
 * taken from the file's first code line. Couple raises a static flag that every instance shares
 * whenever the command is edited or differs from its default. PreCheckMatlabCallingSetting checks
 * that the command text names the configured variables.
 */
namespace SignalStudio.PATest.Models
{
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;
	using Newtonsoft.Json;

	/// <summary>Defines the MathScriptModel type.</summary>
	public class MathScriptModel : ModelBase
	{
		private const string catBasic   = "1. Function";
		private const string catInput   = "2. Input Variables";
		private const string catOutput  = "3. Output Variables";
		/// <summary>
		/// The editor below writes out the same folder path as a literal, so a change here must be
		/// repeated there.
		/// </summary>
		public const string ProgramDataSamples = @"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples";
		
		public MathScriptModel()
		{
		}

		/// <summary>
		/// Static, so it is shared by every instance and is only ever set to true in this class.
		/// </summary>
		public static bool CommandLineChanged { get; set; }

		/// <summary>
		/// Hidden setting that receives the full path of the script last picked in the command
		/// editor.
		/// </summary>
		public StringSetting FileNameSetting = new StringSetting("FileName")
			.Init(string.Empty)
			.Text("File Name", string.Empty).Editor(new OpenFileEditor()).DisplayIndex(10).Visible(false);
		
		/// <summary>
		/// The default command names the same variables as the default input and output settings
		/// below, so it passes PreCheckMatlabCallingSetting unchanged.
		/// </summary>
		public StringSetting CommandLineSetting =
			new StringSetting("CommandLine")
			.Init("dpdOut=dpd(dpdIn,dutIn,captured)")
			.Text("Command", catBasic).Editor(new OpenMathScriptFileEditor()).DisplayIndex(10).Visible(true);

		public StringSetting PAInputSetting = new StringSetting("PAInput")
			.Init("dutIn")
			.Text("Normalized PA Input", catInput).DisplayIndex(30);
		public StringSetting CapturedSetting = new StringSetting("Captured")
			.Init("captured")
			.Text("Captured", catInput).DisplayIndex(40);
		public StringSetting DpdInputSetting = new StringSetting("DpdInput")
			.Init("dpdIn")
			.Text("Normalized DPD Input", catInput).DisplayIndex(20);
		public StringSetting SignalGeneratorPowerSettings = new StringSetting("SignalGeneratorPower")
			.Init("sgPower")
			.Text("Signal Generator Power", catInput).DisplayIndex(60);
		public StringSetting LossInSettings = new StringSetting("LossIn")
			.Init("lossIn")
			.Text("Loss In", catInput).DisplayIndex(60);
		public StringSetting LossOutSettings = new StringSetting("LossOut")
			.Init("lossOut")
			.Text("Loss Out", catInput).DisplayIndex(70);
		public StringSetting DpdOutputSettings = new StringSetting("DpdOutput")
			.Init("dpdOut")
			.Text("DPD Output", catOutput).DisplayIndex(50);

		public string FileName
		{
			get { return this.FileNameSetting.Value; }
			set { this.FileNameSetting.Value = value; }
		}
		public string CommandLine
		{
			get { return this.CommandLineSetting.Value; }
			set { this.CommandLineSetting.Value = value; }
		}
		public string PAInput
		{
			get { return this.PAInputSetting.Value; }
			set { this.PAInputSetting.Value = value; }
		}
		public string Captured
		{
			get { return this.CapturedSetting.Value; }
			set { this.CapturedSetting.Value = value; }
		}
		public string DpdInput
		{
			get { return this.DpdInputSetting.Value; }
			set { this.DpdInputSetting.Value = value; }
		}
		public string SignalGeneratorPower
		{
			get { return this.SignalGeneratorPowerSettings.Value; }
			set { this.SignalGeneratorPowerSettings.Value = value; }
		}
		public string LossIn
		{
			get { return this.LossInSettings.Value; }
			set { this.LossInSettings.Value = value; }
		}
		public string LossOut
		{
			get { return this.LossOutSettings.Value; }
			set { this.LossOutSettings.Value = value; }
		}
		public string DpdOutput
		{
			get { return this.DpdOutputSettings.Value; }
			set { this.DpdOutputSettings.Value = value; }
		}


		public override void Couple(Setting currentSetting)
		{
			base.Couple(currentSetting);
			// The flag is set either when the command itself changed or when any coupled change
			// finds the command off its default.
			if (currentSetting == this.CommandLineSetting || this.CommandLineSetting.DefaultValue != this.CommandLine)
				CommandLineChanged = true;
		}

		/// <summary>
		/// Modal editor for the command setting; whatever EditValue returns becomes the new command
		/// text.
		/// </summary>
		private class OpenMathScriptFileEditor : UITypeEditor
		{
			/// <summary>
			/// Remembered by the editor instance between openings, so later dialogs start in the
			/// folder of the previous pick.
			/// </summary>
			public string InitialDirectory { get; set; }

			public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
			{
				return UITypeEditorEditStyle.Modal;
			}

			public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
			{
				var model = context.Model<MathScriptModel>();
				var app = model.Ancestor<ApplicationBase>();
				var appMgr = app.Ancestor<ApplicationManager>();
				var localSettings = app.Get<LocalSettings>();
				// Without both ancestors the value is returned untouched and the busy flag is
				// never raised.
				if (appMgr == null || localSettings == null)
					return value;
				// Every path after this point clears the flag again: directly on cancel, or in the
				// continuation after a pick.
				appMgr.IsGuiBusy = true;
				string cmd = (value as string);
				var dlg = new OpenFileDialog() { Filter = "*.m|*.m|*.p|*.p" };

				// Start folder order: the running service's current folder, then the saved local
				// folder, then the samples folder.
				if (string.IsNullOrEmpty(this.InitialDirectory))
				{
					var matlab = app.Get<MatlabServiceBase>();
					if (matlab != null && matlab.Started)
						this.InitialDirectory = (string)matlab.Invoke("pwd");
					else
						this.InitialDirectory = localSettings.MatlabCurrentFolder;
				}
				if (string.IsNullOrEmpty(this.InitialDirectory))
				{
					this.InitialDirectory = string.Empty;
					// The samples folder is offered only while the command is still at its default
					// and the folder exists.
					if (model.CommandLineSetting.IsDefaultValue() && System.IO.Directory.Exists(@"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples"))
					{
						this.InitialDirectory = @"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples";
					}
				}

				// A missing folder is skipped, so the dialog falls back to its own default start
				// location.
				if (System.IO.Directory.Exists(this.InitialDirectory))
					dlg.InitialDirectory = System.IO.Path.GetFullPath(this.InitialDirectory);

				if (dlg.ShowDialog() == DialogResult.OK)
				{
					model.FileName = dlg.FileName;
					// Fallback command is the bare file name, for example "C:\work\mydpd.m" gives
					// "mydpd".
					cmd = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(dlg.FileName));
					this.InitialDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);
					localSettings.MatlabCurrentFolder = this.InitialDirectory;
					using (var reader = new System.IO.StreamReader(dlg.FileName))
					{
						string line;
						// Blank lines and lines starting with % are skipped, and the loop stops at
						// the first other line. For "function dpdOut=dpd(dpdIn,dutIn,captured)"
						// the command becomes "dpdOut=dpd(dpdIn,dutIn,captured)". Any other first
						// line keeps the file-name fallback.
						while ((line = reader.ReadLine()) != null)
						{
							line = line.TrimStart();
							if (string.IsNullOrWhiteSpace(line) || line.StartsWith("%", StringComparison.Ordinal))
								continue;
							if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
								cmd = line.Substring("function ".Length);
							break;
						}
					}

					// The continuation runs on the UI synchronization context, so the busy flag is
					// cleared on the UI thread after the short background pause.
					Task.Factory.StartNew(delegate
					{
						StaticMethods.UpdateCulture();
						Thread.Sleep(300);
					}
					).ContinueWith(delegate (Task task)
					{
						if (appMgr != null)
							appMgr.IsGuiBusy = false;
					}
					, TaskScheduler.FromCurrentSynchronizationContext());
				}
				else
					appMgr.IsGuiBusy = false;

				// On cancel this is the incoming value, so the command is left unchanged.
				return cmd;
			}
		}


		/// <summary>
		/// Returns an empty string when all checks pass. Each failing check overwrites the message,
		/// so the last failing check wins: the PA input check takes priority over the captured
		/// check, which takes priority over the output check. The values are read through the
		/// application's DPD model rather than from this instance. The checks use plain substring
		/// matching, so a name contained inside a longer word also passes.
		/// </summary>
		public string PreCheckMatlabCallingSetting()
		{
			string returnResult = string.Empty;
			var app = this.Ancestor<PATestApplication>();

			if (string.IsNullOrWhiteSpace(app.DigitalPredistortionModel.MathScriptModel.CommandLine))
			{
				returnResult = "Please choose a MATLAB script file.";
			}

			string cmd = app.DigitalPredistortionModel.MathScriptModel.CommandLine;
			string dpdOutputString = app.DigitalPredistortionModel.MathScriptModel.DpdOutput;
			string capturedString = app.DigitalPredistortionModel.MathScriptModel.Captured;
			string paInputString = app.DigitalPredistortionModel.MathScriptModel.PAInput;

			if (!cmd.Contains(dpdOutputString))
			{
				returnResult = "Incorrect MATLAB script parameter name for DPD output.";
			}
			if (!cmd.Contains(capturedString))
			{
				returnResult = "Incorrect MATLAB script parameter name for captured I/Q waveform.";
			}
			if (!cmd.Contains(paInputString))
			{
				returnResult = "Incorrect MATLAB script parameter name for normalized PA Input.";
			}
			return returnResult;
		}
	}
}
