namespace SignalStudio.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using SignalStudio.HardWare;
	using SignalStudio.PATest.Models;
	using Xunit;

	// PAE as PA Test measures it (PaeMeasure): the PAE analyzer "89600 VSA+SA" takes the PA's output on the analyzer's RF
	// input and its supply on the analyzer's baseband I/Q inputs (option BBA), through the 89600 VSA, from the bench.
	public class PaeTests : IClassFixture<LanBench>
	{
		private readonly LanBench bench;

		public PaeTests(LanBench bench)
		{
			this.bench = bench;
		}

		[Fact]
		public void PaeMeasureGivesTheRfPowerAddedOverTheSupplyPowerOfTheTraces()
		{
			var app = PATestApplicationTests.NewApplication();
			app.PAModel.InputPower = -10;
			app.CaptureManager.CurrentModel.Frequency = 1e9;
			var playback = app.PlaybackManager.CurrentModel;
			playback.Address = bench.GeneratorAddress;
			playback.Frequency = 1e9;
			playback.RFOutputEnabled = true;
			playback.Download(WaveformTests.Tone(4000, 40, 1), "PATEST");
			var pae = (Vsa_SA_PAEAnalyzerModel)app.PAEAnalyzerManager.CurrentModel;
			pae.PAEModel.Address = "TCPIP0::127.0.0.1::inst0::INSTR";
			pae.ConnectionModel.Gain1 = 1; // the supply wired straight to the baseband inputs, around a 0.1 ohm shunt
			pae.ConnectionModel.Gain2 = 1;
			pae.ConnectionModel.ShuntResistor = 0.1;

			InScratchFolder(app.PaeMeasure);

			var results = pae.Results;
			// The shunt current is the voltage across it over 0.1 ohm, and V2 times that current
			// is the power at the PA. For example, 0.4 A drops 0.04 V across the shunt.
			var supply = results["V2"].Select((v2, n) => v2 * results["V1-V2"][n] / 0.1).ToArray();
			// -10 dBm is 1e-3 W * 10^(-10/10) = 1e-4 W.
			var added = results["RfPower"].Select(p => p - 1e-4).ToArray(); // less the -10 dBm that drives the PA
			Assert.Equal(supply.Length, results["PAE"].Length);
			// Each point's PAE must match (RF out - RF in) / supply to within a relative 1e-4.
			Assert.True(results["PAE"].Select((v, n) => Math.Abs(v - added[n] / supply[n]) / v).Max() < 1e-4);
			Assert.Equal(results["PAE"].Average(), results["AveragedPAE"][0], 12);

			// the bench: 20 dB of gain; a class A amplifier, drawing twice its 1 W saturated power from 5 V
			Assert.InRange(10 * Math.Log10(results["RfPower"].Average() / 1e-3), 9.5, 10.5);
			// For example, 5 V at V1 and 0.4 A give 4.96 V * 0.4 A = 1.984 W, which is inside this
			// range.
			Assert.InRange(supply.Average(), 1.98, 1.99);
		}

		// PAECalculation writes debug traces to c:\temp\, a relative name here: it runs in a scratch folder
		private static void InScratchFolder(Action action)
		{
			var current = Directory.GetCurrentDirectory();
			// Each run gets a new GUID-named folder, so no two runs share the debug traces.
			var scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
			Directory.SetCurrentDirectory(scratch.FullName);
			try
			{
				action();
			}
			finally
			{
				// The directory is restored in finally, before the folder is deleted, so a failing
				// measurement does not leave the process inside it.
				Directory.SetCurrentDirectory(current);
				scratch.Delete(true);
			}
		}
	}
}
