namespace SignalStudio.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using SignalStudio.Hardware.Playback;
	using SignalStudio.MultiBandPATest.Engine;
	using SignalStudio.MultiBandPATest.Models;
	using Xunit;

	// MultiBand PA Test as the shell composes it: save, recall and preset, the power rule of the two bands, export.
	public class MultiBandTests
	{
		// composed and selected by the shell's part; the shell's preset (ApplicationManager.Reset) gives each band its generator channel
		internal static MultiBandPATestApplication NewApplication()
		{
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Select("MultiBandPATest");
			shell.Manager.Reset();
			return (MultiBandPATestApplication)shell.Application;
		}

		// a Signal Studio waveform file of a multitone at 10 MHz, as both bands play it
		internal static string Waveform(MultiBandPATestApplication app, int length)
		{
			// Only the length goes into the name, so bands of equal length share one file and each
			// call writes it again.
			var file = Path.Combine(Path.GetTempPath(), "multiband-" + length + ".wfm");
			// The waveform holds length samples at 10 MHz. Two bands of 2000 and 3000 samples
			// therefore last 200 µs and 300 µs, which Run refuses as different durations.
			var waveform = new SmallWaveform64(Signals.Multitone(length, 0.3, length), new byte[length]) { SampleRate = 10e6 };
			waveform.UpdateExportService(app.Get<ExportServiceBase>());
			waveform.Export(file);
			return file;
		}

		internal static string[] GeneratorsOfTheBands(MultiBandPATestApplication app)
		{
			using (var connection = new Connection())
			{
				// All the bands build into one connection, so SGArray lists their generators in
				// band order.
				app.PlaybackManagers.ToList().ForEach(x => x.CurrentModel.Build(connection));
				return connection.SGArray.Select(x => x.Address).ToArray();
			}
		}

		[Fact]
		public void SaveRecallAndPresetKeepEachBandOnItsOwnGenerator()
		{
			var app = NewApplication();
			app.PlaybackManagers[0].CurrentModel.Address = "TCPIP0::10.0.0.1::inst0::INSTR";
			app.PlaybackManagers[1].CurrentModel.Address = "TCPIP0::10.0.0.2::inst0::INSTR";
			app.PlaybackManagers[1].CurrentModel.Frequency = 3.5e9;
			app.WaveformModels[1].FileName = "/data/band2.wfm";
			app.DigitalPredistortionModel.Enabled = false;
			var file = Path.Combine(Path.GetTempPath(), "multiband-" + Guid.NewGuid() + ".json");
			app.Ancestor<ApplicationManager>().Save(file);

			var recalled = NewApplication();
			recalled.Ancestor<ApplicationManager>().Recall(file);
			File.Delete(file);
			var generators = GeneratorsOfTheBands(recalled);
			var frequency = recalled.PlaybackManagers[1].CurrentModel.Frequency;
			var waveform = recalled.WaveformModels[1].FileName;
			var dpd = recalled.DigitalPredistortionModel.Enabled;
			// The recalled values are read before Reset. Reset must then restore the preset
			// frequencies of 2.5 GHz and 2.1 GHz and DPD on, and still leave two generators.
			recalled.Ancestor<ApplicationManager>().Reset();

			Assert.Equal(new[] { "TCPIP0::10.0.0.1::inst0::INSTR", "TCPIP0::10.0.0.2::inst0::INSTR" }, generators);
			Assert.Equal(3.5e9, frequency);
			Assert.Equal("/data/band2.wfm", waveform);
			Assert.False(dpd);
			Assert.Equal(new[] { 2.5e9, 2.1e9 }, recalled.PlaybackManagers.Select(x => x.CurrentModel.Frequency));
			Assert.True(recalled.DigitalPredistortionModel.Enabled);
			Assert.Equal(2, GeneratorsOfTheBands(recalled).Length);
		}

		[Fact]
		public void TheTwoBandsTogetherStayWithinThePAInputPowerLimit()
		{
			var app = NewApplication();
			app.PAModel.PAInputPowerLimit = 0;
			app.PAModel.PASubSettingModels[1].LossIn = 3;
			app.PAModel.PASubSettingModels[1].InputPower = -10;

			// 0 dBm is 1 mW and -10 dBm is 0.1 mW, so together they make 1.1 mW against a 1 mW
			// limit. Setting band 1 last is the change that makes the rule act on both bands.
			app.PAModel.PASubSettingModels[0].InputPower = 0; // 0 dBm and -10 dBm are 0.41 dBm together: both come down by 0.41 dB

			// 10·log10(1.1) ≈ 0.414 dB. This is how far the summed power of the two bands lies
			// above the 0 dBm limit.
			var excess = 10 * Math.Log10(1.1);
			var band1 = app.PAModel.PASubSettingModels[0];
			var band2 = app.PAModel.PASubSettingModels[1];
			Assert.Equal(-excess, band1.InputPower, 9);
			Assert.Equal(-10 - excess, band2.InputPower, 9);
			Assert.Equal(-excess, app.PlaybackManagers[0].CurrentModel.Amplitude, 9);
			Assert.Equal(-7 - excess, app.PlaybackManagers[1].CurrentModel.Amplitude, 9); // the generator makes up the band's input loss
		}

		[Fact]
		public void ExportWritesTheAmAmAndAmPmOfEachBandToItsOwnCsv()
		{
			var app = NewApplication();
			var file = Path.Combine(Path.GetTempPath(), "multiband-" + Guid.NewGuid() + ".csv");
			Assert.Throws<InvalidOperationException>(() => app.MeasurementModel.ExportMeasurementTrace(file)); // nothing run yet

			// the engine that Run creates, with the measurements without DPD that Run makes when the licence allows it
			var engine = new BasicEngine(app);
			// Engine has no public setter. Reflection installs it as Run would, so the export runs
			// without instruments.
			typeof(MultiBandPATestApplication).GetProperty("Engine", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, engine);
			for (int i = 0; i < 2; i++)
			{
				// Band i plays at -10·i dBm, so band 0 is at 0 dBm and band 1 at -10 dBm. The
				// average-input range below checks each file against its own band.
				var x = Signals.AtPower(Signals.Multitone(1000, 0.3, i), -10 * i);
				engine.AmampmPA[i].XRef = x;
				engine.AmampmPA[i].YSig = Signals.Amplifier(x);
				engine.AmampmPA[i].Run();
			}

			app.MeasurementModel.ExportMeasurementTrace(file);

			for (int i = 0; i < 2; i++)
			{
				// One file is written per band: the given path without its extension, plus
				// _amam_ampm_no_dpd_ and the band index.
				var band = Path.ChangeExtension(file, null) + "_amam_ampm_no_dpd_" + i + ".csv";
				// Blank lines are skipped. Each row is input power, then output power, so p[1] -
				// p[0] is the gain.
				var points = File.ReadAllLines(band).Where(line => line.Length > 0).Select(line => line.Split(',').Select(double.Parse).ToArray()).ToArray();
				File.Delete(band);
				// The export leaves out 10 points at each end of the 1000, so it holds 980 rows
				// and its first row is PowerRef[10].
				Assert.Equal(1000 - 20, points.Length);
				Assert.Equal(engine.AmampmPA[i].PowerRef[10], points[0][0], 6);
				Assert.InRange(points.Average(p => p[0]), -10 * i - 5, -10 * i); // the band's input power
				Assert.InRange(points.Average(p => p[1] - p[0]), 15, 20); // the amplifier's gain
			}
		}
	}

	/// <summary>
	/// The bench of the two bands: each generator on its own loopback address with its FTP server on port 21 of that
	/// address (a secure download reaches a LAN generator at ftp://its address/), the analyzer and the envelope AWG.
	/// </summary>
	public sealed class TwoBandBench : IDisposable
	{
		private Process process;

		public TwoBandBench()
		{
			// Each generator needs its own loopback address because each runs an FTP server on
			// port 21. The analyzer and the AWG share the first address on other ports.
			this.GeneratorAddresses = new[] { Address("127.0.0.1"), Address("127.0.0.2") };
			this.AnalyzerAddress = Address("127.0.0.1");
			this.AwgAddress = Address("127.0.0.1");
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe");
			var arguments = string.Format("\"{0}\" --sg {1},{2} --awg {3} --sa {4} --scope 0 --ftp 21", exe, Endpoint(this.GeneratorAddresses[0]), Endpoint(this.GeneratorAddresses[1]), Endpoint(this.AwgAddress), Endpoint(this.AnalyzerAddress));
			// The start is tried 21 times, one second apart, before the bench gives up.
			for (int attempt = 0; !this.Start(arguments); attempt++)
			{
				if (attempt == 20)
				{
					throw new InvalidOperationException("The bench did not start: port 21 of 127.0.0.1 and 127.0.0.2 must be free.");
				}

				System.Threading.Thread.Sleep(1000); // a bench that is ending may still hold port 21
			}
		}

		public string[] GeneratorAddresses { get; private set; }

		public string AnalyzerAddress { get; private set; }

		public string AwgAddress { get; private set; }

		public void Dispose()
		{
			// The bench waits for the exit, so the next bench's start finds no process. Port 21
			// can still be held briefly, and the retry in the constructor covers that.
			this.process.Kill();
			this.process.WaitForExit();
			this.process.Dispose();
		}

		private bool Start(string arguments)
		{
			this.process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
			string line;
			// This waits for the exact line "ready". A null line means the output ended because
			// the process exited, for instance when port 21 was taken, and Start reports false so
			// the caller can retry.
			while ((line = this.process.StandardOutput.ReadLine()) != "ready")
			{
				if (line == null)
				{
					this.process.Dispose();
					return false;
				}
			}

			return true;
		}

		// TCPIP0::<ip>::<a free port of that address>::SOCKET
		private static string Address(string ip)
		{
			// Port 0 asks the system for a free port of that address. Stopping the listener
			// releases the port for the simulator to bind.
			var listener = new TcpListener(IPAddress.Parse(ip), 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "TCPIP0::" + ip + "::" + port + "::SOCKET";
		}

		private static string Endpoint(string address)
		{
			// TCPIP0::ip::port::SOCKET splits into four parts. Parts 1 and 2 give ip:port, the
			// form the simulator's options take.
			var parts = address.Split(new[] { "::" }, StringSplitOptions.None);
			return parts[1] + ":" + parts[2];
		}
	}

	// MultiBand PA Test against the two-band bench: Run, its licence check, the alignment's ACP rule, the manual ET delay.
	public class MultiBandBenchTests : IClassFixture<TwoBandBench>
	{
		private readonly TwoBandBench bench;

		public MultiBandBenchTests(TwoBandBench bench)
		{
			this.bench = bench;
		}

		// both bands play a test waveform on their generators; CFR, DPD, ET and measurement off
		private MultiBandPATestApplication NewApplication(int length2 = 2000)
		{
			var app = MultiBandTests.NewApplication();
			app.PlaybackManagers[0].CurrentModel.Address = bench.GeneratorAddresses[0];
			app.PlaybackManagers[1].CurrentModel.Address = bench.GeneratorAddresses[1];
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			app.WaveformModels[0].FileName = MultiBandTests.Waveform(app, 2000);
			// length2 lets one test give band 2 a different length, and so a different duration at
			// the same 10 MHz.
			app.WaveformModels[1].FileName = MultiBandTests.Waveform(app, length2);
			app.DigitalPredistortionModel.Enabled = false;
			app.MeasurementModel.Enabled = false;
			return app;
		}

		// a multitone at -20 dBm on the band's generator, as a Run leaves it playing
		private static void Play(MultiBandPATestApplication app, int band)
		{
			var playback = app.PlaybackManagers[band].CurrentModel;
			playback.Amplitude = -20;
			playback.RFOutputEnabled = true;
			// The segment name carries the band index, so the two generators hold segments named
			// apart.
			playback.Download(Signals.AtPower(Signals.Multitone(4000, 0.2, band), 0), "BAND" + band);
		}

		[Fact]
		public void RunPlaysEachBandsWaveformOnItsOwnGenerator()
		{
			var app = NewApplication();

			app.Run();

			for (int i = 0; i < 2; i++)
			{
				using (var sg = new SignalGenerator(bench.GeneratorAddresses[i]))
				{
					sg.HardwareResource.UpdateConnection(sg);
					Assert.Equal("Reference" + i, sg.QuerySelectedFileName());
					Assert.Equal(4000, sg.QueryWaveformPoints("Reference" + i)); // 2000 samples at 10 MHz resampled to the DPD rate, 20 MHz
					Assert.Equal(20e6, sg.SampleClock);
				}
			}
		}

		[Fact]
		public void RunWithDpdStopsAtTheLicenceCheck()
		{
			var app = NewApplication();
			app.DigitalPredistortionModel.Enabled = true;

			var error = Assert.Throws<InvalidLicenseException>(() => app.Run());

			Assert.StartsWith("Feature not supported", error.Message);
		}

		[Fact]
		public void TheAlignmentsAcpRuleMeasuresTheBandItIsSetTo()
		{
			var app = NewApplication();
			Play(app, 1);
			app.CaptureManager.CurrentModel.Connect();

			using (var alignment = new AutoAlignmentAcp(app))
			using (var connection = app.CaptureManager.CurrentModel.Build())
			{
				// Band 1 is the one playing. The analyzer must tune to band 1's preset, 2.1 GHz.
				alignment.Rule.WaveformIndex = 1;
				alignment.Rule.Initialize();
				alignment.Rule.Run(connection);

				Assert.Equal(2.1e9, app.CaptureManager.CurrentModel.Frequency);
				Assert.InRange(alignment.Rule.ChannelPower, -1, 1); // -20 dBm through the bench's 20 dB amplifier
				Assert.True(alignment.Rule.TotalACPR < -30);
			}
		}

		[Fact]
		public void AManualEnvelopeDelayGoesToTheAwgTriggerAndTheGeneratorsIQDelays()
		{
			var app = NewApplication();
			app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address = bench.AwgAddress;
			app.EnvelopeTrackingModel.Enabled = true;
			app.Connect();
			Play(app, 0);
			Play(app, 1);

			// Delay is the AWG trigger minus band 1's I/Q delay: 5 - (-0.3) = 5.3 ns. DeltaDelay
			// is band 2's minus band 1's: 1.7 - (-0.3) = 2 ns.
			app.EnvelopeTrackingModel.Delay = 5.3e-9;
			app.EnvelopeTrackingModel.DeltaDelay = 2e-9;

			var delays = this.InstrumentDelays();
			Assert.Equal(5e-9, delays[0], 12); // whole nanoseconds on the AWG's trigger
			Assert.Equal(-0.3e-9, delays[1], 12); // the rest on band 1's I/Q delay
			Assert.Equal(1.7e-9, delays[2], 12); // band 2 follows band 1 by the delta delay
		}

		[Fact]
		public void AlignSweepsBothBandsAndLeavesTheDelaysItFoundOnTheInstruments()
		{
			var app = NewApplication();
			app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address = bench.AwgAddress;
			app.EnvelopeTrackingModel.Enabled = true;

			app.Align();

			var delays = this.InstrumentDelays(); // where a manual delay goes
			// These are the same relations the manual delay test checks, applied to the delays
			// Align found.
			Assert.Equal(app.EnvelopeTrackingModel.Delay, delays[0] - delays[1], 12);
			Assert.Equal(app.EnvelopeTrackingModel.DeltaDelay, delays[2] - delays[1], 12);
		}

		// the AWG's trigger delay and the two generators' I/Q delays, as the instruments report them
		private double[] InstrumentDelays()
		{
			using (var sg1 = new SignalGenerator(bench.GeneratorAddresses[0]))
			using (var sg2 = new SignalGenerator(bench.GeneratorAddresses[1]))
			using (var awg = new ArbitraryWaveformGenerator(bench.AwgAddress))
			{
				sg1.HardwareResource.UpdateConnection(sg1);
				sg2.HardwareResource.UpdateConnection(sg2);
				awg.HardwareResource.UpdateConnection(awg);
				return new[] { awg.TriggerDelay, sg1.IQDelay, sg2.IQDelay };
			}
		}

		[Fact]
		public void RunRefusesBandsOfDifferentDurations()
		{
			var app = NewApplication(3000);

			// Assert.Throws matches only the exact type Exception, not a subclass of it.
			var error = Assert.Throws<Exception>(() => app.Run());

			Assert.StartsWith("The time duration of one waveform should be equal to that of another waveform", error.Message);
		}
	}
}
