/*
 * Drives the waveform engines end to end: it writes samples through each file format, reads them
 * back and compares them, and puts known tones through the resampler, the interpolator, the
 * calibration engine and a low-pass filter, measuring each tone's amplitude at its own frequency.
 * It also checks that malformed files and bad arguments raise exceptions, and that PA Test
 * processing turns a file into a burst with its markers. Every file goes in a folder that xUnit
 * creates for each test instance and deletes when it disposes it.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using SignalStudio.Engine;
	using SignalStudio.Hardware.Calibration.Engine;
	using Xunit;

	// Waveform files, resampling and filtering through the engines the PA Test wires (Factory, BasicEngine).
	public class WaveformTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "wfm-" + Guid.NewGuid());

		public WaveformTests()
		{
			Directory.CreateDirectory(this.folder);
		}

		public void Dispose()
		{
			Directory.Delete(this.folder, true);
		}

		[Fact]
		public void EachUserFileReadsBackTheSamplesWrittenToIt()
		{
			// Two tones of 7 and 31 cycles, so the peak can reach 0.9 and no sample can pass full
			// scale.
			var samples = Tone(1200, 7, 0.6).Zip(Tone(1200, 31, 0.3), (a, b) => a + b).ToArray();
			var files = new IQFile[]
			{
				new IQTextFile(this.Name("iq.csv")),
				new IQTwoTextFiles(this.Name("i.txt") + "," + this.Name("q.txt")),
				new IQUserFile(this.Name("iq.bin")),
				new IQMatlabFile(this.Name("iq.mat")),
			};
			// Set before the file is written; the assertion after the loop checks that writing
			// samples keeps this entry.
			files[3].Data["XDelta"] = 1e-7;
			var envelope = new MatlabDataFile(this.Name("env.mat"));
			envelope.WriteDouble(new[] { 0.25, 0.5, 1.0 });

			foreach (var file in files)
			{
				file.WriteComplex64(samples);
				// The sample rate comes from the caller, not from the file, so the output must
				// report 12.5e6.
				var reader = new UserDefinedFileReader(file, 12.5e6) { BuildMarkerEnabled = false, Log = new Log() };
				reader.Run();

				Assert.Equal(12.5e6, reader.Output.SampleRate);
				AssertSame(samples, reader.Output.IQArray());
			}
			Assert.Equal(1e-7, files[3].Data["XDelta"]);
			Assert.Equal(new[] { 0.25f, 0.5f, 1.0f }, envelope.ReadSingle());
		}

		[Fact]
		public void AnExportedWaveformReadsBackAsASignalStudioFileOrAnInstrumentFile()
		{
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Select("PATest");
			var samples = Tone(1000, 13, 0.8);
			// Marker bit 1 is set on the first 100 of the 1000 samples.
			var markers = Enumerable.Range(0, 1000).Select(i => (byte)(i < 100 ? 1 : 0)).ToArray();
			var secure = new SmallWaveform64(samples, markers) { SampleRate = 12.5e6 };
			secure.UpdateExportService(shell.Application.Get<ExportServiceBase>());
			// Without the export service and with IsSecure false, the export gives a file that
			// IQUserFile reads directly.
			var plain = new SmallWaveform64(samples, markers) { IsSecure = false };

			secure.Export(this.Name("secure.wfm"));
			plain.Export(this.Name("plain.wfm"));
			var reader = new SignalStudioFileReader(this.Name("secure.wfm"));
			reader.Run();

			Assert.Equal(12.5e6, reader.Output.SampleRate);
			Assert.Equal(markers, reader.Output.MarkerArray());
			AssertSame(samples, reader.Output.IQArray());
			AssertSame(samples, new IQUserFile(this.Name("plain.wfm")).ReadComplex64().ToArray());
		}

		[Fact]
		public void TheReadersRefuseFilesThatAreNotTheirs()
		{
			File.WriteAllBytes(this.Name("odd.bin"), new byte[] { 1, 2, 3, 4, 5 });
			File.WriteAllLines(this.Name("i.txt"), new[] { "1", "2" });
			File.WriteAllLines(this.Name("q.txt"), new[] { "1" });

			Assert.Throws<InvalidFileException>(() => new UserDefinedFileReader(new IQUserFile(this.Name("odd.bin")), 1e6).Run());
			Assert.Throws<InvalidFileException>(() => new UserDefinedFileReader(new IQTwoTextFiles(this.Name("i.txt") + "," + this.Name("q.txt")), 1e6).Run());
			Assert.Throws<InvalidFileException>(() => new SignalStudioFileReader(this.Name("i.txt")).Run());
			Assert.Throws<FileNotFoundException>(() => new SignalStudioFileReader(this.Name("none.wfm")).Run());
			// An empty file name must raise ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => new SmallWaveform64(Tone(10, 1, 1)).Export(string.Empty));
		}

		[Fact]
		public void AToneStaysAtItsFrequencyThroughResampling()
		{
			// 100 cycles over 1000 samples at 10 MHz is a 1 MHz tone.
			var input = new SmallWaveform64(Tone(1000, 100, 1), new byte[1000]) { SampleRate = 10e6 };

			foreach (var ratio in new[] { 1.25, 0.8 })
			{
				var resampler = new Resampler(ratio, -1) { Input = input };
				resampler.Run();

				Assert.Equal(10e6 * ratio, resampler.Output.SampleRate);
				// The marker count follows the ratio: 1000 × 1.25 = 1250 and 1000 × 0.8 = 800.
				Assert.Equal((int)(1000 * ratio), resampler.Output.MarkerArray().Length);
				Assert.InRange(Amplitude(resampler.Output.IQArray(), 100), 0.99, 1.01);
			}
			Assert.InRange(Amplitude(DspMethods.Interpolate(input.IQArray(), 3), 100), 0.99, 1.01);
			// An odd length and a negative frequency, checked with the same amplitude test.
			Assert.InRange(Amplitude(DspMethods.Interpolate(Tone(1001, -100, 1), 3), -100), 0.99, 1.01);

			// The calibration engine's resampler (correction off), which takes a waveform to the calibration bandwidth's rate.
			File.WriteAllText(this.Name("none.csv"), string.Empty);
			var engine = new CalibrationEngine(false, this.Name("none.csv"), 10e6, 20e6);
			engine.Run(input.IQArray(), input.MarkerArray());
			Assert.Equal(20e6, engine.SamplingRate);
			// Going from 10 MHz to 20 MHz doubles the 1000 samples to 2000; the second Run below
			// must give the same rate and length again.
			Assert.Equal(2000, engine.ActiveWaveform.Length);
			Assert.InRange(Amplitude(engine.ActiveWaveform, 100), 0.99, 1.01);
			engine.Run(input.IQArray(), input.MarkerArray());
			Assert.Equal(20e6, engine.SamplingRate);
			Assert.Equal(2000, engine.ActiveWaveform.Length);
		}

		[Fact]
		public void TheLowPassFilterKeepsThePassBandAndAttenuatesTheStopBand()
		{
			// 0.5 MHz and 3 MHz tones at 10 MHz; the pass band ends at 1 MHz, the stop band starts at 2 MHz.
			var taps = ParksMcClellanLowPassFilterDesigner.Generate(1e6, 2e6, 0.1, 60, 10e6, 300);
			// 50 cycles over 1000 samples at 10 MHz is 0.5 MHz, and 300 cycles is 3 MHz.
			var input = Tone(1000, 50, 1).Zip(Tone(1000, 300, 1), (a, b) => a + b).ToArray();
			var filter = new Filter(taps, true, true) { Input = new SmallWaveform64(input, new byte[1000]) };

			filter.Run();

			Assert.InRange(Amplitude(filter.Output.IQArray(), 50), 0.99, 1.01);
			// The bound 10^(-50/20) ≈ 0.00316 is 50 dB down, below the 60 dB the design asked for.
			Assert.InRange(Amplitude(filter.Output.IQArray(), 300), 0, Math.Pow(10, -50 / 20.0));
		}

		[Fact]
		public void ResamplingAndFilteringRefuseWhatTheyCannotDo()
		{
			var input = new SmallWaveform64(Tone(100, 1, 1), new byte[100]);

			Assert.Throws<ArgumentOutOfRangeException>(() => new Resampler(0, -1) { Input = input }.Run());
			Assert.Throws<ArgumentOutOfRangeException>(() => DspMethods.Interpolate(input.IQArray(), 0));
			// An empty tap array must raise ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => new Filter(new double[0], true, false) { Input = input }.Run());
			// The 99-sample output buffer is shorter than the 100-sample input.
			Assert.Throws<ArgumentException>(() => new ComplexFilter(new[] { 1.0 }).Do(input.IQArray(), new Complex[99]));
		}

		[Fact]
		public void ProcessingResamplesAFileAndMakesABurstOfItWithItsMarkers()
		{
			var samples = Tone(1000, 7, 0.5);
			new IQTextFile(this.Name("in.csv")).WriteComplex64(samples);
			var app = Signals.Application();
			var processing = new SignalStudio.PATest.Details.Processing.ProcessingViewModel(app);
			var model = processing.ProcessingModel;
			model.InputFileName = this.Name("in.csv");
			model.OutputFileName = this.Name("resampled.csv");
			// A ratio of 2 turns the 1000 input samples into the 2000 that the first assertion
			// expects.
			model.ResamplingRatio = 2;
			processing.Resample();
			model.OutputFileName = this.Name("burst.csv");
			model.SampleRate = 1e6;
			model.WaveformLength = 1000;
			model.StartsWithT1Enabled = true;
			model.T1LeadInterval = 20e-6;
			model.T3LagInterval = 10e-6;
			// At 1 MHz these intervals are 20 lead, 10 lag and 100 idle samples around the 1000
			// waveform samples, 1130 in all.
			model.T4IdleInterval = 100e-6;

			processing.GenerateBurst();

			Assert.Equal(2000, new IQTextFile(this.Name("resampled.csv")).ReadComplex64().DirectToArray().Length);
			var burst = new IQTextFile(this.Name("burst.csv")).ReadComplex64().DirectToArray();
			Assert.Equal(20 + 1000 + 10 + 100, burst.Length);
			Assert.All(burst.Take(20).Concat(burst.Skip(1020)), x => Assert.Equal(0, x.Magnitude));
			Assert.All(Enumerable.Range(0, 1000), n => Assert.InRange((burst[20 + n] - samples[n]).Magnitude, 0, 1e-6));
			// After 20 lead samples, the waveform's first sample is number 21 counting from 1; the
			// lead, the waveform and the lag together span 20 + 1000 + 10 = 1030.
			Assert.Equal("21,120", app.WaveformModel.Marker1Bits); // the waveform's start
			Assert.Equal("1,1030", app.WaveformModel.Marker2Bits); // the RF on: lead, waveform and lag
		}

		// A tone of the given number of cycles over the record.
		internal static Complex[] Tone(int length, double cycles, double amplitude)
		{
			// Each sample is amplitude · e^(j2π·cycles·n/length), so the tone completes exactly
			// the given number of cycles over the record.
			return Enumerable.Range(0, length).Select(n => new Complex(amplitude * Math.Cos(2 * Math.PI * cycles * n / length), amplitude * Math.Sin(2 * Math.PI * cycles * n / length))).ToArray();
		}

		// The amplitude of the tone of the given number of cycles over the record.
		internal static double Amplitude(Complex[] x, double cycles)
		{
			var sum = Complex.Zero;
			for (int n = 0; n < x.Length; n++)
			{
				// Multiplying by the conjugate tone and summing is the DFT at that frequency; for
				// Tone(1000, 100, 1) every term is 1, and the sum divided by 1000 gives 1.
				sum += x[n] * new Complex(Math.Cos(2 * Math.PI * cycles * n / x.Length), -Math.Sin(2 * Math.PI * cycles * n / x.Length));
			}

			return sum.Magnitude / x.Length;
		}

		// The samples read, scaled to the peak of the samples written, as those written (to 16 bit resolution).
		private static void AssertSame(Complex[] expected, Complex[] actual)
		{
			// Rescales the read samples to the written peak, so formats that normalise to full
			// scale still compare; the 2/32767 tolerance allows two 16-bit steps.
			var scale = expected.Max(x => Math.Max(Math.Abs(x.Real), Math.Abs(x.Imaginary))) / actual.Max(x => Math.Max(Math.Abs(x.Real), Math.Abs(x.Imaginary)));
			Assert.Equal(expected.Length, actual.Length);
			Assert.All(Enumerable.Range(0, expected.Length), n => Assert.InRange((actual[n] * scale - expected[n]).Magnitude, 0, 2.0 / 32767));
		}

		private string Name(string file)
		{
			return Path.Combine(this.folder, file);
		}
	}
}
