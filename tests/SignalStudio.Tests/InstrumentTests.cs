/*
 * Connects the generator, analyzer and AWG drivers to the shared bench and checks identity,
 * options, settings, waveform download and capture, and the licence check; each instrument
 * connects with UpdateConnection first and is disposed by its using block.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.Linq;
	using Xunit;

	// The drivers of SignalStudio.Models against the instrument bench stand-in.
	[Collection("Simulator")]
	public class InstrumentTests
	{
		private readonly Simulator bench;

		/// <summary>
		/// xUnit passes the bench in as the fixture of the Simulator collection, shared by its test
		/// classes.
		/// </summary>
		public InstrumentTests(Simulator bench)
		{
			this.bench = bench;
		}

		[Fact]
		public void ConnectingReadsIdentityAndOptions()
		{
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			using (var awg = new AxieAwg(bench.AwgAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				awg.HardwareResource.UpdateConnection(awg);

				Assert.True(sg.HardwareResource.Connected);
				Assert.Equal("N5182B", sg.HardwareResource.ModelNumber);
				Assert.True(sg.HardwareResource.Has("656"));
				Assert.Equal("M8190A", awg.HardwareResource.ModelNumber);
			}
		}

		[Fact]
		public void GeneratorSettingsReachTheInstrument()
		{
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				sg.Frequency = 1.8e9;
				sg.Amplitude = -5;

				Assert.Equal(1.8e9, sg.Frequency);
				Assert.Equal(-5, sg.Amplitude);
			}
		}

		[Fact]
		public void ADownloadedWaveformIsSelectedAndCapturedThroughTheAmplifier()
		{
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			using (var sa = new SignalAnalyzer(bench.AnalyzerAddress) { Log = new Log() })
			{
				sg.HardwareResource.UpdateConnection(sg);
				sa.HardwareResource.UpdateConnection(sa);
				// 2000 samples of a complex tone at one hundredth of the sample rate: exactly 20
				// cycles, so the waveform repeats without a seam.
				var waveform = Enumerable.Range(0, 2000).Select(i => new Complex(Math.Cos(2 * Math.PI * i / 100.0), Math.Sin(2 * Math.PI * i / 100.0))).ToArray();
				sg.Download(waveform, "PATEST", true);
				sg.Frequency = 1e9;
				sg.Amplitude = -20;
				sg.RFOutputEnabled = true;
				sg.ModulationEnabled = true;
				sg.ArbEnabled = true;
				// *OPC? returns only when the generator has finished the commands before it, so
				// the capture sees the configured output.
				sg.Query("*OPC?");
				sa.ConfigIQWaveform();
				sa.Frequency = 1e9;
				sa.SampleRate = 10e6;
				sa.Send("WAV:SWE:TIME 0.0002");

				var iq = sa.Capture(2000);

				Assert.Contains("PATEST", sg.QuerySelectedFileName());
				Assert.Equal(2000, sg.QueryWaveformPoints("PATEST"));
				// The mean of |v|²/100 is taken as watts and +30 makes it dBm; -20 dBm through the
				// bench's 20 dB amplifier should land near 0 dBm.
				var meanDbm = 30 + 10 * Math.Log10(iq.Average(x => x.MagnitudeSquared) / 100);
				Assert.InRange(meanDbm, -5, 5);
			}
		}

		[Fact]
		public void TheLicenceCheckRefusesWithoutAnInstalledLicence()
		{
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);

				Assert.Throws<InvalidLicenseException>(() => sg.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense));
			}
		}
	}
}
