namespace SignalStudio.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using SignalStudio.PATest.Models;
	using Xunit;

	/// <summary>
	/// The bench as the 89600 VSA and the secure downloads reach it: the analyzer on 5025 (the VSA configures a LAN
	/// analyzer as TCPIP0::host::inst0::INSTR) and the generator's FTP server on 21.
	/// </summary>
	public sealed class LanBench : IDisposable
	{
		private readonly Process process;

		public LanBench()
		{
			// Port 0 lets the system pick a free loopback port. The listener stops so that the
			// simulator can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			this.GeneratorAddress = "TCPIP0::127.0.0.1::" + port + "::SOCKET";
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe");
			// Only the generator port is chosen here. The analyzer and FTP ports are fixed at 5025
			// and 21, so they must be free on this machine.
			this.process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --sg {1} --awg 0 --sa 5025 --scope 0 --ftp 21", exe, port)) { UseShellExecute = false, RedirectStandardOutput = true });
			string line;
			// Tests connect only after the simulator prints "ready". ReadLine gives null once its
			// output ends, and that ends the wait with an error.
			while ((line = this.process.StandardOutput.ReadLine()) != "ready")
			{
				if (line == null)
				{
					throw new InvalidOperationException("The bench did not start: ports 5025 and 21 must be free.");
				}
			}
		}

		public string GeneratorAddress { get; private set; }

		public string AnalyzerAddress
		{
			get { return "TCPIP0::127.0.0.1::5025::SOCKET"; }
		}

		public void Dispose()
		{
			// xUnit disposes a class fixture once, after all the tests of the class.
			this.process.Kill();
			this.process.Dispose();
		}
	}

	// The playback and capture managers of PA Test, as the shell composes them, against the bench.
	public class PlaybackCaptureTests : IClassFixture<LanBench>
	{
		private readonly LanBench bench;
		private readonly PATestApplication app;

		public PlaybackCaptureTests(LanBench bench)
		{
			// xUnit builds a new instance per test, so each test gets its own shell on the one
			// shared bench.
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Select("PATest");
			this.app = (PATestApplication)shell.Application;
			this.bench = bench;
		}

		[Fact]
		public void AWaveformDownloadedThroughThePlaybackManagerPlaysOnTheGenerator()
		{
			var playback = this.Play(WaveformTests.Tone(4000, 40, 1));

			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			using (var connection = playback.Build(null))
			{
				sg.HardwareResource.UpdateConnection(sg);

				Assert.Contains("PATEST", sg.QuerySelectedFileName());
				Assert.Equal(4000, sg.QueryWaveformPoints("PATEST"));
				Assert.True(sg.ArbEnabled && sg.RFOutputEnabled);
				Assert.Equal(-20, sg.Amplitude);
				// A name that was never downloaded must be refused.
				Assert.Throws<InvalidOperationException>(() => playback.SelectWaveform(connection, "NOSUCH"));
			}
		}

		[Fact]
		public void TheAnalyzerAndTheVsaCaptureTheWaveformPlayed()
		{
			this.Play(WaveformTests.Tone(4000, 40, 1));

			foreach (var name in new[] { "RFSignalAnalyzer", "89600Vsa" })
			{
				var capture = this.app.CaptureManager.Items.Single(x => x.Name == name);
				capture.Address = bench.AnalyzerAddress;
				capture.Frequency = 1e9;
				capture.SampleRate = 10e6;
				// 2000 samples at 10 MS/s are 200 us. The tone is 40 cycles in 4000 samples at 10
				// MHz, which is 100 kHz, so 20 of its periods fit and it falls on a bin.
				capture.CaptureLength = 2000;

				var iq = capture.Capture();

				// 20 dB of gain in the amplifier; all of the power at the tone's frequency (20 cycles in 2000 samples).
				var power = iq.Average(x => x.MagnitudeSquared);
				Assert.Equal(2000, iq.Length);
				// |x|^2 / 100 is in watts and adding 30 gives dBm. A -20 dBm input plus 20 dB of
				// gain should read 0 dBm.
				Assert.InRange(30 + 10 * Math.Log10(power / 100), -2, 2);
				// This is the share of the power that sits in the 20-cycle bin.
				Assert.InRange(Math.Pow(WaveformTests.Amplitude(iq, 20), 2) / power, 0.99, 1.0);
			}
		}

		// Downloads and plays the waveform at 1 GHz, -20 dBm, 10 MHz through the selected RF signal generator.
		private SignalStudio.Hardware.Playback.PlaybackModel Play(Complex[] waveform)
		{
			var playback = this.app.PlaybackManager.CurrentModel;
			playback.Address = bench.GeneratorAddress;
			playback.Frequency = 1e9;
			playback.Amplitude = -20;
			playback.SampleClock = 10e6;
			playback.RFOutputEnabled = true;
			playback.Download(waveform, "PATEST");
			return playback;
		}
	}
}
