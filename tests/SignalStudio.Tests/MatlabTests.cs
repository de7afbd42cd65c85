/*
 * Runs a MathScript DPD through PA Test: a temporary .m script estimates a known complex gain, and
 * the test checks that MATLAB really ran and that the output undoes the gain.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using SignalStudio.PATest.Engine;
	using SignalStudio.PATest.Models;
	using Xunit;

	// MATLAB as PA Test reaches it: MatlabModel.Start runs matlab from the PATH (the stand-in session of stubs/MLApp/MATLAB,
	// Octave on the X display), waits for its window and attaches MatlabService to the automation server it enabled.
	public class MatlabTests
	{
		[Fact]
		public void AMathScriptDpdRunsTheUserScriptInTheMatlabSessionThatPATestStarts()
		{
			var matlabFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MATLAB");
			// Putting that folder first on PATH makes the matlab it holds the one
			// MatlabModel.Start finds.
			Environment.SetEnvironmentVariable("PATH", matlabFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			var scripts = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dpd-" + Guid.NewGuid().ToString("N")));
			File.WriteAllText(Path.Combine(scripts.FullName, "gaindpd.m"), string.Join("\n",
				"% the PA's complex gain by least squares; the DPD output is the DPD input divided by it",
				"function dpdOut = gaindpd(dpdIn, dutIn, captured)",
				"  dpdOut = dpdIn / (dutIn \\ captured);",
				"end"));
			var app = PATestApplicationTests.NewApplication();
			var script = app.DigitalPredistortionModel.MathScriptModel;
			script.FileName = Path.Combine(scripts.FullName, "gaindpd.m");
			script.CommandLine = "dpdOut=gaindpd(dpdIn,dutIn,captured)";
			var x = Signals.Multitone(1000, 0.4, 3);
			var gain = Signals.Polar(4, 0.5);
			var dpd = new MatlabDpdAlgorithm(app)
			{
				Input = new SmallWaveform64(x, new byte[x.Length]),
				NormalizedPAInput = x,
				Captured = x.Select(v => v * gain).ToArray(),
			};

			bool matlabRan;
			try
			{
				dpd.Run();
				// The process id PA Test stored must be a live MATLAB process, proving the script
				// ran in that session.
				var id = app.Get<LocalSettings>().MatlabProcessId;
				matlabRan = Process.GetProcessesByName("MATLAB").Any(p => p.Id == id);
			}
			finally
			{
				// Quitting in finally keeps the session and the scripts folder from outliving a
				// failed run.
				app.MatlabModel.Service().Quit();
				scripts.Delete(true);
			}

			Assert.True(matlabRan);
			var output = dpd.Output.IQArray();
			Assert.Equal(x.Length, output.Length);
			// Captured is exactly x times gain, so the least-squares gain is exact and the output
			// times gain gives x back within 1e-9.
			Assert.True(output.Select((v, n) => (v * gain - x[n]).Magnitude).Max() < 1e-9);
			Assert.Equal(x.Length, dpd.Output.MarkerArray().Length);
		}
	}
}
