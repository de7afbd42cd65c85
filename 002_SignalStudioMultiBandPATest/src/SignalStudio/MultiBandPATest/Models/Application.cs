/*
 * Holds the shared application model for a two-band power-amplifier test and keeps its many
 * sub-models consistent. Each public property wraps a persisted Setting. Couple is called with the
 * setting that just changed and runs in a fixed order: PreModelsCoupling corrects waveform, filter
 * and algorithm choices; each sub-model couples itself; PostModelsCoupling derives sample rates,
 * filter limits, capture length, band powers and the ApplyNeeded flag. Run and Align connect the
 * instruments, build them into a Connection, check that the two waveform durations match and hand
 * control to an engine. Band-indexed collections are sized to m_numberMultiBand, and much of the
 * code reads indices 0 and 1 directly.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using SignalStudio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SignalStudio.MultiBandPATest.Engine;
using EtpsModel = SignalStudio.PATest.Models.EtpsModel;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// Exported to MEF under both its own type and ApplicationBase; the Shared policy means one
    /// instance per composition container serves both imports.
    /// </summary>
    [Export(typeof(MultiBandPATestApplication))]
    [Export(typeof(ApplicationBase))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class MultiBandPATestApplication : ApplicationBase
    {
        #region Fields

        /// <summary>
        /// Each Setting field below backs the public property of the same model, so the getters and
        /// setters only read and write Value.
        /// </summary>
        public BoolSetting StopwatchEnabledSettings;
        public Setting<ModelCollection<WaveformModel>> WaveformModelsSetting;
        public Setting<ModelCollection<CrestFactorReductionModel>> CrestFactorReductionModelsSetting;
        public Setting<PAModel> PAModelSetting;
        public Setting<DigitalPredistortionModel> DigitalPredistortionModelSetting;
        public Setting<ModelCollection<SignalStudio.Hardware.Playback.PlaybackManager>> PlaybackManagersSetting;
        public Setting<SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager> EnvelopePlaybackManagerSetting;
        public Setting<EnvelopeTrackingModel> EnvelopeTrackingModelSetting;
        public Setting<SignalStudio.Hardware.Capture.CaptureManager> CaptureManagerSetting;
        public Setting<MeasurementModel> MeasurementModelsSetting;
        public Setting<EtpsModel> EtpsModelSetting;

        /// <summary>
        /// Number of bands, set to 2 in both constructors and used to size every per-band
        /// collection in the importing constructor and in Reset.
        /// </summary>
        private int m_numberMultiBand;
        /// <summary>
        /// Instrument lists injected through the importing constructor, filtered there and then
        /// copied into this application's own managers.
        /// </summary>
        private SignalStudio.Hardware.Playback.PlaybackManager importedPlaybackManager;
        private SignalStudio.Hardware.Capture.CaptureManager importedCaptureManager;

        #endregion

        #region Properties

        public bool StopwatchEnabled
        {
            get { return StopwatchEnabledSettings.Value; }
            set { StopwatchEnabledSettings.Value = value; }
        }

        public ModelCollection<WaveformModel> WaveformModels
        {
            get { return WaveformModelsSetting.Value; }
            set { WaveformModelsSetting.Value = value; }
        }

        public ModelCollection<CrestFactorReductionModel> CrestFactorReductionModels
        {
            get { return CrestFactorReductionModelsSetting.Value; }
            set { CrestFactorReductionModelsSetting.Value = value; }
        }

        public PAModel PAModel
        {
            get { return PAModelSetting.Value; }
            set { PAModelSetting.Value = value; }
        }

        public DigitalPredistortionModel DigitalPredistortionModel
        {
            get { return DigitalPredistortionModelSetting.Value; }
            set { DigitalPredistortionModelSetting.Value = value; }
        }

        public ModelCollection<SignalStudio.Hardware.Playback.PlaybackManager> PlaybackManagers
        {
            get { return PlaybackManagersSetting.Value; }
            set { PlaybackManagersSetting.Value = value; }
        }

        public SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager EnvelopePlaybackManager
        {
            get { return EnvelopePlaybackManagerSetting.Value; }
            set { EnvelopePlaybackManagerSetting.Value = value; }
        }

        public EnvelopeTrackingModel EnvelopeTrackingModel
        {
            get { return EnvelopeTrackingModelSetting.Value; }
            set { EnvelopeTrackingModelSetting.Value = value; }
        }

        public SignalStudio.Hardware.Capture.CaptureManager CaptureManager
        {
            get { return CaptureManagerSetting.Value; }
            set { CaptureManagerSetting.Value = value; }
        }

        public MeasurementModel MeasurementModel
        {
            get { return MeasurementModelsSetting.Value; }
            set { MeasurementModelsSetting.Value = value; }
        }

        public EtpsModel EtpsModel
        {
            get { return EtpsModelSetting.Value; }
            set { EtpsModelSetting.Value = value; }
        }

        /// <summary>
        /// Read-only: the band count can only be set by the constructors.
        /// </summary>
        public int NumberMultiBand
        {
            get
            {
                return m_numberMultiBand;
            }
        }

        /// <summary>
        /// Set by Run to the engine it creates; Reset and Run call ClearResults on it when it is
        /// not null.
        /// </summary>
        internal Engine.BasicEngine Engine { get; set; }

        #endregion

        /// <summary>
        /// Builds every setting with its default value and sets the band count to 2, but does not
        /// resize the per-band collections or load any instruments, unlike the importing
        /// constructor.
        /// </summary>
        public MultiBandPATestApplication()
        {
            StopwatchEnabledSettings = new BoolSetting("StopwatchEnabled").Init(false).Visible(false);
            WaveformModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.WaveformModels).Init(new ModelCollection<WaveformModel>
            {
                CopyFixedSizeEnabled = true
            });
            CrestFactorReductionModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.CrestFactorReductionModels).Init(new ModelCollection<CrestFactorReductionModel>
            {
                CopyFixedSizeEnabled = true
            });
            PAModelSetting = new Setting<PAModel>("PAModel").Init(new PAModel());
            DigitalPredistortionModelSetting = new Setting<DigitalPredistortionModel>("DigitalPredistortionModel").Init(new DigitalPredistortionModel());
            PlaybackManagersSetting = CreateModelSetting((MultiBandPATestApplication app) => app.PlaybackManagers).Init(new ModelCollection<SignalStudio.Hardware.Playback.PlaybackManager>
            {
                CopyFixedSizeEnabled = true
            });
            EnvelopePlaybackManagerSetting = new Setting<SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager>("EnvelopePlaybackManager").Init(new SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager());
            EnvelopeTrackingModelSetting = new Setting<EnvelopeTrackingModel>("EnvelopeTrackingModel").Init(new EnvelopeTrackingModel());
            CaptureManagerSetting = CreateModelSetting((MultiBandPATestApplication app) => app.CaptureManager).Init(new SignalStudio.Hardware.Capture.CaptureManager());
            MeasurementModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.MeasurementModel).Init(new MeasurementModel());
            EtpsModelSetting = new Setting<EtpsModel>("EtpsModel").Init(new EtpsModel());

            m_numberMultiBand = 2;
        }

        /// <summary>
        /// Used by MEF; each manager is imported with NonShared policy, so this application
        /// receives its own instances rather than ones shared with other importers.
        /// </summary>
        [ImportingConstructor]
        public MultiBandPATestApplication([Import(RequiredCreationPolicy = CreationPolicy.NonShared)] SignalStudio.Hardware.Playback.PlaybackManager playbackManager, [Import(RequiredCreationPolicy = CreationPolicy.NonShared)] SignalStudio.Hardware.Capture.CaptureManager captureManager, [Import(RequiredCreationPolicy = CreationPolicy.NonShared)] SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager envelopePlaybackManager)
        {
            StopwatchEnabledSettings = new BoolSetting("StopwatchEnabled").Init(false).Visible(false);
            WaveformModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.WaveformModels).Init(new ModelCollection<WaveformModel>
            {
                CopyFixedSizeEnabled = true
            });
            CrestFactorReductionModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.CrestFactorReductionModels).Init(new ModelCollection<CrestFactorReductionModel>
            {
                CopyFixedSizeEnabled = true
            });
            PAModelSetting = new Setting<PAModel>("PAModel").Init(new PAModel());
            DigitalPredistortionModelSetting = new Setting<DigitalPredistortionModel>("DigitalPredistortionModel").Init(new DigitalPredistortionModel());
            PlaybackManagersSetting = CreateModelSetting((MultiBandPATestApplication app) => app.PlaybackManagers).Init(new ModelCollection<SignalStudio.Hardware.Playback.PlaybackManager>
            {
                CopyFixedSizeEnabled = true
            });
            EnvelopePlaybackManagerSetting = new Setting<SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager>("EnvelopePlaybackManager").Init(new SignalStudio.Hardware.EnvelopePlayback.EnvelopePlaybackManager());
            EnvelopeTrackingModelSetting = new Setting<EnvelopeTrackingModel>("EnvelopeTrackingModel").Init(new EnvelopeTrackingModel());
            CaptureManagerSetting = CreateModelSetting((MultiBandPATestApplication app) => app.CaptureManager).Init(new SignalStudio.Hardware.Capture.CaptureManager());
            MeasurementModelsSetting = CreateModelSetting((MultiBandPATestApplication app) => app.MeasurementModel).Init(new MeasurementModel());
            EtpsModelSetting = new Setting<EtpsModel>("EtpsModel").Init(new EtpsModel());

            m_numberMultiBand = 2;
            // Gives every band-indexed collection one entry per band, e.g. two waveforms, two CFR
            // models, two ACP models, two DPD extraction models and two PA sub-settings; later
            // code that reads [0] and [1] relies on this.
            WaveformModels.Resize(m_numberMultiBand);
            CrestFactorReductionModels.Resize(m_numberMultiBand);
            MeasurementModel.AcpMeasurementModels.Resize(m_numberMultiBand);
            DigitalPredistortionModel.DpdExtractionModels.Resize(m_numberMultiBand);
            PAModel.PASubSettingModels.Resize(m_numberMultiBand);

            importedPlaybackManager = playbackManager;
            // Keeps only playback items named "RFSignalGenerator". The loop runs backwards so that
            // RemoveAt does not shift items that have not been checked yet.
            for (int i = importedPlaybackManager.Items.Count - 1; i >= 0; i--)
            {
                if (importedPlaybackManager.Items[i].Name != "RFSignalGenerator")
                    importedPlaybackManager.Items.RemoveAt(i);
            }

            importedCaptureManager = captureManager;
            // Keeps only capture items whose IsScpi is true, again iterating backwards so removals
            // do not skip entries.
            for (int i = importedCaptureManager.Items.Count - 1; i >= 0; i--)
            {
                if (!importedCaptureManager.Items[i].IsScpi)
                    importedCaptureManager.Items.RemoveAt(i);
            }

            // Creates one playback manager per band, and each one is copied from the same filtered
            // import, so both bands offer the same generator list.
            PlaybackManagers.Resize(m_numberMultiBand);
            foreach (var pm in PlaybackManagers)
            {
                if (importedPlaybackManager != null)
                {
                    pm.CopyFrom(importedPlaybackManager);
                    pm.Items.CopyExistItemsEnabled = true;
                }
            }

            // The single capture manager is copied from the filtered import; after copying,
            // CopyExistItemsEnabled is switched on for its item list.
            if (importedCaptureManager != null)
            {
                CaptureManager.CopyFrom(importedCaptureManager);
                CaptureManager.Items.CopyExistItemsEnabled = true;
            }

            // The envelope playback manager is copied from its import without any filtering loop.
            EnvelopePlaybackManager.CopyFrom(envelopePlaybackManager);
            EnvelopePlaybackManager.Items.CopyExistItemsEnabled = true;


            // Removes the first envelope item whose display name contains "M320XA"; ToUpper makes
            // the match case-insensitive. The break is needed because removing from the collection
            // while the foreach is still enumerating it would make the enumerator fail on its next
            // step.
            foreach (var model in EnvelopePlaybackManager.Items)
            {
                if (model.DisplayName.ToUpper().Contains("M320XA"))
                {
                    EnvelopePlaybackManager.Items.Remove(model);
                    break;
                }
            }

        }

        /// <summary>
        /// Restores defaults: tags every generator with its band, resizes the per-band collections,
        /// sets two default carrier frequencies and clears engine results before the base reset
        /// runs.
        /// </summary>
        public override void Reset()
        {
            // Each generator in band j gets ChannelIndex j and NumberOfChannels equal to the band
            // count; with two bands, band 0 gets index 0 of 2 and band 1 gets index 1 of 2. The
            // download button is hidden for all of them.
            for (int j = 0; j < PlaybackManagers.Count; j++)
            {
                foreach (var rfSignalGen in PlaybackManagers[j].Items)
                {
                    rfSignalGen.NumberOfChannels = PlaybackManagers.Count;
                    rfSignalGen.ChannelIndex = j;
                    rfSignalGen.DownloadButtonVisible = false;
                }
            }

            // Resizing again restores two entries per collection in case a recall or edit changed
            // their counts.
            this.WaveformModels.Resize(m_numberMultiBand);
            this.CrestFactorReductionModels.Resize(m_numberMultiBand);
            this.MeasurementModel.AcpMeasurementModels.Resize(m_numberMultiBand);
            this.DigitalPredistortionModel.DpdExtractionModels.Resize(m_numberMultiBand);
            this.PAModel.PASubSettingModels.Resize(m_numberMultiBand);
            // Default carrier frequencies of 2.5e9 and 2.1e9 for bands 0 and 1, applied through
            // FrequencySetting.Init; skipped when fewer than two playback managers exist.
            if (PlaybackManagers.Count >= 2)
            {
                PlaybackManagers[0].CurrentModel.GetSubModel<SignalGeneratorModel>().FrequencySetting.Init(2.5e9);
                PlaybackManagers[1].CurrentModel.GetSubModel<SignalGeneratorModel>().FrequencySetting.Init(2.1e9);
            }


            // Drops results left from a previous Run, since Engine keeps the last BasicEngine
            // created.
            if (Engine != null)
            {
                Engine.ClearResults();
            }

            base.Reset();
        }


        /// <summary>
        /// After the base activation, looks up the per-user local settings service, creating and
        /// registering it if absent, then points it at a fixed file and reloads it.
        /// </summary>
        public override void ActivateSettings(Interceptor interceptor, IModel owner = null)
        {
            base.ActivateSettings(interceptor, owner);

            // The same object is registered under both MultiBandPATestLocalSettings and
            // LocalSettings, so lookups by either type find this instance.
            var localSettings = this.Get<MultiBandPATestLocalSettings>();
            if (localSettings == null)
            {
                localSettings = new MultiBandPATestLocalSettings();
                this.AddService(typeof(MultiBandPATestLocalSettings), localSettings);
                this.AddService(typeof(LocalSettings), localSettings);
            }

            // The file lives under the current user's local application data folder, so each
            // Windows user keeps separate settings.
            localSettings.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Keysight\Signal Studio\N7614B\MultiBandPATestUserSettings.txt");

            // Recall runs on every activation, after FileName is set, so the values from that file
            // are read back in.
            localSettings.Recall();
        }

        bool internalDebugEnabled;

        /// <summary>
        /// Gets or sets whether the internal debugging and testing is enabled
        /// </summary>
        [JsonIgnore]
        public bool InternalDebugEnabled
        {
            // Excluded from JSON so it is never saved or recalled; when true, PreModelsCoupling
            // skips its reconciliation of file waveforms with MATLAB-script algorithms.
            get { return internalDebugEnabled; }
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value twice
                // notifies once.
                if (value != internalDebugEnabled)
                {
                    internalDebugEnabled = value;
                    OnPropertyChanged("InternalDebugEnabled");
                }
            }
        }

        #region Coupling

        /// <summary>
        /// Runs before the sub-models couple, so the corrections it makes to waveform types,
        /// bandwidths, filters and algorithm choices are already in place when each sub-model
        /// couples itself.
        /// </summary>
        private void PreModelsCoupling(Setting currentSetting)
        {
            // The Predistorted envelope source is offered only while DPD is enabled; Original and
            // UserDefined are always valid.
            if (DigitalPredistortionModel.Enabled)
                EnvelopeTrackingModel.EnvelopeSourceSetting.ValidValues(EnvelopeSource.Original, EnvelopeSource.Predistorted, EnvelopeSource.UserDefined);
            else
                EnvelopeTrackingModel.EnvelopeSourceSetting.ValidValues(EnvelopeSource.Original, EnvelopeSource.UserDefined);

            // Every CFR filter is forced on and locked, so the user cannot disable it.
            foreach (var cfrModel in CrestFactorReductionModels)
            {
                cfrModel.FilterModel.Enabled = true;
                cfrModel.FilterModel.EnabledSetting.ReadOnly = true;
            }

            // Bandwidth may not exceed sample rate; e.g. a 250e6 bandwidth with a 200e6 sample
            // rate becomes 200e6, and that band's filters and mask are rebuilt to match.
            for (int i = 0; i < WaveformModels.Count; i++)
            {
                if (WaveformModels[i].Bandwidth > WaveformModels[i].SampleRate)
                {
                    WaveformModels[i].Bandwidth = WaveformModels[i].SampleRate;
                    CoupleWithBandwidth(i);
                }
            }
            // A direct edit of a band's bandwidth or file name also rebuilds that band's filters;
            // SelfIndex gives the position of the owning waveform in its collection.
            if (WaveformModels.Any(x => x.BandwidthSetting == currentSetting) || WaveformModels.Any(x => x.FileNameSetting == currentSetting))
                CoupleWithBandwidth(currentSetting.Owner.SelfIndex());

            // Reads bands 0 and 1 directly, so at least two waveform models must exist.
            if (WaveformModels[0].WaveformType == WaveformType.File
                || WaveformModels[0].WaveformType == WaveformType.MatlabFile
                || WaveformModels[1].WaveformType == WaveformType.File
                || WaveformModels[1].WaveformType == WaveformType.MatlabFile)
            {
                // When either band plays a file and a user-defined MATLAB script algorithm is
                // chosen, the two choices are reconciled, except in internal debug mode.
                if (InternalDebugEnabled == false)
                {
                    if (DigitalPredistortionModel.DualbandDpdAlgorithmType == DualbandDpdAlgorithmType.UserDefinedMatlabScript
                        || EnvelopeTrackingModel.ETAlgorithmType == ETAlgorithmType.UserDefinedMatlabScript)
                    {
                        // If the user just picked the script algorithm, both waveforms switch to
                        // MatlabScript and their file names are cleared.
                        if (currentSetting == DigitalPredistortionModel.DualbandDpdAlgorithmTypeSetting || currentSetting == EnvelopeTrackingModel.ETAlgorithmTypeSetting)
                        {
                            WaveformModels[0].WaveformType = WaveformType.MatlabScript;
                            WaveformModels[1].WaveformType = WaveformType.MatlabScript;
                            WaveformModels[0].FileName = "";
                            WaveformModels[1].FileName = "";
                        }
                        else
                        {
                            // Otherwise the file or waveform-type edit wins and both the DPD and
                            // ET algorithms go back to Internal.
                            DigitalPredistortionModel.DualbandDpdAlgorithmType = DualbandDpdAlgorithmType.Internal;
                            EnvelopeTrackingModel.ETAlgorithmType = ETAlgorithmType.Internal;
                        }
                    }
                }


            }
            {
                {
                    {
                        {
                            // Runs for every change; the file lookup below only acts when the
                            // changed setting is a waveform's file name or waveform type.
                            if (WaveformModels.Any(x => x.FileNameSetting == currentSetting) || WaveformModels.Any(x => x.WaveformTypeSetting == currentSetting))
                            {
                                // Finds the band of the changed setting by the identity of its
                                // owning WaveformModel.
                                int i = WaveformModels.IndexOf(currentSetting.Owner as WaveformModel);

                                if (WaveformModels[i].WaveformType == WaveformType.File)
                                {
                                    WaveformModels[i].Couple(currentSetting);
                                    // The waveform couples first, then the file must exist on disk
                                    // before its preset is looked up.
                                    if (System.IO.File.Exists(WaveformModels[i].FileName))
                                    {
                                        string fileName = System.IO.Path.GetFileName(WaveformModels[i].FileName);
                                        PreLoadedFileConfiguration preLoaded = new PreLoadedFileConfiguration();
                                        // Presets are keyed by file name only, without the folder,
                                        // so identically named files in different folders get the
                                        // same bandwidth. On a match the bandwidth is applied,
                                        // filters rebuilt, and ACP noise bandwidth, integration
                                        // bandwidth and offset all set to that bandwidth.
                                        if (WaveformModel.PreLoadedFileDataBase.TryGetValue(fileName, out preLoaded))
                                        {
                                            WaveformModels[i].Bandwidth = preLoaded.BandWidth;
                                            CoupleWithBandwidth(i);
                                            MeasurementModel.AcpMeasurementModels[i].MeasureNoiseBandwidth = preLoaded.BandWidth;
                                            MeasurementModel.AcpMeasurementModels[i].IntegBW = preLoaded.BandWidth;
                                            MeasurementModel.AcpMeasurementModels[i].FreqOffset = preLoaded.BandWidth;
                                        }
                                    }

                                }
                            }
                            // Generator sample clocks and the analyzer sample rate are locked
                            // because PostModelsCoupling derives them from the DPD sample rate.
                            PlaybackManagers.ToList().ForEach(x => x.CurrentModel.GetSubModel<SignalGeneratorModel>().SampleClockSetting.ReadOnly = true);
                            if (CaptureManager.CurrentModel != null)
                            {
                                CaptureManager.CurrentModel.GetSubModel<SignalAnalyzerModel>().SampleRateSetting.ReadOnly(true);
                            }
                            // On any waveform file, type, sample-rate or bandwidth change, each
                            // band's ACP integration bandwidth, noise bandwidth and offset follow
                            // that band's current bandwidth.
                            if (WaveformModels.Any(x => x.FileNameSetting == currentSetting)
                                || WaveformModels.Any(x => x.WaveformTypeSetting == currentSetting)
                                || WaveformModels.Any(x => x.SampleRateSetting == currentSetting)
                                || WaveformModels.Any(x => x.BandwidthSetting == currentSetting))
                            {
                                for (int i = 0; i < WaveformModels.Count; i++)
                                {
                                    MeasurementModel.AcpMeasurementModels[i].IntegBW = WaveformModels[i].Bandwidth;
                                    MeasurementModel.AcpMeasurementModels[i].MeasureNoiseBandwidth = WaveformModels[i].Bandwidth;
                                    MeasurementModel.AcpMeasurementModels[i].FreqOffset = WaveformModels[i].Bandwidth;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets and locks the trigger and clocking of every band's generator so that all bands play
        /// from the same shared sample clock.
        /// </summary>
        private void CoupleSignalGenerators()
        {
            for (int i = 0; i < PlaybackManagers.Count; i++)
            {
                SignalGeneratorModel sgm = PlaybackManagers[i].CurrentModel.GetSubModel<SignalGeneratorModel>();
                // Each generator runs at the DPD sample rate, which PostModelsCoupling has already
                // raised to at least the widest bandwidth.
                sgm.SampleClock = DigitalPredistortionModel.SampleRate;
                sgm.MarkerRoutingPulse = MarkerRouting.CLK;
                sgm.MarkerRoutingPulseSetting.ReadOnly = true;
                sgm.MarkerRoutingAlcHold = MarkerRouting.CPLD;
                sgm.MarkerRoutingAlcHoldSetting.ReadOnly = true;
                sgm.TriggerType = TriggerType.EdgeTrigger;
                sgm.TriggerTypeSetting.ReadOnly = true;
                // Band 0 takes its trigger from External1 and hides the external trigger controls.
                if (i == 0)  // synchronize to the trigger of SA
                {
                    sgm.TriggerSource = TriggerSource.External1;
                    sgm.TriggerSourceSetting.ReadOnly = true;
                    sgm.ExternalSourceSetting.Visible = false;
                    sgm.ExternalPolaritySetting.Visible = false;
                    sgm.ExternalDelayEnabledSetting.Visible = false;
                    sgm.ExternalDelayTimeSetting.Visible = false;
                }
                else
                {
                    // All other bands trigger from the rear trigger connector with normal
                    // polarity, all locked.
                    sgm.TriggerSource = TriggerSource.External;
                    sgm.TriggerSourceSetting.ReadOnly = true;
                    sgm.ExternalSource = ExternalSource.Trigger_Connector;
                    sgm.ExternalSourceSetting.ReadOnly = true;
                    sgm.ExternalPolarity = Polarity.Normal;
                    sgm.ExternalPolaritySetting.ReadOnly = true;
                }
                // Every generator plays one time per trigger, and the single-trigger,
                // segment-advance and gated controls are hidden.
                sgm.Continuous = Continuous.One;
                sgm.ContinuousSetting.ReadOnly = true;
                sgm.SingleTriggerSetting.Visible = false;
                sgm.SegmentAdvanceSetting.Visible = false;
                sgm.GatedSetting.Visible = false;
            }


        }

        /// <summary>
        /// Coupling entry point, called with the setting that changed. The order matters:
        /// corrections made first by PreModelsCoupling, then each sub-model, then the derived
        /// values in PostModelsCoupling.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            // Waveform bandwidths, types and algorithm choices are corrected before the sub-models
            // couple to them.
            PreModelsCoupling(currentSetting);

            // Passes the stopwatch flag on to the log at every coupling pass.
            this.Log.StopwatchEnabled = StopwatchEnabled;
            foreach (var waveformModel in WaveformModels)
            {
                waveformModel.Couple(currentSetting);
            }
            foreach (var cfrModel in CrestFactorReductionModels)
            {
                cfrModel.Couple(currentSetting);
            }
            DigitalPredistortionModel.Couple(currentSetting);
            PAModel.Couple(currentSetting);
            PlaybackManagers.Couple(currentSetting);
            CaptureManager.Couple(currentSetting);
            MeasurementModel.Couple(currentSetting);
            EnvelopeTrackingModel.Couple(currentSetting);
            EnvelopePlaybackManager.Couple(currentSetting);
            // The envelope generator's trigger delay stays visible and its trigger source is fixed
            // to Trigger1 whenever an envelope instrument is selected.
            if (EnvelopePlaybackManager.CurrentModel != null)
            {
                EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelaySetting.Visible = true;
                EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSourceSetting.ReadOnly = true;
                EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource = AwgTriggerSource.Trigger1;
            }
            // Every ETPS setting is read-only while the envelope source is UserDefined and
            // editable otherwise.
            foreach (var item in EtpsModel.SortedSettings())
            {
                item.ReadOnly(EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined);
            }

            // Runs last, because it reads sample rates and bandwidths that the sub-models may just
            // have changed.
            PostModelsCoupling(currentSetting);
        }

        /// <summary>
        /// Computes values that span several models: sample rates, resampling ratios, filter
        /// limits, capture length, band powers and whether a new Apply is needed.
        /// </summary>
        private void PostModelsCoupling(Setting currentSetting)
        {
            string message = string.Empty;
            // The duration mismatch warning is checked only when every waveform has a file name.
            if (WaveformModels.Any(x => string.IsNullOrEmpty(x.FileName)) == false)
            {
                message = CheckTimeIntervals();
                if (!string.IsNullOrEmpty(message))
                    this.Log.Warning(message);
            }

            // Signal Generators
            this.CoupleSignalGenerators();

            // Signal Analyzers
            CoupleSignalAnalyzer();

            // Envelope Signal Generator
            CoupleEnvelopeSignalGenerator();

            // The DPD sample rate is raised to the widest band; e.g. bandwidths 100e6 and 60e6
            // with a DPD rate of 80e6 give 100e6. It is never lowered here.
            if (DigitalPredistortionModel.SampleRate < WaveformModels.Max(x => x.Bandwidth))
                DigitalPredistortionModel.SampleRate = WaveformModels.Max(x => x.Bandwidth);

            // Each band's resampling ratio is DPD rate over its own rate, e.g. 400e6 / 200e6 = 2;
            // the length check then stores the resampled length and may warn.
            foreach (var waveformModel in WaveformModels)
            {
                waveformModel.ResamplingRatio = DigitalPredistortionModel.SampleRate / waveformModel.SampleRate;
                message = string.Empty;
                message = CheckResampledWaveformLength(waveformModel);
                if (!string.IsNullOrEmpty(message))
                    this.Log.Warning(message);
            }


            // halfFs is the resampled Nyquist frequency: with a 200e6 sample rate and ratio 2,
            // halfFs = 200e6. Both filters and the frequency mask of each band are limited to it.
            for (int i = 0; i < WaveformModels.Count; i++)
            {
                double halfFs = WaveformModels[i].SampleRate * WaveformModels[i].ResamplingRatio / 2;
                CoupleFilterSpec(CrestFactorReductionModels[i].FilterModel, halfFs);
                CoupleFilterSpec(WaveformModels[i].FilterModel, halfFs);
                CoupleFrequencyFilterSpec(CrestFactorReductionModels[i].FrequencyMaskFilter, halfFs);
            }
            // Only after a completed Run (Run sets Exited) do changes mark the results as needing
            // a new Apply.
            if (ApplicationState == ApplicationState.Exited)
            {
                // Any waveform change or direct PA model change always requires Apply.
                if (currentSetting.Owner is WaveformModel || currentSetting.Owner == PAModel)
                    ApplyNeeded = true;
                else if (currentSetting.Owner is CrestFactorReductionModel)
                {
                    // A CFR change counts if it toggles a CFR Enabled setting or if any CFR model
                    // is enabled.
                    if (CrestFactorReductionModels.Any(x => x.EnabledSetting == currentSetting))
                        ApplyNeeded = true;
                    else if (CrestFactorReductionModels.Any(x => x.Enabled == true))
                        ApplyNeeded = true;
                }
                else if (currentSetting.Owner == DigitalPredistortionModel)
                {
                    if (currentSetting == DigitalPredistortionModel.EnabledSetting)
                        ApplyNeeded = true;
                    else if (DigitalPredistortionModel.Enabled == true)
                        ApplyNeeded = true;
                }
                else if (currentSetting.Owner is SignalGeneratorModel)
                {
                    // A generator change counts only when DPD is enabled and the changed setting
                    // is one of the generator amplitudes.
                    if (DigitalPredistortionModel.Enabled == true)
                    {
                        if (PlaybackManagers.Any(x => x.CurrentModel.GetSubModel<SignalGeneratorModel>().AmplitudeSetting == currentSetting))
                            ApplyNeeded = true;
                    }
                }
                else if (currentSetting.Owner == CaptureManager)
                {
                    // A capture change counts only for the analyzer's capture length while the
                    // analyzer is connected.
                    if (CaptureManager.CurrentModel.IsConnected)
                    {
                        if (currentSetting == CaptureManager.CurrentModel.GetSubModel<SignalAnalyzerModel>().CaptureLengthSetting)
                            ApplyNeeded = true;
                    }
                }
            }

            // With both files set, the capture length is capped at the longest resampled waveform,
            // e.g. lengths 1500 and 1200 with a capture length of 2000 give 1500.
            if (!string.IsNullOrEmpty(WaveformModels[0].FileName) && !string.IsNullOrEmpty(WaveformModels[1].FileName))
            {
                long max = WaveformModels.Max(x => x.ResampledWaveformLength);
                if (CaptureManager.CurrentModel.CaptureLength > max)
                    CaptureManager.CurrentModel.CaptureLength = (int)max;
            }

            // Band powers are rebalanced when a setting inside the PA model or a generator
            // amplitude changed; these are the same two cases that CouplePower tests.
            if (currentSetting.Ancestor<PAModel>() == this.PAModel || PlaybackManagers.Any(x => x.CurrentModel.GetSubModel<SignalGeneratorModel>().AmplitudeSetting == currentSetting))
                CouplePower(currentSetting);

            // Changing an instrument address marks that instrument disconnected, so Connect has to
            // open it again.
            InstrumentModel model = currentSetting.Owner as InstrumentModel;
            if (model != null && currentSetting == model.AddressSetting)
            {
                model.IsConnected = false;
            }

        }

        /// <summary>
        /// Keeps the two PA input powers, the PA model and the generator amplitudes consistent,
        /// within a total input limit and a per-band ceiling. All powers are in dB units.
        /// </summary>
        private void CouplePower(Setting currentSetting)
        {
            // Both start at 0, but the caller only calls this when one of the two branches below
            // applies.
            double pa1_input_pow = 0, pa2_input_pow = 0;

            // PA edits: in SgPower mode the input powers are used directly; otherwise input is
            // output minus gain, e.g. 30 dBm out with 25 dB gain gives 5 dBm in.
            if (currentSetting.Ancestor<PAModel>() == this.PAModel)
            {
                if (this.PAModel.PowerMode == PowerModeEnum.SgPower)
                {
                    pa1_input_pow = this.PAModel.PASubSettingModels[0].InputPower;
                    pa2_input_pow = this.PAModel.PASubSettingModels[1].InputPower;
                }
                else
                {
                    pa1_input_pow = this.PAModel.PASubSettingModels[0].OutputPower - this.PAModel.PASubSettingModels[0].PAGain;
                    pa2_input_pow = this.PAModel.PASubSettingModels[1].OutputPower - this.PAModel.PASubSettingModels[1].PAGain;
                }
            }
            else if (PlaybackManagers.Any(x => x.CurrentModel.GetSubModel<SignalGeneratorModel>().AmplitudeSetting == currentSetting))
            {
                // Generator edits: PA input is generator amplitude minus input loss, e.g. 12 dBm
                // with 2 dB loss gives 10 dBm.
                pa1_input_pow = PlaybackManagers[0].CurrentModel.GetSubModel<SignalGeneratorModel>().Amplitude - this.PAModel.PASubSettingModels[0].LossIn;
                pa2_input_pow = PlaybackManagers[1].CurrentModel.GetSubModel<SignalGeneratorModel>().Amplitude - this.PAModel.PASubSettingModels[1].LossIn;
            }

            // Sums the two bands in linear power: 10 dBm and 10 dBm give 10·log10(10 + 10) ≈ 13.01
            // dBm.
            double total_pow_dbm = 10.0 * Math.Log10(Math.Pow(10.0, pa1_input_pow / 10.0) + Math.Pow(10.0, pa2_input_pow / 10.0));

            // Above the limit, both bands drop by the same excess; with a 12 dBm limit, 13.01 dBm
            // gives an excess of 1.01 dB and 10 dBm becomes 8.99 dBm in each band.
            if (total_pow_dbm > this.PAModel.PAInputPowerLimit)
            {
                double extra_pow = total_pow_dbm - this.PAModel.PAInputPowerLimit;

                pa1_input_pow -= extra_pow;
                pa2_input_pow -= extra_pow;
                this.Log.Warning("The total power of two bands should not exceed the PA Input Power Limit. If exceeds, the power of both bands will be decreased by the extra power amount.");
            }

            // Per-band ceiling of 30 dBm at the generator output.
            double SU_Rated_Power_dbm = 30;

            // Capping PA input at 30 minus the input loss keeps the generator amplitude written
            // below at most 30 dBm; e.g. a 2 dB loss caps input at 28 dBm.
            if (pa1_input_pow > SU_Rated_Power_dbm - this.PAModel.PASubSettingModels[0].LossIn)
                pa1_input_pow = SU_Rated_Power_dbm - this.PAModel.PASubSettingModels[0].LossIn;
            if (pa2_input_pow > SU_Rated_Power_dbm - this.PAModel.PASubSettingModels[1].LossIn)
                pa2_input_pow = SU_Rated_Power_dbm - this.PAModel.PASubSettingModels[1].LossIn;

            // The adjusted values go back to whichever quantity the current power mode edits, so
            // the PA model matches the limited powers.
            if (this.PAModel.PowerMode == PowerModeEnum.SgPower)
            {
                this.PAModel.PASubSettingModels[0].InputPower = pa1_input_pow;
                this.PAModel.PASubSettingModels[1].InputPower = pa2_input_pow;
            }
            else
            {
                this.PAModel.PASubSettingModels[0].OutputPower = pa1_input_pow + this.PAModel.PASubSettingModels[0].PAGain;
                this.PAModel.PASubSettingModels[1].OutputPower = pa2_input_pow + this.PAModel.PASubSettingModels[1].PAGain;
            }

            // Generator amplitudes are recomputed from the limited PA input plus input loss, so
            // bands 0 and 1 must both have playback managers.
            PlaybackManagers[0].CurrentModel.GetSubModel<SignalGeneratorModel>().Amplitude = pa1_input_pow + this.PAModel.PASubSettingModels[0].LossIn;
            PlaybackManagers[1].CurrentModel.GetSubModel<SignalGeneratorModel>().Amplitude = pa2_input_pow + this.PAModel.PASubSettingModels[1].LossIn;
        }

        /// <summary>
        /// Hides the analyzer frequency control and sets its sample rate to the DPD sample rate so
        /// that capture and playback use the same rate.
        /// </summary>
        private void CoupleSignalAnalyzer()
        {
            if (CaptureManager.CurrentModel != null)
            {
                CaptureManager.CurrentModel.GetSubModel<SignalAnalyzerModel>().FrequencySetting.Visible = false;
                // Sets the rate on every pass, which is why PreModelsCoupling makes this setting
                // read-only.
                CaptureManager.CurrentModel.SampleRate = DigitalPredistortionModel.SampleRate;
            }
        }

        /// <summary>
        /// Sets the envelope generator's sample rate from band 0 only, and only when the envelope
        /// source is not UserDefined.
        /// </summary>
        private void CoupleEnvelopeSignalGenerator()
        {
            double baseBandSampleRate = WaveformModels[0].SampleRate;
            if (EnvelopePlaybackManager.CurrentModel != null)
            {
                var envelopeSGM = EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel;
                if (EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
                {
                    // Rate is band 0 sample rate × resampling ratio × ET oversampling, e.g. 200e6
                    // × 2 × 4 = 1.6e9.
                    envelopeSGM.SampleRate = baseBandSampleRate * WaveformModels[0].ResamplingRatio * EnvelopeTrackingModel.OversamplingRatio;
                }
            }
        }

        /// <summary>
        /// Stores the floored resampled length in the model and returns a warning text when
        /// resampling does not yield a whole number of samples.
        /// </summary>
        private string CheckResampledWaveformLength(WaveformModel wm)
        {
            string message = string.Empty;
            // E.g. 1000 samples × 1.5 = 1500 exact; 1000 × 1.2345 = 1234.5, stored as 1234 with a
            // warning.
            double resampledWaveformLength_float = wm.WaveformLength * wm.ResamplingRatio;
            int resampledWaveformLength_int = (int)Math.Floor(resampledWaveformLength_float);


            // The 1e-8 tolerance keeps floating-point noise in an otherwise whole product from
            // raising the warning.
            if (Math.Abs(resampledWaveformLength_float - resampledWaveformLength_int) > 1e-8)
            {
                message = "The original waveform length is not divisable by the Resampling Ratio, which means the waveform will be truncated in time domain after resampling. ";
            }
            // Set even when the warning is returned, so the capture-length cap in
            // PostModelsCoupling always has a value.
            wm.ResampledWaveformLength = resampledWaveformLength_int;
            return message;
        }

        /// <summary>
        /// Compares the time intervals of bands 0 and 1 and returns a warning text, or an empty
        /// string when they are equal.
        /// </summary>
        private string CheckTimeIntervals()
        {
            string message = string.Empty;

            double t1 = WaveformModels[0].TimeInterval;
            double t2 = WaveformModels[1].TimeInterval;

            // Exact floating-point comparison: any difference at all produces the message.
            if (t1 != t2)
                message = "The time duration of one waveform should be equal to that of another waveform, otherwise dual-band DPD pre-distortion can't be performed. ";

            return message;
        }

        /// <summary>
        /// Rebuilds band i's filters and frequency mask from its bandwidth; e.g. 100e6 gives pass
        /// 50e6 and stop 62.5e6 (1.25 × half bandwidth).
        /// </summary>
        private void CoupleWithBandwidth(int i)
        {
            CrestFactorReductionModels[i].FilterModel.PassFrequency = WaveformModels[i].Bandwidth / 2;
            // The same pass and stop frequencies are applied to both the CFR filter and the
            // waveform filter.
            CrestFactorReductionModels[i].FilterModel.StopFrequency = WaveformModels[i].Bandwidth / 2 * 1.25;

            WaveformModels[i].FilterModel.PassFrequency = WaveformModels[i].Bandwidth / 2;
            WaveformModels[i].FilterModel.StopFrequency = WaveformModels[i].Bandwidth / 2 * 1.25;

            // The mask always has four points in MHz: −100 at ±62.5 and 0 at ±50 for a 100e6
            // bandwidth, giving a flat passband with 1.25× skirts.
            var freqPointset = CrestFactorReductionModels[i].FrequencyMaskFilter.Items;
            freqPointset.Resize(4);
            freqPointset[0].Amplitude = -100;
            freqPointset[0].Frequency = -WaveformModels[i].Bandwidth / 2 * 1.25 / 1e6;
            freqPointset[1].Amplitude = 0;
            freqPointset[1].Frequency = -WaveformModels[i].Bandwidth / 2 / 1e6;
            freqPointset[2].Amplitude = 0;
            freqPointset[2].Frequency = WaveformModels[i].Bandwidth / 2 / 1e6;
            freqPointset[3].Amplitude = -100;
            freqPointset[3].Frequency = WaveformModels[i].Bandwidth / 2 * 1.25 / 1e6;
        }
        #region Filter

        /// <summary>
        /// Keeps a filter designable within halfFs: stop frequency below Nyquist and a transition
        /// band of at least 0.15 % of halfFs. Warnings are logged only when the filter is actually
        /// in use.
        /// </summary>
        private void CoupleFilterSpec(FilterModel filter, double halfFs)
        {
            // A CFR filter counts as used only when the filter and its CFR model are both enabled
            // and the CFR algorithm is Filter; any other filter counts as used when it is enabled.
            bool applyNeeded = filter.Enabled;

            var cfrFilter = filter.Owner as CrestFactorReductionModel;

            if (cfrFilter != null)
            {
                applyNeeded = (filter.Enabled && cfrFilter.Enabled && cfrFilter.CfrAlgorithm == CfrAlgorithmEnum.Filter);
            }

            // E.g. halfFs 100e6 and stop 100e6 sets stop to 99,999,999, one unit below Nyquist.
            if (filter.StopFrequency >= halfFs)
            {
                filter.StopFrequency = halfFs - 1;
                if (applyNeeded)
                    Log.WriteLine(TraceLevel.Warning, "The stop frequency of filter should be smaller than half of the sampling frequency! It's clipped!");
            }

            // Despite its name, passBandWidth is the transition width, stop minus pass.
            var passBandWidth = filter.StopFrequency - filter.PassFrequency;
            var ratio = passBandWidth / halfFs;
            if (ratio < 0.0015)
            {

                // With halfFs 100e6 the minimum width is 150e3, so a stop of 62.5e6 forces pass to
                // at most 62.35e6.
                filter.PassFrequency = filter.StopFrequency - halfFs * 0.0015;
                if (applyNeeded)
                    Log.WriteLine(TraceLevel.Warning, "Current setting makes the transition band of filter too narrow to be fulfilled by the filter designer. The pass frequency is reduced.");
            }

        }

        /// <summary>
        /// Clamps every frequency mask point to ±halfFs, leaving the amplitudes as they are.
        /// </summary>
        private void CoupleFrequencyFilterSpec(FrequencyPointTableModel filter, double halfFs)
        {
            // Converts Hz to MHz, because CoupleWithBandwidth stores the mask frequencies in MHz;
            // e.g. 200e6 becomes ±200.
            halfFs /= 1e6;

            foreach (var item in filter.Items)
            {
                if (item.Frequency > halfFs)
                    item.Frequency = halfFs;
                else if (item.Frequency < -halfFs)
                    item.Frequency = -halfFs;
            }
        }
        #endregion

        #endregion

        #region Align

        /// <summary>
        /// Runs the auto-alignment: turns DPD off, turns internal shaping on, clears results and
        /// runs the engine on a locked connection.
        /// </summary>
        public void Align()
        {
            Log.WriteLine(TraceLevel.Verbose, "Start alignment...");

            // The model changes are queued to the UI thread so bound controls are updated on the
            // thread that owns them.
            if (DigitalPredistortionModel.Enabled)
            {
                Execute.OnUIThreadAsync(() =>
                    {
                        DigitalPredistortionModel.Enabled = false;
                    });
            }
            if (EnvelopeTrackingModel.ApplyInternalShaping == false)
            {
                Execute.OnUIThreadAsync(() =>
                    {
                        EnvelopeTrackingModel.ApplyInternalShaping = true;
                    });
            }

            // Clears measurement results before the engine runs.
            ClearMeasureResult();

            // Connect, Build and the engine run happen inside LockedInvoke, called with true.
            LockedInvoke(() =>
            {
                Connect();

                using (EngineBase engine = this.CreateAutoAlignment())
                {
                    using (Connection connection = new Connection())
                    {
                        // Every band's generator, the analyzer and the envelope generator are
                        // built into one Connection before the engine runs.
                        PlaybackManagers.ToList().ForEach(x => x.CurrentModel.Build(connection));
                        CaptureManager.CurrentModel.Build(connection);
                        EnvelopePlaybackManager.CurrentModel.Build(connection);

                        // A mismatch between the two waveform durations throws here, before the
                        // engine is initialized.
                        CheckError();
                        engine.Initialize();
                        engine.Run(connection);
                    }
                }

            }, true);

            Log.WriteLine(TraceLevel.Verbose, "Alignment complete!");


        }

        public void ClearMeasureResult(bool includeEvmvsPower = true)
        {
        }

        /// <summary>
        /// Returns a new ACP-based alignment engine for the application; Align disposes it after
        /// use.
        /// </summary>
        private EngineBase CreateAutoAlignment()
        {
            if (EnvelopeTrackingModel.AlignmentCriteria == AlignmentCriteria.ACP)
                return new AutoAlignmentAcp(this);
            else
                return new AutoAlignmentAcp(this);
        }

        #endregion

        /// <summary>
        /// Runs a full measurement and logs the elapsed time; the stopwatch is attached to the log
        /// only for the length of the run.
        /// </summary>
        public void Run()
        {
            // Elapsed time is logged as milliseconds / 1000.0, e.g. 2345 ms prints 2.345 s.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Log.Stopwatch = stopwatch;

            // Clears results left by the previous engine before a new one replaces it.
            if (Engine != null)
            {
                Engine.ClearResults();
            }

            Log.WriteLine(TraceLevel.Verbose, "Start ...");

            LockedInvoke(() =>
            {
                Connect();

                // Before running, the licenses each feature needs are checked on every band's
                // generator at the same time.
                if (CrestFactorReductionModels.Any(x => x.Enabled == true) || this.MeasurementModel.Enabled == true)
                {
                    System.Threading.Tasks.Parallel.ForEach(PlaybackManagers, sgm =>
                    {
                        // Each check uses a cloned driver inside using, so the clone is disposed
                        // and the manager's own driver is not used across threads.
                        using (var instrument = sgm.CurrentModel.Driver.Clone() as SignalStudio.Instrument)
                        {
                            instrument.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense);
                        }
                    });
                }

                if (this.DigitalPredistortionModel.Enabled == true)
                {
                    System.Threading.Tasks.Parallel.ForEach(PlaybackManagers, sgm =>
                    {
                        using (var instrument = sgm.CurrentModel.Driver.Clone() as SignalStudio.Instrument)
                        {
                            instrument.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense);
                        }
                    });
                }
                if (this.EnvelopeTrackingModel.Enabled == true)
                {
                    System.Threading.Tasks.Parallel.ForEach(PlaybackManagers, sgm =>
                    {
                        using (var instrument = sgm.CurrentModel.Driver.Clone() as SignalStudio.Instrument)
                        {
                            instrument.CheckInstalledLicensesReadyorNot(ApplicationBase.etLicense);
                        }
                    });
                }

                // A new engine is created for each run and kept in Engine so Reset and the next
                // Run can clear its results.
                Engine = new BasicEngine(this);

                using (Connection connection = new Connection())
                {
                    PlaybackManagers.ToList().ForEach(x => x.CurrentModel.Build(connection));
                    CaptureManager.CurrentModel.Build(connection);
                    EnvelopePlaybackManager.CurrentModel.Build(connection);

                    CheckError();
                    Engine.Run(connection);
                }

                // Set only after the engine finishes; if anything before this throws, the state
                // stays as it was and ApplyNeeded is not cleared.
                ApplicationState = ApplicationState.Exited;
                ApplyNeeded = false;
            }, true);

            // The stopwatch is detached after the locked block and the total time is logged.
            stopwatch.Stop();
            Log.Stopwatch = null;
            Log.WriteLine(TraceLevel.Verbose, string.Format("Complete. ({0} s)", stopwatch.ElapsedMilliseconds / 1000.0));
        }

        /// <summary>
        /// Turns the waveform duration check into an exception so that mismatched durations stop
        /// Run or Align.
        /// </summary>
        private void CheckError()
        {
            string message = CheckTimeIntervals();
            if (!string.IsNullOrEmpty(message))
                throw new Exception(message);
        }

        /// <summary>
        /// Connects the generators, analyzer and envelope generator in parallel, then checks
        /// analyzer options and updates local settings.
        /// </summary>
        public void Connect()
        {
            // The three groups connect at the same time, and all band generators connect in
            // parallel inside the first group.
            Parallel.Invoke(
                () => // signal generators
                {
                    Parallel.ForEach(PlaybackManagers, item => item.CurrentModel.Connect());

                },
                () => // signal analyzers
                {
                    // A SCPI analyzer with an empty address, or with measurement disabled, is
                    // connected only when DPD is enabled; any other analyzer is always connected.
                    bool connect = true;
                    if (CaptureManager.CurrentModel.IsScpi)
                        if (string.IsNullOrWhiteSpace(CaptureManager.CurrentModel.Address) || MeasurementModel.Enabled == false)
                            connect = DigitalPredistortionModel.Enabled;
                    if (connect)
                        CaptureManager.CurrentModel.Connect();
                },
                () => // arbs
                {
                    if (EnvelopeTrackingModel.Enabled && !string.IsNullOrEmpty(EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
                    {
                        EnvelopePlaybackManager.CurrentModel.Connect();
                    }
                });

            // After connecting, the analyzer's options are checked, and any returned warning text
            // is logged.
            if (CaptureManager.CurrentModel.IsConnected)
            {
                bool ctr = false;
                string model = CaptureManager.CurrentModel.Driver.HardwareResource.ModelNumber;
                // For the three listed model-number prefixes, the flag passed to CheckAny follows
                // whether DPD is enabled; for any other model it stays false.
                if (model.StartsWith("N9010", StringComparison.Ordinal) || model.StartsWith("N9020", StringComparison.Ordinal) || model.StartsWith("N9030", StringComparison.Ordinal))
                {
                    ctr = DigitalPredistortionModel.Enabled;
                }
                // A non-empty string returned by CheckAny is logged as a warning.
                string warning = CaptureManager.CurrentModel.Driver.HardwareResource.CheckAny("B40,B85,B1A,B1X,B1Y,B2X,B5X", ctr);
                if (warning.Length > 0)
                    Log.WriteLine(TraceLevel.Warning, warning);
            }

            // Each band generator and the analyzer write their current values into the local
            // settings.
            foreach (var pm in this.PlaybackManagers)
            {
                pm.CurrentModel.UpdateLocalSettings();
            }
            this.CaptureManager.CurrentModel.UpdateLocalSettings();
        }

        /// <summary>
        /// Rewrites the Json.NET $type entries of the recalled CFR and filter model tokens to the
        /// types in SignalStudio.Models, so those tokens resolve to the shared model classes.
        /// </summary>
        public override void OnRecall(Newtonsoft.Json.Linq.JToken item)
        {
            // Each rewrite happens only when the token exists and its $type matches the exact
            // string shown; anything else is left untouched.
            var crestFactorReductionModelToken = item["CrestFactorReductionModel"];
            if (crestFactorReductionModelToken != null)
                if ((string)crestFactorReductionModelToken["$type"] == "SignalStudio.MultiBandPATest.Models.CrestFactorReductionModel, SignalStudio.MultiBandPATest.Models")
                    crestFactorReductionModelToken["$type"] = "SignalStudio.CrestFactorReductionModel, SignalStudio.Models";

            // The filter model token is handled the same way as the CFR model token above.
            var filterModelToken = item["FilterModel"];
            if (filterModelToken != null)
                if ((string)filterModelToken["$type"] == "SignalStudio.MultiBandPATest.Models.FilterModel, SignalStudio.MultiBandPATest.Models")
                    filterModelToken["$type"] = "SignalStudio.FilterModel, SignalStudio.Models";
        }

    }
}
