/*
 * Tests for the PA Test application as the shell composes it. PATestApplicationTests covers rules
 * that need no instrument: how bandwidth, sample rate and PA input power feed into other models,
 * clipping, saving, recalling and migrating older files, and a Run refused at validation.
 * PATestBenchTests uses the shared simulator collection to connect, run, stop, capture, measure
 * ACP, export, set envelope delays and run I/Q calibration. PATestPlaybackTests uses the two-band
 * bench's first generator for a user-defined CSV waveform and for envelope tracking on a second
 * generator. Each test builds its own application through PATestApplicationTests.NewApplication
 * and points it at the bench's addresses.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Newtonsoft.Json.Linq;
	using SignalStudio.Hardware.Playback;
	using SignalStudio.PATest.Models;
	using Xunit;

	// PA Test as the shell composes it: coupling, save and recall, and the rules of Run that hold before any instrument is reached.
	public class PATestApplicationTests
	{
		// composed and selected by the shell's part; the preset (Reset) gives the hardware models their address history
		internal static PATestApplication NewApplication()
		{
			// The shell loads the exported applications found in the test binaries' directory, and
			// Select makes the PA Test one current.
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Select("PATest");
			var app = (PATestApplication)shell.Application;
			app.Reset();
			return app;
		}

		[Fact]
		public void TheBandwidthSetsTheCfrFilterAndTheMeasurementBandwidths()
		{
			var app = NewApplication();

			// For 2 MHz, the CFR filter is expected to pass up to 1 MHz (half the bandwidth) and
			// stop at 1.25 MHz (1.25 times the pass frequency). The waveform filter gets the same
			// 1 MHz pass frequency, and the ACP integration bandwidth and offset both follow the
			// full 2 MHz.
			app.WaveformModel.Bandwidth = 2e6;

			Assert.Equal(1e6, app.CrestFactorReductionModel.FilterModel.PassFrequency);
			Assert.Equal(1.25e6, app.CrestFactorReductionModel.FilterModel.StopFrequency);
			Assert.Equal(1e6, app.WaveformModel.FilterModel.PassFrequency);
			Assert.Equal(2e6, app.MeasurementModel.IntegBW);
			Assert.Equal(2e6, app.MeasurementModel.FreqOffset);
		}

		[Fact]
		public void ABandwidthAboveTheSampleRateIsClippedToIt()
		{
			var app = NewApplication();

			// Asking for twice the sample rate leaves the bandwidth equal to the sample rate, not
			// rejected.
			app.WaveformModel.Bandwidth = 2 * app.WaveformModel.SampleRate;

			Assert.Equal(app.WaveformModel.SampleRate, app.WaveformModel.Bandwidth);
		}

		[Fact]
		public void TheSampleRateSetsThePlaybackClockAndTheCaptureRate()
		{
			var app = NewApplication();

			// A single sample-rate change is expected to reach both the playback clock and the
			// capture rate.
			app.WaveformModel.SampleRate = 20e6;

			Assert.Equal(20e6, app.PlaybackManager.CurrentModel.SampleClock);
			Assert.Equal(20e6, app.CaptureManager.CurrentModel.SampleRate);
		}

		[Fact]
		public void ThePAInputPowerSetsTheGeneratorAmplitudeWithinTheInputLimit()
		{
			var app = NewApplication();
			app.PAModel.LossIn = 2;
			app.PAModel.PAInputPowerLimit = 0;

			// The generator makes up the input loss. With LossIn 2, an input power of -10 dBm
			// gives -8 dBm at the generator. An input of 5 dBm is first clipped to the 0 dBm
			// limit, so the amplitude becomes 0 + 2 = 2 dBm.
			app.PAModel.InputPower = -10;
			var amplitude = app.PlaybackManager.CurrentModel.Amplitude;
			app.PAModel.InputPower = 5;

			Assert.Equal(-8, amplitude);
			Assert.Equal(2, app.PlaybackManager.CurrentModel.Amplitude);
		}

		[Fact]
		public void SaveAndRecallRestoreThePATestState()
		{
			var app = NewApplication();
			app.PlaybackManager.CurrentModel.Address = "TCPIP0::192.168.1.5::inst0::INSTR";
			app.WaveformModel.FileName = "/data/lte.wfm";
			app.PAModel.InputPower = -12;
			app.DigitalPredistortionModel.Enabled = true;
			var file = Path.Combine(Path.GetTempPath(), "patest-" + Guid.NewGuid() + ".json");
			app.Ancestor<ApplicationManager>().Save(file);

			var recalled = NewApplication();
			recalled.Ancestor<ApplicationManager>().Recall(file);
			File.Delete(file);

			// The address was set through the playback manager's current model and is read back
			// through SignalGeneratorModel. The test expects both to reach the same generator
			// settings.
			Assert.Equal("TCPIP0::192.168.1.5::inst0::INSTR", recalled.SignalGeneratorModel.Address);
			Assert.Equal("/data/lte.wfm", recalled.WaveformModel.FileName);
			Assert.Equal(-12, recalled.PAModel.InputPower);
			Assert.True(recalled.DigitalPredistortionModel.Enabled);
		}

		[Fact]
		public void RecallMigratesAnOlderFile()
		{
			var file = Path.Combine(Path.GetTempPath(), "patest-old-" + Guid.NewGuid() + ".json");
			// A current-format file is written first and then edited into the older layout, so
			// only the fields being migrated differ.
			NewApplication().Ancestor<ApplicationManager>().Save(file);
			var json = JObject.Parse(File.ReadAllText(file));
			var old = json.SelectToken("Applications.$values[0]");
			// Indexing gives the property's value, and its Parent is the JProperty. Removing that
			// drops the whole PlaybackManager entry.
			old["PlaybackManager"].Parent.Remove();
			// The older layout kept a bare SignalGeneratorModel; its $type names the class so the
			// type-aware deserializer can rebuild it.
			old["SignalGeneratorModel"] = JObject.Parse("{'$type': 'SignalStudio.RFSignalGeneratorModel, SignalStudio.Models', 'Address': 'TCPIP0::10.0.0.7::inst0::INSTR', 'Frequency': 2.1e9}");
			old["CrestFactorReductionModel"]["$type"] = "SignalStudio.PATest.Models.CrestFactorReductionModel, SignalStudio.PATest.Models";
			old["CrestFactorReductionModel"]["TargetPapr"] = 7.5;
			old["DigitalPredistortionModel"]["DpdMode"] = "IQLut";
			old["PAModel"]["Power"] = -7.0;
			File.WriteAllText(file, json.ToString());

			var app = NewApplication();
			app.Ancestor<ApplicationManager>().Recall(file);
			File.Delete(file);

			// After migration, the old generator's address and frequency are expected inside the
			// playback model's signal generator submodel.
			var generator = app.PlaybackManager.CurrentModel.GetSubModel<SignalGeneratorModel>();
			Assert.Equal("TCPIP0::10.0.0.7::inst0::INSTR", generator.Address);
			Assert.Equal(2.1e9, generator.Frequency);
			Assert.Equal(7.5, app.CrestFactorReductionModel.TargetPapr);
			// The older DpdMode value IQLut is expected to come back as ApplyOnly, and the older
			// PAModel Power as InputPower.
			Assert.Equal(DpdModeEnum.ApplyOnly, app.DigitalPredistortionModel.DpdMode);
			Assert.Equal(-7, app.PAModel.InputPower);
		}

		[Fact]
		public void RunRefusesAResamplingRatioThatDoesNotDivideTheWaveform()
		{
			var app = NewApplication();
			// A ratio of 4/3 is expected to be refused by Run before any instrument is reached,
			// since no address is set here.
			app.WaveformModel.ResamplingRatio = 4.0 / 3;

			var error = Assert.Throws<InvalidOperationException>(() => app.Run());

			Assert.Equal("Invalid resampling ratio.", error.Message);
		}
	}

	// PA Test against the instrument bench stand-in: Connect, Run and Stop, Capture, results and their export.
	[Collection("Simulator")]
	public class PATestBenchTests
	{
		private readonly Simulator bench;

		/// <summary>
		/// xUnit passes in the Simulator instance that is shared by every class in the Simulator
		/// collection.
		/// </summary>
		public PATestBenchTests(Simulator bench)
		{
			this.bench = bench;
		}

		private PATestApplication NewApplication()
		{
			var app = PATestApplicationTests.NewApplication();
			app.PlaybackManager.CurrentModel.Address = bench.GeneratorAddress;
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			return app;
		}

		[Fact]
		public void ConnectReachesTheGeneratorAndAnalyzerOfTheSettings()
		{
			var app = NewApplication();

			app.Connect();

			Assert.True(app.PlaybackManager.CurrentModel.IsConnected);
			Assert.True(app.CaptureManager.CurrentModel.IsConnected);
			// The model numbers are the ones the bench's simulated instruments report when the
			// drivers connect.
			Assert.Equal("N5182B", app.SignalGeneratorModel.Driver.HardwareResource.ModelNumber);
			Assert.Equal("N9030B", app.CaptureManager.CurrentModel.Driver.HardwareResource.ModelNumber);
		}

		[Fact]
		public void ANewAddressDisconnectsThatInstrument()
		{
			var app = NewApplication();
			app.Connect();

			// Only the instrument whose address changed should drop its connection; the analyzer
			// stays connected.
			app.PlaybackManager.CurrentModel.Address = bench.AwgAddress;

			Assert.False(app.PlaybackManager.CurrentModel.IsConnected);
			Assert.True(app.CaptureManager.CurrentModel.IsConnected);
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
		public void StopDuringRunCancelsItBeforeThePlayback()
		{
			var app = NewApplication();
			// GetTempFileName creates an empty file, so the path exists even though Run is
			// cancelled before the waveform is read.
			var file = Path.GetTempFileName(); // stopped before the waveform is read
			app.WaveformModel.FileName = file;
			app.MeasurementModel.Enabled = false;
			// StopOn raises the cancel flag when the log reports this exact step. Run is expected
			// to end with OperationCanceledException and go back to Idle.
			app.Log.Register(new StopOn("Start playing the waveform.", app));

			Assert.Throws<OperationCanceledException>(() => app.Run());
			File.Delete(file);
			Assert.Equal(ApplicationState.Idle, app.ApplicationState);
		}

		[Fact]
		public void CaptureSetsAManualReferenceLevelFromThePowersAndReturnsTheCaptureLength()
		{
			var app = NewApplication();
			app.PAModel.InputPower = -12;
			app.CaptureManager.CurrentModel.RefPowerMode = AutoManual.Manual;

			var iq = app.Capture(10);

			// The IQ data returned holds exactly CaptureLength samples.
			Assert.Equal(app.CaptureManager.CurrentModel.CaptureLength, iq.Length);
			Assert.Equal(19, app.CaptureManager.CurrentModel.RefPower); // -12 dBm + 10 dB PAPR + 20 dB gain, and 1 dB above
		}

		[Fact]
		public void GetResultsReadsTheAcpMeasurementByName()
		{
			var app = NewApplication();

			MeasureAcp(app);

			var acp = (double[])app.GetResults("ACP");
			// The ACP array holds AdjacentChannelCount lower channels, then the carrier, then as
			// many upper channels. With N adjacent channels there are 2N + 1 entries: "Power" is
			// entry N and "ACP_L1" is entry 0. A name that is not known returns -999.
			Assert.Equal(2 * app.MeasurementModel.AdjacentChannelCount + 1, acp.Length);
			Assert.Equal(acp[app.MeasurementModel.AdjacentChannelCount], app.GetResults("Power"));
			Assert.Equal(acp[0], app.GetResults("ACP_L1"));
			Assert.Equal(-999, app.GetResults("no such result"));
		}

		[Fact]
		public void AnAcpMeasurementIsExportedToCsv()
		{
			var app = NewApplication();
			MeasureAcp(app);

			app.MeasurementManager.ReportMeasureResult();
			var file = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid() + ".csv");
			app.MeasurementModel.ExportMeasurementTrace(file);
			var lines = File.ReadAllLines(file);
			// The spectrum is written beside the main file, named from the main file's path
			// without its extension plus _acp_no_dpd.csv. For example, trace-X.csv gives
			// trace-X_acp_no_dpd.csv.
			var spectrum = Path.ChangeExtension(file, null) + "_acp_no_dpd.csv";
			var points = File.ReadAllLines(spectrum).Length;
			File.Delete(file);
			File.Delete(spectrum);

			var power = (double)app.GetResults("Power");
			// The carrier power is on the line after the "W/O Carrier Power" heading and must
			// match the ACP result to six decimal places.
			Assert.Equal(power, double.Parse(lines[Array.IndexOf(lines, "W/O Carrier Power") + 1]), 6);
			Assert.True(points > 100);
		}

		[Fact]
		public void AManualEnvelopeDelayGoesToTheGeneratorsTriggerAndIQDelays()
		{
			var app = this.NewEnvelopeTrackingApplication();

			// 253 ns splits into two 100 ns steps, 200 ns on the generator's external trigger
			// delay, and the remaining 53 ns on its I/Q delay.
			app.EnvelopeTrackingModel.Delay = 253e-9;

			// the AWG triggers the generator: whole 100 ns steps of its external trigger delay, the rest on its I/Q delay
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				Assert.Equal(200e-9, sg.ExternalDelayTime, 12);
				Assert.Equal(53e-9, sg.IQDelay, 12);
			}
		}

		[Fact]
		public void AlignSweepsTheEnvelopeDelayByAcpAndLeavesItOnTheGenerator()
		{
			var app = this.NewEnvelopeTrackingApplication();
			app.EnvelopeTrackingModel.AlignmentCriteria = AlignmentCriteria.ACP;
			var log = new Lines();
			app.Log.Register(log);

			app.Align();

			// its sweeps ran to the balanced delay that it set (the bench's ACP does not depend on the delay)
			Assert.Contains(log.Text, line => line.StartsWith("Coarse Delay", StringComparison.Ordinal));
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				// Only the total of trigger delay and I/Q delay is compared, model against
				// instrument. This holds whichever way Align split the delay between the two.
				Assert.Equal(app.SignalGeneratorModel.ExternalDelayTime + app.SignalGeneratorModel.IQDelay, sg.ExternalDelayTime + sg.IQDelay, 10);
			}
		}

		[Fact]
		public void AWaveformDownloadedThroughTheAwgAndPsgGoesToTheAwgsMemoryAndTheRFIsSetOnThePsg()
		{
			var app = NewApplication();
			var playback = this.UseAwgAndPsg(app);
			playback.Frequency = 2e9;
			playback.RFOutputEnabled = true;

			// The download is checked against the AWG's memory catalog, not the PSG, which only
			// receives the RF frequency and output state.
			playback.Download(WaveformTests.Tone(4000, 40, 1), "AWGPSG");

			using (var awg = new AxieAwg(bench.AwgAddress))
			using (var psg = new Upconverter(bench.UpconverterAddress))
			{
				awg.HardwareResource.UpdateConnection(awg);
				psg.HardwareResource.UpdateConnection(psg);
				// MMEM:CAT? lists files as quoted name-comma entries, so the test looks for the
				// AWGPSG entry.
				Assert.Contains("\"AWGPSG,", awg.Query("MMEM:CAT?"));
				Assert.Equal(2e9, psg.Frequency);
				Assert.True(psg.RFOutputEnabled);
			}
		}

		[Fact]
		public void IQCalibrationOfThePsgsOutputRunsToItsEndAndRestoresTheRunSettings()
		{
			var app = this.NewIQCalibrationApplication(true);
			var log = new Lines();
			app.Log.Register(log);

			app.IQCalibrate(app.MeasurementModel);

			// in order: a real EVM of what the PSG plays, the EVM after the corrections, the end; no failure
			int before = log.Text.FindIndex(x => x.StartsWith("Before I/Q Calibration, EVM result:", StringComparison.Ordinal));
			int after = log.Text.FindIndex(x => x.StartsWith("After I/Q Calibration, EVM result:", StringComparison.Ordinal));
			// The EVM is parsed from the "Before" line with the invariant culture. A value between
			// -90 and -20 dB shows that a real signal was measured.
			Assert.InRange(double.Parse(Regex.Match(log.Text[before], "RMS-EVM=(\\S+) dB").Groups[1].Value, CultureInfo.InvariantCulture), -90, -20);
			// Both EVM lines must come before the exact "I/Q Calibration complete!" line, in that
			// order.
			Assert.True(before < after && after < log.Text.IndexOf("I/Q Calibration complete!"));
			Assert.DoesNotContain(log.Text, x => x.Contains("fail"));
			// These four were switched on in NewIQCalibrationApplication, and calibration must
			// leave them on afterwards.
			Assert.True(app.CrestFactorReductionModel.Enabled && app.DigitalPredistortionModel.Enabled && app.PAModel.PowerSweepState && app.MeasurementModel.Enabled);
		}

		[Fact]
		public void IQCalibrationWithNoBurstAtTheAnalyzerFailsAndRestoresTheRunSettings()
		{
			var app = this.NewIQCalibrationApplication(false); // the PSG's RF off: nothing reaches the analyzer, no EVM result
			var log = new Lines();
			app.Log.Register(log);

			app.IQCalibrate(app.MeasurementModel);

			Assert.Contains("I/Q Calibration fail!", log.Text);
			// Even after a failed calibration, the run settings must be put back.
			Assert.True(app.CrestFactorReductionModel.Enabled && app.DigitalPredistortionModel.Enabled && app.PAModel.PowerSweepState && app.MeasurementModel.Enabled);
		}

		// AWG I/Q calibration of a WLAN waveform with CFR, DPD and power sweep on, the PSG's RF on or off at 4 GHz (the
		// analyzer follows it), the bench's generator off
		private PATestApplication NewIQCalibrationApplication(bool rf)
		{
			var app = NewApplication();
			var playback = this.UseAwgAndPsg(app);
			playback.Frequency = 4e9;
			playback.RFOutputEnabled = rf;
			app.MeasurementModel.WaveformFormat = WaveformFormat.Wlan;
			EngineTests.UseWaveform(app, Signals.Multitone(8192, 0.4, 1));
			app.CrestFactorReductionModel.Enabled = true;
			app.DigitalPredistortionModel.Enabled = true;
			app.PAModel.PowerSweepState = true;
			// The bench generator's RF is switched off so the PSG is the only source of a signal
			// at the analyzer. With the PSG's RF also off, nothing reaches the analyzer at all.
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				sg.RFOutputEnabled = false;
			}

			return app;
		}

		// the M8190A + PSG playback selected, on the bench's AWG and PSG
		private AxieAwgAndPsgPlaybackModel UseAwgAndPsg(PATestApplication app)
		{
			// "AwgAndUpConverter" is the playback configuration name, and the current model is
			// cast to the matching type.
			app.PlaybackManager.Select("AwgAndUpConverter");
			var playback = (AxieAwgAndPsgPlaybackModel)app.PlaybackManager.CurrentModel;
			playback.AxieAwgModel.Address = bench.AwgAddress;
			playback.UpconverterModel.Address = bench.UpconverterAddress;
			return playback;
		}

		// envelope tracking on the bench's AWG, connected as a Run leaves it (Run stops at the licence check here)
		private PATestApplication NewEnvelopeTrackingApplication()
		{
			var app = NewApplication();
			app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address = bench.AwgAddress;
			app.EnvelopeTrackingModel.Enabled = true;
			app.Connect();
			// The state is set by hand so the delay tests start from a connected application
			// without a Run.
			app.ApplicationState = ApplicationState.Connected;
			return app;
		}

		// the ACP measurement of a Run with measurement on, which stops at the licence check here
		private static void MeasureAcp(PATestApplication app)
		{
			app.Connect();
			using (var connection = app.CaptureManager.CurrentModel.Build())
			{
				// The false argument is passed through to the non-DPD ACP measurement on the
				// capture connection built here.
				app.MeasurementManager.MeasureNoneDpdACP(connection, false);
			}
		}

		// the shell's Stop button, pressed when the log reports a step
		private class StopOn : LogBase
		{
			private readonly string step;
			private readonly ApplicationBase app;

			public StopOn(string step, ApplicationBase app)
				: base("stop")
			{
				this.step = step;
				this.app = app;
			}

			/// <summary>
			/// Plain writes are ignored; only WriteLine lines are compared against the step.
			/// </summary>
			public override void Write(string text)
			{
			}

			public override void WriteLine(TraceLevel level, string text)
			{
				// The flag is OR-ed, so once it is raised, later log lines cannot clear it.
				this.app.CancellationPending |= text == this.step;
			}
		}

		// the lines of the application's log
		private class Lines : LogBase
		{
			public Lines()
				: base("lines")
			{
				this.Text = new List<string>();
			}

			public List<string> Text { get; private set; }

			public override void Write(string text)
			{
			}

			public override void WriteLine(TraceLevel level, string text)
			{
				// The lock makes concurrent WriteLine calls add to the list one at a time.
				lock (this.Text)
				{
					this.Text.Add(text);
				}
			}
		}
	}

	// PA Test playing on a LAN generator, whose secure download goes through its FTP server (the two-band bench's first generator).
	public class PATestPlaybackTests : IClassFixture<TwoBandBench>
	{
		private readonly TwoBandBench bench;

		public PATestPlaybackTests(TwoBandBench bench)
		{
			this.bench = bench;
		}

		[Fact]
		public void RunPlaysAUserDefinedCsvWaveformOnTheGenerator()
		{
			var app = PATestApplicationTests.NewApplication();
			app.PlaybackManager.CurrentModel.Address = bench.GeneratorAddresses[0];
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			var file = Path.GetTempFileName() + ".csv";
			// The two tones are added sample by sample into one 4000-sample waveform.
			var tones = WaveformTests.Tone(4000, 200, 0.4).Zip(WaveformTests.Tone(4000, 600, 0.4), (a, b) => a + b);
			File.WriteAllLines(file, tones.Select(x => x.Real.ToString("R") + "," + x.Imaginary.ToString("R")));
			app.WaveformModel.WaveformType = WaveformType.UserDefined; // a .csv dropped on the block diagram
			app.WaveformModel.FileType = FileTypeEnum.CsvOrText;
			app.WaveformModel.FileName = file;
			app.WaveformModel.SampleRate = 10e6;
			app.MeasurementModel.Enabled = false;

			app.Run();

			File.Delete(file);
			using (var sg = new SignalGenerator(bench.GeneratorAddresses[0]))
			{
				sg.HardwareResource.UpdateConnection(sg);
				// All 4000 CSV samples are expected on the generator at the 10 MHz rate that was
				// set, with no resampling.
				Assert.Equal(4000, sg.QueryWaveformPoints(sg.QuerySelectedFileName()));
				Assert.Equal(10e6, sg.SampleClock);
			}
		}

		[Fact]
		public void RunWithEnvelopeTrackingPlaysTheWaveformAndItsEnvelopeOnTwoGenerators()
		{
			var app = PATestApplicationTests.NewApplication();
			app.PlaybackManager.CurrentModel.Address = bench.GeneratorAddresses[0];
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			EngineTests.UseWaveform(app, Signals.Multitone(4096, 0.4, 1));
			app.MeasurementModel.Enabled = false;
			app.EnvelopePlaybackManager.Select(EnvelopeSignalGeneratorConfigurationType.SignalGenerator); // "MXG/EXG"
			var envelopeModel = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
			envelopeModel.Address = bench.GeneratorAddresses[1];
			app.EnvelopeTrackingModel.Enabled = true; // trigger master: the envelope generator; the unpredistorted envelope

			app.Run();

			// The envelope is computed again from the application so it can be compared byte for
			// byte with what the envelope generator holds.
			var envelope = app.EnvelopeTrackingModel.CaculateEnvelope(app).ToWaveform();
			using (var sg = new SignalGenerator(bench.GeneratorAddresses[0]))
			using (var envelopeSG = new SignalGenerator(bench.GeneratorAddresses[1]))
			{
				sg.HardwareResource.UpdateConnection(sg);
				envelopeSG.HardwareResource.UpdateConnection(envelopeSG);
				Assert.True(sg.ArbEnabled);
				Assert.Equal(4096, sg.QueryWaveformPoints(sg.QuerySelectedFileName()));

				// the envelope is the I of WFM1:Envelope, Q zero, at the envelope sample rate and on the common-mode voltage
				Assert.True(envelopeSG.ArbEnabled);
				Assert.Equal("Envelope", envelopeSG.QuerySelectedFileName());
				var iq = envelopeSG.QueryFileBytes("Envelope");
				Assert.Equal(envelope, iq.Where((x, i) => i % 4 < 2));
				Assert.All(iq.Where((x, i) => i % 4 >= 2), x => Assert.Equal(0, x));
				Assert.Equal(envelopeModel.SampleRate, envelopeSG.SampleClock);
				Assert.Equal(app.EtpsModel.Vcm, envelopeSG.QueryNumber(":DM:IQAD:EXT:IOFF?"));
			}
		}
	}
}
