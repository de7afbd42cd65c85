/*
 * Runs a multi-band power amplifier test by driving one processing chain per band. Each band's
 * waveform is read, marked, resampled, filtered, crest-factor reduced and normalized, then
 * downloaded to its signal generator; the generators are synchronized and the analyzer captures
 * every band. Reference and captured signals are power-normalized, cut to a common length and
 * checked by correlation, then feed AM/AM-AM/PM and ACP measurements and the DPD model.
 * Predistorted signals are then played, recaptured and measured again. Per-band arrays filled in
 * the constructor carry state between these steps, so Run calls them in a fixed order, and the DPD
 * steps read bands 0 and 1 only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Measurements;
using SignalStudio.Measurements.ACP;
using AcpMeasurmentResult = SignalStudio.PATest.Measurement.ACP.AcpMeasurmentResult;
using SpectrumPoint = SignalStudio.PATest.Measurement.SpectrumPoint;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Every per-band array is sized by the band count at construction and indexed by band number,
    /// so index i in one array always belongs to the same band as index i in any other.
    /// </summary>
    public class BasicEngine : EngineBase
    {
        /// <summary>
        /// Number of waveform models, read once in the constructor; it sizes every per-band array
        /// and bounds every band loop.
        /// </summary>
        private int m_NumOfBands;
        /// <summary>
        /// Rate taken from the DPD model and handed to the filter and CFR factories instead of each
        /// waveform's own rate.
        /// </summary>
        private double m_FrequencySampleRate;
        /// <summary>
        /// Set from local settings, with "." passed as the fallback value.
        /// </summary>
        private string m_DumpFileDirectory;
        /// <summary>
        /// Only for testing.
        /// </summary>
        private Stopwatch m_TimeClock;
        /// <summary>
        /// Only for testing, not the official ACP.
        /// </summary>
        private SignalStudio.Measurements.ACP.AcpMeasurmentSetting[] m_AcpSettings;

        /// <summary>
        /// One instance shared by all bands; MeasurementWithoutDPD runs it on each band's pre-CFR
        /// samples in turn.
        /// </summary>
        private PowerAlignment m_CfrPowerAlignment;
        /// <summary>
        /// Stays null until MeasurementWithoutDPD first allocates it at the PA input length;
        /// MeasurementDPD later reuses it as the before-CFR reference.
        /// </summary>
        private Complex[][] m_BeforeCFRSignal;   // Temp sigal, which is the up-sampling version of model signal. It's used for calculating AM/AM in PA out of band situation.
        /// <summary>
        /// Capture peak power plus the PA output loss, filled per band during the measurement
        /// without DPD.
        /// </summary>
        private double[] m_PeakPowerInDbm_PA;
        /// <summary>
        /// Same sum as the PA array, taken from the predistorted capture.
        /// </summary>
        private double[] m_PeakPowerInDbm_DPD;
        /// <summary>
        /// Analyzer path (attenuation minus preamplifier gain) minus 10; in auto mode
        /// MeasurementDPD rounds it up to get the reference level.
        /// </summary>
        private double[] m_RefPowerAcpForDPD; // Used to reference power of acp for wDPD, in order to get the rel dBc or abs dBm.
        /// <summary>
        /// Gain from normalizing each band's reference signal, stored by PowerAlignmentWithoutDPD.
        /// </summary>
        private double[] tempGain_PAin;
        /// <summary>
        /// Gain from normalizing each band's first capture, stored next to the input gain.
        /// </summary>
        private double[] tempGain_PAout;

        /// <summary>
        /// All per-band components are created here, so the waveform, CFR, playback and ACP model
        /// lists of the app must hold at least as many entries as there are waveform models.
        /// </summary>
        public BasicEngine(MultiBandPATestApplication app)
            :base(app)
        {
            App = app;
            Handler = app.RaiseDataChanged;

            // Reads the dump directory from local settings, passing "." as the value to return by
            // default.
            m_DumpFileDirectory = app.Get<MultiBandPATestLocalSettings>().Return(x => x.DumpFileDiretory, ".");            

            // The band count comes from the waveform model list; CrestFactorReductionModels,
            // PlaybackManagers and AcpMeasurementModels are later indexed with the same i.
            m_NumOfBands = app.WaveformModels.Count;
            m_FrequencySampleRate = app.DigitalPredistortionModel.SampleRate;

            // Arrays are allocated before the loop so each band's component can be stored at its
            // index.
            WaveformReader = new WaveformReader[m_NumOfBands];
            MarkerBuilder = new MarkerBuilder[m_NumOfBands];
            Resampler = new Resampler[m_NumOfBands];
            Filter = new Filter[m_NumOfBands];
            Cfr = new Cfr[m_NumOfBands];
            ReferenceDownloader = new IQDownloader[m_NumOfBands];
            ReferenceCapture = new WaveformCapture[m_NumOfBands];
            NormalizedReferenceSignal = new PowerAlignment[m_NumOfBands];
            NormalizedCaptureSignal = new PowerAlignment[m_NumOfBands];
            WaveformSync = new WaveformSync[m_NumOfBands];
            DpdDownloader = new IQDownloader[m_NumOfBands];
            DpdCapture = new WaveformCapture[m_NumOfBands];
            Predistorter = new Predistorter[m_NumOfBands];
            AmampmPA = new AmampmMeasurement[m_NumOfBands];
            AmampmDPD = new AmampmMeasurement[m_NumOfBands];
            AcpMeasurePA = new SAAcpMeasurement[m_NumOfBands];
            AcpMeasureDPD = new SAAcpMeasurement[m_NumOfBands];
            m_AcpSettings = new AcpMeasurmentSetting[m_NumOfBands];
            AmampmPA_BeforeCfr = new AmampmMeasurement[m_NumOfBands];
            AmampmDPD_BeforeCfr = new AmampmMeasurement[m_NumOfBands];

            m_BeforeCFRSignal = new Complex[m_NumOfBands][];
            m_PeakPowerInDbm_PA = new double[m_NumOfBands];
            m_PeakPowerInDbm_DPD = new double[m_NumOfBands];
            m_RefPowerAcpForDPD = new double[m_NumOfBands];
            tempGain_PAin = new double[m_NumOfBands];
            tempGain_PAout = new double[m_NumOfBands];


            for (int i = 0; i < m_NumOfBands; i++)
            {
                // Each component is registered with its band index i, so the base engine can tell
                // bands apart.
                WaveformReader[i] = Register(Factory.CreateFileReader(app.WaveformModels[i]), i);

                MarkerBuilder[i] = Register(Factory.CreateMarkerBuilder(app.WaveformModels[i]), i);

                Resampler[i] = Register(Factory.CreateResampler(app.WaveformModels[i]), i);

                // The filter is built from the waveform's filter model but runs at the DPD sample
                // rate.
                Filter[i] = Register(Factory.CreateFilter(app.WaveformModels[i].FilterModel, m_FrequencySampleRate), i);

                Cfr[i] = Register(Factory.CreateCfr(app.CrestFactorReductionModels[i], m_FrequencySampleRate), i);

                // Reference and DPD get separate downloaders and captures, so the reference
                // waveform and its markers stay available after the predistorted waveform is
                // downloaded.
                ReferenceDownloader[i] = Register(Factory.CreateDownloader(app), i);

                ReferenceCapture[i] = Register(Factory.CreateWaveformCapture(app), i);

                NormalizedReferenceSignal[i] = Register(new PowerAlignment(), i);

                NormalizedCaptureSignal[i] = Register(new PowerAlignment(), i);

                WaveformSync[i] = Register(Factory.CreateWaveformSync(app), i);

                DpdDownloader[i] = Register(Factory.CreateDownloader(app), i);

                DpdCapture[i] = Register(Factory.CreateWaveformCapture(app), i);

                // The predistorter factory also receives the band index.
                Predistorter[i] = Register(Factory.CreatePredistorter(app,i), i);

                AmampmPA[i] = Register(new AmampmMeasurement(), i);

                AmampmDPD[i] = Register(new AmampmMeasurement(), i);

                AcpMeasurePA[i] = Register(new SAAcpMeasurement(), i);

                AcpMeasureDPD[i] = Register(new SAAcpMeasurement(), i);

                m_AcpSettings[i] = new AcpMeasurmentSetting();

                // The before-CFR AM/AM objects exist only for bands with CFR enabled; the two
                // measurement methods test the same flag before touching them, so other bands keep
                // null entries.
                if (App.CrestFactorReductionModels[i].Enabled == true)
                {
                    AmampmPA_BeforeCfr[i] = Register(new AmampmMeasurement(), i);

                    AmampmDPD_BeforeCfr[i] = Register(new AmampmMeasurement(), i);
                    // Explicit null so MeasurementWithoutDPD allocates the buffer on first use
                    // with the PA input length.
                    m_BeforeCFRSignal[i] = null;
                }
            }

            // Engine-wide components are created once and registered under band index 0.
            DpdAlgorithm = Register(Factory.CreateDpdAlgorithm(app), 0);

            MatlabDualBandDPDAlgorithm = Register(SignalStudio.MultiBandPATest.Engine.Factory.createMatlabDualBandDPDAlgorithm(app), 0);

            EnvelopeGenerator = Register(Factory.CreateEnvelopeGenerator(app), 0);

            EnvelopeTrackingPlayer = Register(Factory.CreateEnvelopeTrackingPlayer(app), 0);

            // Runs after the loop because it writes into m_AcpSettings and AcpMeasurePA, which
            // must already hold one object per band.
            ConfigureAcpMeasurements(app);

            // A single stopwatch is shared by StartAction and EndAction, so each StartAction
            // restarts the timing.
            m_TimeClock = new Stopwatch();
            m_CfrPowerAlignment = new PowerAlignment();

        }

        #region Properties

        public MultiBandPATestApplication App { get; private set; }

        /// <summary>
        /// Waveform reader, each waveform corresponds a reader.
        /// </summary>
        public WaveformReader[] WaveformReader { get; private set; }

        /// <summary>
        /// Marker builder.
        /// </summary>
        public MarkerBuilder[] MarkerBuilder { get; private set; }

        /// <summary>
        /// Resampler.
        /// </summary>
        public Resampler[] Resampler { get; private set; }

        /// <summary>
        /// Filter.
        /// </summary>
        public Filter[] Filter { get; private set; }

        /// <summary>
        /// Crest factor reduction.
        /// </summary>
        public Cfr[] Cfr { get; private set; }

        /// <summary>
        /// Downloader for reference signal
        /// </summary>
        public IQDownloader[] ReferenceDownloader { get; private set; }

        /// <summary>
        /// Waveform capture for reference signal.
        /// </summary>
        public WaveformCapture[] ReferenceCapture { get; private set; }

        /// <summary>
        /// Normalized reference signal.
        /// </summary>
        public PowerAlignment[] NormalizedReferenceSignal { get; private set; }

        /// <summary>
        /// Normalized capture signal.
        /// </summary>
        public PowerAlignment[] NormalizedCaptureSignal { get; private set; }

        /// <summary>
        /// Waveform fine synchronization.
        /// </summary>
        public WaveformSync[] WaveformSync { get; private set; }

        /// <summary>
        /// Dpd Algorithm
        /// </summary>
        public DpdAlgorithm DpdAlgorithm { get; private set; }

        public Predistorter[] Predistorter { get; private set; }

        /// <summary>
        /// Waveform capture for predistorted signal.
        /// </summary>
        public WaveformCapture[] DpdCapture { get; private set; }

        /// <summary>
        /// Downloader for predistorted signal.
        /// </summary>
        public IQDownloader[] DpdDownloader { get; private set; }

        /// <summary>
        /// AMAM/AMPM measurement result of the PA.
        /// </summary>
        public AmampmMeasurement[] AmampmPA { get; private set; }

        /// <summary>
        /// AMAM/AMPM measurement result of the PA+DPD.
        /// </summary>
        public AmampmMeasurement[] AmampmDPD { get; private set; }

        /// <summary>
        /// ACP measurement of the PA.
        /// </summary>
        public ACPMeasurement[] AcpMeasurePA { get; private set; }

        /// <summary>
        /// ACP measurement of the PA+DPD.
        /// </summary>
        public ACPMeasurement[] AcpMeasureDPD { get; private set; }

        /// <summary>
        /// For space mapping pretest only. AMAM/AMPM measurement result of the PA before CFR.
        /// </summary>
        public AmampmMeasurement[] AmampmPA_BeforeCfr { get; private set; }

        /// <summary>
        /// For space mapping pretest only. AMAM/AMPM measurement result of the PA+DPD before CFR.
        /// </summary>
        public AmampmMeasurement[] AmampmDPD_BeforeCfr { get; private set; }

       
        /// <summary>
        /// Returns the engine's own array, so callers that change an entry change the settings the
        /// ACP measurements use.
        /// </summary>
        public AcpMeasurmentSetting[] AcpSettings
        {
            get { return m_AcpSettings; }
        }

        /// <summary>
        /// Envelope Generator
        /// </summary>
        public EnvelopeGenerator EnvelopeGenerator { get; private set; }

        /// <summary>
        /// Playback the envelope.
        /// </summary>
        public EnvelopeTrackingPlayer EnvelopeTrackingPlayer { get; private set; }

        public MatlabDualBandDPDAlgorithm MatlabDualBandDPDAlgorithm { get; private set; }
  
        #endregion

        /// <summary>
        /// Builds each band's ACP settings: the centre frequency comes from that band's playback
        /// model, while reference power, trigger, sample rate and output loss come from the shared
        /// capture and PA models.
        /// </summary>
        private void ConfigureAcpMeasurements(MultiBandPATestApplication app)
        {

            for (int i = 0; i < m_NumOfBands; i++)
            {

                // Built from the capture model's RefPower at construction; both measurement
                // methods overwrite SignalAnalyzer.RefPower before each run.
                m_AcpSettings[i].SignalAnalyzer = new SignalStudio.Measurements.SignalAnalyzerSettings(
                    app.PlaybackManagers[i].CurrentModel.Frequency,
                    app.CaptureManager.CurrentModel.RefPower,
                    app.CaptureManager.CurrentModel.TriggerSource,
                    app.CaptureManager.CurrentModel.TriggerDelay,
                    app.CaptureManager.CurrentModel.SampleRate,
                    app.PAModel.LossOut);

                // The third argument is fixed at 1.0 for every band.
                m_AcpSettings[i].WaveformSettings = new WaveformSettings(
                    false, // No ALT Meas for each carrier

                    app.WaveformModels[i].TimeInterval,
                    1.0);
                m_AcpSettings[i].SignalAnalyzerState = app.MeasurementModel.AcpMeasurementModels[i].SignalAnalyzerState;
                m_AcpSettings[i].FastPowerState = app.MeasurementModel.AcpMeasurementModels[i].FastPower;
                m_AcpSettings[i].AdjacentChannelCount = app.MeasurementModel.AcpMeasurementModels[i].AdjacentChannelCount;
                m_AcpSettings[i].MeasureNoiseBandwidth = app.MeasurementModel.AcpMeasurementModels[i].MeasureNoiseBandwidth;
                m_AcpSettings[i].IntegBW = app.MeasurementModel.AcpMeasurementModels[i].IntegBW;
                m_AcpSettings[i].FreqOffset = app.MeasurementModel.AcpMeasurementModels[i].FreqOffset;
                // The inner settings object is configured from the fields copied just above, so it
                // matches the band's ACP model; the leading arguments 1 and 0.0 are fixed.
                m_AcpSettings[i].AcpSettings.Configure(
                1,
                m_AcpSettings[i].MeasureNoiseBandwidth,
                0.0,
                m_AcpSettings[i].AdjacentChannelCount,
                m_AcpSettings[i].FreqOffset,
                m_AcpSettings[i].IntegBW);
            }
            // Only the PA measurements get settings here; MeasurementDPD assigns the DPD
            // measurements their settings before each run.
            for (int i = 0; i < m_NumOfBands; i++)
            {
                AcpMeasurePA[i].AcpSettings = m_AcpSettings[i];
            }
        }

        /// <summary>
        /// Only run once with Auto Alignment after restarting the application!
        /// </summary>
        /// <param name="connection"></param>
        public override void Run(Connection connection = null)
        {
            // Every later step reads the reference downloaders, captures and normalized signals
            // this call and the capture below produce.
            GenerateAndPlayReferenceSignal(connection);

            StartAction("capture dual-band signal");

            CaptureSignal(connection, ReferenceCapture);

            EndAction("capture dual-band signal");

            Complex[][] PAInput_woDPD;
            Complex[][] PAOutput_woDPD;
            // deltaN is the floored absolute value of the most negative band delay from the
            // alignment step.
            int deltaN = BeforeDPDTimeAlignment(out PAInput_woDPD, out PAOutput_woDPD);

            if (App.MeasurementModel.Enabled == true)
            {
                MeasurementWithoutDPD(PAInput_woDPD, PAOutput_woDPD, connection);
            }

            if (App.DigitalPredistortionModel.Enabled == true)
            {
                // The internal path fits coefficients and predistorts; the other path hands bands
                // 0 and 1 to the alternative algorithm and writes its outputs into
                // Predistorter[i].Output, where PlayingPredistortedSignals reads them either way.
                if (App.DigitalPredistortionModel.DualbandDpdAlgorithmType == DualbandDpdAlgorithmType.Internal)
                {
                    // ******************************Calculate coefficient*****************************
                    ModelExtraction(PAInput_woDPD, PAOutput_woDPD, deltaN);

                    // **********************************Predistortion*********************************
                    Predistortion();

                }
                else
                {
                    // The alternative algorithm gets the aligned PA input and output plus the full
                    // normalized reference for each of the two bands.
                    MatlabDualBandDPDAlgorithm.PAInput1 = PAInput_woDPD[0];
                    MatlabDualBandDPDAlgorithm.PAInput2 = PAInput_woDPD[1];
                    MatlabDualBandDPDAlgorithm.DpdIn1 = NormalizedReferenceSignal[0].Output;
                    MatlabDualBandDPDAlgorithm.DpdIn2 = NormalizedReferenceSignal[1].Output;
                    MatlabDualBandDPDAlgorithm.Captured1 = PAOutput_woDPD[0];
                    MatlabDualBandDPDAlgorithm.Captured2 = PAOutput_woDPD[1];
                    MatlabDualBandDPDAlgorithm.Run(connection);
                    Predistorter[0].Output = MatlabDualBandDPDAlgorithm.PredistortedPAInput1;
                    Predistorter[1].Output = MatlabDualBandDPDAlgorithm.PredistortedPAInput2;
                }
                // Downloads and plays Predistorter[i].Output for each band, then handles the
                // envelope path.
                PlayingPredistortedSignals(connection);

                // The waveforms wich has been played are stored in downloader.Waveform.

                StartAction("capture predistorted signals");

                CaptureSignal(connection, DpdCapture);

                EndAction("capture predistorted signals");

                Complex[][] PAInput_wDPD;
                Complex[][] PAOutput_wDPD;

                // Re-normalizes the new captures against the reference normalization from the
                // first pass and checks correlation again before the second measurement.
                AfterDPDTimeAlignment(out PAInput_wDPD, out PAOutput_wDPD);

                if (App.MeasurementModel.Enabled == true)
                {
                    MeasurementDPD(PAInput_wDPD, PAOutput_wDPD, connection);
                }
            }
        }

        public void ClearResults()
        {
            // Clears the items earlier handed to Notify.
            ClearNotifiedItems();
        }

        /// <summary>
        /// Same per-band chain and parallel download as GenerateAndPlayReferenceSignal, without the
        /// action timing and without any envelope playback.
        /// </summary>
        protected void GenerateWaveformBeforeDownloading(Connection connection)
        {
            // Envelope calibration runs before any waveform is built.
            App.EnvelopeTrackingModel.AutoCalibrate(App);

            for (int i = 0; i < m_NumOfBands; i++)
            {
                // Every stage reads the Output of the stage before it, so the order reader, marker
                // builder, resampler, filter, CFR is fixed.
                WaveformReader[i].Run();

                WaveformReader[i].Output.ModelNumber = "N7614B";

                ProgressAndAbort();

                MarkerBuilder[i].Input = WaveformReader[i].Output;
                MarkerBuilder[i].Run();

                ProgressAndAbort();

                Resampler[i].Input = MarkerBuilder[i].Output;
                Resampler[i].Run();

                // Exact floating-point comparison: with ResamplingRatio 4 and SampleRate 30e6 the
                // output rate must equal exactly 120e6, and any difference throws.
                if (Resampler[i].Output.SampleRate != App.WaveformModels[i].ResamplingRatio * App.WaveformModels[i].SampleRate)
                    throw new System.Exception("Sample Rate in Digital Predistortion block is not appropriate, which caused the calculated Resample Ratio in Waveform block lost precision and then actual timelength of waveform is chaned");
                
                ProgressAndAbort();

                Filter[i].Input = Resampler[i].Output;
                Filter[i].Run();
                // The filter and CFR results are each passed to Notify once per band.
                Notify(Filter[i]);

                ProgressAndAbort();

                Cfr[i].Input = Filter[i].Output;
                Cfr[i].Run();

                ProgressAndAbort();

                // Normalizes the CFR output's IQ array before it is downloaded.
                StaticMethods.Normalize(Cfr[i].Output.IQArray());
                Notify(Cfr[i]);

                ProgressAndAbort();


            }

#region Parallel way
            // Bands download in parallel; Parallel.For returns only after every band finishes, and
            // an exception from any band, including the OperationCanceledException from
            // ProgressAndAbort, surfaces wrapped in an AggregateException.
            Parallel.For(0, m_NumOfBands, i =>
            {
                ReferenceDownloader[i].Waveform = Cfr[i].Output;
                ReferenceDownloader[i].Waveform.WaveformName = "Reference" + i.ToString();
                ReferenceDownloader[i].Waveform.ModelNumber = "N7614B";
                // Feature text is built from the read waveform's feature and the band index.
                ReferenceDownloader[i].Waveform.Feature = PATestFeatureMethods.CreateFeatureText(App, WaveformReader[i].Output.Feature, i);
                ReferenceDownloader[i].Run(connection);
                App.PlaybackManagers[i].CurrentModel.UpdateModelToInstrument(connection);
  
                ProgressAndAbort();
            });

            // Runs after all downloads finish, so the generators are synchronized with every
            // waveform in place.
            MultiBBGSync(connection);
#endregion
        }

        /// <summary>
        /// engineType is passed only to the envelope generator.
        /// </summary>
        protected void GenerateAndPlayReferenceSignal(Connection connection, EngineType engineType = EngineType.NormalRuning)
        {
            App.EnvelopeTrackingModel.AutoCalibrate(App);

            StartAction("waveform generation and playing");

            for (int i = 0; i < m_NumOfBands; i++)
            {
                WaveformReader[i].Run();
                WaveformReader[i].Output.ModelNumber = "N7614B";

                ProgressAndAbort();

                MarkerBuilder[i].Input = WaveformReader[i].Output;
                MarkerBuilder[i].Run();

                ProgressAndAbort();

                Resampler[i].Input = MarkerBuilder[i].Output;
                Resampler[i].Run();
                // Same exact rate check as in GenerateWaveformBeforeDownloading; a mismatch stops
                // the run before anything is downloaded.
                if (Resampler[i].Output.SampleRate != App.WaveformModels[i].ResamplingRatio * App.WaveformModels[i].SampleRate)
                    throw new System.Exception("Sample Rate in Digital Predistortion block is not appropriate, which caused the calculated Resample Ratio in Waveform block lost precision and then actual timelength of waveform is chaned");

                ProgressAndAbort();

                Filter[i].Input = Resampler[i].Output;
                Filter[i].Run();
                Notify(Filter[i]);

                ProgressAndAbort();

                Cfr[i].Input = Filter[i].Output;
                Cfr[i].Run();

                ProgressAndAbort();

                StaticMethods.Normalize(Cfr[i].Output.IQArray());
                Notify(Cfr[i]);

                ProgressAndAbort();
            }

#region Parallel way
            // Parallel download per band; cancellation inside the loop surfaces wrapped in an
            // AggregateException.
            Parallel.For(0, m_NumOfBands, i =>
            {
                ReferenceDownloader[i].Waveform = Cfr[i].Output;
                ReferenceDownloader[i].Waveform.WaveformName = "Reference" + i.ToString();
                ReferenceDownloader[i].Waveform.ModelNumber = "N7614B";
                ReferenceDownloader[i].Waveform.Feature = PATestFeatureMethods.CreateFeatureText(App, WaveformReader[i].Output.Feature, i);

                ProgressAndAbort();
                
                ReferenceDownloader[i].Run(connection);
                App.PlaybackManagers[i].CurrentModel.UpdateModelToInstrument(connection);

                ProgressAndAbort();

            });

            // Arbitrary waveform generators are synchronized after every band's reference waveform
            // is loaded.
            MultiBBGSync(connection);
#endregion

            // envelope signal playback
            if (App.EnvelopeTrackingModel.Enabled == true)
            {
                // The envelope player receives the reference downloaders in this method.
                IQDownloader[] tempDownloader = ReferenceDownloader;

                if (DpdDownloader == ReferenceDownloader
                    && App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
                {
                    tempDownloader = ReferenceDownloader;
                }

                SmallWaveform64[] tempWaveformForm = new SmallWaveform64[m_NumOfBands];

                for (int i = 0; i < m_NumOfBands; i++)
                {
                    // The cast throws InvalidCastException if a downloaded waveform is not a
                    // SmallWaveform64.
                    tempWaveformForm[i] = (SmallWaveform64)ReferenceDownloader[i].Waveform;
                }

                EnvelopeGenerator.Input = tempWaveformForm;
                // The engine type set here stays on the generator; PlayingPredistortedSignals does
                // not set it again.
                EnvelopeGenerator.EngineType = engineType;
                EnvelopeGenerator.Run();

                // update the sample rate
                if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
                    EnvelopeTrackingPlayer.EnvelpeSampleRate = EnvelopeGenerator.SampleRateOfGeneratedEnvelope;

                // The player gets the generated envelope together with the downloaders whose
                // waveforms it was built from.
                EnvelopeTrackingPlayer.Envelope = EnvelopeGenerator.Output;
                EnvelopeTrackingPlayer.IQDownloader = tempDownloader;
                EnvelopeTrackingPlayer.Run(connection);
            }
            else
            {
                // This warning is logged every time envelope tracking is disabled.
                Log.Warning("Envelope signal out of envelope generator must be turned off when Envelop tracking mode is disabled,please confirm");

                // make sure to close it incase we don't know its frequency / amplitude.

                if (!string.IsNullOrEmpty(App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
                {

                    // The envelope generator is reset only when an address is configured; a failed
                    // connect or send is caught and logged, so the reference run goes on.
                    try
                    {
                        App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Connect();
                        // Sends the standard SCPI reset command to the envelope generator.
                        App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Driver.Send("*RST");
                    }
                    catch
                    {
                        Log.Warning("Envelope signal out of envelope generator must be turned off when Envelop tracking mode is disabled,please confirm");
                    }

                    // make sure it's finished
                    System.Threading.Thread.Sleep(1000);
                }

            }

            // Final cancellation check before the action is closed.
            ProgressAndAbort();

            EndAction("waveform generation and playing");
        }

        /// <summary>
        /// Returns without capturing when there is no connection, analyzer or generator array,
        /// leaving each capture's previous output in place.
        /// </summary>
        private void CaptureSignal(Connection connection, WaveformCapture[] waveformCapture)
        {
            if (connection == null || connection.SA == null || connection.SGArray == null)
                return;

            for (int i = 0; i < m_NumOfBands; i++)
            {
                if (connection.SA != null)
                {
                    // Each band reconfigures the analyzer for IQ capture and pushes the shared
                    // capture model again before tuning to that band's frequency.
                    connection.SA.ConfigIQWaveform();
                    App.CaptureManager.CurrentModel.UpdateModelToInstrument(connection);

                    // Config the signal analyzer.
                    connection.SA.Frequency = App.PlaybackManagers[i].CurrentModel.Frequency;

                    // Reset the range adaptively.
                    // Only do this one.
                    bool adcOverRange = connection.SA.AutoRange(ReferenceDownloader[i].Waveform.SampleRate,
                                                                (int)App.CaptureManager.CurrentModel.CaptureLength);
                    // A warning is logged when AutoRange returns false; the capture goes ahead in
                    // both cases.
                    if (adcOverRange == false)
                    {
                        Log.Warning("ADC Overrange!");
                    }
                }
                else
                {
                    throw new System.Exception("Signal Analyzer is not connected");
                }

                // The capture is tuned to the band's playback frequency and ranges without the
                // reference power.
                waveformCapture[i].Frequency = App.PlaybackManagers[i].CurrentModel.Frequency;
                waveformCapture[i].RangeWithRefPower = false;

                waveformCapture[i].Run(connection);

                ProgressAndAbort();
            }
        }

        /// <summary>
        /// Returns per-band reference and capture slices of one common length, plus a sample offset
        /// derived from the band delays.
        /// </summary>
        private int BeforeDPDTimeAlignment(out Complex[][] PAInput, out Complex[][] PAOutput)
        {
            double[] delayArray = new double[m_NumOfBands];
            PAInput = new Complex[m_NumOfBands][];
            PAOutput = new Complex[m_NumOfBands][];

            // Normalization runs first because its outputs are copied below and its result is the
            // common length.
            int minOutputLength = PowerAlignmentWithoutDPD();

            for (int i = 0; i < m_NumOfBands; i++)
            {
                // All bands are cut to the same length from the start, e.g. lengths 80000 and
                // 90000 both become 80000.
                PAInput[i] = new Complex[minOutputLength];
                PAOutput[i] = new Complex[minOutputLength];

                Array.Copy(NormalizedReferenceSignal[i].Output, PAInput[i], minOutputLength);
                Array.Copy(NormalizedCaptureSignal[i].Output, PAOutput[i], minOutputLength);

                // The magnitude is the minimum delayed time of the reference signals.
                delayArray[i] = TimeSynchronization(PAInput[i], PAOutput[i], minOutputLength, i);
                ProgressAndAbort();
            }

            // Min takes the most negative delay: delays {-3.7, 2.1} give 3, and {1.5, 4.2} give 1.
            int deltaN = (int)Math.Floor(Math.Abs(delayArray.Min()));

            return deltaN;
        }

        private void MeasurementWithoutDPD(Complex[][] PAInput_woDPD, Complex[][] PAOutput_woDPD, Connection connection)
        {

            StartAction("measurement without DPD");
            // One reference-power variable is reused for every band in the loop.
            int refPowerDb = 0;

            for (int i = 0; i < m_NumOfBands; i++)
            {
		// if enabled cfr, we need to amampm measurement with input signal(before cfr)
                if(App.CrestFactorReductionModels[i].Enabled == true)
                {
                    // if it's null, signal length may be different, but I don't want to consider that length
                    if (m_BeforeCFRSignal[i] == null)
                        m_BeforeCFRSignal[i] = new Complex[PAInput_woDPD[i].Length]; 

                    // Copies the first m_BeforeCFRSignal.Length samples of the CFR input; the
                    // buffer keeps its first length, so Array.Copy throws if a later CFR input is
                    // shorter.
                    Array.Copy(Cfr[i].Input.IQArray(), 0, m_BeforeCFRSignal[i], 0, m_BeforeCFRSignal[i].Length);

                    m_CfrPowerAlignment.Input = m_BeforeCFRSignal[i];
                    m_CfrPowerAlignment.Run();

                    // The before-CFR measurement compares the unclipped CFR input with the PA
                    // output, so ΔEVM shows the effect of CFR plus the PA.
                    AmampmPA_BeforeCfr[i].XRef = m_BeforeCFRSignal[i];
                    AmampmPA_BeforeCfr[i].YSig = PAOutput_woDPD[i];
                    AmampmPA_BeforeCfr[i].Run();

                    // {1} is the 1-based band number and {0} the ΔEVM with three decimals.
                    Log.WriteLine(string.Format("Band{1}  ΔEVM w/o DPD before CFR is {0:F3} %", AmampmPA_BeforeCfr[i].DeltaEvm, i + 1));
                }

                // The reference goes through AdjustPower with the band's playback amplitude and
                // diminishDBUnit with the PA input loss; the capture is scaled by its
                // normalization gain and passed to AmplifyDBUnit with the output loss.
                AmampmPA[i].XRef = PATestStaticMethods.diminishDBUnit(PATestStaticMethods.AdjustPower(PAInput_woDPD[i], App.PlaybackManagers[i].CurrentModel.Amplitude),
                    App.PAModel.PASubSettingModels[i].LossIn);
                AmampmPA[i].YSig =  PATestStaticMethods.AmplifyDBUnit(PATestStaticMethods.Amplify(PAOutput_woDPD[i], NormalizedCaptureSignal[i].Gain),App.PAModel.LossOut);
                AmampmPA[i].Run();
                Notify(AmampmPA[i]);

                Log.WriteLine(string.Format("Band{1}  ΔEVM w/o DPD after CFR is {0:F3} %", AmampmPA[i].DeltaEvm, i+1));

                // Example: a capture peak of -5.2 with 30 dB output loss gives 24.8 dBm.
                m_PeakPowerInDbm_PA[i] = ReferenceCapture[i].IQMeasurePeakPower + App.PAModel.LossOut;
                Log.WriteLine(TraceLevel.Info, "  In-Channel Peak Power is " + m_PeakPowerInDbm_PA[i] + " dBm");


                // Example: amplitude -10, 20·log10(PAPR) of 10, gain 30, input loss 1, output loss
                // 20 sum to 9; the int cast truncates toward zero (8.7 would become 8), then 3 is
                // added for 12.
                if (App.CaptureManager.CurrentModel.RefPowerMode == AutoManual.Auto)
                {
                    // PAPR = sigPeakPower - sigAvgPower
                    refPowerDb = (int)(App.PlaybackManagers[i].CurrentModel.Amplitude 
                        + 20.0 * Math.Log10(ReferenceDownloader[i].Waveform.CalculatePapr())
                        + App.PAModel.PASubSettingModels[i].PAGain 
                        - App.PAModel.PASubSettingModels[i].LossIn 
                        - App.PAModel.LossOut) + 3;
                }
                else
                {
                    refPowerDb = App.CaptureManager.CurrentModel.RefPower;
                }
                // Written back into the shared capture model, so it also drives later captures and
                // the last band's value stays there.
                App.CaptureManager.CurrentModel.RefPower = refPowerDb;

                m_AcpSettings[i].SignalAnalyzer.RefPower = App.CaptureManager.CurrentModel.RefPower;
                // The PA measurement auto-ranges; MeasurementDPD turns this off.
                m_AcpSettings[i].DoAutoRange = true;
                AcpMeasurePA[i].AcpSettings = m_AcpSettings[i];

                // cause some customer will complain about that the auto range doesn't following the change of avgpower
                AcpMeasurePA[i].Run(connection);
                //SA.Attenuation* mechattenu + elecatten + preapmgain
                if (connection != null && connection.SA != null)
                {
                // Example: mechanical 10, electronic 4 enabled and a 20 dB preamplifier on give a
                // path of -6, stored as -16; without an analyzer the band's previous value stays.
                SignalAnalyzer sa = connection.SA;
                double extpath = sa.MechanicalAttenuation;
                if (sa.ElectronicAttenuationEnabled)
                    extpath += sa.ElectronicAttenuation;
                if (sa.PreamplifierEnabled)
                    if (sa.Preamplifier == Preamplifier.X20dB)
                        extpath -= 20;
                    else if (sa.Preamplifier == Preamplifier.X35dB)
                        extpath -= 35;

                // this is real path loss
                m_RefPowerAcpForDPD[i] = extpath - 10;
                }
                
                Notify(AcpMeasurePA[i]);
                
                // Logs the carrier and first-offset powers of this band's PA result.
                PrintLogAcpResults(AcpMeasurePA[i].Result, "WoDPD_ACP"+i);
            }

            EndAction("measurement without DPD");
        }

        /// <summary>
        /// Reads only bands 0 and 1, so this step needs at least two bands.
        /// </summary>
        private void ModelExtraction(Complex[][] PAInput_woDPD, Complex[][] PAOutput_woDPD, int deltaN)
        {
            StartAction("PA model extraction");

            DpdAlgorithm.Band1In = PAInput_woDPD[0];
            DpdAlgorithm.Band1Out = PAOutput_woDPD[0];
            DpdAlgorithm.Band2In = PAInput_woDPD[1];
            DpdAlgorithm.Band2Out = PAOutput_woDPD[1];
            // The algorithm fits Band1_Coef and Band2_Coef, which both the verification and
            // Predistortion use.
            DpdAlgorithm.Run();

            ProgressAndAbort();

            // Test the Result
            int correctedDeltaN = 0;
            // Verification runs with a shift of zero and overwrites the predistorter outputs;
            // Predistortion runs later and replaces them.
            DpdModelVerification(correctedDeltaN);

            ProgressAndAbort();

            EndAction("PA model extraction");
        }

        /// <summary>
        /// Each band's predistorter takes its own normalized reference as main signal and the other
        /// band's as neighbour signal, with its own coefficients.
        /// </summary>
        private void Predistortion()
        {
            StartAction("predistort signals");
            // Both bands run concurrently; Parallel.Invoke returns only after both finish and
            // wraps their exceptions in an AggregateException.
            Parallel.Invoke(
                () =>
                {
                    Predistorter[0].MainBandSig = NormalizedReferenceSignal[0].Output;
                    Predistorter[0].NeighberBandSig = NormalizedReferenceSignal[1].Output;
                    Predistorter[0].DpdModel = DpdAlgorithm.Band1_Coef;
                    Predistorter[0].Run();
                    ProgressAndAbort();
                },
                () =>
                {
                    Predistorter[1].MainBandSig = NormalizedReferenceSignal[1].Output;
                    Predistorter[1].NeighberBandSig = NormalizedReferenceSignal[0].Output;
                    Predistorter[1].DpdModel = DpdAlgorithm.Band2_Coef;
                    Predistorter[1].Run();
                    ProgressAndAbort();
                }
            );

            EndAction("predistort signals");
        }

        private void PlayingPredistortedSignals(Connection connection)
        {
            StartAction("playing predistorted signals");

            #region Parallel way
            
            Parallel.For(0, m_NumOfBands, i =>
            {
                // The new waveform uses the predistorted samples with the reference waveform's
                // markers; the cast to SmallWaveform throws if the reference is another type.
                DpdDownloader[i].Waveform = new SmallWaveform64(Predistorter[i].Output,
                                                        ((SmallWaveform)ReferenceDownloader[i].Waveform).MarkerArray());

                // The header is copied from the reference first, then name, model number and
                // feature are overwritten.
                DpdDownloader[i].Waveform.CopyHeaderFrom(ReferenceDownloader[i].Waveform);
                DpdDownloader[i].Waveform.WaveformName = "Predistorted" + i.ToString();
                DpdDownloader[i].Waveform.ModelNumber = "N7614B";
                DpdDownloader[i].Waveform.Feature = PATestFeatureMethods.CreateFeatureText(App, WaveformReader[i].Output.Feature, i);

                ProgressAndAbort();

                DpdDownloader[i].Run(connection);
                App.PlaybackManagers[i].CurrentModel.UpdateModelToInstrument(connection);

                ProgressAndAbort();
            });

            // The generators are synchronized again after the predistorted waveforms are loaded.
            MultiBBGSync(connection);

            #endregion

            // envelope signal playback
            if (App.EnvelopeTrackingModel.Enabled == true)
            {
                // The envelope is regenerated from the predistorted waveforms that were just
                // downloaded.
                IQDownloader[] tempDownloader = DpdDownloader;

                if (DpdDownloader == ReferenceDownloader
                    && App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
                {
                    tempDownloader = ReferenceDownloader;
                }

                SmallWaveform64[] tempWaveformForm = new SmallWaveform64[m_NumOfBands];

                for (int i = 0; i < m_NumOfBands; i++)
                {
                    tempWaveformForm[i] = (SmallWaveform64)tempDownloader[i].Waveform;
                }

                EnvelopeGenerator.Input = tempWaveformForm;
                // EngineType is not set here, so the generator keeps the value from the reference
                // run.
                EnvelopeGenerator.Run();

                // update the sample rate
                // Envelope sample rate is generated from app, but we don't need to sync the model's sample rate
                if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
                    EnvelopeTrackingPlayer.EnvelpeSampleRate = EnvelopeGenerator.SampleRateOfGeneratedEnvelope;

                EnvelopeTrackingPlayer.Envelope = EnvelopeGenerator.Output;
                EnvelopeTrackingPlayer.IQDownloader = tempDownloader;
                EnvelopeTrackingPlayer.Run(connection);
            }

            ProgressAndAbort();


            EndAction("playing predistorted signals");
        }

        /// <summary>
        /// Cuts every band to the smallest of its DPD capture length and reference length, e.g.
        /// band 0 (100000, 80000) and band 1 (90000, 120000) give 80000.
        /// </summary>
        private void AfterDPDTimeAlignment(out Complex[][] PAInput_wDPD, out Complex[][] PAOutput_wDPD)
        {
            int minOutputLength = 0;

            for (int i = 0; i < m_NumOfBands; i++)
            {
                int bandMinLength = Math.Min(DpdCapture[i].Output.Length, ((SmallWaveform)ReferenceDownloader[i].Waveform).IQArray().Length);
                // The first band seeds the minimum; with zero bands the length stays 0.
                if (i == 0)
                {
                    minOutputLength = bandMinLength;
                }
                else if (minOutputLength > bandMinLength)
                {
                    minOutputLength = bandMinLength;
                }
            }

            PAInput_wDPD = new Complex[m_NumOfBands][];
            PAOutput_wDPD = new Complex[m_NumOfBands][];

            for (int i = 0; i < m_NumOfBands; i++)
            {
                PAInput_wDPD[i] = new Complex[minOutputLength];
                PAOutput_wDPD[i] = new Complex[minOutputLength];

                // Only the capture is normalized again; the reference normalization from
                // PowerAlignmentWithoutDPD is reused, so that step must have run first.
                NormalizedCaptureSignal[i].Input = DpdCapture[i].Output;
                NormalizedCaptureSignal[i].Run();

                Array.Copy(NormalizedReferenceSignal[i].Output, PAInput_wDPD[i], minOutputLength);
                Array.Copy(NormalizedCaptureSignal[i].Output, PAOutput_wDPD[i], minOutputLength);

                // The magnitude is the minimum delayed time of the reference signals.
                TimeSynchronization(PAInput_wDPD[i], PAOutput_wDPD[i], minOutputLength, i);
                ProgressAndAbort();
            }
        }

        /// <summary>
        /// Mirrors MeasurementWithoutDPD for the predistorted signals, but takes its reference
        /// level from the analyzer path recorded during the first measurement.
        /// </summary>
        private void MeasurementDPD(Complex[][] PAInput_wDPD, Complex[][] PAOutput_wDPD, Connection connection)
        {
            StartAction("measurement with DPD");

            int refPowerDb = 0;

            for (int i = 0; i < m_NumOfBands; i++)
            {   
                // Reuses the before-CFR buffer filled in MeasurementWithoutDPD; Run guards both
                // calls with the same measurement flag.
                if(App.CrestFactorReductionModels[i].Enabled == true)
                {
                    AmampmDPD_BeforeCfr[i].XRef = m_BeforeCFRSignal[i];
                    AmampmDPD_BeforeCfr[i].YSig = PAOutput_wDPD[i];
                    AmampmDPD_BeforeCfr[i].Run();
                    Log.WriteLine(string.Format("Band{1}  ΔEVM with DPD before CFR is {0:F3} %",
                        AmampmDPD_BeforeCfr[i].DeltaEvm, i + 1));
                }

                AmampmDPD[i].XRef = PATestStaticMethods.diminishDBUnit(PATestStaticMethods.AdjustPower(PAInput_wDPD[i], App.PlaybackManagers[i].CurrentModel.Amplitude),
                    App.PAModel.PASubSettingModels[i].LossIn);
                // The gain here comes from the normalization rerun in AfterDPDTimeAlignment, so it
                // belongs to the predistorted capture.
                AmampmDPD[i].YSig = PATestStaticMethods.AmplifyDBUnit(PATestStaticMethods.Amplify(PAOutput_wDPD[i], NormalizedCaptureSignal[i].Gain), App.PAModel.LossOut);
                AmampmDPD[i].Run();
                Notify(AmampmDPD[i]);
                
                Log.WriteLine(string.Format("Band{1}  ΔEVM with DPD after CFR is {0:F3} %", AmampmDPD[i].DeltaEvm, i+1));

		m_PeakPowerInDbm_DPD[i] = DpdCapture[i].IQMeasurePeakPower + App.PAModel.LossOut;
                Log.WriteLine(TraceLevel.Info, "  In-Channel Peak Power is " + m_PeakPowerInDbm_DPD[i] + " dBm");

                if (App.CaptureManager.CurrentModel.RefPowerMode == AutoManual.Auto)
                {
                    // Ceiling rounds toward positive: -16 stays -16 and -15.5 becomes -15.
                    refPowerDb = (int)Math.Ceiling(m_RefPowerAcpForDPD[i]);
                }
                else
                {
                    refPowerDb = App.CaptureManager.CurrentModel.RefPower;
                }
                App.CaptureManager.CurrentModel.RefPower = refPowerDb;

                m_AcpSettings[i].SignalAnalyzer.RefPower = App.CaptureManager.CurrentModel.RefPower;
                // Auto range is off, so the analyzer uses the level derived from the earlier path.
                m_AcpSettings[i].DoAutoRange = false;
                AcpMeasureDPD[i].AcpSettings = m_AcpSettings[i];
                AcpMeasureDPD[i].Run(connection);
                
                Notify(AcpMeasureDPD[i]);
                PrintLogAcpResults(AcpMeasureDPD[i].Result, "DPD_ACP"+i);
            }

            EndAction("measurement with DPD");
        }

        /// <summary>
        /// Normalizes each band's downloaded reference and its first capture, stores both gains and
        /// returns the shortest usable length over all bands.
        /// </summary>
        private int PowerAlignmentWithoutDPD()
        {            
            int minOutputLength = 0;

            for (int i = 0; i < m_NumOfBands; i++)
            {
                NormalizedReferenceSignal[i].Input = ReferenceDownloader[i].Waveform.IQArray();
                NormalizedReferenceSignal[i].Run();

                NormalizedCaptureSignal[i].Input = ReferenceCapture[i].Output;
                NormalizedCaptureSignal[i].Run();
                tempGain_PAin[i] = NormalizedReferenceSignal[i].Gain;
                
	tempGain_PAout[i] = NormalizedCaptureSignal[i].Gain;



                // Each band's usable length is the shorter of its two normalized outputs.
                int bandMinLength = Math.Min(NormalizedCaptureSignal[i].Output.Length, NormalizedReferenceSignal[i].Output.Length);

                if (i == 0)
                {
                    minOutputLength = bandMinLength;
                }
                else if (minOutputLength > bandMinLength)
                {
                    minOutputLength = bandMinLength;
                }
            }
            return minOutputLength;
        }

        private double TimeSynchronization(Complex[] refSig, Complex[] outSig, int minLength, int i)
        {
            // The delay is estimated over the first minLength samples, and rho is the correlation
            // between reference and capture.
            double timeDelay = SignalStudio.Engine.WaveformSync.DelayAdjust(minLength, refSig, outSig);
            double rho = StaticMethods.CalculateRho(refSig, outSig);

            // A correlation below 0.5 throws CoarseSyncFailException, so no measurement or model
            // fit runs on unaligned data.
            if (rho < 0.5)
            {
                throw new CoarseSyncFailException("Synchronization failed! The Rho is " + rho + "; Peak index = " + timeDelay);
            }

            // Band index here is 0-based, unlike the 1-based numbers in the ΔEVM logs.
            Log.WriteLine(string.Format("Time sychronization for band{0} : rho({1}), delay({2})", i, rho, timeDelay));

            return timeDelay;
        }

        /// <summary>
        /// Checks the fitted coefficients by predistorting the PA outputs and comparing the results
        /// with the PA inputs using NMSE.
        /// </summary>
        private void DpdModelVerification(int deltaN)
        {
            // The working length is the capture length limited by the shortest of the four band
            // arrays.
            int m_CaptureLength = Math.Min((int)App.CaptureManager.CurrentModel.CaptureLength,
                Math.Min(Math.Min(DpdAlgorithm.Band1Out.Length, DpdAlgorithm.Band2Out.Length),
                         Math.Min(DpdAlgorithm.Band1In.Length, DpdAlgorithm.Band2In.Length)));

            Complex[] tempPAOutput1 = new Complex[m_CaptureLength];
            Complex[] tempPAOutput2 = new Complex[m_CaptureLength];
            Complex[] tempPAInput1 = new Complex[m_CaptureLength];
            Complex[] tempPAInput2 = new Complex[m_CaptureLength];

            // The first deltaN samples are copied unshifted and the rest are shifted by deltaN;
            // with deltaN 2 the output becomes x0, x1, x0, x1, x2, and so on.
            for (int i = 0; i < deltaN; i++)
            {
                tempPAOutput1[i] = DpdAlgorithm.Band1Out[i];
                tempPAOutput2[i] = DpdAlgorithm.Band2Out[i];
                tempPAInput1[i] = DpdAlgorithm.Band1In[i];
                tempPAInput2[i] = DpdAlgorithm.Band2In[i];
            }
            for (int i = deltaN; i < m_CaptureLength; i++)
            {
                tempPAOutput1[i] = DpdAlgorithm.Band1Out[i - deltaN];
                tempPAOutput2[i] = DpdAlgorithm.Band2Out[i - deltaN];
                tempPAInput1[i] = DpdAlgorithm.Band1In[i - deltaN];
                tempPAInput2[i] = DpdAlgorithm.Band2In[i - deltaN];
            }

            // The PA outputs act as main and neighbour signals, so each predistorter maps the
            // measured output back toward its band's input.
            Predistorter[0].MainBandSig = tempPAOutput1;
            Predistorter[0].NeighberBandSig = tempPAOutput2;
            Predistorter[0].DpdModel = DpdAlgorithm.Band1_Coef;
            Predistorter[0].Run();

            Predistorter[1].MainBandSig = tempPAOutput2;
            Predistorter[1].NeighberBandSig = tempPAOutput1;
            Predistorter[1].DpdModel = DpdAlgorithm.Band2_Coef;
            Predistorter[1].Run();

            // NMSE of each band's predistorted output against that band's PA input, logged in dB.
            double dpdNmse1 = StaticMethods.CalculateNMSE(tempPAInput1, Predistorter[0].Output);
            double dpdNmse2 = StaticMethods.CalculateNMSE(tempPAInput2, Predistorter[1].Output);

            App.Log.WriteLine(string.Format("NMSE of Band1 is {0:F3} dB.", dpdNmse1));
            App.Log.WriteLine(string.Format("NMSE of Band2 is {0:F3} dB.", dpdNmse2));
        }

        protected void MultiBBGSync(Connection connection)
        {
            // Synchronizes only when there is exactly one generator per band; otherwise it returns
            // and nothing is applied.
            if (connection == null || connection.SGArray == null || connection.SGArray.Length != m_NumOfBands)
                return;
            ArbSynchronizer synchronizer = new ArbSynchronizer();
            synchronizer.Synchronize(connection.SGArray);

            // Generator i is paired with band i's playback model.
            for (int i = 0; i < connection.SGArray.Length; i++)
            {
                SignalGenerator sg = connection.SGArray[i];
                SignalStudio.Hardware.Playback.PlaybackModel playbackModel = App.PlaybackManagers[i].CurrentModel;

                sg.RFOutputEnabled = playbackModel.RFOutputEnabled;

                // update the sg freq/amp, otherwise it can use its own crazy amplitude value
                if (!playbackModel.AlcEnabled)
                {
                    // A power search runs only when ALC is off.
                    sg.DoPowerSearchOnce();
                }

                // do cal before sg turning on modulation due to other purpose
                if (playbackModel.DCCalibrationEnabled)
                {
                    // DC calibration runs only when the playback model enables it.
                    sg.ExecuteDCCalibration();
                }
            }
        }

        private void ProgressAndAbort()
        {
            // Called between stages so a pending cancellation stops the run with an
            // OperationCanceledException.
            if (App.CancellationPending)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Only for testing.
        /// </summary>
        /// <param name="title"></param>
        private void EndAction(string title)
        {
            // Elapsed milliseconds are logged as seconds, e.g. 2350 ms as 2.35 s.
            m_TimeClock.Stop();
            Log.WriteLine(TraceLevel.Verbose, string.Format("End {1}. ({0} s)", m_TimeClock.ElapsedMilliseconds / 1000.0, title));
        }

        private void StartAction(string title)
        {
            Log.WriteLine(TraceLevel.Verbose, string.Format("Start {0} ...", title));
            // Restart clears the elapsed time, so only the most recent StartAction is timed.
            m_TimeClock.Restart();
        }

        private void PrintLogAcpResults(AcpMeasurmentResult result, string title)
        {
            // Reads Offset[0], so the result needs at least one offset entry.
            Log.WriteLine(TraceLevel.Info, "  In-Channel Power is " + result.TotalCarrierPower + " dBm");
            Log.WriteLine(TraceLevel.Info, "  1st Lower Alt Channel Power is " + result.Offset[0].LowerOffsetRelativePower + " dB");
            Log.WriteLine(TraceLevel.Info, "  1st Upper Alt Channel Power is " + result.Offset[0].UpperOffsetRelativePower + " dB");

            // Copies each trace point's Index into the frequency array and its Value into the
            // power array.
            SpectrumPoint[] spectrumPoints = result.SpectrumTrace.TraceData.ToArray();
            int ptsNum = spectrumPoints.Length;
            double[] freqAxis = new double[ptsNum];
            double[] powerAxis = new double[ptsNum];
            for (int i = 0; i < ptsNum; i++)
            {
                freqAxis[i] = spectrumPoints[i].Index;
                powerAxis[i] = spectrumPoints[i].Value;
            }
        }

    }
}
