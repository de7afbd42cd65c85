using System;
using System.IO;
using SignalStudio.Engine;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;
using MatlabServiceBase = SignalStudio.MatlabServiceBase;


namespace SignalStudio.PATest.Engine
{
	/// <summary>
	/// Provides MATLAB DPD algorithm.
	/// </summary>
	public class MatlabDpdAlgorithm : DpdAlgorithm
	{
		private readonly PATestApplication app;
		private readonly MatlabServiceBase matlab;

		/// <summary>
		/// Initializes an instance of the MatlabDpdAlgorithm class using the specified application model.
		/// </summary>
		/// <param name="app">The application model.</param>
		public MatlabDpdAlgorithm(PATestApplication app) : base(app)
		{
			this.app = app;
			this.matlab = app.Get<MatlabServiceBase>();
		}
		
		/// <summary>
		/// Runs the engine to generate predistorted waveform using user defined MATLAB script.
		/// </summary>
		/// <param name="connection">The PA connection.</param>
		public override void Run(Connection connection = null)
		{
			// Tries to start MATLAB once, then fails if it still is not running.
			if (!app.MatlabModel.Service().Started)
			{
				app.MatlabModel.Start();
			}
			if (!app.MatlabModel.Service().Started)
			{
				throw new InvalidOperationException("MATLAB is not started.");
			}
			
			LocalSettings localSettings = app.Get<LocalSettings>();
			var mathScriptModel = app.DigitalPredistortionModel.MathScriptModel;
			// The function name is the text between '=' and '('. "y = mydpd(x)" gives "mydpd".
			// Without '=' the name starts at the beginning. Without '(' it runs to the end.
			int start = Math.Max(mathScriptModel.CommandLine.IndexOf('='), -1);
			int parenStart = mathScriptModel.CommandLine.IndexOf('(');
			if (parenStart < 0)
			{
				parenStart = mathScriptModel.CommandLine.Length;
			}
			int count = parenStart - 1 - start;
			// An empty name, as in "=(x)", is rejected.
			if (count <= 0)
			{
				throw new InvalidOperationException("Invalid MATLAB command line.");
			}
			
			string functionName = mathScriptModel.CommandLine.Substring(start + 1, count).Trim();

			// Folders are searched in order: MATLAB's current folder, the saved folder, the
			// script's folder, then the samples folder only if the command line is unchanged. A
			// match changes MATLAB into that folder. When nothing is found, the script still runs.
			string currentFolder = matlab.Invoke("pwd");
			bool exists = MatlabLibraryExists(currentFolder, functionName);
			if (!exists)
			{
				exists = CheckFolder(localSettings.MatlabCurrentFolder, functionName);
			}
			if (!exists)
			{
				exists = CheckFolder(Path.GetDirectoryName(mathScriptModel.FileName), functionName);
			}
			if (!exists && !MathScriptModel.CommandLineChanged)
			{
				//check sample folder
				exists = CheckFolder(@"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples", functionName);
			}
			
			// Inputs must be in the workspace before Execute, under the variable names held by the
			// model.
			matlab.PutWorkspaceData(mathScriptModel.SignalGeneratorPower, "base", app.PlaybackManager.CurrentModel.Amplitude);
			matlab.PutWorkspaceData(mathScriptModel.LossIn, "base", app.PAModel.LossIn);
			matlab.PutWorkspaceData(mathScriptModel.LossOut, "base", app.PAModel.LossOut);
			
			matlab.PutComplexArray(mathScriptModel.DpdInput, Input.IQArray());
			matlab.PutComplexArray(mathScriptModel.PAInput, NormalizedPAInput);
			matlab.PutComplexArray(mathScriptModel.Captured, Captured);
			matlab.Execute(mathScriptModel.CommandLine);

			// A null result means the script left no output variable under that name.
			Complex[] complex = matlab.GetComplexArray(mathScriptModel.DpdOutput);
			if (complex == null)
			{
				throw new InvalidOperationException("Failed to execute MATLAB script, please check the settings.");
			}

			// The folder is saved only after a successful run, so the next run starts there.
			currentFolder = matlab.Invoke("pwd");
			localSettings.MatlabCurrentFolder = currentFolder;
			localSettings.Save();

			// The input markers are reused, with the samples taken from MATLAB.
			Output = new SmallWaveform64(complex, Input.MarkerArray());
		}

		private bool CheckFolder(string savedCurrentFolder, string functionName)
		{
			bool exists = false;
			if (!string.IsNullOrEmpty(savedCurrentFolder))
			{
				exists = MatlabLibraryExists(savedCurrentFolder, functionName);
				if (exists)
				{
					// Single quotes are doubled for a MATLAB string literal: C:\a'b becomes
					// 'C:\a''b'.
					matlab.Execute("cd('" + savedCurrentFolder.Replace("'", "''") + "')");
				}
			}
			return exists;
		}

		/// <summary>
		/// Check if the matlab dpd file exists in the specified path.
		/// </summary>
		/// <param name="currentFolder">The MATLAB current folder.</param>
		/// <param name="functionName">The DPD function name.</param>
		/// <returns>Returns true if the file exists, otherwise false.</returns>
		private static bool MatlabLibraryExists(string currentFolder, string functionName)
		{
            functionName = functionName.Trim();// Surrounding white space breaks the MATLAB DPD lookup.
			bool exists = false;
			string dpdMFile = Path.Combine(currentFolder, functionName + ".m");
			string dpdPFile = Path.Combine(currentFolder, functionName + ".p");
			if (File.Exists(dpdMFile) || File.Exists(dpdPFile))
			{
				exists = true;
			}
			return exists;
		}
	}
}
