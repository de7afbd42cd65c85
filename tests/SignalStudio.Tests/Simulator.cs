/*
 * Starts the instrument simulator under mono, giving the generator, AWG, analyzer and upconverter
 * each a loopback port, and waits for it to print "ready" before any test uses it. The ports are
 * first built into VISA socket addresses and then read back out of those addresses for the command
 * line. The "Simulator" collection shares one instance across its test classes, and xUnit disposes
 * it, killing the process, once they finish.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using Xunit;

	/// <summary>
	/// Starts the instrument bench stand-in (stubs/InstrumentSimulator) on free ports of this machine.
	/// </summary>
	public sealed class Simulator : IDisposable
	{
		private readonly Process process;

		public Simulator()
		{
			this.GeneratorAddress = Address(FreePort());
			this.AwgAddress = Address(FreePort());
			this.AnalyzerAddress = Address(FreePort());
			this.UpconverterAddress = Address(FreePort());
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe");
			var info = new ProcessStartInfo("mono", string.Format("\"{0}\" --sg {1} --awg {2} --sa {3} --scope 0 --psg {4}", exe, Port(this.GeneratorAddress), Port(this.AwgAddress), Port(this.AnalyzerAddress), Port(this.UpconverterAddress)))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			this.process = Process.Start(info);
			// Blocks until the simulator's standard output gives the line "ready"; any earlier
			// lines are dropped.
			while (this.process.StandardOutput.ReadLine() != "ready")
			{
			}
		}

		public string GeneratorAddress { get; private set; }

		public string AwgAddress { get; private set; }

		public string AnalyzerAddress { get; private set; }

		public string UpconverterAddress { get; private set; }

		public void Dispose()
		{
			this.process.Kill();
			this.process.Dispose();
		}

		private static string Address(int port)
		{
			return "TCPIP0::127.0.0.1::" + port + "::SOCKET";
		}

		private static string Port(string address)
		{
			return address.Split(new[] { "::" }, StringSplitOptions.None)[2];
		}

		private static int FreePort()
		{
			// Binding port 0 lets the system choose a free port; the listener stops at once so the
			// simulator can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	[CollectionDefinition("Simulator")]
	public class SimulatorCollection : ICollectionFixture<Simulator>
	{
	}
}
