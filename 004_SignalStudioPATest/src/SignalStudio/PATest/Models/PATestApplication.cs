/*
 * Hosts the PA test application. It holds a set of persisted model settings and keeps them
 * consistent whenever one changes, and it drives the hardware runs, I/Q calibration, envelope
 * alignment and EVM and PAE measurements. Couple runs in a fixed order: PreModelsCoupling settles
 * the mode and capability limits, each sub-model couples itself, PostModelsCoupling applies
 * cross-model limits, visibility and the ApplyNeeded flag, and Couple then pushes realtime PA
 * input power and syncs the PAE analyzer. Run, IQCalibrate, Align, MeasureEVM and PaeMeasure each
 * work inside LockedInvoke: they connect instruments, build a Connection and pick an engine
 * through CreateEngine. State shared across calls includes ApplicationState, ApplyNeeded, the
 * managers' CurrentModel selections and the SignalGeneratorModel and SignalAnalyzerModel mirrors
 * refreshed from them. OnRecall and OnSave rewrite saved JSON so older layouts load into the
 * current models.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignalStudio.Engine;
using SignalStudio.Hardware.Playback;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Engine;
using SignalStudio.PATest.Measurement;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Hardware;
using SignalStudio.PATest.Models.Helper;
using SignalStudio.PATest.Measurement.EVM;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// Exported under both its own type and ApplicationBase with a shared creation policy, so
    /// within one composition container every importer of either contract receives the same
    /// application object.
    /// </summary>
    [Export(typeof(PATestApplication))]
    [Export(typeof(ApplicationBase))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PATestApplication : ApplicationBase
    {
        /// <summary>
        /// Backing field for the MeasurementManager property. It is created in the constructor and
        /// again by the property if it is ever null, and it is handed this application so
        /// measurements read its models.
        /// </summary>
        private MeasurementManager m_measurManager;

        /// <summary>
        /// Envelope sources offered in realtime mode while DPD is on. Neither realtime list
        /// contains UserDefined, so realtime mode never allows a user-defined envelope.
        /// </summary>
        private static readonly EnvelopeSource[] rtEnvelopeSourcesWithDpd =
            new[] { EnvelopeSource.NonPredistorted, EnvelopeSource.Predistorted };

        /// <summary>
        /// Realtime mode without DPD offers only the non-predistorted envelope, because no
        /// predistorted waveform exists to take an envelope from.
        /// </summary>
        private static readonly EnvelopeSource[] rtEnvelopeSourcesWithoutDpd =
            new[] { EnvelopeSource.NonPredistorted };

        /// <summary>
        /// Every EnvelopeSource value, read with Enum.GetValues. The runtime array from that call
        /// is of the enum type, so the as-cast yields the array itself rather than null.
        /// </summary>
        private static readonly EnvelopeSource[] validValuesWithDpd =
            Enum.GetValues(typeof(EnvelopeSource)) as EnvelopeSource[];

        /// <summary>
        /// Arb mode without DPD drops Predistorted but keeps UserDefined.
        /// </summary>
        private static readonly EnvelopeSource[] validValuesWithoutDpd =
            new[] { EnvelopeSource.NonPredistorted, EnvelopeSource.UserDefined };

        /// <summary>
        /// Allowed trigger sources for the envelope generator. PreModelsCoupling applies them as
        /// ValidValues on the envelope model's TriggerSource setting on every pass.
        /// </summary>
        private static readonly AwgTriggerSource[] validAwgTriggerSources =
            new[] { AwgTriggerSource.AnalogWaveformGenerator, AwgTriggerSource.SignalGenerator };

        /// <summary>
        /// Chains to the importing constructor with all nulls. The manager copy block is therefore
        /// skipped, the models keep their fresh defaults, and a BasicInstrumentService is
        /// registered.
        /// </summary>
        public PATestApplication()
            : this(null, null, null, null, null)
        {
        }

        /// <summary>
        /// Each model lives in a named Setting initialised with a fresh instance, and the matching
        /// property reads and writes Setting.Value. The names match the JSON keys that OnSave and
        /// OnRecall look up, such as "WaveformModel" and "PAModel".
        /// </summary>
        public Setting<MeasurementModel> MeasurementModelSetting =
                new Setting<MeasurementModel>("MeasurementModel").Init(new MeasurementModel());
        public Setting<ConfigurationModel> ConfigurationModelSetting =
            new Setting<ConfigurationModel>("ConfigurationModel").Init(new ConfigurationModel());
        public Setting<WaveformModel> WaveformModelSetting =
            new Setting<WaveformModel>("WaveformModel").Init(new WaveformModel());
        public Setting<CrestFactorReductionModel> CrestFactorReductionModelSetting =
            new Setting<CrestFactorReductionModel>("CrestFactorReductionModel").Init(new CrestFactorReductionModel());
        public Setting<EnvelopeTrackingModel> EnvelopeTrackingModelSetting =
            new Setting<EnvelopeTrackingModel>("EnvelopeTrackingModel").Init(new EnvelopeTrackingModel());
        public Setting<DigitalPredistortionModel> DigitalPredistortionModelSetting =
            new Setting<DigitalPredistortionModel>("DigitalPredistortionModel").Init(new DigitalPredistortionModel());
        public Setting<EtpsModel> EtpsModelSetting =
            new Setting<EtpsModel>("EtpsModel").Init(new EtpsModel());
        public Setting<PAModel> PAModelSetting =
            new Setting<PAModel>("PAModel").Init(new PAModel());
        /// <summary>
        /// The four hardware managers below also start as fresh instances. The importing
        /// constructor copies the imported managers' contents into these instances rather than
        /// replacing them.
        /// </summary>
        public Setting<PlaybackManager> PlaybackManagerSetting =
            new Setting<PlaybackManager>("PlaybackManager").Init(new PlaybackManager());
        public Setting<EnvelopePlaybackManager> EnvelopePlaybackManagerSetting =
            new Setting<EnvelopePlaybackManager>("EnvelopePlaybackManager").Init(new EnvelopePlaybackManager());
        public Setting<CaptureManager> CaptureManagerSetting =
            new Setting<CaptureManager>("CaptureManager").Init(new CaptureManager());
        public Setting<PAEAnalyzerManager> PAEAnalyzerManagerSetting =
            new Setting<PAEAnalyzerManager>("PAEAnalyzerManager").Init(new PAEAnalyzerManager());

        /// <summary>
        /// MEF calls this with the shared hardware managers. InstrumentService is optional through
        /// AllowDefault and falls back to a BasicInstrumentService bound to this application.
        /// </summary>
        [ImportingConstructor]
        public PATestApplication(PlaybackManager playbackManager, EnvelopePlaybackManager envelopePlaybackManager,
            CaptureManager captureManager, PAEAnalyzerManager paeAnalyzerManager,[Import(AllowDefault = true)] InstrumentService instrumentService=null)
        {
            // Only playbackManager is null-tested. When it is set, the other three manager
            // arguments are passed to CopyFrom without their own check, so an importer must supply
            // all four together.
            if (playbackManager != null)
            {
                PlaybackManager.CopyFrom(playbackManager);
                EnvelopePlaybackManager.CopyFrom(envelopePlaybackManager);
                CaptureManager.CopyFrom(captureManager);
                PAEAnalyzerManager.CopyFrom(paeAnalyzerManager);

                // CopyExistItemsEnabled is switched on for each manager's Items only after its
                // CopyFrom call has returned.
                PlaybackManager.Items.CopyExistItemsEnabled = true;
                EnvelopePlaybackManager.Items.CopyExistItemsEnabled = true;
                CaptureManager.Items.CopyExistItemsEnabled = true;
                PAEAnalyzerManager.Items.CopyExistItemsEnabled = true;
            }

            // The generator and analyzer models are application-level mirrors. PreModelsCoupling
            // refreshes them from the current playback and capture models through UpdateToModel,
            // and UpdateOwner binds each to this application before first use.
            SignalGeneratorModel = new RFSignalGeneratorModel();
            SignalGeneratorModel.UpdateOwner(this);

            SignalAnalyzerModel = new SignalAnalyzerModel();
            SignalAnalyzerModel.UpdateOwner(this);

            // Created after both mirrors exist, because the manager receives this application and
            // reaches its models through it.
            m_measurManager = new MeasurementManager(this);

            // The three result holders start empty. They are JsonIgnore'd, so they are never saved
            // and each new instance starts without results.
            DynamicEvmMeasurementResult = new DynamicEvmMeasurementResult();
            NoneDpdMeasureResult = new MeasurmentResult();
            FinalDpdMeasureResult = new MeasurmentResult();

            // Registers the imported instrument service if one was given, and otherwise a basic
            // one built on this application.
            if (instrumentService != null)
            {
                AddService(typeof(InstrumentService), instrumentService);
            }
            else
            {
                AddService(typeof(InstrumentService), new BasicInstrumentService(this));
            }
            // SignalStudioFileReader is registered as the WaveformReader service unconditionally.
            AddService(typeof(WaveformReader), new SignalStudioFileReader());

            // Version is taken from the assembly that contains this class, formatted by
            // Version.ToString.
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public MeasurementModel MeasurementModel
        {
            get { return MeasurementModelSetting.Value; }
            set { MeasurementModelSetting.Value = value; }
        }

        /// <summary>
        /// Runtime result containers are excluded from JSON so saved settings never carry
        /// measurement data.
        /// </summary>
        [JsonIgnore]
        public DynamicEvmMeasurementResult DynamicEvmMeasurementResult { get; set; }

        [JsonIgnore]
        public MeasurmentResult NoneDpdMeasureResult { get; set; }

        [JsonIgnore]
        public MeasurmentResult FinalDpdMeasureResult { get; set; }

        /// <summary>
        /// Returns the shared manager and recreates it lazily if the field has been cleared, so
        /// callers never get null from this property.
        /// </summary>
        public MeasurementManager MeasurementManager
        {
            get
            {
                if (m_measurManager == null)
                {
                    m_measurManager = new MeasurementManager(this);
                }
                return m_measurManager;
            }
        }

        public ConfigurationModel ConfigurationModel
        {
            get { return ConfigurationModelSetting.Value; }
            set { ConfigurationModelSetting.Value = value; }
        }

        public WaveformModel WaveformModel
        {
            get { return WaveformModelSetting.Value; }
            set { WaveformModelSetting.Value = value; }
        }

        public CrestFactorReductionModel CrestFactorReductionModel
        {
            get { return CrestFactorReductionModelSetting.Value; }
            set { CrestFactorReductionModelSetting.Value = value; }
        }

        public EnvelopeTrackingModel EnvelopeTrackingModel
        {
            get { return EnvelopeTrackingModelSetting.Value; }
            set { EnvelopeTrackingModelSetting.Value = value; }
        }

        public DigitalPredistortionModel DigitalPredistortionModel
        {
            get { return DigitalPredistortionModelSetting.Value; }
            set { DigitalPredistortionModelSetting.Value = value; }
        }

        public EtpsModel EtpsModel
        {
            get { return EtpsModelSetting.Value; }
            set { EtpsModelSetting.Value = value; }
        }

        public PAModel PAModel
        {
            get { return PAModelSetting.Value; }
            set { PAModelSetting.Value = value; }
        }

        public PlaybackManager PlaybackManager
        {
            get { return PlaybackManagerSetting.Value; }
            set { PlaybackManagerSetting.Value = value; }
        }

        /// <summary>
        /// Not serialized. OnRecall routes saved "SignalGeneratorModel" JSON into the playback
        /// manager's sub-models instead, and PreModelsCoupling copies the current playback model
        /// into this mirror.
        /// </summary>
        [JsonIgnore]
        public RFSignalGeneratorModel SignalGeneratorModel { get; set; }

        public EnvelopePlaybackManager EnvelopePlaybackManager
        {
            get { return EnvelopePlaybackManagerSetting.Value; }
            set { EnvelopePlaybackManagerSetting.Value = value; }
        }

        public CaptureManager CaptureManager
        {
            get { return CaptureManagerSetting.Value; }
            set { CaptureManagerSetting.Value = value; }
        }

        /// <summary>
        /// Like the generator mirror, not serialized, and refreshed from the capture manager's
        /// current model during coupling.
        /// </summary>
        [JsonIgnore]
        public SignalAnalyzerModel SignalAnalyzerModel { get; set; }

        public PAEAnalyzerManager PAEAnalyzerManager
        {
            get { return PAEAnalyzerManagerSetting.Value; }
            set { PAEAnalyzerManagerSetting.Value = value; }
        }

        /// <summary>
        /// Runs after any setting changes. currentSetting is the setting that changed and is
        /// compared by reference throughout. The order matters: PreModelsCoupling fixes the mode
        /// and capability limits before sub-models couple, and PostModelsCoupling derives
        /// cross-model values from their results.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            PreModelsCoupling(currentSetting);

            // Each sub-model couples itself against the same changed setting, after the mode and
            // capability limits have already been settled.
            ConfigurationModel.Couple(currentSetting);
            WaveformModel.Couple(currentSetting);
            CrestFactorReductionModel.Couple(currentSetting);
            EnvelopeTrackingModel.Couple(currentSetting);
            DigitalPredistortionModel.Couple(currentSetting);
            EtpsModel.Couple(currentSetting);
            PAModel.Couple(currentSetting);

            // Hardware managers couple after the signal-processing models, so they see those
            // models' updated values.
            PlaybackManager.Couple(currentSetting);
            EnvelopePlaybackManager.Couple(currentSetting);
            CaptureManager.Couple(currentSetting);
            PAEAnalyzerManager.Couple(currentSetting);

            // Every ETPS setting is made read-only while the envelope source is UserDefined and
            // writable otherwise, because a user-defined envelope bypasses these settings.
            foreach (Setting s in EtpsModel.SortedSettings())
            {
                s.ReadOnly(EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined);
            }

            PostModelsCoupling(currentSetting);

            // Voltage adaption is allowed only in realtime mode with a conversion input other than
            // NormalizedIQAmplitude. Where allowed it is also forced on, and elsewhere it is
            // forced off and locked.
            bool voltageAdaptionEnabled = ConfigurationModel.Mode == Mode.Realtime &&
                EnvelopeTrackingModel.ConversionInputType != ConversionInputType.NormalizedIQAmplitude;
            EnvelopeTrackingModel.EnvelopeVoltageAdaptionEnabledSetting.ReadOnly = !voltageAdaptionEnabled;
            EnvelopeTrackingModel.EnvelopeVoltageAdaptionEnabled = voltageAdaptionEnabled;
            // The PAPR calculation setting is hidden on every coupling pass.
            WaveformModel.PaprCalculationSetting.Visible = false;

            // This block runs after PostModelsCoupling, so it acts only when that pass left
            // ApplyNeeded false. In realtime mode with DPD or ET on, a change to the generator
            // amplitude or PA input power is then sent straight to the instruments instead of
            // waiting for a new Apply.
            if (ConfigurationModel.Mode == Mode.Realtime)
            {
                if (DigitalPredistortionModel.Enabled || EnvelopeTrackingModel.Enabled)
                {
                    if (!ApplyNeeded)
                    {
                        if (currentSetting == SignalGeneratorModel.AmplitudeSetting ||
                            currentSetting == PAModel.InputPowerSetting)
                        {
                            // The envelope generator needs the PA input level only when ET is on,
                            // the conversion uses an absolute input type and voltage adaption is
                            // enabled.
                            bool sendEnvelopePaIn = EnvelopeTrackingModel.Enabled &&
                                EnvelopeTrackingModel.ConversionInputType != ConversionInputType.NormalizedIQAmplitude &&
                                EnvelopeTrackingModel.EnvelopeVoltageAdaptionEnabled;
                            // DPD needs the PA input level only with an absolute lookup table.
                            bool sendDpdPaIn = DigitalPredistortionModel.Enabled &&
                                DigitalPredistortionModel.LutType == LutTypeEnum.Absolute;

                            // Two driver objects are opened for each qualifying change and closed
                            // in finally, so a failing SendNumber still releases both.
                            SignalGenerator signalGenerator = new SignalGenerator(SignalGeneratorModel.CurrentResource);
                            SignalGenerator envelopeGenerator = new SignalGenerator(
                                EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource);
                            try
                            {
                                if (sendEnvelopePaIn)
                                {
                                    // The envelope path uses the override amplitude when the
                                    // conversion type is OverrideAbsoluteRF, and otherwise the
                                    // generator amplitude minus the input loss. For example, -5
                                    // dBm with LossIn 2 dB sends -7 dBm.
                                    double envelopePaIn =
                                        EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF
                                            ? EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude
                                            : SignalGeneratorModel.Amplitude - PAModel.LossIn;
                                    envelopeGenerator.SendNumber("RAD:PATest:PAIN", envelopePaIn);
                                }

                                // The RF generator receives the PA input whenever either consumer
                                // needs it. Its value is always amplitude minus LossIn and never
                                // the override.
                                if (sendEnvelopePaIn || sendDpdPaIn)
                                {
                                    double paIn = SignalGeneratorModel.Amplitude - PAModel.LossIn;
                                    signalGenerator.SendNumber("RAD:PATest:PAIN", paIn);
                                }
                            }
                            finally
                            {
                                signalGenerator.Close();
                                envelopeGenerator.Close();
                            }
                        }
                    }
                }
            }

            // Changing the mode drops the application back to Disconnected and requires a new
            // Apply, whatever the other settings are.
            if (currentSetting == ConfigurationModel.ModeSettings)
            {
                ApplicationState = ApplicationState.Disconnected;
                ApplyNeeded = true;
            }

            // Keeps the PAE analyzer in step with the other models whenever one is selected.
            if (PAEAnalyzerManager.CurrentModel != null)
            {
                // Sample rates are re-copied only when one of these rate, file or waveform-type
                // settings changed. The power-supply rate comes from the envelope generator and
                // the RF rate from the capture model.
                if (currentSetting == EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRateSetting ||
                    currentSetting == WaveformModel.SampleRateSetting ||
                    currentSetting == WaveformModel.FileNameSetting ||
                    currentSetting == WaveformModel.WaveformTypeSetting ||
                    currentSetting == WaveformModel.ResamplingRatioSetting ||
                    currentSetting == EnvelopeTrackingModel.OversamplingRatioSetting ||
                    currentSetting == WaveformModel.ResamplingRatioSetting)
                {
                    PAEAnalyzerManager.CurrentModel.PowerSupplyMeasurentSampleRate =
                        EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;
                    PAEAnalyzerManager.CurrentModel.RFMeasurentSampleRate = CaptureManager.CurrentModel.SampleRate;
                }

                // Frequency and losses are copied on every pass. Amplitude falls back to -10.0
                // when the playback model cannot set amplitude.
                PAEAnalyzerManager.CurrentModel.rfFrquency = CaptureManager.CurrentModel.Frequency;
                PAEAnalyzerManager.CurrentModel.LossIn = PAModel.LossIn;
                PAEAnalyzerManager.CurrentModel.LossOut = PAModel.LossOut;
                PAEAnalyzerManager.CurrentModel.Amplitude = PlaybackManager.CurrentModel.CanSupportAmplitude()
                    ? PlaybackManager.CurrentModel.Amplitude
                    : -10.0;
            }
        }

        /// <summary>
        /// Applies cross-model limits and derived values after every sub-model has coupled, then
        /// decides from the changed setting's owner whether ApplyNeeded must be raised.
        /// </summary>
        private void PostModelsCoupling(Setting currentSetting)
        {
            // The envelope generator rate is the waveform rate times the resampling ratio times
            // the ET oversampling. For example, 100e6 × 1.5 × 2 gives 300e6. It is left alone for
            // a user-defined envelope.
            if (EnvelopePlaybackManager.CurrentModel != null
                && EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                this.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate =
                    WaveformModel.SampleRate*WaveformModel.ResamplingRatio*
                    EnvelopeTrackingModel.OversamplingRatio;
            }

            // MeasurementModel is coupled here rather than in Couple's list, so it sees the models
            // that have already coupled.
            MeasurementModel.Couple(currentSetting);

            // The CFR filter is always enabled and its Enabled setting is locked. Whether it takes
            // effect is decided in CoupleFilterSpec by the CFR state and algorithm.
            CrestFactorReductionModel.FilterModel.Enabled = true;
            CrestFactorReductionModel.FilterModel.EnabledSetting.ReadOnly = true;

            // Bandwidth may not exceed the sample rate. When it is clamped, the filter edges and
            // mask are rederived from the new value.
            if (WaveformModel.Bandwidth > WaveformModel.SampleRate)
            {
                WaveformModel.Bandwidth = WaveformModel.SampleRate;
                CoupleWithBandwidth();
            }

            // A bandwidth edit makes the integration bandwidth, noise bandwidth and
            // adjacent-channel offset all equal to the bandwidth, and rebuilds the filters.
            if (currentSetting == WaveformModel.BandwidthSetting)
            {
                MeasurementModel.IntegBW = WaveformModel.Bandwidth;
                MeasurementModel.MeasureNoiseBandwidth = WaveformModel.Bandwidth;
                MeasurementModel.FreqOffset = WaveformModel.Bandwidth;
                CoupleWithBandwidth();
            }

            // The filter specs are clamped after any bandwidth coupling, so pass and stop
            // frequencies just derived from the bandwidth are also checked against the resampled
            // Nyquist limit.
            CoupleFilterSpec(CrestFactorReductionModel.FilterModel);
            CoupleFilterSpec(WaveformModel.FilterModel);
            CoupleFrequencyFilterSpec(CrestFactorReductionModel.FrequencyMaskFilter);

            // ApplyNeeded is raised only while connected. The decision depends on which model owns
            // the changed setting, so a model that is switched off does not force an Apply for
            // edits to its own sub-settings.
            if (ApplicationState == ApplicationState.Connected)
            {
                // Any waveform or PA model change needs a new Apply.
                if (currentSetting.Owner == WaveformModel || currentSetting.Owner == PAModel)
                {
                    ApplyNeeded = true;
                }
                else if (currentSetting.Owner == CrestFactorReductionModel)
                {
                    // Toggling CFR always needs an Apply. Other CFR edits need one only while CFR
                    // is enabled.
                    if (currentSetting == CrestFactorReductionModel.EnabledSetting)
                    {
                        ApplyNeeded = true;
                    }
                    else if (CrestFactorReductionModel.Enabled)
                    {
                            // This is the CFR-enabled case for CFR settings other than the Enabled
                            // flag itself.
                            ApplyNeeded = true;
                    }
                }
                else if (currentSetting.Owner == EnvelopeTrackingModel ||
                    currentSetting.Owner is ShapingModel || 
                    currentSetting.Owner is VoltageMapping ||
                    currentSetting.Owner == EtpsModel)
                {
                    // Toggling ET always needs an Apply. Other ET, shaping, voltage-mapping and
                    // ETPS edits need one only while ET is on, except the delay and delay step,
                    // which need no Apply.
                    if (currentSetting == EnvelopeTrackingModel.EnabledSetting)
                    {
                        ApplyNeeded = true;
                    }
                    else if (EnvelopeTrackingModel.Enabled && 
                        currentSetting != EnvelopeTrackingModel.DelaySetting &&
                        currentSetting != EnvelopeTrackingModel.DelayStepSetting)
                    {
                        ApplyNeeded = true;
                    }
                }
                else if (currentSetting.Owner == DigitalPredistortionModel ||
                    currentSetting.Owner is IQLookUpTableModel)
                {
                    // Follows the same rule as CFR: the Enabled toggle always flags an Apply, and
                    // other DPD or lookup-table edits flag one only while DPD is enabled.
                    if (currentSetting == DigitalPredistortionModel.EnabledSetting)
                    {
                        ApplyNeeded = true;
                    }
                    else if (DigitalPredistortionModel.Enabled)
                    {
                        ApplyNeeded = true;
                    }
                }
                else if (currentSetting.Owner is SignalGeneratorModel)
                {
                    // For generator settings with ET on, amplitude, I/Q and delay edits need an
                    // Apply unless realtime voltage adaption is active, because in that case
                    // Couple pushes the new PA input directly.
                    SignalGeneratorModel settingOwner = currentSetting.Owner as SignalGeneratorModel;
                    if (EnvelopeTrackingModel.Enabled)
                    {
                        if (currentSetting == settingOwner.AmplitudeSetting ||
                            currentSetting == settingOwner.IQAdjustmentsEnabledSetting ||
                            currentSetting == settingOwner.IQDelaySetting ||
                            currentSetting == settingOwner.ExternalDelayEnabledSetting ||
                            currentSetting == settingOwner.ExternalDelayTimeSetting)
                        {
                            //No need to move on to front pannel when amplitude is changed and 
                            //After PAIN is applied

                            if (ConfigurationModel.Mode != Mode.Realtime ||
                                EnvelopeTrackingModel.ConversionInputType == ConversionInputType.NormalizedIQAmplitude ||
                                !EnvelopeTrackingModel.EnvelopeVoltageAdaptionEnabled)
                            {
                                ApplyNeeded = true;
                            }
                        }
                    }

                    // With DPD on, an amplitude change needs an Apply unless the mode is realtime
                    // with an absolute LUT, which Couple handles by sending the PA input.
                    if (DigitalPredistortionModel.Enabled && currentSetting == SignalGeneratorModel.AmplitudeSetting)
                    {
                        if (ConfigurationModel.Mode != Mode.Realtime ||
                            DigitalPredistortionModel.LutType != LutTypeEnum.Absolute)
                        {
                            if (ApplyNeeded == false)
                            {
                                ApplyNeeded = true;
                            }
                        }
                    }
                }
                else if (currentSetting.Owner is SignalAnalyzerModel)
                {
                    // A capture length change matters only while the analyzer mirror reports a
                    // connection.
                    SignalAnalyzerModel settingOwner = currentSetting.Owner as SignalAnalyzerModel;
                    if (settingOwner.IsConnected && currentSetting == settingOwner.CaptureLengthSetting)
                    {
                        ApplyNeeded = true;
                    }
                }
            }

            // When a waveform file is named, the capture length must lie between min(resampled
            // length, 10000) and the resampled length, and otherwise becomes the resampled length.
            // For example, with 40000 resampled samples, 5000 becomes 40000 and 20000 is kept.
            if (!string.IsNullOrEmpty(WaveformModel.FileName))
            {
                var capture = CaptureManager.CurrentModel;
                if (capture.CaptureLength > WaveformModel.ResampledWaveformLength ||
                    capture.CaptureLength < Math.Min(WaveformModel.ResampledWaveformLength, 10000))
                {
                    capture.CaptureLength = (int) WaveformModel.ResampledWaveformLength;
                }
            }

            // Any change inside the PA model recomputes the generator amplitude. In PAInput mode
            // it is the input power, or PowerMax while sweeping, plus LossIn. In PAOutput mode it
            // is the output power plus LossIn minus the gain; for example, 30 + 2 - 25 gives 7
            // dBm.
            if (currentSetting.Ancestor<PAModel>() == PAModel)
            {
                double amplitude;
                if (PAModel.PowerMode == PowerModeEnum.PAInput)
                {
                    amplitude = (PAModel.PowerSweepState ? PAModel.PowerMax : PAModel.InputPower) + PAModel.LossIn;
                }
                else
                {
                    amplitude = (PAModel.PowerSweepState ? PAModel.PowerMax : PAModel.OutputPower) + PAModel.LossIn - PAModel.PAGain;
                }
                PlaybackManager.CurrentModel.Amplitude = amplitude;
            }

            // The cap on the PA input is the smaller of 30 dB minus LossIn and the user limit. For
            // example, LossIn 3 with a limit of 20 gives min(27, 20) = 20, so the generator
            // amplitude is capped at 23 dBm.
            double paInputPowerLimit = Math.Min(30.0 - PAModel.LossIn, PAModel.PAInputPowerLimit);

            //Power split more than 30dB may lead to RFX damage
            //To protect power splitter from damage, we will limit signal generator output power 

            if (PlaybackManager.CurrentModel.Amplitude > paInputPowerLimit + PAModel.LossIn)
            {
                // The amplitude is clamped and warned about, not rejected, so coupling continues
                // with the capped value.
                PlaybackManager.CurrentModel.Amplitude = paInputPowerLimit + PAModel.LossIn;
                Log.Warning(
                    "PA Input Power Limit under PA block is used to protect your PA from damage. SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
            }

            // In PAInput mode an amplitude edit on the generator or the upconverter flows back
            // into InputPower. This runs after the clamp above, so a capped amplitude shows up as
            // a capped input power.
            if (PAModel.PowerMode == PowerModeEnum.PAInput)
            {
                var settingOwner1 = currentSetting.Owner as SignalGeneratorModel;
                if (settingOwner1 != null && currentSetting == settingOwner1.AmplitudeSetting)
                {
                    PAModel.InputPower = PlaybackManager.CurrentModel.Amplitude - PAModel.LossIn;
                }

                var settingOwner2 = currentSetting.Owner as UpconverterModel;
                if (settingOwner2 != null && currentSetting == settingOwner2.AmplitudeSetting)
                {
                    PAModel.InputPower = PlaybackManager.CurrentModel.Amplitude - PAModel.LossIn;
                }
            }

            // A changed instrument address marks that instrument disconnected and closes its
            // driver, so the next connect uses the new address.
            InstrumentModel addressOwner = currentSetting.Owner as InstrumentModel;
            if (addressOwner != null && currentSetting == addressOwner.AddressSetting)
            {
                addressOwner.IsConnected = false; //If Address changed
                addressOwner.Driver.Close();
            }

            // Realtime mode, or an envelope model named "SignalGenerator", forces the envelope
            // generator to be the trigger master and locks the choice.
            if (EnvelopePlaybackManager.CurrentModel != null)
            {
                bool readOnly = ConfigurationModel.Mode == Mode.Realtime ||
                    EnvelopePlaybackManager.CurrentModel.Name == "SignalGenerator";
                if (readOnly)
                {
                    EnvelopeTrackingModel.TriggerMaster = TriggerMaster.EnvelopeSignalGenerator;
                }
                EnvelopeTrackingModel.TriggerMasterSetting.ReadOnly = readOnly;
            }

            // Turning ET off sets an externally triggered, non-continuous generator back to
            // continuous.
            if (currentSetting == EnvelopeTrackingModel.EnabledSetting)
            {
                if (!EnvelopeTrackingModel.Enabled)
                {
                    if (SignalGeneratorModel.TriggerType == TriggerType.External && SignalGeneratorModel.Continuous == Continuous.Off)
                    {
                        SignalGeneratorModel.Continuous = Continuous.On;
                    }
                }
            }

            // Power sweep forces the DPD reference off, and otherwise power servo forces it on.
            // Either state locks the setting.
            if (PAModel.PowerSweepState && PAModel.PowerSweepState)
            {
                DigitalPredistortionModel.Reference = false;
            }
            else if (PAModel.PowerServoState)
            {
                DigitalPredistortionModel.Reference = true;
            }

            DigitalPredistortionModel.ReferenceSetting.ReadOnly = 
                (PAModel.PowerSweepState || PAModel.PowerServoState);
   
            // The reference setting is shown only while measurement is on and DPD is not in
            // ExtractAndApply mode.
            DigitalPredistortionModel.ReferenceSetting.Visible =
                MeasurementModel.Enabled &&
                !(DigitalPredistortionModel.DpdMode ==
                   DpdModeEnum.ExtractAndApply);

            // With SCPI playback and capture, marker 2 bits become editable and the external
            // reference settings are hidden on both mirrors. Otherwise marker 2 bits are locked
            // and the mode is forced to Arb. Hiding both reference settings also disables the
            // reference mirroring below and routes CheckReferenceLockedStatus to its warning
            // branch.
            if (PlaybackManager.CurrentModel.IsScpi && CaptureManager.CurrentModel.IsScpi)
            {
                WaveformModel.Marker2BitsSetting.ReadOnly = false;
                SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible = false;
                SignalAnalyzerModel.ExternalReferenceFrequencySetting.Visible = false;
                SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible = false;
                SignalGeneratorModel.ExternalReferenceFrequencySetting.Visible = false;
            }
            else
            {
                WaveformModel.Marker2BitsSetting.ReadOnly = true;
                ConfigurationModel.Mode = Mode.Arb;
            }

            // The visibility and locking of the power controls follow the playback model's
            // capabilities: amplitude, power servo and power sweep each gate their own settings,
            // combined with the current power mode and servo or sweep state.
            WaveformModel.Marker2MappingSetting.ReadOnly = !PlaybackManager.CurrentModel.CanSupportBurstShapeMasking();
            PAModel.PowerModeSetting.Visible = PlaybackManager.CurrentModel.CanSupportAmplitude();
            PAModel.PowerModeSetting.ReadOnly = !PlaybackManager.CurrentModel.CanSupportPowerServo();
            PAModel.InputPowerSetting.Visible = PlaybackManager.CurrentModel.CanSupportAmplitude() &&
                PAModel.PowerMode == PowerModeEnum.PAInput;
            PAModel.PAInputPowerLimitSetting.Visible = PlaybackManager.CurrentModel.CanSupportAmplitude();
            PAModel.OutputPowerSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerServo() && 
                PAModel.PowerMode == PowerModeEnum.PAOutput;
            PAModel.PowerServoStateSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerServo() && 
                PAModel.PowerMode == PowerModeEnum.PAOutput;
            PAModel.PowerToleranceSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerServo() && 
                PAModel.PowerServoState;
            PAModel.FastPowerSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerServo() &&
                PAModel.PowerServoState;

            // Burst shape masking is locked whenever the basic engine would be chosen.
            WaveformModel.BurstShapeMaskSetting.ReadOnly = BasicEngineEnabled();

            PAModel.PowerSweepStateSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep();
            // Power sweep is also locked while ET is on or in realtime mode, matching
            // PreModelsCoupling, which forces the sweep off in those cases.
            PAModel.PowerSweepStateSetting.ReadOnly = !PlaybackManager.CurrentModel.CanSupportPowerSweep() ||
                EnvelopeTrackingModel.Enabled || ConfigurationModel.Mode == Mode.Realtime;
            PAModel.PowerMaxSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep() &&
                PAModel.PowerSweepState;
            PAModel.PowerMinSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep() &&
                PAModel.PowerSweepState;
            PAModel.PowerStepSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep() &&
                PAModel.PowerSweepState;
            PAModel.MinPowerWithDpdSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep() &&
                PAModel.PowerSweepState;
            PAModel.ExtractDpdOnceSetting.Visible = PlaybackManager.CurrentModel.CanSupportPowerSweep() &&
                PAModel.PowerSweepState;

            // Both driver mirrors log through the application's log.
            SignalAnalyzerModel.Driver.Log = Log;
            SignalGeneratorModel.Driver.Log = Log;

            // The paired AWG-plus-generator configuration is recognised by the two display-name
            // substrings tested here, with spaces removed from the playback name. With that
            // pairing, auto-align is supported and the RF generator becomes the trigger master.
            if (this.EnvelopePlaybackManager.CurrentModel != null)
            {
                if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("8190A") &&
                    this.PlaybackManager.CurrentModel.DisplayName.Replace(" ", "").Contains("8190A+PSG"))
                {
                    EnvelopeTrackingModel.CanSupportAutoAlign = true;
                    EnvelopeTrackingModel.TriggerMaster = TriggerMaster.SignalGenerator;
                    AxieAwgModel source = null;

                    try
                    {
                        source = this.PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>();
                    }
                    finally
                    {
                        // The AWG reference source is locked while ET is on, because the ET branch
                        // below forces it to Internal.
                        source.ReferenceSourceSetting.ReadOnly = EnvelopeTrackingModel.Enabled;
                        if (this.EnvelopeTrackingModel.Enabled)
                        {
                            // With ET on, the ET oversampling is fixed at 1 and locked, and the
                            // AWG's own oversampling sets the envelope rate instead.
                            EnvelopeTrackingModel.OversamplingRatio = 1;
                            EnvelopeTrackingModel.OversamplingRatioSetting.ReadOnly = true;

                            // The AWG internal rate is raised to at least 200 MHz with
                            // oversampling floor(200e6 / (rate × ratio)) + 1. For example, 30.72e6
                            // × 1 gives 6.51, then 7, then 215.04 MHz. A warning is logged if the
                            // value read back is still below 200 MHz.
                            if (source.InternalSampleFrequency < 200e6)
                            {
                                int OversamplingRatio = (int)(200e6 / (WaveformModel.SampleRate * WaveformModel.ResamplingRatio)) + 1;
                                source.OversamplingRatio =  OversamplingRatio;
                                source.InternalSampleFrequency = WaveformModel.SampleRate * WaveformModel.ResamplingRatio * source.OversamplingRatio;
                                if (source.InternalSampleFrequency < 200e6)
                                {
                                    this.Log.WriteLine(TraceLevel.Warning, "Final sample frequency is less than 200MHz");
                                }
                            }

                            // The envelope generator runs at exactly the AWG internal rate, so
                            // both outputs stay sample-aligned.
                            this.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate =
                                source.InternalSampleFrequency;
                            // Both AWG channels are fixed to the same output mode and locked, and
                            // the reference is forced to Internal.
                            source.Channel1Model.OutputDirectMode = AxieAwgOutputDirectMode.TwoCompFilteredPlus1Direct;
                            source.Channel2Model.OutputDirectMode = AxieAwgOutputDirectMode.TwoCompFilteredPlus1Direct;
                            source.Channel1ModelSetting.ReadOnly = true;
                            source.Channel2ModelSetting.ReadOnly = true;

                            source.ReferenceSource = AxieAwgReferenceSource.Internal;
                        }
                        else
                        {
                            // With ET off, the ET oversampling and both channel settings become
                            // editable again.
                            EnvelopeTrackingModel.OversamplingRatioSetting.ReadOnly = false;
                            source.Channel1ModelSetting.ReadOnly = false;
                            source.Channel2ModelSetting.ReadOnly = false;
                        }
                    }
                }
                else
                {
                    // Auto-align is reported as supported for every other envelope configuration
                    // too.
                    EnvelopeTrackingModel.CanSupportAutoAlign = true;
                }
            }
        }

        /// <summary>
        /// Derives the filter edges and the CFR frequency mask from the waveform bandwidth. The
        /// pass edge is half the bandwidth and the stop edge is 25% further out; for a 20 MHz
        /// bandwidth that gives a pass edge of 10 MHz and a stop edge of 12.5 MHz.
        /// </summary>
        private void CoupleWithBandwidth()
        {
            CrestFactorReductionModel.FilterModel.PassFrequency = WaveformModel.Bandwidth / 2;
            CrestFactorReductionModel.FilterModel.StopFrequency = WaveformModel.Bandwidth / 2 * 1.25;

            WaveformModel.FilterModel.PassFrequency = WaveformModel.Bandwidth / 2;
            WaveformModel.FilterModel.StopFrequency = WaveformModel.Bandwidth / 2 * 1.25;

            // The mask is resized to exactly four points before indexing, so the writes below
            // never fall out of range.
            var mapping = CrestFactorReductionModel.FrequencyMaskFilter.Items;
            mapping.Resize(4);
            //0, -100, Bandwidth/2
            mapping[0].Amplitude = -100;
            // Mask frequencies are in MHz. For 20 MHz the points are (-12.5, -100), (-10, 0), (10,
            // 0) and (12.5, -100), a flat passband with steep skirts.
            mapping[0].Frequency = -WaveformModel.Bandwidth / 2 * 1.25 / 1e+6;
            mapping[1].Amplitude = 0;
            mapping[1].Frequency = -WaveformModel.Bandwidth / 2 / 1e+6;
            mapping[2].Amplitude = 0;
            mapping[2].Frequency = WaveformModel.Bandwidth / 2 / 1e+6;
            mapping[3].Amplitude = -100;
            mapping[3].Frequency = WaveformModel.Bandwidth / 2 * 1.25 / 1e+6;
        }

        /// <summary>
        /// Clamps a filter's stop and pass edges to what the resampled rate allows. filterEnabled
        /// only controls the warnings, and the clipping happens either way.
        /// </summary>
        private void CoupleFilterSpec(FilterModel filter)
        {
            bool filterEnabled = filter.Enabled;
            CrestFactorReductionModel cfrMode = filter.Owner as CrestFactorReductionModel;
            // A CFR-owned filter counts as active only when the filter, CFR and the
            // root-raised-cosine algorithm are all on.
            if (cfrMode != null)
            {
                filterEnabled = filter.Enabled && cfrMode.Enabled && cfrMode.CfrAlgorithm == CfrAlgorithmEnum.RootRaisedCosine;
            }

            // The stop edge must stay below Nyquist of the resampled rate, and is clipped to 1 Hz
            // under it. At 61.44 MS/s Nyquist is 30.72 MHz, so a 40 MHz stop edge becomes
            // 30,719,999 Hz.
            var resampledRate = WaveformModel.SampleRate * WaveformModel.ResamplingRatio;
            if (filter.StopFrequency >= resampledRate / 2)
            {
                filter.StopFrequency = resampledRate / 2 - 1.0;
                if (filterEnabled)
                {
                    Log.WriteLine(TraceLevel.Warning, "The stop frequency of filter should be smaller than half of the sampling frequency! It's clipped!");
                }
            }

            // The transition band must be at least 0.15% of Nyquist, so the pass edge is pulled
            // down if needed. At 30.72 MHz Nyquist the minimum width is 46,080 Hz, so a 12.5 MHz
            // stop edge allows a pass edge of at most 12,453,920 Hz.
            double ratio = (filter.StopFrequency - filter.PassFrequency) / (resampledRate / 2);
            if (ratio < 0.0015)
            {
                filter.PassFrequency = filter.StopFrequency - resampledRate / 2 * 0.0015;
                if (filterEnabled)
                {
                    Log.WriteLine(TraceLevel.Warning, "Current setting makes the transition band of filter too narrow to be fulfilled by the filter designer. The pass frequency is reduced.");
                }
            }
        }

        /// <summary>
        /// Clamps each mask point's frequency, in MHz, to ±Nyquist of the resampled rate. With a
        /// 30.72e6 rate and ratio 2 the bound is ±30.72, so a point at 40 becomes 30.72.
        /// </summary>
        private void CoupleFrequencyFilterSpec(FrequencyPointTableModel filter)
        {
            var boundary = WaveformModel.SampleRate * WaveformModel.ResamplingRatio / 2 / 1e6;

            foreach (var mapping in filter.Items)
            {
                if (mapping.Frequency > boundary)
                {
                    mapping.Frequency = boundary;
                }
                else if (mapping.Frequency < -boundary)
                {
                    mapping.Frequency = -boundary;
                }
            }
        }

        /// <summary>
        /// Not saved. PropertyChanged is raised only when the value really changes.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool InternalDebugEnabled
        {
            get { return internalDebugEnabled; }
            set
            {
                if (value != internalDebugEnabled)
                {
                    internalDebugEnabled = value;
                    OnPropertyChanged("InternalDebugEnabled");
                }
            }
        }
        private bool internalDebugEnabled;

        /// <summary>
        /// Returns null instead of a Signal Studio or instrument file reader unless internal
        /// debugging is enabled, so callers must handle a null reader.
        /// </summary>
        public WaveformReader CreateFileReader()
        {
            WaveformReader waveform = SignalStudio.PATest.Engine.Factory.CreateFileReader(this);
            if (!InternalDebugEnabled)
            {
                if (waveform is SignalStudioFileReader || waveform is InstrumentFileReader)
                {
                    return null;
                }
            }
            return waveform;
        }

        /// <summary>
        /// Settles the mode, capability and trigger limits before the sub-models couple, so they
        /// couple against a consistent configuration.
        /// </summary>
        private void PreModelsCoupling(Setting currentSetting)
        {
            // Refreshes the generator and analyzer mirrors from the current playback and capture
            // models. The capture model is used whenever a playback model is selected.
            if (PlaybackManager.CurrentModel != null)
            {
                PlaybackManager.CurrentModel.UpdateToModel(SignalGeneratorModel);
                CaptureManager.CurrentModel.UpdateToModel(SignalAnalyzerModel);
            }

            if (this.Get<PATestLocalSettings>() == null)
            {
                new PATestLocalSettings();
            }

            // Realtime support is read separately for the RF playback model and for the envelope
            // playback model. Each stays false when its manager has no current model.
            bool realtimeSupported = false;
            bool envelopeTrackingSupported = false;
            bool realtimeSupported0 = false;

            if (PlaybackManager.CurrentModel != null)
            {
                realtimeSupported = PlaybackManager.CurrentModel.CanSupportRealtime();
                envelopeTrackingSupported = PlaybackManager.CurrentModel.CanSupportEnvelopeTracking();
            }
            if (this.EnvelopePlaybackManager.CurrentModel != null)
            {
                realtimeSupported0 = this.EnvelopePlaybackManager.CurrentModel.CanSupportRealtime();
            }

            // Without realtime support on the RF side, the mode is locked and forced to Arb.
            ConfigurationModel.ModeSettings.ReadOnly = !realtimeSupported;
            if (!realtimeSupported)
            {
                ConfigurationModel.Mode = Mode.Arb;
            }

            if (!envelopeTrackingSupported)
            {
                EnvelopeTrackingModel.Enabled = false;
            }

            // In realtime mode, ET is turned off if the envelope generator cannot run in realtime.
            if (ConfigurationModel.Mode == Mode.Realtime && !realtimeSupported0)
            {
                EnvelopeTrackingModel.Enabled = false;
            }

            // Without power servo support, the power mode falls back to PA input and the servo is
            // turned off.
            if (PlaybackManager.CurrentModel != null &&
                !PlaybackManager.CurrentModel.CanSupportPowerServo())
            {
                PAModel.PowerMode = PowerModeEnum.PAInput;
                PAModel.PowerServoState = false;
            }

            // Both playback models are told the current mode, so their own behaviour follows it.
            bool isRealtimeMode = ConfigurationModel.Mode == Mode.Realtime;

            if (this.EnvelopePlaybackManager.CurrentModel != null)
            {
                this.EnvelopePlaybackManager.CurrentModel.RealtimeEnabled = isRealtimeMode;
            }

            if (this.PlaybackManager.CurrentModel != null)
            {
                this.PlaybackManager.CurrentModel.RealtimeEnabled = isRealtimeMode;
            }

            // Realtime mode forces apply-only DPD with a LUT PA model and no power sweep, and
            // locks the DPD choices.
            if (isRealtimeMode)
            {
                DigitalPredistortionModel.DpdMode = DpdModeEnum.ApplyOnly;
                DigitalPredistortionModel.PAModelType = DpdPAModelEnum.Lut;
                PAModel.PowerSweepState = false;
            }

            DigitalPredistortionModel.DpdModeSetting.ReadOnly = isRealtimeMode;
            DigitalPredistortionModel.PAModelTypeSetting.ReadOnly = isRealtimeMode;
            
            // ET and the basic engine exclude power servo and sweep.
            if (EnvelopeTrackingModel.Enabled || BasicEngineEnabled())
            {
                PAModel.PowerServoState = false;
                PAModel.PowerSweepState = false;
            }

            // Burst shape masking is cleared in realtime mode or with the basic engine;
            // PostModelsCoupling locks it for the basic engine.
            if (ConfigurationModel.Mode == Mode.Realtime || BasicEngineEnabled())
            {
                WaveformModel.BurstShapeMask = false;
            }

            CoupleWaveformNames(WaveformModel, DigitalPredistortionModel);

            // File waveforms reject user-defined and MathScript PA models outside debugging. If
            // the PA model type was the setting just changed, the waveform type moves to
            // AnalysisWindow; otherwise the PA model falls back to LUT, so the most recent edit
            // wins.
            if (WaveformModel.WaveformType == WaveformType.InstrumentFile ||
                WaveformModel.WaveformType == WaveformType.SignalStudioFile)
            {
                if (!this.InternalDebugEnabled)
                {
                    if (DigitalPredistortionModel.PAModelType == DpdPAModelEnum.UserDefined
                        || DigitalPredistortionModel.PAModelType == DpdPAModelEnum.MathScript
                        )
                    {
                        if (currentSetting == DigitalPredistortionModel.PAModelTypeSetting)
                        {
                            WaveformModel.WaveformType = WaveformType.AnalysisWindow;
                        }
                        else
                        {
                            DigitalPredistortionModel.PAModelType = DpdPAModelEnum.Lut;
                        }
                        Log.Warning("User-defined PA model type is not supported for Signal Studio waveform.");
                    }
                }
            }

            // The valid list is first widened to every value, so the source changes below are
            // checked against the full set. The narrower list for the current mode and DPD state
            // is applied afterwards.
            EnvelopeTrackingModel.EnvelopeSourceSetting.ValidValues(validValuesWithDpd);

            if (DigitalPredistortionModel.Enabled)
            {
                // Switching DPD on while ET uses the non-predistorted envelope moves ET to the
                // predistorted one. Switching DPD off moves a predistorted envelope back to
                // non-predistorted.
                if (currentSetting == DigitalPredistortionModel.EnabledSetting &&
                    EnvelopeTrackingModel.Enabled &&
                    EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.NonPredistorted)
                {
                    EnvelopeTrackingModel.EnvelopeSource = EnvelopeSource.Predistorted;
                }
            }
            else
            {
                if (EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
                {
                    EnvelopeTrackingModel.EnvelopeSource = EnvelopeSource.NonPredistorted;
                }
            }

            if (ConfigurationModel.Mode == Mode.Realtime)
            {
                EnvelopeTrackingModel.EnvelopeSourceSetting.ValidValues(
                    DigitalPredistortionModel.Enabled ? rtEnvelopeSourcesWithDpd : rtEnvelopeSourcesWithoutDpd);
            }
            else
            {
                EnvelopeTrackingModel.EnvelopeSourceSetting.ValidValues(
                    DigitalPredistortionModel.Enabled ? validValuesWithDpd : validValuesWithoutDpd);
            }

            // ET oversampling is shown only in Arb mode with a non-user-defined envelope.
            EnvelopeTrackingModel.OversamplingRatioSetting.Visible =
                ConfigurationModel.Mode == Mode.Arb &&
                (EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined);

            currentSetting.Exclude(WaveformModel.BurstShapeMaskSetting, EnvelopeTrackingModel.EnabledSetting);

            //Special Cases
            SignalGenerator signalGenerator = SignalGeneratorModel.Driver as SignalGenerator;
            // The realtime flag reaches the driver only when the generator driver is a
            // SignalGenerator.
            if (signalGenerator != null)
            {
                signalGenerator.RealtimeApplicationEnabled = isRealtimeMode;
            }

            // Trigger routing while ET is on. The trigger source and external delay that each
            // branch sets are rewritten only on the pass where the trigger master or the ET enable
            // changed, so later manual edits survive. The opposite instrument's trigger source is
            // forced on every pass.
            bool isTriggerMasterCurrentSetting = currentSetting == EnvelopeTrackingModel.TriggerMasterSetting;
            bool isEnabledCurrentSetting = currentSetting == EnvelopeTrackingModel.EnabledSetting;
        
            if (EnvelopeTrackingModel.Enabled)
            {
                // With the RF generator as master it triggers internally and the envelope AWG
                // follows the generator. Otherwise the envelope AWG triggers itself and the RF
                // generator waits for an external trigger with its delay enabled.
                if (EnvelopeTrackingModel.TriggerMaster == TriggerMaster.SignalGenerator)
                {
                    if (isTriggerMasterCurrentSetting || isEnabledCurrentSetting)
                    {
                        SignalGeneratorModel.TriggerSource = TriggerSource.Internal;
                        SignalGeneratorModel.ExternalDelayEnabled = false;
                    }
                    EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource
                        = AwgTriggerSource.SignalGenerator;
                }
                else
                {
                    if (isTriggerMasterCurrentSetting || isEnabledCurrentSetting)
                    {
                        EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource
                            = AwgTriggerSource.AnalogWaveformGenerator;
                        SignalGeneratorModel.ExternalDelayEnabled = true;
                    }

                    SignalGeneratorModel.TriggerSource = TriggerSource.External;
                }
            }

            // Both marker routings are fixed and locked on every pass.
            SignalGeneratorModel.MarkerRoutingPulse = MarkerRouting.Pulse0;
            SignalGeneratorModel.MarkerRoutingPulseSetting.ReadOnly = true;
            
            SignalGeneratorModel.MarkerRoutingAlcHold = MarkerRouting.AlcHold;
            SignalGeneratorModel.MarkerRoutingAlcHoldSetting.ReadOnly = true;

            if (this.EnvelopePlaybackManager.CurrentModel != null)
            {
                this.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSourceSetting.ValidValues(
                    PATestApplication.validAwgTriggerSources);
            }

            // A new file or waveform type re-couples WaveformModel for file waveforms, which
            // updates memory usage.
            if (currentSetting == WaveformModel.WaveformTypeSetting ||
                currentSetting == WaveformModel.FileNameSetting)
            {
                if ((WaveformModel.WaveformType == WaveformType.SignalStudioFile) ||
                    (WaveformModel.WaveformType == WaveformType.InstrumentFile))
                        WaveformModel.Couple(currentSetting); // Update memory usage
            }


            // Update waveform bandwidth and data format when file name has been changed
            if (currentSetting == WaveformModel.FileNameSetting || currentSetting == WaveformModel.WaveformTypeSetting
                || currentSetting == PAModel.PowerSweepStateSetting)
            {
                // For an existing Signal Studio file, settings are looked up in the preloaded
                // database by file name without its directory. No match leaves the measurement
                // settings unchanged.
                if (WaveformModel.WaveformType == WaveformType.SignalStudioFile &&
                    File.Exists(WaveformModel.FileName))
                {
                    string fileName0 = Path.GetFileName(WaveformModel.FileName);
                   
                    PreLoadedFileConfiguration source1 = new PreLoadedFileConfiguration();

                    if (WaveformModel.PreLoadedFileDataBase.TryGetValue(fileName0, out source1))
                    {
                        // A WLAN file under power sweep turns on the burst shape mask and turns
                        // off ET. An LTE FDD file sets the uplink direction and preset standard.
                        // Every other format clears the mask.
                        if (source1.WaveformFormat == WaveformFormat.Wlan)
                        {
                            if (PAModel.PowerSweepState)
                            {
                                WaveformModel.BurstShapeMask = true;
                                EnvelopeTrackingModel.Enabled = false;
                            }

                            MeasurementModel.WaveformFormat = WaveformFormat.Wlan;
                            MeasurementModel.WlanGuardInterval = source1.WlanGuardInterval;
                            MeasurementModel.WlanRadioStd = source1.WlanRadioStd;
                        }
                        else if (source1.WaveformFormat == WaveformFormat.LteFdd)
                        {
                            WaveformModel.BurstShapeMask = false;
                            MeasurementModel.WaveformFormat = WaveformFormat.LteFdd;
                            MeasurementModel.LteDirection = LteDirection.Uplink;
                            MeasurementModel.LtePresetRadioStd = source1.LtePresetRadioStd;
                        }
                        else
                        {
                            WaveformModel.BurstShapeMask = false;
                            MeasurementModel.WaveformFormat = source1.WaveformFormat;
                        }

                        // The file's bandwidth drives the waveform bandwidth, all three
                        // measurement bandwidths and the filter edges.
                        WaveformModel.Bandwidth = source1.BandWidth;
                        MeasurementModel.MeasureNoiseBandwidth = source1.BandWidth;
                        MeasurementModel.IntegBW = source1.BandWidth;
                        MeasurementModel.FreqOffset = source1.BandWidth;
                        CoupleWithBandwidth();
                    }
                }
            }

            // Update CoupleResample
            double resampleRatio = WaveformModel.ResamplingRatio;

            // A file counts as selected for any non-static-memory type with a file name. A
            // variable counts as selected for static memory with a non-blank variable name.
            bool fileSelected =
                (WaveformModel.WaveformType != WaveformType.StaticMemory) && 
                !String.IsNullOrEmpty(WaveformModel.FileName);
            bool variableSelected =
                (WaveformModel.WaveformType == WaveformType.StaticMemory) && 
                !String.IsNullOrWhiteSpace(WaveformModel.IQVariableName);

            // The AWG oversampling bounds keep the AWG between 125 MS/s and 8 GS/s, within the
            // setting's own limits. For a 61.44e6 final rate the bounds are ceil(2.03) = 3 and
            // floor(130.2) = 130. If min exceeds max, max becomes min so Clip still has a valid
            // range.
            const double minSampleFrequency = 1.25e8;
            const double maxSampleFrequency = 8e9;
            int minOversamplingRatio = SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Min;
            int maxOversamplingRatio = SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Max;

            if (fileSelected || variableSelected || currentSetting == WaveformModel.SampleRateSetting || currentSetting == WaveformModel.ResamplingRatioSetting)
            {
                // The final rate is the waveform rate times the resampling ratio, and it drives
                // the playback clock, every playback item's clock and the capture rate.
                double finalSampleRate = WaveformModel.SampleRate * resampleRatio;

                PlaybackManager.CurrentModel.SampleClock = finalSampleRate;

                minOversamplingRatio = (int) Math.Ceiling(minSampleFrequency/finalSampleRate);
                if (minOversamplingRatio < SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Min)
                    minOversamplingRatio = SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Min;

                maxOversamplingRatio = (int) Math.Floor(maxSampleFrequency/finalSampleRate);
                if (maxOversamplingRatio > SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Max)
                    maxOversamplingRatio = SignalGeneratorModel.AxieAwgModel.OversamplingRatioSetting.Max;

                if (minOversamplingRatio > maxOversamplingRatio)
                    maxOversamplingRatio = minOversamplingRatio;

                SignalGeneratorModel.AxieAwgModel.OversamplingRatio = SignalGeneratorModel.AxieAwgModel.OversamplingRatio.Clip(minOversamplingRatio, maxOversamplingRatio);

                SignalGeneratorModel.AxieAwgModel.InternalSampleFrequency = SignalGeneratorModel.SampleClock * SignalGeneratorModel.AxieAwgModel.OversamplingRatio;

                CaptureManager.CurrentModel.SampleRate = WaveformModel.SampleRate * resampleRatio;

                foreach (var model in PlaybackManager.Items)
                {
                    model.SampleClock = WaveformModel.SampleRate * resampleRatio;
                }
                // Playback length is the waveform length scaled by the ratio and truncated to
                // long. For example, 10000 × 1.5 gives 15000.
                PlaybackManager.CurrentModel.WaveformLength = (long)(WaveformModel.WaveformLength * resampleRatio);
                PlaybackManager.CurrentModel.WaveformBandwidth = WaveformModel.Bandwidth;
            }

            //Sync frequency
            if (PlaybackManager.CurrentModel.CanSupportFrequency() &&
                currentSetting == PlaybackManager.CurrentModel.GetFrequencySetting())
            {
                foreach (var model in CaptureManager.Items)
                {
                    model.Frequency = PlaybackManager.CurrentModel.Frequency;
                    model.SampleRate = WaveformModel.SampleRate * WaveformModel.ResamplingRatio;
                }
            }

            //AWG sample rate should not be settable when using waveform file

            SignalGeneratorModel.AxieAwgModel.InternalSampleFrequencySetting.ReadOnly(fileSelected);
            SignalGeneratorModel.SampleClockSetting.ReadOnly(
                fileSelected || ConfigurationModel.Mode == Mode.Realtime);
            SignalAnalyzerModel.SampleRateSetting.ReadOnly(fileSelected);

            // The envelope model shares the application log. One envelope display-name match
            // forces the RF generator to be trigger master and locks the choice, and every other
            // envelope model unlocks it.
            if (this.EnvelopePlaybackManager.CurrentModel != null)
            {
                this.EnvelopePlaybackManager.CurrentModel.log = Log;
                if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M320XA"))
                {
                    this.EnvelopeTrackingModel.TriggerMaster = TriggerMaster.SignalGenerator;
                    this.EnvelopeTrackingModel.TriggerMasterSetting.ReadOnly(true);
                }
                else
                {
                    this.EnvelopeTrackingModel.TriggerMasterSetting.ReadOnly(false);
                }
            }

            // The external reference is mirrored only while both sides show the setting. Whichever
            // side changed is copied to the other, both the enable flag and the frequency.
            if (SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible &&
                SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible)
            {
                if (currentSetting == SignalGeneratorModel.ExternalReferenceEnabledSetting)
                {
                    SignalAnalyzerModel.ExternalReferenceEnabled = SignalGeneratorModel.ExternalReferenceEnabled;
                    SignalAnalyzerModel.ExternalReferenceFrequency = SignalGeneratorModel.ExternalReferenceFrequency;
                }
                else if (currentSetting == SignalAnalyzerModel.ExternalReferenceEnabledSetting)
                {
                    SignalGeneratorModel.ExternalReferenceEnabled = SignalAnalyzerModel.ExternalReferenceEnabled;
                    SignalGeneratorModel.ExternalReferenceFrequency = SignalAnalyzerModel.ExternalReferenceFrequency;
                }
            }
            // With the shared-chassis hardware substring on both playback and capture, address and
            // reference-module edits are mirrored between the two mirrors.
            if (this.PlaybackManager.CurrentModel.DisplayName.Contains("VXT") &&
                this.CaptureManager.CurrentModel.DisplayName.Contains("VXT"))
            {
                if (currentSetting == SignalGeneratorModel.AddressSetting)
                {
                    SignalAnalyzerModel.Address = SignalGeneratorModel.Address;
                }
                if (currentSetting == SignalGeneratorModel.ReferenceModuleAddressSetting)
                {
                    SignalAnalyzerModel.ReferenceModuleAddress = SignalGeneratorModel.ReferenceModuleAddress;
                }
                if (currentSetting == SignalAnalyzerModel.AddressSetting)
                {
                    SignalGeneratorModel.Address = SignalAnalyzerModel.Address;
                }
                if (currentSetting == SignalAnalyzerModel.ReferenceModuleAddressSetting)
                {
                    SignalGeneratorModel.ReferenceModuleAddress = SignalAnalyzerModel.ReferenceModuleAddress;
                }
            }

            // Playback matches and capture does not: generator address edits are pushed into the
            // first sub-model of every capture item whose display name matches.
            if (this.PlaybackManager.CurrentModel.DisplayName.Contains("VXT") &&
                !this.CaptureManager.CurrentModel.DisplayName.Contains("VXT"))//VXT1+x
            {
                if (currentSetting == SignalGeneratorModel.AddressSetting)
                {
                    foreach (CaptureModel capture in this.CaptureManager.Items)
                    {
                        if (capture.DisplayName.ToUpper().Contains("VXT"))
                        {
                            capture.SubModels().ToArray()[0].Address = this.SignalGeneratorModel.Address;
                        }
                    }
                }
                if (currentSetting == SignalGeneratorModel.ReferenceModuleAddressSetting)
                {
                    foreach (CaptureModel capture in this.CaptureManager.Items)
                    {
                        if (capture.DisplayName.ToUpper().Contains("VXT"))
                        {
                            capture.SubModels().ToArray()[0].ReferenceModuleAddress =
                                this.SignalGeneratorModel.ReferenceModuleAddress;
                        }
                    }
                }
            }
            // The reverse case: analyzer address edits are pushed into the first sub-model of
            // every matching playback item.
            if (!this.PlaybackManager.CurrentModel.DisplayName.Contains("VXT") &&
                this.CaptureManager.CurrentModel.DisplayName.Contains("VXT"))//x+VXT1
            {
                if (currentSetting == SignalAnalyzerModel.AddressSetting)
                {
                    foreach (PlaybackModel playBack in this.PlaybackManager.Items)
                    {
                        if (playBack.DisplayName.ToUpper().Contains("VXT"))
                        {
                            playBack.SubModels().ToArray()[0].Address = this.SignalAnalyzerModel.Address;
                        }
                    }
                }
                if (currentSetting == SignalAnalyzerModel.ReferenceModuleAddressSetting)
                {
                    foreach (PlaybackModel playBack in this.PlaybackManager.Items)
                    {
                        if (playBack.DisplayName.ToUpper().Contains("VXT"))
                        {
                            playBack.SubModels().ToArray()[0].ReferenceModuleAddress =
                                this.SignalAnalyzerModel.ReferenceModuleAddress;
                        }
                    }
                }
            }
            if (this.PlaybackManager.CurrentModel.DisplayName.Contains("VXT") &&
                this.CaptureManager.CurrentModel.DisplayName.Contains("VXT"))//VXT1+VXT1
            {
                if ((currentSetting == SignalAnalyzerModel.AddressSetting))
                {
                    SignalGeneratorModel.Address = SignalAnalyzerModel.Address;
                }
                if ((currentSetting == SignalGeneratorModel.AddressSetting))
                {
                    SignalAnalyzerModel.Address = SignalGeneratorModel.Address;
                }
                if ((currentSetting == SignalAnalyzerModel.ReferenceModuleAddressSetting))
                {
                    SignalGeneratorModel.ReferenceModuleAddress = SignalAnalyzerModel.ReferenceModuleAddress;
                }
                if ((currentSetting == SignalGeneratorModel.ReferenceModuleAddressSetting))
                {
                    SignalAnalyzerModel.ReferenceModuleAddress = SignalGeneratorModel.ReferenceModuleAddress;
                }
            }
        }

        /// <summary>
        /// Keeps the playback and extraction waveform names distinct from each other and from the
        /// instrument file. A colliding name becomes name + "1" if it was still at its default, and
        /// otherwise reverts to the default; for example, "wave" becomes "wave1".
        /// </summary>
        static void CoupleWaveformNames(WaveformModel waveformModel, DigitalPredistortionModel digitalPredistortionModel)
        {
            // Only the part of InstrumentFileName before the first comma, trimmed, is compared.
            // The comparison ignores case.
            string instrumentFileName = waveformModel.InstrumentFileName.Split(',')[0].Trim();
            string waveName = waveformModel.WaveformName;
            string extractionWaveName = digitalPredistortionModel.WaveformName;

            // Blank names are reset to their defaults. The local copies keep the blank values for
            // the comparisons below.
            if (string.IsNullOrWhiteSpace(waveName))
            {
                waveformModel.WaveformNameSetting.Reset();
            }

            if (string.IsNullOrWhiteSpace(extractionWaveName))
            {
                digitalPredistortionModel.WaveformNameSetting.Reset();
            }

            if ((waveformModel.WaveformType == WaveformType.InstrumentFile) && (waveformModel.WaveformLocation == WaveformLocation.RFSignalGenerator))
            {
                if (instrumentFileName.Equals(waveName, StringComparison.OrdinalIgnoreCase))
                {
                    waveformModel.WaveformName = (waveformModel.WaveformNameSetting.IsDefaultValue() ? String.Concat(waveName, "1") : waveformModel.WaveformNameSetting.DefaultValue); 
                }

                if (instrumentFileName.Equals(extractionWaveName, StringComparison.OrdinalIgnoreCase))
                {
                    digitalPredistortionModel.WaveformName = (digitalPredistortionModel.WaveformNameSetting.IsDefaultValue() ? String.Concat(extractionWaveName, "1") : digitalPredistortionModel.WaveformNameSetting.DefaultValue);
                }
            }

            // The extraction name must also differ from the playback name. This test is
            // case-sensitive, unlike the file-name test.
            if (extractionWaveName == waveName)
            {
                digitalPredistortionModel.WaveformName = (digitalPredistortionModel.WaveformNameSetting.IsDefaultValue() ? String.Concat(extractionWaveName, "1") : digitalPredistortionModel.WaveformNameSetting.DefaultValue); 
            }
        }

        /// <summary>
        /// Performs a full apply: validation, connection, licence checks, connection build and
        /// engine run. On success the application becomes Connected with no pending Apply.
        /// </summary>
        public void Run()
        {
            // The stopwatch is attached to the log for the duration of the run and detached
            // afterwards.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Log.Stopwatch = stopwatch;

            ClearMeasureResult();
            Log.WriteLine(TraceLevel.Verbose, "Start ...");
            LockedInvoke(() =>
            {
                // Add check of hardware combination here
                CheckHardwareCombination();

                // The waveform length must divide by the second item of the ratio's fraction. For
                // example, if that item is 2, a length of 10001 leaves remainder 1 and the run
                // stops before connecting.
                var fraction = SignalStudio.Engine.Resampler.GetFraction(WaveformModel.ResamplingRatio);
                var remainder = WaveformModel.WaveformLength % fraction.Item2;
                if (remainder != 0)
                {
                    throw new InvalidOperationException("Invalid resampling ratio.");
                }

                // Only a warning. Run continues with a bandwidth above the resampled rate.
                if (WaveformModel.SampleRate*WaveformModel.ResamplingRatio < WaveformModel.Bandwidth)
                {
                    Log.Warning("The bandwidth of resampled waveform is clipped. The bandwidth should not be greater than the sample rate after resampling.");
                }

                // The "PxiVsg" playback skips the connect, licence and auto-calibration steps
                // here. Names containing "VXT2" connect through ConnectVXT2 instead of the
                // parallel Connect.
                if (PlaybackManager.CurrentModel.Name != "PxiVsg")
                {
                    if (PlaybackManager.CurrentModel.Name.ToUpper().Contains("VXT2"))
                    {
                        ConnectVXT2();
                    }
                    else
                    {
                        Connect();
                    }

                    // Since && binds tighter than ||, licences are checked when CFR is on, or when
                    // measurement is on and the analyzer is connected.
                    if (CrestFactorReductionModel.Enabled ||
                        MeasurementModel.Enabled && CaptureManager.CurrentModel.IsConnected)
                    {
                        // check the required license for signal generator
                        if (PlaybackManager.CurrentModel.IsScpi)
                        {
                            // The checks run on a cloned driver, which the using block disposes.
                            using (Instrument signalGenerator = PlaybackManager.CurrentModel.Driver.Clone() as Instrument)
                            {
                                // for AXie generator, also check the firmware version
                                if (PlaybackManager.CurrentModel.Name.StartsWith("AXIe", StringComparison.Ordinal))
                                {
                                    string fwVersion = signalGenerator.GetFirmwareRevision();
                                    if (StaticMethods.CompareVersion(fwVersion, "5.1.0.0") < 0)
                                    {
                                        throw new InvalidOperationException(
                                            "The AXIe AWG should have firmware version 5.1.0.0 or above.");
                                    }
                                }

                                // Realtime mode requires the realtime licence, and Arb mode the
                                // DPD licence.
                                signalGenerator.CheckInstalledLicensesReadyorNot(
                                    ConfigurationModel.Mode == Mode.Realtime ? RealtimeEngine.realTimeLicense : dpdLicense);
                            }
                        }
                    }

                    EnvelopeTrackingModel.AutoCalibrate(this);
                }

                // Playback and envelope always join the connection, and capture only when
                // measurement or DPD needs it. The connection is disposed when the run ends,
                // including on failure.
                using (Connection connection = new Connection())
                {           
                    PlaybackManager.CurrentModel.Build(connection);
                    EnvelopePlaybackManager.CurrentModel.Build(connection);
                    if (MeasurementModel.Enabled || DigitalPredistortionModel.Enabled)
                    {
                        CaptureManager.CurrentModel.Build(connection);
                    }

                    // Generator flags test the upper-cased display name. Analyzer flags test Name,
                    // and two of them case-sensitively, so renamed models must match these exact
                    // substrings.
                    bool isM9381A = PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9381A");
                    bool isM9383A = PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9383A");
                    bool isM9391AOrM9393A =
                        CaptureManager.CurrentModel.Name.StartsWith("M9391", StringComparison.Ordinal) ||
                        CaptureManager.CurrentModel.Name.StartsWith("M9393", StringComparison.Ordinal);
                    bool is89600vsa = CaptureManager.CurrentModel.Name.ToUpper().Contains("89600VSA");
                    bool isSignalAnalyzer = CaptureManager.CurrentModel.Name.Contains("SignalAnalyzer");

                    // One generator/analyzer pairing uses the full PXI connection. The other
                    // requires the resampled length, truncated to Int64, to be a multiple of 4 and
                    // uses the lighter PXI connection. For example, 15000 passes and 10002 fails.
                    if (isM9381A && isM9391AOrM9393A)
                        UpdatePxiConnection(this, connection);
                    else if (isM9383A && isSignalAnalyzer || isM9383A && is89600vsa)
                    {
                        double waveformLength = this.WaveformModel.WaveformLength * this.WaveformModel.ResamplingRatio;
                        Int64 mod = -1;
                        Math.DivRem((Int64) waveformLength, 4, out mod);
                        if (mod != 0)
                        {
                            throw new InvalidOperationException("Sample length of waveform which will be downloaded into M9383A must be multiple of 4");
                        }
                        Log.WriteLine(TraceLevel.Verbose, "Check connection and licenses");
                        UpdatePxiConnection2(this, connection);
                        Log.WriteLine(TraceLevel.Verbose, "Checking of connection and licenses done");
                    }

                    if (PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M942XA VXT"))
                        UpdatePxiConnection(this, connection);

                    // Any error text that contains "exception", in any case, stops the run, and
                    // text containing "warning" is only logged. Other non-empty text is ignored.
                    string checkError = PlaybackManager.CurrentModel.CheckError(CaptureManager.CurrentModel);
                    if (checkError != string.Empty)
                    {
                        if (checkError.ToLower().Contains("exception"))
                        {
                            throw new InvalidOperationException(checkError);
                        }

                        if (checkError.ToLower().Contains("warning"))
                        {
                            Log.WriteLine(TraceLevel.Warning, checkError);
                        }
                    }

                    // This generator needs the resampled length to be a multiple of 8.
                    if (PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9384B"))
                    {
                         double waveformLength = this.WaveformModel.WaveformLength * this.WaveformModel.ResamplingRatio;
                        Int64 mod = 0;
                        Math.DivRem((Int64) waveformLength, 8, out mod);
                        if (mod != 0)
                        {
                            throw new InvalidOperationException("Final waveform length which will be downloaded into M9384B module must be multiple of 8");
                        }
                    }

                    // The engine is created only after every check, and CreateEngine can still
                    // throw on its own length rule.
                    EngineBase engine = CreateEngine();

                    engine.Run(connection);
                }

                // Reached only when nothing threw, so a failed run keeps its previous state and
                // pending Apply.
                ApplicationState = ApplicationState.Connected;
                ApplyNeeded = false;
            });

            stopwatch.Stop();
            Log.Stopwatch = null;
            // Elapsed time is logged in seconds. For example, 2350 ms is logged as 2.35.
            Log.WriteLine(TraceLevel.Verbose, string.Format("Complete. ({0} s)", (double) stopwatch.ElapsedMilliseconds/1000.0));
        }

        /// <summary>
        /// Rejects hardware combinations before anything is built. The rules differ with ET: with
        /// ET on, the PXI class and the paired hardware must agree across all three instruments.
        /// </summary>
        private void CheckHardwareCombination()
        {
            if (EnvelopeTrackingModel.Enabled)
            {
                // With ET on, ratio × length must be a whole number. For example, 1.5 × 10001 =
                // 15001.5 throws.
                var tempQuotient = WaveformModel.ResamplingRatio*WaveformModel.WaveformLength;
                if (tempQuotient - (int) (tempQuotient) != 0)
                {
                    throw new InvalidOperationException(
                        "Invalid Resampling Ratio parameter. which will cause invalid envelope tracking operation");
                }


                // The generator, analyzer and envelope generator must be all PXI or all non-PXI.
                // Each is judged by its own name test.
                bool playbackIsPxi = PlaybackManager.CurrentModel.Name.ToUpper().Contains("PXI");
                bool captureIsPxi = CaptureManager.CurrentModel.Name.ToUpper().Contains("M9391") ||
                    CaptureManager.CurrentModel.Name.ToUpper().Contains("M9393");
                bool envelopeIsPxi = EnvelopePlaybackManager.CurrentModel.Name.ToUpper().Contains("PXI");

                if (playbackIsPxi != captureIsPxi || playbackIsPxi != envelopeIsPxi)
                {
                    Log.WriteLine(TraceLevel.Warning, "Currently supported ET&DPD configuration with PXI instrument is M938XA+M9391A/M9393A+M320XA  or M942XA VXT+M320XA");
                    throw new InvalidOperationException("When envelope tracking, VSA and VSG and envelop generator should be Non-PXI or PXI instruments at the same time");
                }


                // Both directions of the shared-chassis pairing are enforced. These two checks
                // throw plain Exception rather than InvalidOperationException.
                if (PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("VXT")
                    &&
                    !CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("VXT"))
                {
                    Log.WriteLine(TraceLevel.Warning, "Currently supported ET&DPD configuration with PXI instrument is M938XA+M9391A/M9393A+M320XA  or M942XA VXT+M320XA");
                    throw new Exception("If signal generator is VXT, then signal analyzer should be same VXT");
                }

                if (CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("VXT")
                    &&
                    !PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("VXT"))
                {
                    Log.WriteLine(TraceLevel.Warning, "Currently supported ET&DPD configuration with PXI instrument is M938XA+M9391A/M9393A+M320XA  or M942XA VXT+M320XA");
                    throw new Exception("If signal analyzer is VXT, then signal generator should be same VXT");
                }

                // The AWG-plus-generator RF configuration and the matching envelope AWG must be
                // chosen together. Each without the other throws.
                if (PlaybackManager.CurrentModel.DisplayName.Replace(" ", "").Contains("M8190A+PSG") &&
                    !EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("M8190A"))
                {
                    Log.WriteLine(TraceLevel.Warning, "If M8190A+PSG selected in RF Signal Generator configuration, Envelope Signal Generator configuration must be M8190A");
                    throw new InvalidOperationException("Current hardware combination can not support envelope tracking");
                }

                if (!PlaybackManager.CurrentModel.DisplayName.Replace(" ", "").Contains("M8190A+PSG") &&
                    EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("M8190A"))
                {
                    Log.WriteLine(TraceLevel.Warning, "If M8190A selected in Envelope Signal Generator configuration, RF Signal Generator configuration must be M8190A+PSG");
                    throw new InvalidOperationException("Current hardware combination can not support envelope tracking");
                }

                // For that pairing, length × ratio × AWG oversampling must divide by 48. For
                // example, 10000 × 1 × 3 = 30000 passes, while 10000 × 1 × 1 leaves 16 and throws.
                if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("8190A") &&
                    this.PlaybackManager.CurrentModel.DisplayName.Replace(" ", "").Contains("8190A+PSG"))
                {
                    AxieAwgModel source = null;

                    source = this.PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>();

                    double waveformLength = this.WaveformModel.WaveformLength * this.WaveformModel.ResamplingRatio * source.OversamplingRatio;
                    Int64 mod = -1;
                    Math.DivRem((Int64) waveformLength, 48, out mod);
                    if (mod != 0)
                    {
                        throw new InvalidOperationException("Final waveform length which will be downloaded into M8190A module must be multiple of 48");
                    }
                }
            }
            else
            {
                // Without ET, only a PXI generator with a non-PXI analyzer is rejected. The
                // reverse mismatch passes this test.
                bool isM9381A =
                    PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9381A");
                bool isM9391AOrM9393A =
                    CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("M9391A") ||
                    CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("M9393A");
                if (isM9381A != isM9391AOrM9393A)
                {
                    if (isM9381A)
                    {
                        throw new InvalidOperationException(
                            "VSA and VSG should be Non-PXI or PXI instruments at the same time");
                    }
                }

                // Both transceiver generations must match between generator and analyzer. The
                // newer one also needs identical addresses.
                bool playbackIsVxt = PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M942XA VXT");
                bool captureIsVxt = CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("M942XA VXT");

                if (playbackIsVxt != captureIsVxt)
                {
                    throw new InvalidOperationException(
                        "VSA and VSG should be Non-VXT1 or VXT1 instruments at the same time");
                }
                bool playbackIsVxt2 = PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M941XA VXT2");
                bool captureIsVxt2 = CaptureManager.CurrentModel.DisplayName.ToUpper().Contains("M941XA VXT2");
                if (playbackIsVxt2 != captureIsVxt2)
                {
                    throw new InvalidOperationException(
                        "VSA and VSG should be Non-VXT2 or VXT2 instruments at the same time");

                }
                if (playbackIsVxt2)
                {
                    if (captureIsVxt2)
                    {
                        if (PlaybackManager.CurrentModel.Address != CaptureManager.CurrentModel.Address)
                        {
                            throw new InvalidOperationException(
                                "Address of signal generator and signal analyzer must be same for VXT2");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a connection for the current playback, envelope and capture models. The "PxiVsg"
        /// playback goes through UpdatePxiConnection, which fills and returns the same object.
        /// </summary>
        static Connection CreateConnection(PATestApplication app)
        {
            Connection connection = new Connection();

            if (app.PlaybackManager.CurrentModel.Name == "PxiVsg")
            {
                connection = UpdatePxiConnection(app, connection);
            }
            else
            {
                app.PlaybackManager.CurrentModel.Build(connection);
                app.EnvelopePlaybackManager.CurrentModel.Build(connection);
                app.CaptureManager.CurrentModel.Build(connection);
            }

            return connection;
        }

        /// <summary>
        /// Connects the PXI instruments in a fixed order and fills the connection: ET rate check,
        /// generator, analyzer if needed, driver assignment and capability pre-check, reference
        /// check, licences, then the envelope generator.
        /// </summary>
        static Connection UpdatePxiConnection(PATestApplication app, Connection connection)
        {
            bool isMeasOrDpdEnabled = app.MeasurementModel.Enabled || app.DigitalPredistortionModel.Enabled;

            if (app.EnvelopeTrackingModel.Enabled)
            {
                // Casts the envelope model's first sub-model. A null result would fail at the rate
                // comparison below.
                EnvelopeSignalGeneratorModel envAwgModel =
                    app.EnvelopePlaybackManager.CurrentModel.SubModels().ToArray()[0] as
                        EnvelopeSignalGeneratorModel;

                // The envelope rate must exactly equal the envelope generator's sample rate. Both
                // higher and lower rates throw, with the limit shown in MHz; for example, 100e6 ×
                // 1 × 2 must equal 200e6.
                if (app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio*app.EnvelopeTrackingModel.OversamplingRatio > envAwgModel.SampleRate)
                {
                    string checkString = "Final calculated sample rate of envelope is more than the maxmial sample rate of envelope signal generator: " + (envAwgModel.SampleRate / 1e6).ToString() + "MHz,\nneed adjust the Resample Ratio of waveform or OSR for Envelope of EnvelopeTracking";
                    throw new InvalidOperationException(checkString); 
                }

                if (app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio*
                    app.EnvelopeTrackingModel.OversamplingRatio < envAwgModel.SampleRate)
                {
                    string checkString = "Final calculated sample rate of envelope is less than the minmial sample rate of envelope signal generator: " + (envAwgModel.SampleRate / 1e6).ToString() + "MHz,\nneed adjust the Resample Ratio of waveform or OSR for Envelope  of EnvelopeTracking";
                    throw new InvalidOperationException(checkString); 
                }

            }

            // Each instrument is connected only if its driver is not already connected. The
            // analyzer is connected only when measurement or DPD needs it.
            if (!app.SignalGeneratorModel.Driver.IsConnected())
            {
                app.PlaybackManager.CurrentModel.Connect(connection);
            }

            if (!app.SignalAnalyzerModel.Driver.IsConnected())
            {
                if (isMeasOrDpdEnabled)
                {
                    app.CaptureManager.CurrentModel.Connect(connection);
                }
            }
            // The drivers join the connection only after both required instruments report
            // connected. Otherwise a plain Exception stops the run.
            if (isMeasOrDpdEnabled)
            {
                if ((app.SignalGeneratorModel.Driver.IsConnected()) &&
                    (app.SignalAnalyzerModel.Driver.IsConnected()))
                {

                    connection.SignalGenerator = app.SignalGeneratorModel.Driver as ISignalGenerator;
                    connection.SignalAnalyzer = app.SignalAnalyzerModel.Driver as ISignalAnalyzer;

                    PreCheckPxiInstrument(app);

                }
                else
                {
                    throw new Exception("PXI VSA or PXI VSG can not be connected");
                }
            }
            else
            {
                if ((app.SignalGeneratorModel.Driver.IsConnected()))
                {
                    connection.SignalGenerator = app.SignalGeneratorModel.Driver as ISignalGenerator;
                    PreCheckPxiInstrument(app);
                }
                else
                {
                    throw new Exception("PXI VSG can not be connected");
                }
            }

            // Runs after the drivers are attached, so the reference check talks to connected
            // instruments.
            CheckReferenceLockedStatus(app);

            // The DPD licence is checked on the generator driver when CFR or measurement is on.
            if (app.CrestFactorReductionModel.Enabled || app.MeasurementModel.Enabled)
            {
                var signalGenerator = app.SignalGeneratorModel.Driver;
                    //For license checking, we had better use source driver, since it wil be faster
                signalGenerator.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense);
            }

            // A failure to connect the envelope generator is logged at Info level and treated as
            // not connected, so the run continues without ET.
            bool isETConnected = false;
            if (app.EnvelopeTrackingModel.Enabled)
            {
                try
                {
                    {
                        isETConnected = app.EnvelopePlaybackManager.CurrentModel.Connect(connection);
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IsConnected = isETConnected;
                    }

                }
                catch (Exception)
                {
                    app.Log.WriteLine(TraceLevel.Info, "No M320xA installed in PXI chassis!");
                }
            }

            // With the envelope generator connected, the generator must also hold the ET licence.
            if (isETConnected)
            {
                if (app.EnvelopeTrackingModel.Enabled)
                {
                    Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                    signalGenerator.CheckInstalledLicensesReadyorNot(ApplicationBase.etLicense);
                }
                else
                {
                    app.Log.WriteLine(TraceLevel.Warning, "Arbitrary waveform generator output has been reset");
                    app.EnvelopePlaybackManager.CurrentModel.Abort();
                }
            }
            else
            {
                // Without an envelope connection, warnings explain that a leftover AWG output
                // could affect DPD results.
                string checkString =
                    "If arbitrary waveform generator in system and output has been connected into ETPS in, must make sure the output is zero,\notherwise if ET has been run previously, arbitrary waveform generator output maybe impact DPD performance";
                app.Log.WriteLine(TraceLevel.Warning, checkString);
                app.Log.WriteLine(TraceLevel.Warning,
                                  "User can connect the arbitrary waveform generator and N7614C will make its output zero automatically");
            }

            return connection;
        }

        /// <summary>
        /// A lighter PXI path. The generator must connect and pass the capability check, the
        /// analyzer is connected when needed but not assigned to the connection, and no reference
        /// or ET steps run.
        /// </summary>
        static Connection UpdatePxiConnection2(PATestApplication app, Connection connection)
        {
            bool isMeasOrDpdEnabled = app.MeasurementModel.Enabled || app.DigitalPredistortionModel.Enabled;
            if (!app.SignalGeneratorModel.Driver.IsConnected())
            {
                app.PlaybackManager.CurrentModel.Connect(connection);
            }
            if ((app.SignalGeneratorModel.Driver.IsConnected()))
            {
                connection.SignalGenerator = app.SignalGeneratorModel.Driver as ISignalGenerator;
                PreCheckPxiVsgCapability(app);
            }
            else
            {
                throw new Exception("PXI VSG can not be connected");
            }
            if (!app.SignalAnalyzerModel.Driver.IsConnected())
            {
                if (isMeasOrDpdEnabled)
                {
                    app.CaptureManager.CurrentModel.Connect(connection);
                }
            }
            if (app.CrestFactorReductionModel.Enabled || app.MeasurementModel.Enabled)
            {
                Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                signalGenerator.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense);
            }
            return connection;
        }

        /// <summary>
        /// Builds a waveform profile and ACP spec from the current models, checks both instruments
        /// can handle them, and reduces the adjacent channel count to what the analyzer supports.
        /// </summary>
        private static void PreCheckPxiInstrument(PATestApplication app)
        {
            bool isMeasOrDpdEnabled = app.MeasurementModel.Enabled || app.DigitalPredistortionModel.Enabled;

            WaveformProfile profile =
                new WaveformProfile
                {
                    SampleRate = app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio,
                    SampleLength = app.WaveformModel.ResampledWaveformLength,
                    WaveformBandwidth = app.WaveformModel.Bandwidth,
                };

            AcpParameter acp = new AcpParameter();

            // Offsets are symmetric around the carrier. With count 2 and offset 20 MHz the keys
            // are -40e6, -20e6, 0, 20e6 and 40e6. The centre key uses the noise bandwidth and the
            // others the integration bandwidth. A zero offset with a nonzero count repeats key 0,
            // and Add throws.
            Dictionary<double, double> offsets = new Dictionary<double, double>();

            for (int i = app.MeasurementModel.AdjacentChannelCount; i > 0; i--)
            {
                offsets.Add(-app.MeasurementModel.FreqOffset*i, app.MeasurementModel.IntegBW);
            }

            offsets.Add(0, app.MeasurementModel.MeasureNoiseBandwidth);

            for (int i = 1; i <= app.MeasurementModel.AdjacentChannelCount; i++)
            {
                offsets.Add(app.MeasurementModel.FreqOffset*i, app.MeasurementModel.IntegBW);
            }

            acp.Offsets = offsets;

            if (app.SignalGeneratorModel.Driver.IsConnected())
            {
                Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                signalGenerator.CheckWaveformCapability(profile);
            }

            if (isMeasOrDpdEnabled && app.SignalAnalyzerModel.Driver.IsConnected())
            {
                Instrument signalAnalyzer = app.SignalAnalyzerModel.Driver;
                signalAnalyzer.CheckWaveformCapability(profile);

                try
                {
                    // ACP is marked available before probing. A supported count of 0 or any
                    // exception marks it unavailable with one channel, and any other result
                    // replaces the channel count.
                    app.MeasurementModel.IsAcpAvailable = true;

                    int supportedChannelCount = signalAnalyzer.CheckAcpCapability(acp);
                    if (supportedChannelCount == 0)
                    {
                        app.MeasurementModel.IsAcpAvailable = false;
                        app.MeasurementModel.AdjacentChannelCount = 1;
                    }
                    else
                    {
                        app.MeasurementModel.AdjacentChannelCount = supportedChannelCount;
                    }
                }
                catch (Exception ex)
                {
                    app.MeasurementModel.AdjacentChannelCount = 1;
                    app.Log.WriteLine(TraceLevel.Warning, ex.Message);
                    app.MeasurementModel.IsAcpAvailable = false;
                }
            }
        }

        /// <summary>
        /// Runs only the generator capability check with the same waveform profile as the full
        /// pre-check.
        /// </summary>
        private static void PreCheckPxiVsgCapability(PATestApplication app)
        {
            WaveformProfile profile =
                new WaveformProfile
                {
                    SampleRate = app.WaveformModel.SampleRate*app.WaveformModel.ResamplingRatio,
                    SampleLength = app.WaveformModel.ResampledWaveformLength,
                    WaveformBandwidth = app.WaveformModel.Bandwidth,
                };

            if (app.SignalGeneratorModel.Driver.IsConnected())
            {
                Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                signalGenerator.CheckWaveformCapability(profile);
            }
        }

        /// <summary>
        /// The generator's reference lock is checked whenever its reference setting is visible. The
        /// analyzer's is checked only when the generator's is hidden, its own is visible and
        /// measurement or DPD is on. With both hidden, only a warning is logged.
        /// </summary>
        private static void CheckReferenceLockedStatus(PATestApplication app)
        {
            bool isMeasOrDpdEnabled = app.MeasurementModel.Enabled || app.DigitalPredistortionModel.Enabled;

            if ((app.SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible) &&
                (app.SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible))
            {
                Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                signalGenerator.CheckReferenceLockedStatus(app.SignalGeneratorModel.ExternalReferenceEnabled,
                                                           app.SignalGeneratorModel.ExternalReferenceFrequency);
            }
            else if ((app.SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible) &&
                (!app.SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible))
            {
                Instrument signalGenerator = app.SignalGeneratorModel.Driver;
                signalGenerator.CheckReferenceLockedStatus(app.SignalGeneratorModel.ExternalReferenceEnabled,
                                                           app.SignalGeneratorModel.ExternalReferenceFrequency);
            }

            if ((!app.SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible) &&
                (app.SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible))
            {
                if (isMeasOrDpdEnabled)
                {
                    Instrument signalAnalyzer = app.SignalAnalyzerModel.Driver;
                    signalAnalyzer.CheckReferenceLockedStatus(app.SignalAnalyzerModel.ExternalReferenceEnabled,
                                                              app.SignalAnalyzerModel.ExternalReferenceFrequency);
                   
                }
            }
            else if ((!app.SignalGeneratorModel.ExternalReferenceEnabledSetting.Visible) &&
                (!app.SignalAnalyzerModel.ExternalReferenceEnabledSetting.Visible))
            {
                string checkString =
                    "Neither signal generator nor signal analyzer configuration has no reference model(M9300) inside,\n Please open 9300 SFP to enable backplane 10 MHz reference signal output\nOr configure signal generator to make it contain the 9300 reference module\nOtherwise other instruments in PXI chassis can not get reference signal from backplane";
                app.Log.WriteLine(TraceLevel.Warning, checkString);
            }
            
        }

        /// <summary>
        /// Iteratively corrects the AWG I/Q gain balance and skew and the upconverter quadrature
        /// angle from EVM measurements. It requires the "AwgAndUpConverter" configuration and a
        /// non-Raw waveform format.
        /// </summary>
        public void IQCalibrate(MeasurementModel mModel)
        {
            if (SignalGeneratorModel.ConfigurationType != "AwgAndUpConverter")
            {
                Log.WriteLine(TraceLevel.Error,String. Format("Current RF Signal Generator is not AWG + Signal Generator. I/Q Calibration is not supported."));
                return;
            }
            if (mModel.WaveformFormat == WaveformFormat.Raw)
            {
                Log.WriteLine(TraceLevel.Verbose, "Waveform Format not supported.");
                return;
            }
            Log.WriteLine(TraceLevel.Verbose, "Start I/Q Calibration ...");
            ClearMeasureResult();
            LockedInvoke(() =>
            {
                Connect();
                if (!PlaybackManager.CurrentModel.IsConnected)
                {
                    throw new InstrumentConnectionException("AXIe AWG or upconverter is not connected.");
                }

                if (!CaptureManager.CurrentModel.IsConnected)
                {
                    throw new InstrumentConnectionException("Signal Analyzer is not connected.");
                }

                // Model numbers are verified only after connecting. A mismatch logs an error and
                // returns without calibrating.
                if (!ModelNumberInfo.IsAxieAwg(this.SignalGeneratorModel.AxieAwgModel.ModelNumber) ||
                    !ModelNumberInfo.IsEsgPsg(this.SignalGeneratorModel.UpconverterModel.ModelNumber))
                {
                     Log.WriteLine(TraceLevel.Error,String. Format("Current RF Signal Generator is {0} + {1}. I/Q Calibration is not supported.",this.SignalGeneratorModel.AxieAwgModel.ModelNumber,this.SignalGeneratorModel.UpconverterModel.ModelNumber));
                     return;
                }
                // CFR, DPD, power sweep, measurement and burst mask are saved, switched off for
                // calibration and restored in finally, even on cancellation or failure.
                bool isCfrEnable = this.CrestFactorReductionModel.Enabled;
                bool isDpdEnable = this.DigitalPredistortionModel.Enabled;
                bool isPowerSweepState = this.PAModel.PowerSweepState;
                bool isMeasEnable = this.MeasurementModel.Enabled;
                bool isMarkerMaskEnable = this.WaveformModel.BurstShapeMask;
                try
                {
                    this.CrestFactorReductionModel.Enabled = false;
                    this.DigitalPredistortionModel.Enabled = false;
                    this.PAModel.PowerSweepState = false;
                    this.MeasurementModel.Enabled = false;
                    // WLAN needs the burst mask. If it was off, the mask is turned on with an idle
                    // interval of 5% of the waveform duration; for example, 100000 samples at
                    // 100e6 give 1 ms and a 50 µs interval.
                    if ((mModel.WaveformFormat == WaveformFormat.Wlan) && (!isMarkerMaskEnable))
                    {
                        this.WaveformModel.BurstShapeMask = true;
                        this.WaveformModel.T4IdleInterval = this.WaveformModel.WaveformLength / this.WaveformModel.SampleRate * 0.05;
                    }

                    EvmMeasurementResult emvForEveryLoop = null;
                    EngineBase engine = CreateEngine();
                    // The engine plays the waveform once and an EVM baseline is taken before any
                    // correction.
                    using (Connection connection = new Connection())
                    {
                        PlaybackManager.CurrentModel.Build(connection);
                        CaptureManager.CurrentModel.Build(connection);
                        engine.Run(connection);
                        emvForEveryLoop = MeasurementManager.MeasureEvm(connection, mModel);
                        double lastCaliRmsEvm = emvForEveryLoop.RMS_EVM_Avg;
                        Log.WriteLine(TraceLevel.Info,
                            String.Format("Before I/Q Calibration, EVM result: RMS-EVM={0} dB, Iq-Gain-Imbalance={1} dB, Iq-Timing-Skew={2} ns, Quadrature-Error={3} deg.",
                            emvForEveryLoop.RMS_EVM_Avg, emvForEveryLoop.IqGain_Imbalance_Avg,
                                    emvForEveryLoop.IqTiming_Skew_Avg * 1e9, emvForEveryLoop.Quadrature_Error_Avg));
                        if (lastCaliRmsEvm == -999)//-999 indicates no waveform is selected or downloaded
                        {
                            Log.WriteLine(TraceLevel.Warning, "I/Q Calibration fail!");
                            return;
                        }


                        // Each pass applies the corrections and measures again. Passes continue
                        // while RMS EVM drops by more than 0.3 dB, with at most five improving
                        // passes; for example, going from -30 to -31 continues, and then going to
                        // -31.2 stops.
                        int countOfAdjustment = 1;
                        while (true)
                        {
                            if (CancellationPending)
                            {
                                throw new OperationCanceledException();
                            }
                            // The loop stops if all three impairments come back as -999, because
                            // there is nothing to correct.
                            if ((emvForEveryLoop.IqGain_Imbalance_Avg == -999) && (emvForEveryLoop.IqTiming_Skew_Avg == -999) && (emvForEveryLoop.Quadrature_Error_Avg == -999))
                            {
                                Log.WriteLine(TraceLevel.Warning, "Invalid cal results. I/Q Calibration fail!");
                                return;
                            }
                            if (emvForEveryLoop.IqGain_Imbalance_Avg != -999)
                            {
                                // The new gain balance is the current channel amplitude ratio in
                                // dB plus the measured imbalance. For example, equal amplitudes
                                // and an imbalance of 0.2 give 0.2 dB.
                                this.SignalGeneratorModel.AxieAwgModel.ChannelGainBalance = 20 * Math.Log10(this.SignalGeneratorModel.AxieAwgModel.Channel2Model.OutputAmplitude / this.SignalGeneratorModel.AxieAwgModel.Channel1Model.OutputAmplitude) + emvForEveryLoop.IqGain_Imbalance_Avg;
                            }
                            else
                            {
                                Log.WriteLine(TraceLevel.Warning, "Invalid cal result. I/Q Gain Balance has not been corrected!");
                            }

                            if (emvForEveryLoop.IqTiming_Skew_Avg != -999)
                            {
                                // The new skew is channel 2's total delay minus channel 1's total
                                // delay, coarse plus fine, plus the measured skew.
                                this.SignalGeneratorModel.AxieAwgModel.ChannelSkew = this.SignalGeneratorModel.AxieAwgModel.Channel2Model.OutputCoarseDelay + this.SignalGeneratorModel.AxieAwgModel.Channel2Model.OutputFineDelay - this.SignalGeneratorModel.AxieAwgModel.Channel1Model.OutputCoarseDelay - this.SignalGeneratorModel.AxieAwgModel.Channel1Model.OutputFineDelay + emvForEveryLoop.IqTiming_Skew_Avg;
                            }
                            else
                            {
                                Log.WriteLine(TraceLevel.Warning, "Invalid cal result. I/Q Time Skew has not been corrected!");
                            }

                            if (emvForEveryLoop.Quadrature_Error_Avg != -999)
                            {
                                // The measured quadrature error is subtracted, written to the
                                // connection's upconverter object and copied back, so the model
                                // holds whatever value that object reports.
                                this.SignalGeneratorModel.UpconverterModel.WideQuadratureAngleAdjustment -= emvForEveryLoop.Quadrature_Error_Avg;
                                var newUpconveter = connection.Get<Upconverter>();
                                newUpconveter.WideQuadratureAngleAdjustment = this.SignalGeneratorModel.UpconverterModel.WideQuadratureAngleAdjustment;
                                this.SignalGeneratorModel.UpconverterModel.WideQuadratureAngleAdjustment = newUpconveter.WideQuadratureAngleAdjustment;
                            }
                            else
                            {
                                Log.WriteLine(TraceLevel.Warning, "Invalid cal result. Quadrature Angle Adjustment has not been corrected!");
                            }

                            emvForEveryLoop = MeasurementManager.MeasureEvm(connection, mModel);
                            if (emvForEveryLoop.RMS_EVM_Avg == -999)
                            {
                                Log.WriteLine(TraceLevel.Warning, "I/Q Calibration fail!");
                                return;
                            }

                            // EVM is in dB, so a lower value is better and the difference is
                            // previous minus new.
                            if (lastCaliRmsEvm - emvForEveryLoop.RMS_EVM_Avg > 0.3) //loss-function can be rms evm change or current cal values change
                            {
                                lastCaliRmsEvm = emvForEveryLoop.RMS_EVM_Avg;
                                Log.WriteLine(TraceLevel.Info,
            String.Format("Calibration {4} time, EVM result: RMS-EVM={0} dB, Iq-Gain-Imbalance={1} dB, Iq-Timing-Skew={2} ns, Quadrature-Error={3} deg.",
                emvForEveryLoop.RMS_EVM_Avg, emvForEveryLoop.IqGain_Imbalance_Avg,
                        emvForEveryLoop.IqTiming_Skew_Avg * 1e9, emvForEveryLoop.Quadrature_Error_Avg, countOfAdjustment));
                                if (++countOfAdjustment >= 6)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    if (emvForEveryLoop != null)
                    {
                        Log.WriteLine(TraceLevel.Info,
        String.Format("After I/Q Calibration, EVM result: RMS-EVM={0} dB, Iq-Gain-Imbalance={1} dB, Iq-Timing-Skew={2} ns, Quadrature-Error={3} deg.",
            emvForEveryLoop.RMS_EVM_Avg, emvForEveryLoop.IqGain_Imbalance_Avg,
                    emvForEveryLoop.IqTiming_Skew_Avg * 1e9, emvForEveryLoop.Quadrature_Error_Avg));
                    }

                }
                finally
                {
                    this.CrestFactorReductionModel.Enabled = isCfrEnable;
                    this.DigitalPredistortionModel.Enabled = isDpdEnable;
                    this.PAModel.PowerSweepState = isPowerSweepState;
                    this.MeasurementModel.Enabled = isMeasEnable;
                    this.WaveformModel.BurstShapeMask = isMarkerMaskEnable;
                }
            });
            Log.WriteLine(TraceLevel.Verbose, "I/Q Calibration complete!");
        }

        /// <summary>
        /// Calibrates with the application's own measurement settings.
        /// </summary>
        public void AxieAwgIQCalibrate()
        {
            IQCalibrate(this.MeasurementModel);
        }

        /// <summary>
        /// True only when playback would not alter the samples: ratio exactly 1.0, waveform held on
        /// the RF generator, and no filter, CFR, DPD or burst mask.
        /// </summary>
        public bool ShouldPlayOriginalWaveform() 
        {
            return (WaveformModel.ResamplingRatio == 1.0 && 
                WaveformModel.WaveformLocation == WaveformLocation.RFSignalGenerator && 
                !WaveformModel.FilterModel.Enabled &&
                !CrestFactorReductionModel.Enabled &&
                !DigitalPredistortionModel.Enabled &&
                !WaveformModel.BurstShapeMask);
        }

        [Newtonsoft.Json.JsonIgnore]
        public BasicEngine Engine { get; set; }

        /// <summary>
        /// Chooses the engine. Realtime mode takes first precedence, followed by the basic-engine
        /// conditions, then hardware-specific cases, with the Arb engine as fallback. Engine is
        /// reset first and holds only BasicEngine instances, so it stays null for realtime and Arb
        /// runs.
        /// </summary>
        private EngineBase CreateEngine()
        {
            Engine = null;

            EngineBase engine = null;
            if (ConfigurationModel.Mode == Mode.Realtime)
            {
                engine = new RealtimeEngine(this);
            }
            else if (BasicEngineEnabled())
            {
                Engine = new BasicEngine(this);
                engine = Engine;
            }
            else if (PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("VXT"))
            {
                Engine = new BasicEngine(this);
                engine = Engine;
            }

            else if (EnvelopeTrackingModel.Enabled &&
                EnvelopePlaybackManager.CurrentModel.DisplayName.Contains("M8190A"))
            {
                // The ET path with an envelope AWG enforces the same multiple-of-48 rule as
                // CheckHardwareCombination before choosing the basic engine.
                AxieAwgModel awg = PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>();
                double waveformLength = this.WaveformModel.WaveformLength * WaveformModel.ResamplingRatio * awg.OversamplingRatio;
                Int64 mod = -1;
                Math.DivRem((Int64) waveformLength, 48, out mod);
                if (mod != 0)
                {
                    throw new InvalidOperationException("sample length of waveform which will be downloaded into the M8190A must be the multiple of 48");
                }
                Engine = new BasicEngine(this);
                engine = Engine;
            }
            else if (PlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M9383"))
            {
                Engine = new BasicEngine(this);
                engine = Engine;
            }
            else
            {
                engine = new ArbEngine(this);
            }

            // Initialize runs before the engine is returned, so callers can run it immediately.
            engine.Initialize();
            return engine;
        }

        /// <summary>
        /// The basic engine is required for MathScript PA models, for playback without burst shape
        /// masking, or for frequency offset compensation.
        /// </summary>
        public bool BasicEngineEnabled()
        {
            return
                DigitalPredistortionModel.PAModelType == DpdPAModelEnum.MathScript
                || !PlaybackManager.CurrentModel.CanSupportBurstShapeMasking()
                || DigitalPredistortionModel.FrequencyOffsetCompensationEnabled
                ;
        }

        /// <summary>
        /// Measures EVM with the analyzer alone, using a connection built only from the capture
        /// model. It requires a prior successful Run.
        /// </summary>
        public void MeasureEVM()
        {
            if (ApplicationState != ApplicationState.Connected)
            {
                Log.WriteLine(TraceLevel.Warning, "EVM only available when application is connected to instrument..");
                return;
            }

            Log.WriteLine(TraceLevel.Verbose, "Start EVM ...");

            LockedInvoke(() =>
            {
                using (Connection connection = CaptureManager.CurrentModel.Build())
                {
                    EvmMeasurementResult emv = MeasurementManager.MeasureEvm(connection, MeasurementModel);
                    double evmResult = emv.RMS_EVM_Avg;
                    // -999 marks a failed measurement; it is logged at Verbose level and nothing
                    // is reported.
                    if (evmResult == -999)
                    {
                        Log.WriteLine(TraceLevel.Verbose, "EVM fail!");
                        return;
                    }

                    Log.WriteLine(TraceLevel.Info,
                        String.Format(
                            "EVM result: RMS-EVM={0} dB, Avg-Burst-Power-Avg={1} dB, Iq-Gain-Imbalance={2} dB, Iq-Timing-Skew={3} ns, Quadrature-Error={4} deg.",
                            emv.RMS_EVM_Avg, emv.Avg_Burst_Power_Avg,
                            emv.IqGain_Imbalance_Avg, emv.IqTiming_Skew_Avg*1e9, emv.Quadrature_Error_Avg));
                }
            });

            Log.WriteLine(TraceLevel.Verbose, "EVM complete!");
        }

        /// <summary>
        /// Connects the RF generator, envelope generator and analyzer in parallel. An exception
        /// from any branch surfaces as an AggregateException after all three have finished.
        /// </summary>
        public void Connect()
        {

            Parallel.Invoke(
                    () =>
                    {
                        PlaybackManager.CurrentModel.Connect();
                    },
                    () =>
                    {
                        // With ET off and the envelope generator still connected, a clone with a 3
                        // s timeout aborts it and disables its output. Connection errors there are
                        // only logged, and the model is then disconnected.
                        if (EnvelopeTrackingModel.Enabled)
                        {
                            EnvelopePlaybackManager.CurrentModel.Connect();
                        }
                        else
                        {
                            if (EnvelopePlaybackManager.CurrentModel.IsConnected)
                            {
                                using (
                                    var clone =
                                        EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Driver.Clone()
                                            as ArbitraryWaveformGenerator)
                                {
                                    clone.TimeoutInMS = 3000;
                                    try
                                    {
                                        clone.Abort();
                                        clone.OutputEnabled = false;
                                    }
                                    catch (InstrumentConnectionException ex)
                                    {
                                        Log.WriteLine(TraceLevel.Warning, ex.Message);
                                    }
                                }

                                EnvelopePlaybackManager.CurrentModel.Disconnect();
                            }
                        }
                    },
                    () =>
                    {
                        // isError here decides whether the analyzer connects. Non-SCPI analyzers
                        // always connect. A SCPI analyzer connects when it has an address and
                        // measurement is on, or otherwise only for DPD in ExtractAndApply mode.
                        bool isError = true;
                        if (this.CaptureManager.CurrentModel.IsScpi)
                        {
                            if ((String.IsNullOrWhiteSpace(CaptureManager.CurrentModel.Address)) ||
                                MeasurementModel.Enabled == false)
                            {
                                isError = DigitalPredistortionModel.Enabled &&
                                                  DigitalPredistortionModel.DpdMode ==
                                                  DpdModeEnum.ExtractAndApply;
                            }
                        }
                        if (isError)
                        {
                            CaptureManager.CurrentModel.Connect();
                        }
                    });

            // Connected SCPI analyzers are checked for the listed options. isDpdEnabledWithEVD is
            // true only for the three model prefixes with DPD on and bandwidth above 20 MHz, and
            // any returned text is logged as a warning, not thrown.
            if ((this.CaptureManager.CurrentModel.IsConnected) && (this.CaptureManager.CurrentModel.IsScpi))
            {
                bool isDpdEnabledWithEVD = false;
                string currentModel = this.CaptureManager.CurrentModel.Driver.HardwareResource.ModelNumber;
                if ((currentModel.StartsWith("N9010", StringComparison.Ordinal)) ||
                    (currentModel.StartsWith("N9020", StringComparison.Ordinal)) ||
                    (currentModel.StartsWith("N9030", StringComparison.Ordinal)))
                {
                    isDpdEnabledWithEVD = this.DigitalPredistortionModel.Enabled &&
                                            this.WaveformModel.Bandwidth > 2e7;
                }
                var command = this.CaptureManager.CurrentModel.Driver.HardwareResource.CheckAny("B40,B85,B1A,B1X,B1Y,B2X,B5X",
                    isDpdEnabledWithEVD);
                if (command.Length > 0)
                {
                    Log.WriteLine(TraceLevel.Warning, command);
                }

            }



            // Connected envelope AWGs are checked for required options; the keyword list depends
            // on the trigger master. One model prefix also needs firmware 3.03 or later, and
            // otherwise connecting throws.
            if (EnvelopePlaybackManager.CurrentModel.IsConnected)
            {
                var resource = EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Driver.HardwareResource;
                if (ModelNumberInfo.IsAwg(resource.ModelNumber))
                {
                    string keyword = EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator
                                         ? "OCXO,MEM"
                                         : "MEM";
                    string command = resource.CheckAll(keyword, false);
                    if (command.Length > 0)
                    {
                        Log.WriteLine(TraceLevel.Warning, command);
                    }
                    if (resource.ModelNumber.StartsWith("33522", StringComparison.Ordinal) &&
                        StaticMethods.CompareVersion(resource.FirmwareRevision, "3.03") < 0)
                    {
                        throw new InvalidInstrumentException("AWG 33522B firmware revision should be 3.03 or above.");
                    }
                }
            }
            // Local settings are updated only after every connection check has passed.
            this.PlaybackManager.CurrentModel.UpdateLocalSettings();
            this.EnvelopePlaybackManager.CurrentModel.UpdateLocalSettings();
            this.CaptureManager.CurrentModel.UpdateLocalSettings();
        } 

        /// <summary>
        /// Connects generator and analyzer one after the other without touching the envelope
        /// generator, then updates both models' local settings.
        /// </summary>
        public void ConnectVXT2()
        {
            Log.WriteLine(TraceLevel.Info, "Connecting VXT2 hardware");
            this.PlaybackManager.CurrentModel.Connect();
            this.CaptureManager.CurrentModel.Connect();

            this.PlaybackManager.CurrentModel.UpdateLocalSettings();
            this.CaptureManager.CurrentModel.UpdateLocalSettings();
        }

        /// <summary>
        /// Runs a PAE measurement with cancellation checks between steps. Any exception, including
        /// cancellation, is rethrown as InvalidOperationException with only its message. The
        /// finally block always marks the run stopped and disconnects.
        /// </summary>
        public void PaeMeasure()
        {
            LockedInvoke(() =>
            {
                try
                {
                    PAEAnalyzerManager.CurrentModel.OnRuningStatusChanged("runing");

                    PAEAnalyzerManager.CurrentModel.Results.Clear();
                    PAEAnalyzerManager.CurrentModel.OnChanged("PAE");

                    PAEAnalyzerManager.CurrentModel.log = this.Log;

                    if (CancellationPending) throw new OperationCanceledException();

                    PAEAnalyzerManager.CurrentModel.Connect();

                    if (CancellationPending) throw new OperationCanceledException();

                    List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> measurements = new List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement>();
                    PAEAnalyzerManager.CurrentModel.Setup(measurements);

                    if (CancellationPending) throw new OperationCanceledException();

                    PAEAnalyzerManager.CurrentModel.run(measurements);

                    if (CancellationPending) throw new OperationCanceledException();

                    PAEAnalyzerManager.CurrentModel.OnChanged("PAE");
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(e.Message);
                }
                finally
                {
                    PAEAnalyzerManager.CurrentModel.OnRuningStatusChanged("stopped");
                    PAEAnalyzerManager.CurrentModel.Disconnect();
                }
            });

            Log.WriteLine(TraceLevel.Verbose, "PAE measurement complete!");
        }

        /// <summary>
        /// Runs envelope auto-alignment. It requires ET on, a connected application and a generator
        /// that ModelNumberInfo.IsEsgPsg rejects.
        /// </summary>
        public void Align()
        {
            if (!EnvelopeTrackingModel.Enabled || ApplicationState != ApplicationState.Connected)
            {
                Log.WriteLine(TraceLevel.Warning,
                              "Alignment only available when Envelope Tracking is enable and application is connected to instrument.");
                return;
            }

            Log.WriteLine(TraceLevel.Verbose, "Start alignment...");
            if (ModelNumberInfo.IsEsgPsg(SignalGeneratorModel.ModelNumber))
            {
                Log.WriteLine(TraceLevel.Error,
                    String.Format("Current RF Signal Generator is {0}. Auto align is not supported.", SignalGeneratorModel.ModelNumber));
                return;
            }

            ClearMeasureResult();
            LockedInvoke(() =>
            {
                // State is re-checked inside the lock, where a no-longer-connected application
                // returns silently.
                if (ApplicationState != ApplicationState.Connected) 
                    return;

                using (EngineBase engine = CreateAutoAlignment())
                {
                    engine.Initialize();
                    engine.Run();
                }
            });

            Log.WriteLine(TraceLevel.Verbose, "Alignment complete!");
        }

        /// <summary>
        /// The ACP criterion uses AutoAlignmentAcp: with the PXI rule for one envelope family, 30
        /// coarse steps for another, and defaults otherwise. Any other criterion uses
        /// AutoAlignmentEx.
        /// </summary>
        private EngineBase CreateAutoAlignment()
        {
            if (this.EnvelopeTrackingModel.AlignmentCriteria == AlignmentCriteria.ACP)
            {
                if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M320X"))
                {
                    return new AutoAlignmentAcp(this)
                    {
                        Rule = new PxiAcpRule(this)
                    };
                }
                else if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("M8190A"))
                {
                    AutoAlignmentAcp engine = new AutoAlignmentAcp(this);
                    engine.CoarseStepCount = 30;
                    return engine;
                }
                else
                {
                    return new AutoAlignmentAcp(this);
                }
            }
            else
            {
                return new AutoAlignmentEx(this);
            }
        }

        /// <summary>
        /// Invalidates the ACP, AM/AM and AM/PM traces. Passing false keeps the EVM-versus-power
        /// trace and its data.
        /// </summary>
        public void ClearMeasureResult(bool includeEvmvsPower = true)
        {
            MeasurementModel.AcpFinalDpdTraceValid = false;
            MeasurementModel.AcpNoneDpdTraceValid = false;
            MeasurementModel.AmamFinalDpdTraceValid = false;
            MeasurementModel.AmamNoneDpdTraceValid = false;
            MeasurementModel.AmpmFinalDpdTraceValid = false;
            MeasurementModel.AmpmNoneDpdTraceValid = false;
            if (includeEvmvsPower)
            {
                MeasurementModel.EvmTraceValid = false;
                MeasurementModel.EvmNewDataAppended = false;
                DynamicEvmMeasurementResult.ClearTraceData();
            }
        }

        /// <summary>
        /// Schedules ReportMeasureResult asynchronously on the UI thread through the Invoke
        /// service.
        /// </summary>
        public void UpdateMeasureResult()
        {
            this.Get<Invoke>()
                .Do(x =>
                x.OnUIThreadAsync(() =>
                MeasurementManager.ReportMeasureResult()));
        }

        /// <summary>
        /// Services are added only when absent, so activating twice does not replace them. A new
        /// local settings object is registered under both its own type and LocalSettings, and
        /// recalled from a fixed file under the user's local application data folder.
        /// </summary>
        public override void ActivateSettings(Interceptor interceptor, IModel owner = null)
        {
            base.ActivateSettings(interceptor, owner);

            if (interceptor.GetService(typeof(ExportServiceBase)) == null)
            {
                interceptor.AddService(typeof(ExportServiceBase), new SignalStudio.Engine.ExportService());
            }

            if (this.GetService(typeof(DataHandleManager)) == null)
            {
                this.AddService(typeof(DataHandleManager), new DataHandleManager());
            }

            if (interceptor.GetService(typeof(MatlabServiceBase)) == null)
            {
                interceptor.AddService(typeof(MatlabServiceBase), new SignalStudio.Engine.MatlabService());
            }

            PATestLocalSettings localSettings = this.Get<PATestLocalSettings>();

            if (localSettings == null)
            {
                localSettings = new PATestLocalSettings();
                AddService(typeof (PATestLocalSettings), localSettings);
                AddService(typeof (LocalSettings), localSettings);
            }

            localSettings.FileName =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Keysight\Signal Studio\N7614B\UserSettings.txt");
            localSettings.Recall();
        }

        /// <summary>
        /// Only the export service is removed, and the other services stay registered.
        /// </summary>
        public override void DeactivateSettings()
        {
            base.DeactivateSettings();

            Interceptor.RemoveService(typeof(ExportServiceBase));
        }

        /// <summary>
        /// Maps a result name to a value. ACP arrays have 2N+1 entries, ordered outermost lower
        /// offset, then carrier, then outermost upper; N = 2 gives [L2, L1, carrier, U1, U2]. A
        /// missing result gives an empty array, scalars give -999, and unknown names also give
        /// -999.
        /// </summary>
        public object GetResults(string resName)
        {
            switch (resName)
            {
                case ("ACP_DPD"):
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset.Length >0  ){
                    int totalNumber= 2* this.MeasurementModel.AdjacentChannelCount + 1;
                    double[] results = new double[totalNumber];
                    int j = this.MeasurementModel.AdjacentChannelCount;
                    results[j] = MeasurementManager.FinalDpdMeasureResult.AcpResult.TotalCarrierPower;
                    for(int i=0;i<this.MeasurementModel.AdjacentChannelCount;i++){
                        results[j-i-1] = MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[i].LowerOffsetRelativePower;
                        results[j+i+1]= MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[i].UpperOffsetRelativePower;
                    }
                    return results;
                }
                else{
                    return new double [0];}


                    // The same layout as "ACP_DPD", taken from the measurement without DPD.
                    case ("ACP"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null &&  MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset.Length >0  ){
                    int totalNumber= 2* this.MeasurementModel.AdjacentChannelCount + 1;
                    double[] results = new double[totalNumber];
                    int j = this.MeasurementModel.AdjacentChannelCount;
                    results[j] =MeasurementManager.NoneDpdMeasureResult.AcpResult.TotalCarrierPower;
                    for(int i=0;i<this.MeasurementModel.AdjacentChannelCount;i++){
                        results[j-i-1] = MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[i].LowerOffsetRelativePower;
                        results[j+i+1]= MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[i].UpperOffsetRelativePower;
                    }
                    return results;
                }
                else{
                    return new double[0];}

                // Scalar results return -999 when the DPD result or its ACP part is absent. The
                // numbered names read offsets 0 to 2 for the first to third adjacent channel.
                case("Power_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.TotalCarrierPower;}

            
                else
                            {return -999;}
                case("ACP_L1_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[0].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U1_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[0].UpperOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_L2_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[1].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U2_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[1].UpperOffsetRelativePower;}
                else
                            {return -999;}

                case("ACP_L3_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[2].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U3_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AcpResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AcpResult.Offset[2].UpperOffsetRelativePower;}
                else
                            {return -999;}


                // DeltaEvm comes from the AM result rather than the ACP result.
                case("RawEVM_DPD"):              
                if (MeasurementManager!=null && MeasurementManager.FinalDpdMeasureResult!=null && MeasurementManager.FinalDpdMeasureResult.AmResult!=null )
                

                        {
                            return MeasurementManager.FinalDpdMeasureResult.AmResult.DeltaEvm;}
                else
                            {return -999;}
                case("Power"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.TotalCarrierPower;}
                else
                            {return -999;}
                case("ACP_L1"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[0].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U1"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null  )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[0].UpperOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_L2"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null  )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[1].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U2"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[1].UpperOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_L3"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null)
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[2].LowerOffsetRelativePower;}
                else
                            {return -999;}
                case("ACP_U3"):
                if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AcpResult!=null)
                {
                            return MeasurementManager.NoneDpdMeasureResult.AcpResult.Offset[2].UpperOffsetRelativePower;
                            }
                            else
                            {
                            return -999;
                            }

                case("RawEVM"):              
                        if (MeasurementManager!=null && MeasurementManager.NoneDpdMeasureResult!=null && MeasurementManager.NoneDpdMeasureResult.AmResult!=null )
                        {
                            return MeasurementManager.NoneDpdMeasureResult.AmResult.DeltaEvm;
                            }
                            else
                            {
                            return -999;}

                // Returns one RMS EVM value per dynamic trace point, in trace order.
                case("Dynamic EVM trace"):
                if (MeasurementManager!=null &&MeasurementManager.DynamicEvmMeasurementResult!=null && MeasurementManager.DynamicEvmMeasurementResult.TraceData!=null && MeasurementManager.DynamicEvmMeasurementResult.TraceData.Count() >0 )
                    {
                    int totalNumber = MeasurementManager.DynamicEvmMeasurementResult.TraceData.Count();
                    double[] results = new double[totalNumber];
                    int index = 0;
                    foreach (SignalStudio.PATest.Measurement.EVM.DynamicEvmPoint point in MeasurementManager.DynamicEvmMeasurementResult.TraceData)
                        {
                            results[index++] = point.RMS_EVM_Avg;
                        }
                        return results;
                    }
                    else
                    {
                        return new double[0];
                    }
                // Performs a live analyzer measurement on every call, so it needs a buildable
                // capture connection.
                case("Demod EVM"):
                    if (MeasurementManager==null)
                    {
                        return -999;
                    }
                    else
                    {
                    using (Connection connection = CaptureManager.CurrentModel.Build())
                        {
                           return MeasurementManager.MeasureEvm(connection, MeasurementModel).RMS_EVM_Avg;
                        }
                    }
                default:
                return -999;
            }  
        }
        /// <summary>
        /// Closes the connected driver of every sub-model in every playback and capture item, not
        /// just the current ones. The envelope generator is aborted only when its display name
        /// contains "PXI".
        /// </summary>
        public override void Close()
        {
            foreach (var item in this.PlaybackManager.Items.SelectMany(x => x.SubModels()))
            {
                if (item.Driver != null && item.Driver.IsConnected())
                {
                    item.Driver.Close();
                }
            }

            foreach (var item in this.CaptureManager.Items.SelectMany(x => x.SubModels()))
            {
                if (item.Driver != null && item.Driver.IsConnected())
                {
                    item.Driver.Close();
                }
            }

            if (this.EnvelopePlaybackManager.CurrentModel.DisplayName.ToUpper().Contains("PXI"))
            {
                this.EnvelopePlaybackManager.CurrentModel.Abort();
            }
        }
        /// <summary>
        /// Writes a whole resampling ratio of 1 or more, such as 2.0, as an integer
        /// "OversamplingRatio" beside it. A ratio such as 1.5 is not written, and OnRecall copies
        /// the field back into ResamplingRatio.
        /// </summary>
        public override void OnSave(JToken item)
        {
            JToken waveformModel = item["WaveformModel"];
            double oversampling = StringExtensions.ToDouble(((object)waveformModel["ResamplingRatio"]).ToString());
            if ((oversampling >= 1) && (Math.Floor(oversampling) == oversampling))
            {
                waveformModel["OversamplingRatio"] = (int)oversampling;
            }
        }
        /// <summary>
        /// Edits the saved JSON in place for older layouts and loads instrument sub-models directly
        /// into the managers. The PAModel, DigitalPredistortionModel and WaveformModel sections are
        /// read without null checks.
        /// </summary>
        public override void OnRecall(JToken item)
        {
            // PA loss out/loss model in replacement
            JToken pAModel = item["PAModel"];
            // A legacy "Power" value becomes InputPower or OutputPower, depending on the saved
            // PowerMode.
            JToken powerModel = pAModel["Power"];
            if (powerModel != null)
            {
                if ("PAInput" == (string)pAModel["PowerMode"])
                {
                    pAModel["InputPower"] = (string)powerModel;
                }
                else
                {
                    pAModel["OutputPower"] = (string)powerModel;
                }
            }

            // DPD mode backwards compatibility
            JToken dpdModel = item["DigitalPredistortionModel"];
            // The legacy "IQLut" DPD mode maps to "ApplyOnly".
            if ("IQLut" == (string)dpdModel["DpdMode"])
            {
                dpdModel["DpdMode"] = "ApplyOnly";
            }

            // Resampe ratio backwards compatibility
            var waveformModel = item["WaveformModel"];
            // A saved OversamplingRatio overrides ResamplingRatio, matching what OnSave writes for
            // whole ratios.
            if (waveformModel["OversamplingRatio"] != null)
            {
                waveformModel["ResamplingRatio"] = waveformModel["OversamplingRatio"];
            }

            var signalGeneratorModel = item["SignalGeneratorModel"];
            if (signalGeneratorModel != null)
            {
                // The type name is remapped, then the configuration type, defaulting to
                // "RFSignalGenerator", selects the playback model that receives the saved JSON.
                if ((string)signalGeneratorModel["$type"] == "SignalStudio.RFSignalGeneratorModel, SignalStudio.Models")
                {
                    signalGeneratorModel["$type"] = "SignalStudio.SignalGeneratorModel, SignalStudio.Models";
                }
                string configurationType = (string)signalGeneratorModel["ConfigurationType"] ??
                    "RFSignalGenerator";
                PlaybackManager.Select(configurationType);
                if (PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
                {
                    var signalGeneratorSubModel =
                        PlaybackManager.CurrentModel.GetSubModel<SignalGeneratorModel>();
                    (signalGeneratorSubModel).JsonDeserialize<SignalGeneratorModel>(
                        signalGeneratorModel.ToString(), true);
                }
                else if (PlaybackManager.CurrentModel.Name == "AwgAndUpConverter")
                {
                    // The AWG section must be present for this configuration. The upconverter
                    // section is optional and has its type name rewritten before loading.
                    PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>().JsonDeserialize<AxieAwgModel>(
                        signalGeneratorModel["AxieAwgModel"].ToString(), true);
                    var upConverterModelJson = signalGeneratorModel["UpConvertorModel"];
                    if (upConverterModelJson != null)
                    {
                        upConverterModelJson["$type"] = "SignalStudio.UpconverterModel, SignalStudio.Models";
                        PlaybackManager.CurrentModel.GetSubModel<UpconverterModel>().JsonDeserialize<UpconverterModel>(
                            upConverterModelJson.ToString(),
                            true);
                    }



                }


            }

            // The envelope configuration defaults to "ArbitraryWaveformGenerator" before loading
            // the saved envelope model.
            var envWaveformGeneratorModel = item["EnvelopeSignalGeneratorModel"];
            if (envWaveformGeneratorModel != null)
            {
                string configurationType = (string)envWaveformGeneratorModel["ConfigurationType"] ??
                    "ArbitraryWaveformGenerator";
                EnvelopePlaybackManager.Select(configurationType);
                EnvelopePlaybackManager.CurrentModel.GetSubModel<EnvelopeSignalGeneratorModel>()
                    .JsonDeserialize<EnvelopeSignalGeneratorModel>(envWaveformGeneratorModel.ToString(), true);
            }

            var signalAnalyzerModel = item["SignalAnalyzerModel"];

            if (signalAnalyzerModel != null)
            {
                // A saved analyzer always selects the "RFSignalAnalyzer" capture model.
                CaptureManager.Select("RFSignalAnalyzer");
                CaptureManager.CurrentModel.GetSubModel<SignalAnalyzerModel>().
                    JsonDeserialize<SignalAnalyzerModel>(signalAnalyzerModel.ToString(), true);
            }

            // CFR and filter type names are remapped to the shared models assembly, so both the
            // CFR and waveform filter sections deserialize into the current types.
            JToken cortestFactorReductionModelJson = item["CrestFactorReductionModel"];
            if (cortestFactorReductionModelJson != null)
            {
                if ((string)cortestFactorReductionModelJson["$type"] == "SignalStudio.PATest.Models.CrestFactorReductionModel, SignalStudio.PATest.Models")
                {
                    cortestFactorReductionModelJson["$type"] = "SignalStudio.CrestFactorReductionModel, SignalStudio.Models";
                }

                JToken filterModelJson = cortestFactorReductionModelJson["FilterModel"];
                if (filterModelJson != null && (string)filterModelJson["$type"] == "SignalStudio.PATest.Models.FilterModel, SignalStudio.PATest.Models")
                {
                    filterModelJson["$type"] = "SignalStudio.FilterModel, SignalStudio.Models";
                }
            }

            if (waveformModel != null)
            {
                JToken waveformModelFilterJson = waveformModel["FilterModel"];
                if (waveformModelFilterJson != null && (string)waveformModelFilterJson["$type"] == "SignalStudio.PATest.Models.FilterModel, SignalStudio.PATest.Models")
                {
                    waveformModelFilterJson["$type"] = "SignalStudio.FilterModel, SignalStudio.Models";
                }
            }
        }

        /// <summary>
        /// Generates CFR output with a fresh basic engine inside an edit transaction, marks it
        /// secure with a generated feature text, and exports it through the registered export
        /// service.
        /// </summary>
        public void ExportCfrOutput(string fileName)
        {
            using (Transaction transaction = BeginEdit(
              MethodBase.GetCurrentMethod(), fileName))
            {
                BasicEngine engine = new BasicEngine(this);
                engine.GenerateCfrOutput();

                SmallWaveform64 waveform = engine.Cfr.Output;

                waveform.Feature = PATestFeatureMethods.CreateFeatureText2(this, waveform.OriginalFeature, PlaybackManager.CurrentModel.GetExtOptions());

                waveform.IsSecure = true;

                waveform.UpdateExportService(this.Get<ExportServiceBase>());
                waveform.Export(fileName);
            }
        }

        /// <summary>
        /// Applies CFR to a data handle through the API engine. Null input leaves output null.
        /// Markers are copied when present, and "PAPR" and "PAPR_after_CFR" carry the same value.
        /// </summary>
        public void CfrApply(IDataHandle input, out IDataHandle output)
        {
            PATestApplication app = this;
            output = null;

            if (input == null || app == null) return;

            var manager = app.Get<DataHandleManager>();
            SmallWaveform64 source = manager.DataHandleToWaveform(input, () => manager.CfrInput) as SmallWaveform64;
            
            var cfr = CrestFactorReductionEngine.CreateCrestFactorReductionEngineForApi(app);
            cfr.Run(source.IQArray(), null);

            SmallWaveform64 cfrOut = new SmallWaveform64(cfr.ActiveWaveform);
            if (source.MarkerArray() != null)
                cfrOut.WriteMarkers(0, source.MarkerArray());
            cfrOut.Feature = PATestFeatureMethods.CreateFeatureText(app, string.Empty, source.Feature);
            output = manager.WaveformToDataHandle(app, () => manager.CfrOutput, cfrOut);
            output.MetaData["PAPR"] = cfr.PaprAfterCFR;
            output.MetaData["PAPR_before_CFR"] = cfr.PaprBeforeCFR;
            output.MetaData["PAPR_after_CFR"] = cfr.PaprAfterCFR;
            output.MetaData["DeltaEVM"] = cfr.DeltaEvm;
            output.MetaData["DataFormat"] ="WFM";
            
        }

        /// <summary>
        /// Updates the reference power only in manual mode. The value is truncated toward zero and
        /// raised by 1; for example, -10 + 8 + 30 - 2 - 1 = 25 gives 26, and -3.5 gives -2.
        /// </summary>
        public void UpdateSARefPower(double waveformPapr)
        {
            if (CaptureManager.CurrentModel.RefPowerMode == AutoManual.Manual)
            {
                int refPower = (int)(PlaybackManager.CurrentModel.Amplitude + waveformPapr + PAModel.PAGain - PAModel.LossIn - PAModel.LossOut)+1;
                CaptureManager.CurrentModel.RefPower = refPower;
            }
        }

        /// <summary>
        /// Builds a capture-only connection, connects if needed, sets the reference power from the
        /// given PAPR and returns the captured I/Q. The connection is disposed on return.
        /// </summary>
        public Complex[] Capture(double waveformPapr)
        {
            var cm = CaptureManager.CurrentModel;
            using (Connection connection = cm.Build())
            {
                if (!cm.IsConnected)
                    cm.Connect(connection);

                UpdateSARefPower(waveformPapr);

                var waveformCapture = cm.CreateIQCapture();
                waveformCapture.RangeWithRefPower = true;
                var output = waveformCapture.Go(connection).Output;

                return output;
            }
        }
    }
}
