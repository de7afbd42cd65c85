/*
 * Turns the application's waveform, filter, CFR, DPD, capture and envelope tracking settings into
 * engine objects, each built by a static method from the model it is given. Apart from the model
 * reads and the services looked up through app.Get, the only shared state is the "Waveform
 * Generator" entry written to the app's Storage by the envelope generator method. Several methods
 * index PlaybackManagers, PASubSettingModels and DpdExtractionModels at 0 and 1, so the
 * application must hold two bands' worth of each.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    using System;
    using System.Collections.Generic;
    using SignalStudio.Engine;
    using SignalStudio.Hardware.Playback;
    using SignalStudio.MultiBandPATest.Models;

    /// <summary>
    /// The factory for the construction of members of the engine.
    /// </summary>
    internal class Factory
    {
        /// <summary>
        /// Create a file reader specified by the waveform model.
        /// </summary>
        /// <param name="waveformModel">The waveform model to init the file reader.</param>
        /// <returns>A <see cref="WaveformReader"/>.</returns>
        public static WaveformReader CreateFileReader(WaveformModel waveformModel)
        {
            // Stays null, and is returned as null, for any WaveformType other than SignalStudio,
            // MultiBandPATest or IQ.
            WaveformReader reader = null;
            // Both of these types open through the same reader, which needs only the file name.
            if (waveformModel.WaveformType == WaveformType.SignalStudio || waveformModel.WaveformType == WaveformType.MultiBandPATest)
            {
                reader = new SignalStudioFileReader(waveformModel.FileName);
            }
            else if (waveformModel.WaveformType == WaveformType.IQ)
            {
                IQFile file = null;
                // FileType picks the IQ file class: Text gives IQTextFile, BigEndian16bit gives
                // IQUserFile and Matlab gives IQMatlabFile.
                if (waveformModel.FileType == FileTypeEnum.Text)
                {
                    file = new IQTextFile(waveformModel.FileName);
                }
                else if (waveformModel.FileType == FileTypeEnum.BigEndian16bit)
                {
                    file = new IQUserFile(waveformModel.FileName);
                }
                else if (waveformModel.FileType == FileTypeEnum.Matlab)
                {
                    file = new IQMatlabFile(waveformModel.FileName);
                }

                // The sample rate comes from the model, not the file. BuildMarkerEnabled is
                // switched off through a cast because reader is typed as the base WaveformReader.
                reader = new UserDefinedFileReader(file, waveformModel.SampleRate);
                (reader as UserDefinedFileReader).BuildMarkerEnabled = false;
            }

            return reader;
        }

        /// <summary>
        /// Create a marker builder specified by the waveform model.
        /// </summary>
        /// <param name="waveformModel">The waveform model to init the marker builder.</param>
        /// <returns>A <see cref="MarkerBuilder"/>.</returns>
        public static MarkerBuilder CreateMarkerBuilder(WaveformModel waveformModel)
        {
            // The mapping and bit arrays are parallel: index 0 to 3 holds markers 1 to 4, and the
            // builder pairs them by position.
            var mappings = new MarkerMappingEnum[] { waveformModel.Marker1Mapping, waveformModel.Marker2Mapping, waveformModel.Marker3Mapping, waveformModel.Marker4Mapping };
            var bits = new string[] { waveformModel.Marker1Bits, waveformModel.Marker2Bits, waveformModel.Marker3Bits, waveformModel.Marker4Bits };
            // Only UserFile and MatlabScript map to UserDefinedWaveform in the PATest enum; every
            // other type, IQ and SignalStudio included, maps to SignalStudioWaveform.
            var builder = new MarkerBuilder(waveformModel.WaveformType == WaveformType.UserFile || waveformModel.WaveformType == WaveformType.MatlabScript ? SignalStudio.PATest.Models.WaveformType.UserDefinedWaveform : SignalStudio.PATest.Models.WaveformType.SignalStudioWaveform, mappings, bits);
            return builder;
        }

        /// <summary>
        /// Create a rasampler specified by the waveform model.
        /// </summary>
        /// <param name="waveformModel">The waveform model.</param>
        /// <returns>A <see cref="Resampler"/>.</returns>
        public static Resampler CreateResampler(WaveformModel waveformModel)
        {
            // When the filter is enabled, -1 is passed in place of a bandwidth. Otherwise the
            // bandwidth is divided by the sample rate, so Bandwidth 20 with SampleRate 100 gives
            // 0.2.
            double bandwidth = waveformModel.FilterModel.Enabled ? -1 : waveformModel.Bandwidth / waveformModel.SampleRate;
            var resampler = new Resampler(waveformModel.ResamplingRatio, bandwidth);
            return resampler;
        }

        /// <summary>
        /// Create a filter specified by the filter model.
        /// </summary>
        /// <param name="filterModel">The filter model to init the filter.</param>
        /// <param name="sampleRate">The sampling rate.</param>
        /// <returns>A <see cref="Filter"/>.</returns>
        public static Filter CreateFilter(FilterModel filterModel, double sampleRate)
        {
            double[] coefficients = null;
            // Coefficients are designed only when the filter is enabled; a disabled filter gets
            // null coefficients along with Enabled false.
            if (filterModel.Enabled)
            {
                // A Parks-McClellan low-pass design from the pass and stop edges, both ripples,
                // the sample rate and a cap on the filter order.
                coefficients = ParksMcClellanLowPassFilterDesigner.Generate(filterModel.PassFrequency, filterModel.StopFrequency, filterModel.PassRipple, filterModel.StopRipple, sampleRate, filterModel.MaximumOrder);
            }

            var filter = new Filter(coefficients, filterModel.Enabled, true);
            return filter;
        }

        /// <summary>
        /// Create a CFR specified by the CFR model.
        /// </summary>
        /// <param name="model">The CFR model to init the CFR.</param>
        /// <param name="sampleFrequency">The sampling rate for look-up table precalculation.</param>
        /// <returns>A <see cref="Cfr"/>.</returns>
        public static Cfr CreateCfr(CrestFactorReductionModel model, double sampleFrequency)
        {
            Cfr cfr = null;
            // A disabled model yields a plain Cfr instance rather than null. An enabled model
            // whose algorithm matches none of the three branches returns null.
            if (model.Enabled)
            {
                if (model.CfrAlgorithm == CfrAlgorithmEnum.ClippingAndFiltering)
                {
                    // Clipping and filtering designs its filter from the CFR model's own
                    // FilterModel, not from the waveform filter.
                    cfr = new ClippingFilterringCfr(model.MaxIteration, model.TargetPapr, model.FilterModel.PassFrequency, model.FilterModel.StopFrequency, model.FilterModel.PassRipple, model.FilterModel.StopRipple, sampleFrequency, model.FilterModel.MaximumOrder, true);
                }
                else if (model.CfrAlgorithm == CfrAlgorithmEnum.PeakWindowing)
                {
                    cfr = new PeakWindowingCfr(model.TargetPapr, model.Beta, model.MaxWindowLength, model.MaxIteration, -1);
                }
                else if (model.CfrAlgorithm == CfrAlgorithmEnum.PeakFreqCancellation)
                {
                    var cfrMaskPoints = new List<FrequencyFilterPoint>();

                    double cfrFreqPoint = 0; double cfrMagPoint = 0;
                    foreach (var point in model.FrequencyMaskFilter.Items)
                    {
                        // Treats point.Frequency as MHz and normalises it to cycles per sample: 10
                        // MHz at a 100e6 sample frequency gives 0.1.
                        cfrFreqPoint = (point.Frequency * 1000000) / sampleFrequency;

                        // Anything at or below -100 dB becomes a magnitude of exactly 0.
                        if (point.Amplitude <= -100)
                        {
                            cfrMagPoint = 0;
                        }
                        else
                        {
                            // Converts dB to linear amplitude: -6 dB gives 10^(-0.3), about 0.501.
                            cfrMagPoint = Math.Pow(10, point.Amplitude / 20);
                        }

                        cfrMaskPoints.Add(new FrequencyFilterPoint(cfrFreqPoint, cfrMagPoint));
                    }

                    // A zero-magnitude point at 0.5 cycles per sample (the Nyquist frequency) is
                    // appended after the user's points, so the mask always ends there.
                    cfrMaskPoints.Add(new FrequencyFilterPoint(0.5, 0));

                    cfr = new PeakCancellationCfr(model.MaxIteration, model.TargetPapr, cfrMaskPoints, sampleFrequency, (model.CancellingPercent / 100), model.BlockSize);
                }
            }
            else
            {
                cfr = new Cfr();
            }

            return cfr;
        }

        /// <summary>
        /// Create the downloader.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="IQDownloader"/>.</returns>
        public static IQDownloader CreateDownloader(Models.MultiBandPATestApplication app)
        {
            // Uses the app's ExportServiceBase service.
            var downloader = new SGDownloader(app.Get<ExportServiceBase>(), false);
            return downloader;
        }

        /// <summary>
        /// Create the waveform sync service.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="WaveformSync"/>.</returns>
        public static WaveformSync CreateWaveformSync(Models.MultiBandPATestApplication app)
        {
            WaveformSync sync = new WaveformSync(app, false);
            return sync;
        }

        /// <summary>
        /// Create the predistorter.
        /// </summary>
        /// <param name="i">index of extraction model.</param>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="Predistorter"/>.</returns>
        public static Predistorter CreatePredistorter(Models.MultiBandPATestApplication app, int i)
        {
            var dpdModel = app.DigitalPredistortionModel;
            Predistorter predistorter = null;
            // Index 0 selects extraction model 0. Any other value, including negatives or values
            // above 1, selects model 1.
            if (i == 0)
            {
                predistorter = new DualBandPredistortion(app.DigitalPredistortionModel.DpdExtractionModels[0].MemoryOrder, app.DigitalPredistortionModel.DpdExtractionModels[0].NonlinearOrder);
            }
            else
            {
                predistorter = new DualBandPredistortion(app.DigitalPredistortionModel.DpdExtractionModels[1].MemoryOrder, app.DigitalPredistortionModel.DpdExtractionModels[1].NonlinearOrder);
            }

            return predistorter;
        }

        /// <summary>
        /// Create the extraction algorithm.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="DpdAlgorithm"/>.</returns>
        public static DpdAlgorithm CreateDpdAlgorithm(Models.MultiBandPATestApplication app)
        {
            var dpdModel = app.DigitalPredistortionModel;

            // One algorithm covers both bands: it takes the memory and nonlinear orders of
            // extraction models 0 and 1, plus the current capture length cast to int.
            DpdAlgorithm alg = new DualBandPAModelExtraction(app.DigitalPredistortionModel.DpdExtractionModels[0].MemoryOrder, app.DigitalPredistortionModel.DpdExtractionModels[0].NonlinearOrder, app.DigitalPredistortionModel.DpdExtractionModels[1].MemoryOrder, app.DigitalPredistortionModel.DpdExtractionModels[1].NonlinearOrder, (int)app.CaptureManager.CurrentModel.CaptureLength);

            return alg;
        }

        /// <summary>
        /// Create the matlab extraction algorithm.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="DpdAlgorithm"/>.</returns>
        public static MatlabDualBandDPDAlgorithm createMatlabDualBandDPDAlgorithm(Models.MultiBandPATestApplication app)
        {
            return new MatlabDualBandDPDAlgorithm(app) { Log = app.Log };
        }

        /// <summary>
        /// Create the waveform capture.
        /// </summary>
        /// <param name="app">The application model.</param>
        /// <returns>A <see cref="WaveformCapture"/>.</returns>
        public static WaveformCapture CreateWaveformCapture(Models.MultiBandPATestApplication app)
        {
            // Every capture parameter is read from the capture manager's current model at the
            // moment of creation.
            var captureModel = app.CaptureManager.CurrentModel;
            WaveformCapture capture = new WaveformCapture(app, captureModel.Frequency, captureModel.TriggerSource, captureModel.TriggerDelay, captureModel.SampleRate, captureModel.RefPowerMode, captureModel.RefPower, captureModel.CaptureLength, captureModel.MirrorSpectrumEnabled, false);
            return capture;
        }

        /// <summary>
        /// Create the envelope generator
        /// </summary>
        /// <param name="app">the application</param>
        /// <returns>An <see cref="EnvelopeGenerator"/>.</returns>
        public static EnvelopeGenerator CreateEnvelopeGenerator(Models.MultiBandPATestApplication app)
        {
            // Both playback managers must hold SGPlaybackModel instances; otherwise the as cast
            // yields null and the next line throws.
            var playbackModel1 = app.PlaybackManagers[0].CurrentModel as SGPlaybackModel;
            var sigGenModel1 = playbackModel1.SignalGeneratorModel;

            var playbackModel2 = app.PlaybackManagers[1].CurrentModel as SGPlaybackModel;
            var sigGenModel2 = playbackModel2.SignalGeneratorModel;
            // With OverrideAbsoluteRF, both bands use the same override amplitude. Otherwise each
            // band uses its generator amplitude minus that band's PA input loss, so Amplitude 0
            // with LossIn 1.5 gives -1.5.
            double amp1 = app.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF ? app.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude : sigGenModel1.Amplitude - app.PAModel.PASubSettingModels[0].LossIn;

            double amp2 = app.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF ? app.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude : sigGenModel2.Amplitude - app.PAModel.PASubSettingModels[1].LossIn;

            double[] adjustedAmplitudes = new double[2];
            adjustedAmplitudes[0] = amp1;
            adjustedAmplitudes[1] = amp2;

            // BuiltInAlgorithm builds EnvelopeGenerator. Any other algorithm type builds
            // EnvelopeGenerator2, which also receives the Matlab service and local settings.
            if (app.EnvelopeTrackingModel.ETAlgorithmType == Models.ETAlgorithmType.BuiltInAlgorithm)
            {
                EnvelopeGenerator generator = new EnvelopeGenerator(
                        app.EnvelopeTrackingModel.EnvelopeSource,
                        app.EnvelopeTrackingModel.OversamplingRatio,
                        app.EnvelopeTrackingModel.ConversionInputType,
                        adjustedAmplitudes,
                        app.EnvelopeTrackingModel.GetSelectedShapingModel(),
                        app.EnvelopeTrackingModel.EnvelopeFileType,
                        app.EnvelopeTrackingModel.FileName,
                        app.EtpsModel.EtpsGain,
                        app.EtpsModel.VccOffset,
                        app.EtpsModel.Vcm,
                        app.EtpsModel.VccClippingEnabled,
                        app.EtpsModel.VccMax,
                        app.EtpsModel.VccMin);

                generator.Log = app.Log;
                // Registers the generator in the app's Storage under "Waveform Generator", the
                // same key the other branch writes.
                app.Get<Storage>()["Waveform Generator"] = generator;
                return generator;
            }
            else
            {
                var matlabService = app.Get<MatlabServiceBase>();
                var localSettings = app.Get<LocalSettings>();

                // ETAlgorithmType.UserDefinedMatlabScript is passed as a constant whatever the
                // model's type is. Both playback carrier frequencies are passed, but only the
                // first playback's sample clock.
                EnvelopeGenerator2 generator2 = new EnvelopeGenerator2(
                    app.EnvelopeTrackingModel.EnvelopeSource,
                    app.EnvelopeTrackingModel.OversamplingRatio,
                    app.EnvelopeTrackingModel.ConversionInputType,
                    adjustedAmplitudes,
                    app.EnvelopeTrackingModel.GetSelectedShapingModel(),
                    app.EnvelopeTrackingModel.EnvelopeFileType,
                    app.EnvelopeTrackingModel.FileName,
                    app.EtpsModel.EtpsGain,
                    app.EtpsModel.VccOffset,
                    app.EtpsModel.Vcm,
                    app.EtpsModel.VccClippingEnabled,
                    app.EtpsModel.VccMax,
                    app.EtpsModel.VccMin,
                    app.EnvelopeTrackingModel.DualBandETMathScriptModel,
                    ETAlgorithmType.UserDefinedMatlabScript,
                    app.EnvelopeTrackingModel.ApplyInternalShaping,
                    matlabService,
                    localSettings,
                    app.PlaybackManagers[0].CurrentModel.Frequency,
                    app.PlaybackManagers[1].CurrentModel.Frequency,
                    app.PlaybackManagers[0].CurrentModel.SampleClock);

                generator2.Log = app.Log;
                app.Get<Storage>()["Waveform Generator"] = generator2;
                return generator2;
            }
        }

        /// <summary>
        /// Create the envelope tracking player.
        /// </summary>
        /// <param name="app">the application.</param>
        /// <returns>The envelope tracking player of the application.</returns>
        public static EnvelopeTrackingPlayer CreateEnvelopeTrackingPlayer(Models.MultiBandPATestApplication app)
        {
            EnvelopeTrackingPlayer player = new AwgMxgPlayer(app);
            // The test uses exact runtime type equality, so only AwgEnvelopePlaybackModel itself
            // selects AwgMxgPlayer; subclasses and every other model get MxgMxgPlayer.
            if (app.EnvelopePlaybackManager.CurrentModel.GetType() == typeof(AwgEnvelopePlaybackModel))
            {
                player = new AwgMxgPlayer(app);
            }
            else
            {
                player = new MxgMxgPlayer(app);
            }

            return player;
        }
    }
}
