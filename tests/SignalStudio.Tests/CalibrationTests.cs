namespace SignalStudio.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using SignalStudio.Hardware.Calibration;
	using SignalStudio.Hardware.Calibration.Engine;
	using Xunit;

	// The channel calibration of the playback models: the calibration signal is generated, played through a channel and
	// measured into a correction filter file, which the calibration downloader's engine applies to the waveforms.
	public class CalibrationTests
	{
		// A channel with a tilt: 1 + (0.3 + 0.1i) z^-1, over 1.1 to 1.3 in the band of the test waveform.
		private static readonly Complex[] Response = { new Complex(1, 0), new Complex(0.3, 0.1) };

		[Fact]
		public void TheMeasuredCorrectionFlattensTheChannel()
		{
			var file = Path.Combine(Path.GetTempPath(), "cal-" + Guid.NewGuid() + ".csv");
			var model = new CalibrationModel { SampleRate = 100e6, Bandwidth = 80e6, AverageCount = 1, FileName = file };
			var signal = model.Generate();

			// Three periods with the first 1000 samples dropped make a capture that starts partway
			// through the signal, so Measure has to find where the calibration signal begins.
			var results = model.Measure(Channel(Enumerable.Repeat(signal, 3).SelectMany(x => x).Skip(1000).ToArray()));
			var engine = new CalibrationEngine(true, file, model.SampleRate, model.SampleRate);
			var tones = new[] { -800, -400, 0, 400, 800 };
			var waveform = tones.Select(k => WaveformTests.Tone(4096, k, 1)).Aggregate((a, b) => a.Zip(b, (x, y) => x + y).ToArray());
			engine.Run(waveform, new byte[waveform.Length]);
			var before = tones.Select(k => WaveformTests.Amplitude(Channel(waveform), k)).ToArray();
			var after = tones.Select(k => WaveformTests.Amplitude(Channel(engine.ActiveWaveform), k)).ToArray();
			File.Delete(file);

			Assert.True(results.Ok);
			// The tilt alone spreads the five tone amplitudes by 1.2 to 1.3. After the correction
			// they must agree within 1 %.
			Assert.InRange(before.Max() / before.Min(), 1.2, 1.3);
			Assert.InRange(after.Max() / after.Min(), 1, 1.01);
		}

		[Fact]
		public void ACaptureThatHoldsNoCalibrationSignalIsRefused()
		{
			var settings = new TxCalAlgorithmSettings { BandWidth = 80e6, CalSignalSampleRate = 100e6, NumAverages = 3 };

			// A thousand zero samples hold no calibration signal at all.
			var results = new VectorTxCalibrationMeas().Calibrate(settings, new Complex[1000]);

			Assert.False(results.Ok);
			Assert.Equal("Calibration Failed - input data not suitable", results.PostCalAssessment);
			Assert.Throws<ArgumentNullException>(() => new CalibrationModel().Measure(null));
			Assert.Throws<FileNotFoundException>(() => new CalibrationEngine(true, Path.Combine(Path.GetTempPath(), "none.csv"), 1e8, 1e8));
		}

		// The waveform played periodically through the channel.
		private static Complex[] Channel(Complex[] x)
		{
			// The index (n + length - 1) % length wraps the delayed sample round, so the channel
			// acts as if the waveform repeats and each tone stays on its bin.
			return Enumerable.Range(0, x.Length).Select(n => Response[0] * x[n] + Response[1] * x[(n + x.Length - 1) % x.Length]).ToArray();
		}
	}
}
