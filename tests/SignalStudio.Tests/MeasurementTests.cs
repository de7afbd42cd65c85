namespace SignalStudio.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using PAEAnalyzer.HardWare;
	using SignalStudio.Hardware.MultiChannelAnalyzer;
	using SignalStudio.PATest.Engine;
	using SignalStudio.PATest.Measurement.ChannelPower;
	using SignalStudio.PATest.Models;
	using Xunit;

	// The measurements of the PA Test application on signals whose answers are known.
	public class MeasurementTests
	{
		[Fact]
		public void AmAmAmPmAndDeltaEvmFollowTheAmplifier()
		{
			var app = new PATestApplication();
			app.PAModel.LossOut = 1;
			var x = Signals.AtPower(Signals.Multitone(8192, 0.4, 1), 0);
			var y = Signals.Amplifier(x);
			double gain = Math.Sqrt(y.Average(v => v.MagnitudeSquared) / x.Average(v => v.MagnitudeSquared));

			app.MeasurementManager.UpdateBaseBandIQ(x, 0, x.Length);
			app.MeasurementManager.UpdateNoneDpdIQ(y, 0, y.Length);
			app.MeasurementManager.MeasureNoneDpdAM(gain, false);

			var result = app.MeasurementManager.NoneDpdMeasureResult.AmResult;
			double scale = 1 / gain;
			double deltaEvm = Math.Sqrt(x.Select((v, n) => (y[n] * scale - v).MagnitudeSquared).Sum() / x.Sum(v => v.MagnitudeSquared));
			Assert.True(result.IsResultsValid);
			for (int n = 0; n < x.Length; n += 97)
			{
				var expected = Signals.Gain(x[n].Magnitude);
				Assert.Equal(10 * Math.Log10(x[n].MagnitudeSquared / 100) + 30, result.PowerRef[n], 6);
				Assert.Equal(20 * Math.Log10(expected.Magnitude) + 1, result.PowerSigOverPowerRef[n], 6);
				Assert.Equal(Math.Atan2(expected.Imaginary, expected.Real) * 180 / Math.PI, result.Phase[n], 6);
			}

			Assert.InRange(result.Phase.Max(), 4, 10);
			Assert.Equal(deltaEvm, result.DeltaEvm, 9);

			// with the reference's mean phase taken out, the powers keep the output loss compensation
			var reference = x.ToArray();
			var corrected = app.MeasurementManager.CaculateSyncedMeasurement(x.Length, true, y.Select(v => v * scale).ToArray(), ref reference, gain);
			Assert.Equal(result.PowerSigOverPowerRef[97], corrected.PowerSigOverPowerRef[97], 6);
		}

		[Fact]
		public void DeltaEvmOfANoisyCaptureIsItsNoiseInTheDynamicEvmTrace()
		{
			var app = new PATestApplication();
			var manager = app.MeasurementManager;
			var x = Signals.AtPower(Signals.Multitone(8192, 0.4, 1), 0);
			var snrs = new[] { 20.0, 30.0, 40.0 };

			// a power sweep measuring raw EVM: delta EVM of each step into the dynamic EVM trace
			for (int step = 0; step < snrs.Length; step++)
			{
				var y = AddNoise(x.Select(v => v * 10).ToArray(), snrs[step], step);
				manager.UpdateBaseBandIQ(x, 0, x.Length);
				manager.UpdateNoneDpdIQ(y, 0, y.Length);
				manager.MeasureNoneDpdAM(10, false);
				manager.DisplayDeltaEvm(null, -10 + step, manager.NoneDpdMeasureResult.AmResult.DeltaEvm, 10 + step, step == 0, step == snrs.Length - 1, false);
			}

			var trace = manager.DynamicEvmMeasurementResult.TraceData.ToArray();
			Assert.Equal(3, trace.Length);
			Assert.True(manager.DynamicEvmMeasurementResult.IsFinished);
			for (int step = 0; step < snrs.Length; step++)
			{
				Assert.Equal(-10 + step, trace[step].InputPower);
				Assert.Equal(10 + step, trace[step].ChannelPower);
				Assert.InRange(trace[step].RMS_EVM_Avg / Math.Pow(10, -snrs[step] / 20), 0.95, 1.05);
			}
		}

		[Fact]
		public void CcdfOfGaussianNoiseCountsTheMarkedSamples()
		{
			// complex Gaussian noise: P(power > t * mean) = exp(-t); then an idle part that the markers leave out
			var noise = AddNoise(new Complex[1 << 17], 0, 1);
			var waveform = noise.Concat(new Complex[1 << 15]).ToArray();
			var markers = waveform.Select((v, n) => (byte)(n < noise.Length ? 1 : 0)).ToArray();
			var ccdf = new CCDFAlg();

			ccdf.CalculateCCDF(waveform, markers);

			// one row for all samples, one for the marked ones: levels at 10 %, 1 %, ... 0.0001 %, then the PAPR
			Assert.Equal(2, ccdf.CcdfList.Length);
			var marked = ccdf.CcdfList[1];
			Assert.Equal(10 * Math.Log10(Math.Log(10)), marked[0], 1);
			Assert.Equal(10 * Math.Log10(Math.Log(100)), marked[1], 1);
			Assert.InRange(marked[2] - 10 * Math.Log10(Math.Log(1000)), -0.2, 0.2);
			Assert.Equal(Signals.Papr(noise), marked[6], 6);
			Assert.Equal(marked[6] + 10 * Math.Log10(1.25), ccdf.CcdfList[0][6], 6);

			// then a tone, whose power never rises above its mean: no level of the noise is left
			ccdf.CalculateCCDF(WaveformTests.Tone(1 << 12, 5, 1), new byte[1 << 12].Select(m => (byte)1).ToArray());
			Assert.All(ccdf.CcdfList[1].Take(6), level => Assert.Equal(0, level, 6));
		}

		[Fact]
		public void PaeIsTheAddedRfPowerOverTheSupplyPower()
		{
			// RF out of a PA at -10 dBm peak input; its supply at 5 V through a 0.1 ohm shunt draws twice the RF power plus 0.5 W
			var envelope = Signals.AtPower(Signals.Multitone(8192, 0.4, 1), 20).Select(v => v.Magnitude).ToArray();
			var rfPower = envelope.Select(e => e * e / 100).ToArray();
			var supply = rfPower.Select(p => 2 * p + 0.5).ToArray();
			var inputPower = envelope.Select(e => Math.Pow(e / envelope.Max() / 10, 2) / 100).ToArray();
			var measurements = new List<Measurement>
			{
				Traces(supply.Select(p => 5 + p / 5 * 0.1).ToArray(), supply.Select(p => 5.0).ToArray()),
				Traces(envelope),
			};
			var pae = new PAECalculation { ShuntResistor = 0.1, PAInAmplitude = -10, UpdatedSampleRate = 1e6 };

			var results = InFolder(Path.GetTempPath(), () => pae.Calculate_SingleEndedConnection(measurements));

			var expected = rfPower.Select((p, n) => (p - inputPower[n]) / supply[n]).ToArray();
			Assert.Equal(expected.Length, results["PAE"].Length);
			Assert.True(results["PAE"].Select((v, n) => Math.Abs(v - expected[n])).Max() < 1e-9);
			Assert.Equal(expected.Average(), results["AveragedPAE"][0], 9);
			Assert.Equal(0.1 * supply.Max() / 5, results["MaxV1V2Delta"][0], 9);

			// the same traces through the differential connection's calculation
			measurements = new List<Measurement> { Traces(supply.Select(p => 5 + p / 5 * 0.1).ToArray(), supply.Select(p => 5.0).ToArray()), Traces(envelope) };
			results = InFolder(Path.GetTempPath(), () => pae.CalculateDifferentialConnection(measurements));
			Assert.Equal(0.1 * supply.Max() / 5, results["MaxV1V2Delta"][0], 9);
			Assert.All(results["V2"], v => Assert.Equal(5, v, 9));
		}

		// a measurement of one or two channels of real traces at 1 MHz, as the PAE analyzers give them (I/Q pairs)
		private static Measurement Traces(params double[][] channels)
		{
			return new Measurement
			{
				SampleRate = 1e6,
				Channels = channels.Select(c => new MeasurementChannel { rawIQData = c.SelectMany(v => new[] { v, 0.0 }).ToArray() }).ToList(),
			};
		}

		private static Complex[] AddNoise(Complex[] signal, double snr, int seed)
		{
			var random = new Random(seed);
			double power = signal.Any(v => v.MagnitudeSquared > 0) ? signal.Average(v => v.MagnitudeSquared) : 1;
			double sigma = Math.Sqrt(power * Math.Pow(10, -snr / 10) / 2);
			return signal.Select(v =>
			{
				double r = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * sigma, phase = 2 * Math.PI * random.NextDouble();
				return v + Signals.Polar(r, phase);
			}).ToArray();
		}

		// PAECalculation writes debug traces to c:\temp\, a relative name here: it runs in a scratch folder
		private static T InFolder<T>(string folder, Func<T> action)
		{
			var current = Directory.GetCurrentDirectory();
			var scratch = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString()));
			Directory.SetCurrentDirectory(scratch.FullName);
			try
			{
				return action();
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
				scratch.Delete(true);
			}
		}
	}

	// ACP and channel power measured by the analyzer of the bench, of a signal with known adjacent leakage.
	[Collection("Simulator")]
	public class AnalyzerMeasurementTests
	{
		private readonly Simulator bench;

		public AnalyzerMeasurementTests(Simulator bench)
		{
			this.bench = bench;
		}

		[Fact]
		public void AcpRuleAndChannelPowerMeasureKnownLeakage()
		{
			// a 3.84 MHz channel with leakage at -30 dBc 5 MHz above and -40 dBc 5 MHz below, played at -30 dBm
			// through the bench's 20 dB amplifier (far below its compression)
			double rate = 30.72e6;
			var channel = Signals.Multitone(30720, 3.7e6 / rate, 1);
			var leakage = Signals.Multitone(30720, 3.4e6 / rate, 2);
			double ratio = Math.Sqrt(channel.Average(v => v.MagnitudeSquared) / leakage.Average(v => v.MagnitudeSquared));
			var waveform = channel.Select((v, n) => v + leakage[n] * ratio *
				(Signals.Polar(Math.Pow(10, -30 / 20.0), 2 * Math.PI * 5e6 * n / rate) + Signals.Polar(Math.Pow(10, -40 / 20.0), -2 * Math.PI * 5e6 * n / rate))).ToArray();
			this.Play(waveform, -30, 30.72e6);

			var app = Signals.Application();
			app.PlaybackManager.CurrentModel.Frequency = 1e9;
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			app.CaptureManager.CurrentModel.Frequency = 1e9;
			app.WaveformModel.Bandwidth = 3.84e6;
			app.MeasurementModel.FreqOffset = 5e6;
			app.MeasurementModel.CarrierSpacing = 5e6;
			var channelPower = new ChannelPowerMeasurement(app);

			using (var rule = new AcpRule(app))
			using (var connection = app.CaptureManager.CurrentModel.Build())
			{
				rule.Initialize();
				rule.Run();
				channelPower.Run(connection);

				Assert.InRange(rule.Upper, -31.5, -29.5);
				Assert.InRange(rule.Lower, -41.5, -39.5);
				Assert.Equal((rule.Lower + rule.Upper) / 2, rule.Result, 9);
				Assert.InRange(rule.ChannelPower, -10.5, -9.5);
				Assert.InRange(channelPower.Result, -10.5, -9.5);
			}
		}

		[Fact]
		public void DeltaEvmRuleMeasuresTheCompressionOfTheAmplifier()
		{
			// played at -5 dBm, 3 dB below the input compression of the bench's amplifier
			var x = Signals.Multitone(8192, 0.4, 1);
			this.Play(x, -5, 10e6);

			var app = Signals.Application();
			app.WaveformModel.SampleRate = 10e6;
			app.PlaybackManager.CurrentModel.Frequency = 1e9;
			app.SignalGeneratorModel.Amplitude = -5;
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			app.CaptureManager.CurrentModel.Frequency = 1e9;
			app.CaptureManager.CurrentModel.CaptureLength = x.Length;
			app.Get<Storage>()["Waveform Generator"] = new WaveformGenerator(app) { PlayedWaveform = Signals.AtPower(x, 0), PlayedWaveformAverage = 0 };

			using (var rule = new DeltaEvmRule(app))
			{
				rule.Initialize();
				rule.Run();

				var input = Signals.AtPower(x, -5);
				var output = Signals.Amplifier(input);
				double scale = Math.Sqrt(input.Sum(v => v.MagnitudeSquared) / output.Sum(v => v.MagnitudeSquared));
				double expected = Math.Sqrt(input.Select((v, n) => (output[n] * scale - v).MagnitudeSquared).Sum() / input.Sum(v => v.MagnitudeSquared));
				Assert.InRange(expected, 0.01, 0.015);
				Assert.InRange(rule.Result / expected, 0.95, 1.05);
			}
		}

		[Fact]
		public void MeasureEvmReadsTheAnalyzersEvmOfTheAmplifiersOutput()
		{
			// played at -5 dBm, 3 dB below the input compression of the bench's amplifier; 3 dB lost after it
			var x = Signals.Multitone(8192, 0.4, 1);
			this.Play(x, -5, 10e6);
			var app = Signals.Application();
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			app.CaptureManager.CurrentModel.Frequency = 1e9;
			app.PAModel.LossOut = 3;
			app.MeasurementModel.WaveformFormat = WaveformFormat.Wlan;

			using (var connection = app.CaptureManager.CurrentModel.Build())
			{
				var result = app.MeasurementManager.MeasureEvm(connection, app.MeasurementModel);

				var input = Signals.AtPower(x, -5);
				var output = Signals.Amplifier(input);
				Assert.InRange(result.RMS_EVM_Avg - Signals.Nmse(input, output), -0.5, 0.5);
				Assert.InRange(result.Avg_Burst_Power_Avg - 10 * Math.Log10(output.Average(v => v.MagnitudeSquared) / 0.1), 2.9, 3.1);
			}
		}

		[Fact]
		public void MeasureEvmRefusesAFormatWhoseApplicationTheAnalyzerLacks()
		{
			var app = Signals.Application();
			app.CaptureManager.CurrentModel.Address = bench.AnalyzerAddress;
			app.ApplicationState = ApplicationState.Connected; // as a Run leaves it
			app.MeasurementModel.WaveformFormat = WaveformFormat.LteFdd;

			var error = Assert.Throws<NotSupportedException>(() => app.MeasureEVM());

			Assert.Equal("LTE application is not available on signal analyzer. Option N9080B is missing.", error.Message);
		}

		// the waveform played by the bench's generator at 1 GHz
		private void Play(Complex[] waveform, double dbm, double rate)
		{
			using (var sg = new SignalGenerator(bench.GeneratorAddress))
			{
				sg.HardwareResource.UpdateConnection(sg);
				sg.Download(waveform, "PLAYED", true);
				sg.Frequency = 1e9;
				sg.Amplitude = dbm;
				sg.RFOutputEnabled = true;
				sg.ModulationEnabled = true;
				sg.ArbEnabled = true;
				sg.Send("RAD:ARB:CLOC:SRAT " + rate.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
				sg.Query("*OPC?");
			}
		}
	}
}
