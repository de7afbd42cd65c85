/*
 * Builds the engines of the PA test chain from the settings in one PATestApplication model. Each
 * static method reads its own part of the model and returns a reader, marker builder, resampler,
 * filter, crest factor reduction, downloader, pulse sync, predistorter, DPD algorithm, capture,
 * envelope generator, envelope player or burst shape masking engine. Most methods only read the
 * model, but CreateFileReader may start MATLAB and CreateDownloader stores the downloader it
 * creates back on the current playback model. Some methods return null, or a pass-through object,
 * when the model's setting matches none of their cases.
 */
using System;
using System.Collections.Generic;
using SignalStudio.Engine;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Calibration;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
	/// <summary>
	/// Provides an engine factory.
	/// </summary>
	internal class Factory
	{
		/// <summary>
		/// Creates file reader according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a file reader.</returns>
		public static WaveformReader CreateFileReader(PATestApplication app)
		{
			// Stays null and is returned as null when the waveform type matches none of the four
			// branches below.
			WaveformReader reader = null;
			if (app.WaveformModel.WaveformType == WaveformType.MatlabWorkspace)
			{
				// Start is called first, and Started is then checked, so a MATLAB session that
				// fails to come up ends in InvalidOperationException and not in a reader bound to
				// a stopped service.
				app.MatlabModel.Start();
				if (!app.MatlabModel.Service().Started)
				{
					throw new InvalidOperationException("MATLAB is not started.");
				}
				
				reader = new MatlabVariableReader(app.MatlabModel.Service(), app.WaveformModel.IQVariableName,
				                                  app.WaveformModel.SampleRate);
			}
			else if (app.WaveformModel.WaveformType == WaveformType.SignalStudio)
			{
				reader = new SignalStudioFileReader(app.WaveformModel.FileName);
			}
			else if (app.WaveformModel.WaveformType == WaveformType.InstrumentWaveform)
			{
				// A waveform of instrument type that is stored on the PC is read the same way as a
				// Signal Studio file. Only the other location reads the file from the signal
				// generator at its address.
				if (app.WaveformModel.WaveformLocation == WaveformLocation.PC)
				{
					reader = new SignalStudioFileReader(app.WaveformModel.FileName);
				}
				else
				{
					reader = new InstrumentFileReader(app.SignalGeneratorModel.Address, 
					                                  app.WaveformModel.InstrumentFileName, 
					                                  new SignalStudioFileReader(string.Empty));
				}
			}
			else if (app.WaveformModel.WaveformType == WaveformType.UserDefined)
			{
				IQFile file = null;
				if (app.WaveformModel.FileType == FileTypeEnum.Text)
				{
					// A comma in the file name selects the two-file text reader. For example,
					// "i.txt,q.txt" goes to IQTwoTextFiles, while "iq.txt" goes to IQTextFile.
					if (app.WaveformModel.FileName.IndexOf(",") < 0)
					{
						file = new IQTextFile(app.WaveformModel.FileName);
					}
					else
					{
						file = new IQTwoTextFiles(app.WaveformModel.FileName);
					}
				}
				else if (app.WaveformModel.FileType == FileTypeEnum.BigEndian16bit)
				{
					file = new IQUserFile(app.WaveformModel.FileName);
				}
				else if (app.WaveformModel.FileType == FileTypeEnum.Matlab)
				{
					file = new IQMatlabFile(app.WaveformModel.FileName, app.WaveformModel.IQVariableName);
				}
			
				// Marker building is switched off on user-defined readers.
				reader = new UserDefinedFileReader(file, app.WaveformModel.SampleRate)
				         	{
				         		BuildMarkerEnabled = false
				         	};
			}
			
			return reader;
		}
		
		/// <summary>
		/// Creates a marker builder according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a marker builder.</returns>
		public static MarkerBuilder CreateMarkerBuilder(PATestApplication app)
		{
			// The four marker slots are kept in order 1 to 4 and line up index for index with the
			// bit strings below.
			MarkerMappingEnum[] mappings = new MarkerMappingEnum[]
			                               	{ app.WaveformModel.Marker1Mapping, 
			                               		app.WaveformModel.Marker2Mapping, 
			                               		app.WaveformModel.Marker3Mapping, 
			                               		app.WaveformModel.Marker4Mapping 
			                               	};
			
			string[] bits = new string[]
							{ app.WaveformModel.Marker1Bits, 
			                  app.WaveformModel.Marker2Bits, 
			                  app.WaveformModel.Marker3Bits, 
			                  app.WaveformModel.Marker4Bits 
							};
			
			MarkerBuilder builder = new MarkerBuilder(app.WaveformModel.WaveformType, mappings, bits);
			
			return builder;
		}
		
		/// <summary>
		/// Creates a resampler according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a resampler.</returns>
		public static Resampler CreateResampler(PATestApplication app)
		{
			// When the separate filter is enabled, the resampler is given -1. Otherwise it is
			// given bandwidth as a fraction of sample rate. For example, 100e6 / 200e6 gives 0.5.
			double filterFrequency = app.WaveformModel.FilterModel.Enabled
			                         	? -1
			                         	: app.WaveformModel.Bandwidth / app.WaveformModel.SampleRate;
			Resampler resampler = new Resampler(app.WaveformModel.ResamplingRatio, filterFrequency);
			
			return resampler;
		}
		
		/// <summary>
		/// Creates a filter according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a filter.</returns>
		public static Filter CreateFilter(PATestApplication app)
		{
			FilterModel filterModel = app.WaveformModel.FilterModel;
			// A single tap of 1.0 is the coefficient set used while the filter is disabled.
			double[] coefficients = { 1.0 };
			if (filterModel.Enabled)
			{
				// The low-pass filter is designed at the resampled rate. For example, a sample
				// rate of 100 MHz with a resampling ratio of 2 designs at 200 MHz.
				coefficients =
					ParksMcClellanLowPassFilterDesigner.Generate(filterModel.PassFrequency,
					                                             filterModel.StopFrequency,
					                                             filterModel.PassRipple,
					                                             filterModel.StopRipple,
					                                             app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio,
					                                             filterModel.MaximumOrder);
			}
			
			// The third argument is the negation of the burst shape mask flag. The same negated
			// flag is passed to the clipping-filter CFR.
			Filter filter = new Filter(coefficients, filterModel.Enabled, !app.WaveformModel.BurstShapeMask);
			
			return filter;
		}
		
		/// <summary>
		/// Creates a Cfr according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a Cfr.</returns>
		public static Cfr CreateCfr(PATestApplication app, double sampleFrequency)
		{
			// The caller supplies sampleFrequency. Only the peak cancellation branch uses it, to
			// normalize the mask frequencies and to build the canceller.
			Cfr cfr = null;
			CrestFactorReductionModel cfrModel = app.CrestFactorReductionModel;
			if (cfrModel.Enabled)
			{
				if (cfrModel.CfrAlgorithm == CfrAlgorithmEnum.ClippingFilter)
				{
					// The clipping filter designs its filter at SampleRate × ResamplingRatio, the
					// same rate CreateFilter uses. It does not use the sampleFrequency argument.
					cfr = new ClippingFilterringCfr(cfrModel.MaxIteration,
					                                cfrModel.TargetPapr,
					                                cfrModel.FilterModel.PassFrequency,
					                                cfrModel.FilterModel.StopFrequency,
					                                cfrModel.FilterModel.PassRipple,
					                                cfrModel.FilterModel.StopRipple,
					                                app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio,
					                                cfrModel.FilterModel.MaximumOrder,
					                                !app.WaveformModel.BurstShapeMask);
				}
				else if (cfrModel.CfrAlgorithm == CfrAlgorithmEnum.PeakWindowing)
				{
					cfr = new PeakWindowingCfr(cfrModel.TargetPapr, 
					                           cfrModel.Beta, 
					                           cfrModel.MaxWindowLength, 
					                           cfrModel.MaxIteration,
					                           -1);
				}
				else if (cfrModel.CfrAlgorithm == CfrAlgorithmEnum.PeakCancellation)
				{
					List<FrequencyFilterPoint> filter = new List<FrequencyFilterPoint>();
					double frequency = 0;
					double amplitude = 0;
					foreach (FrequencyPoint point in cfrModel.FrequencyMaskFilter.Items)
					{
						// Mask frequencies are multiplied by 1e6 and divided by the sample
						// frequency. For example, 20 at a sampleFrequency of 200e6 gives 0.1.
						frequency = point.Frequency*1e6/sampleFrequency;
						// Amplitudes at or below -100 dB become exactly 0. Higher values are
						// converted from dB to a linear scale, so -20 becomes 0.1 and 0 becomes 1.
						if (point.Amplitude <= -100.0)
						{
							amplitude = 0;
						}
						else
						{
							amplitude = Math.Pow(10, point.Amplitude/20);
						}
						filter.Add(new FrequencyFilterPoint(frequency, amplitude));
					}
					
					// After all the user points, a closing point of zero amplitude is added at
					// 0.5. In these normalized units, 0.5 is half of sampleFrequency.
					filter.Add(new FrequencyFilterPoint(0.5, 0.0));
					
					cfr = new PeakCancellationCfr(
						cfrModel.MaxIteration,
						cfrModel.TargetPapr,
						filter,
						sampleFrequency,
						cfrModel.CancellingPercent/100,
						cfrModel.BlockSize);
				}
			}
			else
			{
				// With CFR disabled, a plain Cfr instance is returned instead of null, so callers
				// always get an object.
				cfr = new Cfr();
			}
			
			return cfr;
		}
		
		/// <summary>
		/// Creates a downloader according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a downloader.</returns>
		public static IQDownloader CreateDownloader(PATestApplication app)
		{
			// The model builds the raw downloader and keeps a reference to it in iqDownloader. The
			// model holds this unwrapped object even when a calibration wrapper is returned.
			IQDownloader downloader = app.PlaybackManager.CurrentModel.CreateDownloader();
			app.PlaybackManager.CurrentModel.iqDownloader = downloader;
			if (!app.PlaybackManager.CurrentModel.CalibrationModel.CorrectionFilterEnabled)
			{
				return downloader;
			}
			
			// With the correction filter enabled, the raw downloader is wrapped together with the
			// calibration model, and the wrapper is what callers download through.
			IQDownloader calDownloader = new CalibrationDownloader(downloader,
			      app.PlaybackManager.CurrentModel.CalibrationModel);
			return calDownloader;
		}
		
		/// <summary>
		/// Creates a pulse sync according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a pulse sync.</returns>
		public static PulseSync CreatePulseSync(PATestApplication app)
		{
			// Locked only on exact equality. For example, a capture length of 10000 against a
			// resampled waveform of 10000 samples gives true, and 10001 gives false.
			bool captureLocked = app.CaptureManager.CurrentModel.CaptureLength ==
			                     app.WaveformModel.ResampledWaveformLength;
			PulseSync pulseSync = new PulseSync(app, captureLocked);
			return pulseSync;
		}
		
		/// <summary>
		/// Creates a predistorter according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a predistorter.</returns>
		public static Predistorter CreatePredistorter(PATestApplication app)
		{
			DigitalPredistortionModel dpdModel = app.DigitalPredistortionModel;
			// Predistorter.Empty is a single shared instance whose Run copies Input to Output.
			// Model types other than Lut and MemoryPolynomial, including Volterra and MathScript,
			// return it here.
			Predistorter predistorter = Predistorter.Empty;
			if (dpdModel.PAModelType == DpdPAModelEnum.Lut)
			{
				predistorter = new ArbLutPredistorter(app,
				                                      dpdModel.LutType,
				                                      dpdModel.LutApplyMode,
				                                      dpdModel.GetSelectedLutModel(),
				                                      GetPAInputPower(app));
			}
			else if (dpdModel.PAModelType == DpdPAModelEnum.MemoryPolynomial)
			{
				predistorter = new MemoryPredistorter(app,
				                                      dpdModel.PAModelType,
				                                      dpdModel.MemoryOrder,
				                                      dpdModel.NonlinearOrder,
				                                      dpdModel.CrossTermOrder,
				                                      dpdModel.OddOrdersOnly ? 0 : 1);
			}
			
			return predistorter;
		}
		
		/// <summary>
		/// Gets PA input power.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns the PA input power in dBm.</returns>
		public static double GetPAInputPower(PATestApplication app)
		{
			// The power at the PA input is the playback amplitude less the input loss. For
			// example, 0 dBm with 3 dB of loss gives -3 dBm.
			double paInputPower = app.PlaybackManager.CurrentModel.Amplitude - app.PAModel.LossIn;
			return paInputPower;
		}
		
		/// <summary>
		/// Creates a DPD algorithm according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a DPD algorithm.</returns>
		public static DpdAlgorithm CreateDpdAlgorithm(PATestApplication app)
		{
			DigitalPredistortionModel dpdModel = app.DigitalPredistortionModel;
			// Returned as null when the model type is not Lut, MemoryPolynomial, Volterra or
			// MathScript.
			DpdAlgorithm dpdAlgorithm = null;
			if (dpdModel.PAModelType == DpdPAModelEnum.Lut)
			{
				dpdAlgorithm = new LutDpdAlgorithm(app,
				                                   dpdModel.LutType,
				                                   dpdModel.LutSize,
				                                   dpdModel.AmAmPolynomialOrder,
				                                   dpdModel.AmPmPolynomialOrder,
				                                   GetPAInputPower(app));
				
			}
			else if (dpdModel.PAModelType == DpdPAModelEnum.MemoryPolynomial || 
			    dpdModel.PAModelType == DpdPAModelEnum.Volterra)
			{
				// Voltage extraction is chosen only when the current playback model can set
				// voltage but not amplitude.
				bool voltageExtraction = !app.PlaybackManager.CurrentModel.CanSupportAmplitude() && 
				    app.PlaybackManager.CurrentModel.CanSupportVoltage();
				
				dpdAlgorithm = new MemoryDpdAlgorithm(
					app,
					dpdModel.PAModelType,
					dpdModel.ModelIdentificationAlgorithm,
					dpdModel.MemoryOrder,
					dpdModel.NonlinearOrder,
					dpdModel.CrossTermOrder,
					dpdModel.OddOrdersOnly ? 0 : 1,
					voltageExtraction,
					dpdModel.Threshold);
			}
			else if (dpdModel.PAModelType == DpdPAModelEnum.MathScript)
			{
				// MatlabDpdAlgorithm starts MATLAB itself when Run is called.
				dpdAlgorithm = new MatlabDpdAlgorithm(app);
			}
			
			return dpdAlgorithm;
		}
		
		/// <summary>
		/// Creates a waveform capture according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a waveform capture.</returns>
		public static WaveformCapture CreateWaveformCapture(PATestApplication app)
		{
			// The current capture model creates the IQ capture.
			WaveformCapture capture = app.CaptureManager.CurrentModel.CreateIQCapture();
			
			return capture;
		}
		
		/// <summary>
		/// Creates an envelope generator according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns an envelope generator.</returns>
		public static EnvelopeGenerator CreateEnvelopeGenerator(PATestApplication app)
		{
			// With the override input type, the configured absolute RF amplitude is used.
			// Otherwise the signal generator model's amplitude less the PA input loss is used.
			// This differs from GetPAInputPower, which takes the playback model's amplitude.
			double inputRfAmplitude = (app.EnvelopeTrackingModel.ConversionInputType ==
			                           ConversionInputType.OverrideAbsoluteRF) ?
			                          app.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude :
			                          app.SignalGeneratorModel.Amplitude - app.PAModel.LossIn;

			EnvelopeGenerator generator = new EnvelopeGenerator(
				app.EnvelopeTrackingModel.EnvelopeSource,
				app.EnvelopeTrackingModel.OversamplingRatio,
				app.EnvelopeTrackingModel.ConversionInputType,
				inputRfAmplitude,
				app.EnvelopeTrackingModel.GetSelectedShapingModel(),
				app.EnvelopeTrackingModel.EnvelopeFileType,
				app.EnvelopeTrackingModel.FileName,
				app.EtpsModel.EtpsGain,
				app.EtpsModel.VccOffset,
				app.EtpsModel.Vcm,
				app.EtpsModel.VccClippingEnabled,
				app.EtpsModel.VccMax,
				app.EtpsModel.VccMin);

			// The playback name is checked with spaces removed, so "M8190A + PSG" matches. The
			// envelope playback name must contain "M8190A" as well.
			if (app.EnvelopeTrackingModel.Enabled
			    && app.PlaybackManager.CurrentModel.DisplayName.Replace(" ", "").Contains("M8190A+PSG")
			    && app.EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("M8190A"))
			{
				AxieAwgModel subModel = app.PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>();
				// In this case the generator built above is replaced by one whose oversampling is
				// multiplied by the AWG sub-model's ratio. For example, 2 × 4 gives 8. All other
				// arguments are the same.
				generator = new EnvelopeGenerator(
				app.EnvelopeTrackingModel.EnvelopeSource,
				app.EnvelopeTrackingModel.OversamplingRatio * subModel.OversamplingRatio,
				app.EnvelopeTrackingModel.ConversionInputType,
				inputRfAmplitude,
				app.EnvelopeTrackingModel.GetSelectedShapingModel(),
					app.EnvelopeTrackingModel.EnvelopeFileType,
					app.EnvelopeTrackingModel.FileName,
					app.EtpsModel.EtpsGain,
					app.EtpsModel.VccOffset,
					app.EtpsModel.Vcm,
					app.EtpsModel.VccClippingEnabled,
					app.EtpsModel.VccMax,
					app.EtpsModel.VccMin);
			}
			
			return generator;
		}
		
		/// <summary>
		/// Creates a envelope tracking player according to the application.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns a envelope tracking player.</returns>
		public static EnvelopeTrackingPlayer CreateEnvelopeTrackingPlayer(PATestApplication app)
		{
			// The envelope playback model's Name is matched exactly against four strings. Any
			// other name returns null.
			if (app.EnvelopePlaybackManager.CurrentModel.Name == "ArbitraryWaveformGenerator")
			{
				return new AwgMxgPlayer(app);
			}
			else if (app.EnvelopePlaybackManager.CurrentModel.Name == "SignalGenerator")
			{
				return new MxgMxgPlayer(app);
			}
			else if (app.EnvelopePlaybackManager.CurrentModel.Name == "PXI SignadyneAwg")
			{
				return new PxiEnvelopeTrackingPlayer(app);
			}
			else if (app.EnvelopePlaybackManager.CurrentModel.Name == "M8190AAwg")
			{
				return new M8190AEnvelopeTrackingPlayer(app);
			}
			return null;
		}
		
		/// <summary>
		/// Creates the BurstShapeMasking engine.
		/// </summary>
		/// <param name="app">The application model.</param>
		/// <returns>Returns the burst shape masking engine.</returns>
		public static BurstShapeMasking CreateBurstShapeMasking(PATestApplication app)
		{
			// The four intervals are passed in order: lead, waveform, lag and idle.
			return new BurstShapeMasking(app.WaveformModel.T1LeadInterval,
			                             app.WaveformModel.T2WaveformInterval,
			                             app.WaveformModel.T3LagInterval,
			                             app.WaveformModel.T4IdleInterval);
		}
	}
}
