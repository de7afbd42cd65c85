/*
 * Tests the CFR, DPD, synchronization, envelope and delay-alignment engines of the PA test
 * application on multitone waveforms made by Signals. Each test builds an application and either
 * selects a waveform through a temporary Signal Studio file (UseWaveform) or hands arrays straight
 * to an engine. It then runs the engine and checks the result against figures computed in the
 * test: PAPR, delta EVM, NMSE, or an envelope recomputed from the shaping table. In the DPD tests
 * the amplifier is Signals.Amplifier and its capture is delayed by 37 samples, so the engines must
 * align before they extract. DPD's private coefficient readers are reached through reflection, and
 * Unwrap strips TargetInvocationException so Assert.Throws sees the real exception type.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using SignalStudio.Engine;
	using SignalStudio.PATest.Engine;
	using SignalStudio.PATest.Models;
	using Xunit;

	// The engines behind Run, ExportCfrOutput, CfrApply and ExportEnvelope, built as PATestApplication, Factory (through
	// BasicEngine) and DPD.cs build them, fed with waveforms the tests make. The licence check of DPD.Run stays in
	// force: the DPD tests start behind it, at the engines it runs.
	public class EngineTests
	{
		/// <summary>
		/// UseWaveform stamps this rate on both the exported waveform and the waveform model, and
		/// the CFR test checks that the exported file keeps it.
		/// </summary>
		private const double SampleRate = 10e6;

		/// <summary>
		/// The multitone starts between 9 and 10 dB PAPR and must land within 0.5 dB of the 7 dB
		/// target. Peak windowing is allowed up to 9 % delta EVM and the other two algorithms 4 %;
		/// the 0.1 % floor shows the waveform really changed.
		/// </summary>
		[Theory]
		[InlineData(CfrAlgorithmEnum.PeakWindowing, 9.0)]
		[InlineData(CfrAlgorithmEnum.ClippingFiltering, 4.0)]
		[InlineData(CfrAlgorithmEnum.PeakCancellation, 4.0)]
		public void CfrBringsThePaprToTheTargetAndExportsAWaveformFile(CfrAlgorithmEnum kind, double maximumEvm)
		{
			var app = Signals.Application();
			var x = Signals.Multitone(8192, 0.4, 1);
			UseWaveform(app, x);
			app.CrestFactorReductionModel.Enabled = true;
			app.CrestFactorReductionModel.CfrAlgorithm = kind;
			app.CrestFactorReductionModel.TargetPapr = 7;
			// Appending ".wfm" to the temporary name gives a new path; that file is read back and
			// then deleted.
			var file = Path.GetTempFileName() + ".wfm";
			IDataHandle applied;

			// ExportCfrOutput works on the waveform file UseWaveform selected, while CfrApply
			// works on the array and reports through the handle's metadata. Both must give the
			// same PAPR and EVM ranges.
			app.ExportCfrOutput(file);
			app.CfrApply(DataHandleActivator.CreateFromArray(x), out applied);

			var reader = new SignalStudioFileReader(file);
			reader.Run();
			File.Delete(file);
			var y = reader.Output.IQArray();
			Assert.InRange(Signals.Papr(x), 9, 10);
			Assert.InRange(Signals.Papr(y), 6.5, 7.5);
			// DeltaEvm first brings y to x's power, so the level drop caused by clipping is not
			// counted as error.
			Assert.InRange(DeltaEvm(x, y), 0.1, maximumEvm);
			Assert.Equal(SampleRate, reader.Output.SampleRate);
			Assert.InRange((double)applied.MetaData["PAPR_after_CFR"], 6.5, 7.5);
			Assert.InRange((double)applied.MetaData["DeltaEVM"], 0.1, maximumEvm);
		}

		/// <summary>
		/// The same Amplifier(…, 0.1) is used for the capture the model is extracted from and for
		/// both EVM checks, so the DPD is judged on the amplifier it learned. It must reach a model
		/// NMSE below -35 dB and cut EVM to under a fifth.
		/// </summary>
		[Theory]
		[InlineData(DpdPAModelEnum.MemoryPolynomial)]
		[InlineData(DpdPAModelEnum.Volterra)]
		public void MemoryModelDpdCorrectsAnAmplifierWithMemory(DpdPAModelEnum type)
		{
			var model = new DigitalPredistortionModel { PAModelType = type, MemoryOrder = 2, NonlinearOrder = 7, CrossTermOrder = 1 };
			var x = Signals.AtPower(Signals.Multitone(8192, 0.4, 1), 0);
			var engine = new DPDMemoryModelExtrationAndApplyEngine(model, 0);

			// The reference is passed twice and the capture is delayed by 37 samples, so the
			// engine has to find that delay itself.
			engine.Run(x, x, Signals.Delayed(Signals.Amplifier(x, 0.1), 37, 0));

			// SyncedEvm delays and realigns the output the same way the DPD measurements do, so
			// both EVMs count distortion only.
			var withoutDpd = SyncedEvm(x, Signals.Amplifier(x, 0.1));
			var withDpd = SyncedEvm(x, Signals.Amplifier(engine.Step4SignalSourceWDPD, 0.1));
			Assert.True(engine.NMSE < -35, "NMSE of the model " + engine.NMSE);
			Assert.InRange(withoutDpd, 8, 15);
			Assert.True(withDpd < withoutDpd / 5, withDpd + " % with DPD, " + withoutDpd + " % without");
		}

		[Fact]
		public void LutDpdCorrectsACompressingAmplifier()
		{
			var model = new DigitalPredistortionModel { PAModelType = DpdPAModelEnum.Lut };
			var x = Signals.AtPower(Signals.Multitone(8192, 0.4, 1), 0);
			var engine = new DPDLutExtractAndApplyEngine(model, 0);
			// The collections start as null and are passed by ref; the count check below shows
			// that Run fills amam with one entry per LUT point.
			ModelCollection<AmamMapping> amam = null;
			ModelCollection<AmpmMapping> ampm = null;

			engine.Run(x, x, Signals.Delayed(Signals.Amplifier(x), 37, 0), ref amam, ref ampm, true);

			var withoutDpd = SyncedEvm(x, Signals.Amplifier(x));
			var withDpd = SyncedEvm(x, Signals.Amplifier(engine.Step4SignalSourceWDPD));
			Assert.Equal(model.LutSize, amam.Count);
			// Without DPD the plain Amplifier must give 3 to 8 % EVM; with DPD it must give under
			// a fifth of that.
			Assert.InRange(withoutDpd, 3, 8);
			Assert.True(withDpd < withoutDpd / 5, withDpd + " % with DPD, " + withoutDpd + " % without");
		}

		[Theory]
		[InlineData(DpdPAModelEnum.Lut)]
		[InlineData(DpdPAModelEnum.MemoryPolynomial)]
		public void BasicEngineDpdExtractsFromADelayedRotatedCapture(DpdPAModelEnum type)
		{
			var app = Signals.Application();
			Complex[] played, predistorted;

			RunBasicEngineDpd(app, type, out played, out predistorted);

			// Both played and predistorted are brought to power 0 before the amplifier, so both
			// NMSE figures are taken at the same drive. DPD must win by more than 10 dB.
			var withoutDpd = Signals.Nmse(played, Signals.Amplifier(Signals.AtPower(played, 0)));
			var withDpd = Signals.Nmse(played, Signals.Amplifier(Signals.AtPower(predistorted, 0)));
			Assert.True(withDpd < withoutDpd - 10, withDpd + " dB with DPD, " + withoutDpd + " dB without");
		}

		[Fact]
		public void AnExportedMemoryPolynomialIsReappliedAsItWasExtracted()
		{
			var app = Signals.Application();
			Complex[] played, predistorted;
			RunBasicEngineDpd(app, DpdPAModelEnum.MemoryPolynomial, out played, out predistorted);
			var file = Path.GetTempFileName();
			var table = app.DigitalPredistortionModel.MemoryPolynomialTableModel;

			// Export DPD Model, then the coefficient file as DPD.cs reads and applies it in Apply Only mode
			app.DigitalPredistortionModel.ExportDpdModel(file);
			// The exported text is loaded into the table the way DPD.cs reads a coefficient file
			// in Apply Only mode.
			table.Text = File.ReadAllText(file);
			File.Delete(file);
			// Assigning Text to itself reparses the table from its own serialized text, so the
			// test covers the round trip through the settings file.
			table.Text = table.Text; // as the settings file keeps and recalls it
			var engine = new DpdMemoryModelApplyEngine();
			// The table's CoefficientModel items are turned into Complex values for the apply
			// engine.
			engine.Initialize(table.PAModelType, table.Scale, table.MemoryOrder, table.NonlinearOrder, table.CrossTermOrder,
				table.OddOrdersOnly, table.Items.Select(c => new Complex(c.Real, c.Imaginary)).ToArray());

			Assert.False(table.OddOrdersOnly);
			// Re-applying the exported coefficients must reproduce the extracted predistortion to
			// better than -60 dB NMSE.
			Assert.True(Signals.Nmse(predistorted, engine.Predistort(played)) < -60);
		}

		[Fact]
		public void AVolterraCoefficientFileIsKeptThroughTheSettingsFile()
		{
			var app = Signals.Application();
			var file = Path.GetTempFileName();
			// Six "key,value" header lines come first, then one coefficient per line written as
			// "real + imaginary i". The assertions expect exactly these two coefficients and the
			// scale 0.5 back.
			File.WriteAllText(file, string.Join(Environment.NewLine, "DPD_ModelType,Volterra", "DPD_Scale,0.5", "DPD_MemoryOrder,2",
				"DPD_NonlinearOrder,3", "DPD_CrossTermOrder,1", "DPD_OddOrderOnly,False", "1 + -0.25i", "0.5 + 0i"));
			app.DigitalPredistortionModel.VolterraSeriesProfile = file;
			var table = app.DigitalPredistortionModel.VolterraSeriesTableModel;

			// read as DPD.cs reads it in Apply Only mode, then kept and recalled by the settings file
			typeof(DPD).GetMethod("ReadCoefficientFileVolterra", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new DPD(app, null, null), null);
			File.Delete(file);
			table.Text = table.Text;

			Assert.Equal(new[] { new CoefficientModel(1, -0.25), new CoefficientModel(0.5, 0) }, table.Items);
			Assert.Equal(0.5, table.Scale);
		}

		[Fact]
		public void ALutSavedToCsvOpensAsANewLutAndRemoveDropsTheSelectedOne()
		{
			var app = Signals.Application();
			var dpd = app.DigitalPredistortionModel;
			dpd.AddLut(); // the LUT view's buttons (its view model holds a WPF view, which Mono does not load)
			var lut = dpd.GetSelectedLutModel();
			// The CSV has four columns: AmAm takes its AMOut values from the second column and
			// AmPm its PMOut values from the fourth.
			lut.Text = "AM In,AM Out,AM In,PM Out\n0.1,0.12,0.1,1.5\n0.5,0.55,0.5,2\n1,0.9,1,4";
			lut.Text = lut.Text; // as the settings file keeps and recalls it
			Assert.Equal(new[] { 0.12, 0.55, 0.9 }, lut.AmAm.Select(x => x.AMOut));
			// The Guid keeps the name unique; opened.Name is checked against this name without its
			// extension.
			var file = Path.Combine(Path.GetTempPath(), "lut-" + Guid.NewGuid() + ".csv");

			dpd.SaveLut(file);
			dpd.OpenLut(file);
			File.Delete(file);
			var opened = dpd.GetSelectedLutModel();

			Assert.Equal(Path.GetFileNameWithoutExtension(file), opened.Name);
			Assert.Equal(new[] { 0.12, 0.55, 0.9 }, opened.AmAm.Select(x => x.AMOut));
			Assert.Equal(new[] { 1.5, 2, 4.0 }, opened.AmPm.Select(x => x.PMOut));
			// RemoveLut drops the selected LUT and selects the remaining one. Once no LUT is left,
			// the selection is null and RemoveLut returns false.
			Assert.True(dpd.RemoveLut());
			Assert.Same(lut, dpd.GetSelectedLutModel());
			Assert.True(dpd.RemoveLut());
			Assert.Null(dpd.GetSelectedLutModel());
			Assert.False(dpd.RemoveLut());
		}

		[Fact]
		public void FilesThatHoldNoCoefficientsOrNoWaveformAreRefused()
		{
			var app = Signals.Application();
			var junk = Path.GetTempFileName();
			File.WriteAllText(junk, "not a coefficient file\n");
			var dpd = new DPD(app, null, null);
			// read invokes a private DPD method by name; Unwrap rethrows what that method threw,
			// so the asserts below match InvalidFileException itself.
			Action<string> read = name => Unwrap(() => typeof(DPD).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dpd, null));

			// An empty profile path, a text file without coefficients, and that same text file
			// taken as a Signal Studio waveform must each be refused with InvalidFileException.
			app.DigitalPredistortionModel.MemoryPolynomialProfile = string.Empty;
			Assert.Throws<InvalidFileException>(() => read("ReadCoefficientFileMemoryPolynomial"));
			app.DigitalPredistortionModel.VolterraSeriesProfile = junk;
			Assert.Throws<InvalidFileException>(() => read("ReadCoefficientFileVolterra"));
			app.WaveformModel.WaveformType = WaveformType.SignalStudio;
			app.WaveformModel.FileName = junk;
			Assert.Throws<InvalidFileException>(() => new BasicEngine(app).GenerateCfrOutput());
			File.Delete(junk);
		}

		[Fact]
		public void SynchronizationLinesADelayedCaptureUpWithItsReference()
		{
			var app = Signals.Application();
			var reference = Signals.Multitone(8192, 0.4, 1);
			// Polar(10, 1) multiplies by magnitude 10 and turns by 1 radian. The level check below
			// expects PulseSync to keep this factor of 10 in the capture.
			var captured = Signals.Multitone(8192, 0.4, 1, 37.4).Select(v => v * Signals.Polar(10, 1)).ToArray();
			var pulseSync = new PulseSync(app, true) { InputWaveform = new SmallWaveform64(reference, new byte[8192]), InputCaptured = captured };
			var sync = new Synchronization(false, 0);
			Complex[] syncedReference, syncedCaptured;

			pulseSync.Run();
			sync.Initialize(8192, 0, 0.0);
			sync.Run(reference, Signals.Multitone(8192, 0.4, 1, 37.4), out syncedReference, out syncedCaptured);

			// PulseSync moves and turns the played waveform onto the capture, which keeps its level
			Assert.True(Signals.Nmse(pulseSync.SyncedReference, pulseSync.SyncedCaptured) < -40);
			Assert.Equal(10, Math.Sqrt(pulseSync.SyncedCaptured.Average(v => v.MagnitudeSquared) / pulseSync.SyncedReference.Average(v => v.MagnitudeSquared)), 1);
			// Synchronization (DPD, alignment) cuts both to the samples they share and scales the capture to the reference
			Assert.InRange(syncedReference.Length, 8192 - 38 - 64, 8192 - 37);
			Assert.True(StaticMethods.CalculateDeltaEvm(syncedReference, syncedCaptured) < 1);
		}

		[Fact]
		public void SynchronizationRefusesACaptureThatDoesNotCorrelate()
		{
			var app = Signals.Application();
			var reference = Signals.Multitone(8192, 0.4, 1);
			// A multitone with a different seed serves as a capture unrelated to the reference.
			var noise = Signals.Multitone(8192, 0.4, 2);
			var pulseSync = new PulseSync(app, true) { InputWaveform = new SmallWaveform64(reference, new byte[8192]), InputCaptured = noise };
			var sync = new Synchronization(false, 0);
			sync.Initialize(8192, 0, 0.0);
			Complex[] syncedReference, syncedCaptured;

			// Both PulseSync and Synchronization must refuse it with CoarseSyncFailException
			// instead of returning a bad alignment.
			Assert.Throws<CoarseSyncFailException>(() => pulseSync.Run());
			Assert.Throws<CoarseSyncFailException>(() => sync.Run(reference, noise, out syncedReference, out syncedCaptured));
		}

		[Fact]
		public void EnvelopeFollowsTheShapingTableOpenedFromAFile()
		{
			var app = Signals.Application();
			var x = Signals.Multitone(8192, 0.4, 1);
			UseWaveform(app, x);
			var shaping = Path.GetTempFileName();
			// The shaping table maps normalized amplitude to Vcc through the points (0, 1), (0.5,
			// 2) and (1, 5); the last shaping opened is the one selected below.
			File.WriteAllText(shaping, "0,1\n0.5,2\n1,5\n");
			var et = app.EnvelopeTrackingModel;
			et.OversamplingRatio = 1;
			et.ConversionInputType = ConversionInputType.NormalizedIQAmplitude;
			et.OpenShaping(shaping);
			et.SelectedShapingIndex = et.Shapings.Count - 1;
			// A 20 dB gain divides voltages by 10, which is the /10 in the expected values below.
			app.EtpsModel.EtpsGain = 20;
			app.EtpsModel.VccOffset = 0.5;
			app.EtpsModel.VccClippingEnabled = true;
			app.EtpsModel.VccMin = 1.5;
			app.EtpsModel.VccMax = 4.5;
			var envelopeFile = Path.GetTempFileName();
			var generator = new BasicEngine(app).EnvelopeGenerator;
			generator.Input = new SmallWaveform64(x, new byte[x.Length]);

			generator.Run();
			et.ExportEnvelope(envelopeFile);

			// Vcc from the table over |x| / max |x|, clipped to [1.5, 4.5] V, less the offset, over the ETPS gain
			double peak = x.Max(v => v.Magnitude);
			// Example: r = 0.25 gives Vcc 1.5, which stays 1.5 after clipping and becomes (1.5 −
			// 0.5) / 10 = 0.1. r = 1 gives Vcc 5, clipped to 4.5, which becomes 0.4.
			var expected = x.Select(v => v.Magnitude / peak).Select(r => r < 0.5 ? 1 + 2 * r : 2 + 6 * (r - 0.5))
				.Select(vcc => (Math.Min(4.5, Math.Max(1.5, vcc)) - 0.5) / 10).ToArray();
			var bytes = File.ReadAllBytes(envelopeFile);
			// The exported file is read as big-endian signed 16-bit words, with 32767 as full
			// scale.
			var exported = Enumerable.Range(0, bytes.Length / 2).Select(n => (short)(bytes[2 * n] << 8 | bytes[2 * n + 1]) / 32767.0).ToArray();
			File.Delete(shaping);
			File.Delete(envelopeFile);
			Assert.Equal(x.Length, generator.Output.Length);
			Assert.True(generator.Output.Select((e, n) => Math.Abs(e - expected[n])).Max() < 1e-6);
			Assert.Equal(x.Length, exported.Length);
			// The looser 1e-4 tolerance allows for 16-bit quantization, whose step is about 3e-5.
			Assert.True(exported.Select((e, n) => Math.Abs(e - expected[n])).Max() < 1e-4);
		}

		// a Signal Studio waveform file of the waveform, selected as the application's waveform at 10 MHz, 4 MHz wide
		internal static void UseWaveform(PATestApplication app, Complex[] x)
		{
			var file = Path.GetTempFileName() + ".wfm";
			var waveform = new SmallWaveform64(x, new byte[x.Length]) { SampleRate = SampleRate };
			// The application's export service is attached before Export writes the file.
			waveform.UpdateExportService(app.Get<ExportServiceBase>());
			waveform.Export(file);
			app.WaveformModel.WaveformType = WaveformType.SignalStudio;
			app.WaveformModel.FileName = file;
			app.WaveformModel.SampleRate = SampleRate;
			app.WaveformModel.Bandwidth = 4e6;
		}

		// the DPD of BasicEngine.ExtractAndApply: PulseSync of the capture, then the DPD algorithm Factory makes
		private static void RunBasicEngineDpd(PATestApplication app, DpdPAModelEnum type, out Complex[] played, out Complex[] predistorted)
		{
			UseWaveform(app, Signals.Multitone(8192, 0.4, 1));
			app.DigitalPredistortionModel.PAModelType = type;
			app.DigitalPredistortionModel.MemoryOrder = 2;
			app.DigitalPredistortionModel.NonlinearOrder = 7;
			var engine = new BasicEngine(app);
			// GenerateCfrOutput reads the selected waveform file into Cfr.Output. played is that
			// output, whatever CFR setting the application holds.
			engine.GenerateCfrOutput();
			played = engine.Cfr.Output.IQArray();

			engine.PulseSync.InputWaveform = engine.Cfr.Output;
			// The capture is made from played at power 0 through the amplifier and then delayed by
			// 37 samples.
			engine.PulseSync.InputCaptured = Signals.Delayed(Signals.Amplifier(Signals.AtPower(played, 0)), 37, 1.0);
			engine.PulseSync.Run();
			// These inputs are read only after PulseSync.Run, because SyncedReference and
			// SyncedCaptured are its results.
			engine.DpdAlgorithm.Input = engine.Cfr.Output;
			engine.DpdAlgorithm.NormalizedPAInput = engine.PulseSync.SyncedReference;
			engine.DpdAlgorithm.Captured = engine.PulseSync.SyncedCaptured;
			engine.DpdAlgorithm.Run();
			predistorted = engine.DpdAlgorithm.Output.IQArray();
		}

		[Fact]
		public void AutoAlignmentFindsTheDelayWhereTheAdjacentChannelsBalance()
		{
			var app = Signals.Application();
			// The rule's ACP sides balance when the envelope delay is 12 ns, and the alignment
			// must settle within 1 ns of that.
			var alignment = new AutoAlignmentAcp(app) { Rule = new MisalignedEnvelope(app, 12e-9) };

			alignment.Initialize();
			alignment.Run();

			Assert.InRange(app.EnvelopeTrackingModel.Delay, 11e-9, 13e-9);
		}

		// delta EVM in percent of a PA output against its input after the Synchronization the DPD measurements use
		private static double SyncedEvm(Complex[] input, Complex[] output)
		{
			var sync = new Synchronization(false, 0);
			sync.Initialize(input.Length, 0, 0.0);
			Complex[] syncedInput, syncedOutput;
			// The output is delayed by 37 samples so that Synchronization does the aligning, as it
			// does for real captures.
			sync.Run(input, Signals.Delayed(output, 37, 0), out syncedInput, out syncedOutput);
			return StaticMethods.CalculateDeltaEvm(syncedInput, syncedOutput);
		}

		// delta EVM in percent of a signal against a reference, the signal brought to the reference's power
		private static double DeltaEvm(Complex[] reference, Complex[] signal)
		{
			// The scale is the square root of the energy ratio: a signal holding a quarter of the
			// reference's energy gets a scale of 2.
			double scale = Math.Sqrt(reference.Sum(v => v.MagnitudeSquared) / signal.Sum(v => v.MagnitudeSquared));
			return StaticMethods.CalculateDeltaEvm(reference, signal.Select(v => v * scale).ToArray());
		}

		// the ACP of an envelope tracking PA whose supply is aligned to its RF at a delay: each side grows with the
		// misalignment, the lower side least 1 ns before it and the upper side 1 ns after it (dB, as AcpRule gives it)
		private class MisalignedEnvelope : MeasurementRule
		{
			private readonly double aligned;

			public MisalignedEnvelope(PATestApplication app, double aligned)
				: base(app)
			{
				this.aligned = aligned;
				this.Limit = 10;
			}

			public override void Run(Connection connection = null)
			{
				// The error is the delay offset in nanoseconds.
				double error = (this.App.EnvelopeTrackingModel.Delay - this.aligned) * 1e9;
				// Lower − Upper = 0.8 × error, so the sides are equal only at zero error. Example:
				// 2 ns late gives Lower −48.2 dB and Upper −49.8 dB.
				this.Lower = -50 + 0.2 * (error + 1) * (error + 1);
				this.Upper = -50 + 0.2 * (error - 1) * (error - 1);
				this.ChannelPower = 10;
			}
		}

		private static void Unwrap(Action action)
		{
			try
			{
				action();
			}
			catch (TargetInvocationException e)
			{
				// The inner exception is rethrown itself, so callers see its exact type instead of
				// TargetInvocationException.
				throw e.InnerException;
			}
		}
	}
}
