/*
 * Holds the envelope tracking configuration for the PA test application and the actions that use
 * it. Each option is a Setting field, and a plain property reads and writes that Setting's Value.
 * A list of shaping tables, with a selected index, can be added to, removed from, loaded from text
 * files and saved as CSV. Calibrate methods play a constant waveform on the envelope generator,
 * read back a DC level and derive its Scaling. Export and Generate methods compute envelope
 * samples, pack them into two bytes per sample and write them to a file or a data handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;

using Agilent.BasebandStudio.Licensing2;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using SignalStudio;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// Couple recomputes which settings are visible and read-only, and keeps SelectedShapingIndex
    /// in range whenever values change. Apply, CalibrateScaling, GenerateEnvelope and AutoCalibrate
    /// do nothing while envelope tracking is disabled.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class EnvelopeTrackingModel : ModelBase
    {
        /// <summary>
        /// Category labels for the settings below; each visible setting is placed in one of these
        /// two groups.
        /// </summary>
        private const string catBasic = "1. Basic";
        private const string catTimeAlignment = "2. Time Alignment";

        #region Model Settings

        /// <summary>
        /// Hidden switch for the whole feature. Couple makes TriggerMaster read-only while it is
        /// false.
        /// </summary>
        public BoolSetting EnabledSetting = new BoolSetting("Enabled")
                {
                    Value = false,
                    Visible = false
                };

        /// <summary>
        /// Couple reads this value: UserDefined shows the file name and file type settings and
        /// hides conversion input type, and any other source does the reverse. CaculateEnvelope
        /// also treats Predistorted specially when an apply is pending.
        /// </summary>
        public EnumSetting<EnvelopeSource> EnvelopeSourceSetting = new EnumSetting<EnvelopeSource>("EnvelopeSource")
                {
                    DisplayName = "Envelope Source",
                    DisplayIndex = 10,
                    Category = catBasic,
                    Value = EnvelopeSource.Predistorted
                };

        public EnumSetting<TriggerMaster> TriggerMasterSetting = new EnumSetting<TriggerMaster>("TriggerMaster")
                {
                    DisplayName = "Trigger Master",
                    DisplayIndex = 30,
                    Category = catBasic,
                    Value = TriggerMaster.EnvelopeSignalGenerator
                };

        public EnumSetting<AlignmentCriteria> AlignmentCriteriaSetting = new EnumSetting<AlignmentCriteria>("AlignmentCriteria")
                {
                    DisplayName = "Alignment Criteria",
                    DisplayIndex = 20,
                    Category = catBasic,
                    Value = AlignmentCriteria.ACP,
                    Visible = false
                };

        /// <summary>
        /// Visible only when the envelope source is UserDefined; the filter lets any file be
        /// picked.
        /// </summary>
        public StringSetting FileNameSetting = new StringSetting("FileName")
                {
                    DisplayName = "Envelope File Name",
                    DisplayIndex = 20,
                    Category = catBasic,
                    Value = "Untitled",
                    Editor = new OpenFileEditor { Filter = "*.*|*.*" }
                };

        public EnumSetting<EnvelopeFileTypeEnum> EnvelopeFileTypeSetting = new EnumSetting<EnvelopeFileTypeEnum>("EnvelopeFileType")
        {
            DisplayName = "Envelope File Type",
            DisplayIndex = 15,
            Category = catBasic,
            Value = EnvelopeFileTypeEnum.BigEndian16bit
        };

        /// <summary>
        /// Limited to 1 through 32, with a default of 3.
        /// </summary>
        public Int32Setting OversamplingRatioSetting = new Int32Setting("OversamplingRatio")
                {
                    DisplayName = "OSR for Envelope",
                    DisplayIndex = 40,
                    Category = catBasic,
                    Value = 3,
                    Min = 1,
                    Max = 32
                };

        /// <summary>
        /// Visible only for sources other than UserDefined; choosing OverrideAbsoluteRF also shows
        /// the amplitude setting below.
        /// </summary>
        public EnumSetting<ConversionInputType> ConversionInputTypeSetting = new EnumSetting<ConversionInputType>("ConversionInputType")
                {
                    DisplayName = "Conversion Input Type",
                    DisplayIndex = 50,
                    Category = catBasic,
                    Value = ConversionInputType.NormalizedIQAmplitude
                };

        /// <summary>
        /// Shown only when the conversion input type is visible and set to OverrideAbsoluteRF;
        /// range -144 to 30, displayed through the DBm converter.
        /// </summary>
        public DoubleSetting OverrideAbsoluteRFAmplitudeSetting = new DoubleSetting("OverrideAbsoluteRFAmplitude")
                {
                    DisplayName = "Override Absolute RF Amplitude",
                    DisplayIndex = 50,
                    Category = catBasic,
                    Value = -10,
                    Min = -144,
                    Max = 30,
                    Converter = new DBm()
                };

        /// <summary>
        /// Reset, RemoveShaping and the AddShaping fallback keep at least one table in this list.
        /// </summary>
        public Setting<ModelCollection<ShapingModel>> ShapingsSetting = new Setting<ModelCollection<ShapingModel>>("Shapings")
                {
                    Value = new ModelCollection<ShapingModel>()
                };

        /// <summary>
        /// Min is -1 because Couple sets Count - 1 when the index runs past the end, which gives -1
        /// for an empty list. GetSelectedShapingModel returns null for -1.
        /// </summary>
        public Int32Setting SelectedShapingIndexSetting = new Int32Setting("SelectedShapingIndex")
                {
                    Value = 0,
                    Min = -1,
                    Max = 1000,
                    Visible = false
                };

        /// <summary>
        /// Range -20 to 20 in 1e-12 steps, shown with the ShortTime converter. The callback
        /// registered below pushes a changed delay to the hardware only while the application is
        /// playing.
        /// </summary>
        public DoubleSetting DelaySetting = new DoubleSetting("Delay")
                {
                    DisplayName = "Delay",
                    DisplayIndex = 20,
                    Category = catTimeAlignment,
                    Value = 0,
                    Min = -20,
                    Max = 20,
                    Step = 1e-12,
                    Converter = new ShortTime(),
                    Visible = false
                }
                .Register<DoubleSetting, PATestApplication>(app =>
                {
                    // Outside the Playing state the new delay stays in the model and nothing is
                    // sent.
                    if (app.ApplicationState != ApplicationState.Playing) return;

                    // Both the RF generator and the envelope generator need an address before an
                    // adjuster is built.
                    if (String.IsNullOrEmpty(app.PlaybackManager.CurrentModel.Address)) return;
                    if (String.IsNullOrEmpty(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address)) return;

                    var adjuster = Engine.DelayAdjuster.Create(app);

                    // With no apply pending, the adjuster runs with FullSynchronizationEnabled
                    // off. When an apply is pending, the adjuster keeps its own default.
                    if (!app.ApplyNeeded)
                    {
                        adjuster.FullSynchronizationEnabled = false;
                    }

                    adjuster.Apply(true);
                    app.ApplyNeeded = false; //Has played successfully msg would be showed under normal mode so ApplyNeeded should be changed to false. 
                });

        /// <summary>
        /// Step size between 1 ns and 100 ns, default 1 ns.
        /// </summary>
        public DoubleSetting DelayStepSetting = new DoubleSetting("DelayStep")
                {
                    DisplayName = "Delay Step",
                    DisplayIndex = 30,
                    Category = catTimeAlignment,
                    Value = 1e-9,
                    Min = 1e-9,
                    Max = 1e-7,
                    Step = 1e-12,
                    Converter = new ShortTime(),
                    Visible = false
                };

        public BoolSetting EnvelopeVoltageAdaptionEnabledSetting = new BoolSetting("EnvelopeVoltageAdaptionEnabled")
        {
            DisplayName = "Envelope Voltage Adaption",
            DisplayIndex = 90,
            Category = catBasic,
            Value = false,
            Visible = false
        };

        public BoolSetting CanSupportAutoAlignSetting = new BoolSetting("CanSupportAutoAlign")
        {
            Value = true,
            Visible = false
        };

        #endregion

        #region Properties

        /// <summary>
        /// Each property forwards to its Setting's Value, so the property and the Setting field
        /// always hold one shared value.
        /// </summary>
        public bool Enabled { get { return EnabledSetting.Value; } set { EnabledSetting.Value = value; } }

        public EnvelopeSource EnvelopeSource { get { return EnvelopeSourceSetting.Value; } set { EnvelopeSourceSetting.Value = value; } }

        /// <summary>
        /// The custom converter lets a stored "ArbitraryWaveformGenerator" string load as
        /// EnvelopeSignalGenerator.
        /// </summary>
        [JsonConverter(typeof(MyStringEnumConverter))]
        public TriggerMaster TriggerMaster { get { return TriggerMasterSetting.Value; } set { TriggerMasterSetting.Value = value; } }

        public AlignmentCriteria AlignmentCriteria { get { return AlignmentCriteriaSetting.Value; } set { AlignmentCriteriaSetting.Value = value; } }

        public String FileName { get { return FileNameSetting.Value; } set { FileNameSetting.Value = value; } }

        public EnvelopeFileTypeEnum EnvelopeFileType { get { return EnvelopeFileTypeSetting.Value; } set { EnvelopeFileTypeSetting.Value = value; } }

        public int OversamplingRatio { get { return OversamplingRatioSetting.Value; } set { OversamplingRatioSetting.Value = value; } }

        public ConversionInputType ConversionInputType { get { return ConversionInputTypeSetting.Value; } set { ConversionInputTypeSetting.Value = value; } }

        public double OverrideAbsoluteRFAmplitude { get { return OverrideAbsoluteRFAmplitudeSetting.Value; } set { OverrideAbsoluteRFAmplitudeSetting.Value = value; } }

        public ModelCollection<ShapingModel> Shapings { get { return ShapingsSetting.Value; } set { ShapingsSetting.Value = value; } }

        public int SelectedShapingIndex { get { return SelectedShapingIndexSetting.Value; } set { SelectedShapingIndexSetting.Value = value; } }

        public double Delay { get { return DelaySetting.Value; } set { DelaySetting.Value = value; } }

        public double DelayStep { get { return DelayStepSetting.Value; } set { DelayStepSetting.Value = value; } }

        public bool EnvelopeVoltageAdaptionEnabled { get { return EnvelopeVoltageAdaptionEnabledSetting.Value; } set { EnvelopeVoltageAdaptionEnabledSetting.Value = value; } }

        public bool CanSupportAutoAlign { get { return CanSupportAutoAlignSetting.Value; } set { CanSupportAutoAlignSetting.Value = value; } }

        /// <summary>
        /// Returns null when the index is -1 or past the end, for example index 3 with three
        /// shapings.
        /// </summary>
        public ShapingModel GetSelectedShapingModel()
        {
            int idx = SelectedShapingIndex;

            if (idx < 0 || idx >= Shapings.Count) return null;

            return Shapings[idx];
        }

        #endregion

        #region Methods

        /// <summary>
        /// Trims the list down to its first table, or adds a default Table shaping if the list is
        /// empty. Exactly one table exists before base.Reset runs.
        /// </summary>
        public override void Reset()
        {
            while (Shapings.Count > 1) Shapings.RemoveAt(Shapings.Count - 1);

            if (Shapings.Count == 0) AddShaping();

            base.Reset();
        }

        /// <summary>
        /// Creates, resets and appends a shaping inside an edit scope, then names it and returns
        /// its index.
        /// </summary>
        public int AddShaping(ShapingType shapingType = ShapingType.Table)
        {
            using (BeginEdit())
            {
                var shaping = new ShapingModel(shapingType);

                shaping.Reset();

                Shapings.Add(shaping);
            }

            int idx = Shapings.Count - 1;

            // The first table keeps the name ShapingModel gave it; only later tables get a
            // generated name. BuildValidName sees the new table already in the list.
            if (idx > 0)
            {
                Shapings[idx].Name = BuildValidName();
            }

            return Shapings.Count - 1;
        }

        /// <summary>
        /// Refuses, with a logged warning, to remove the only remaining table or to remove anything
        /// when the selection is out of range. Otherwise it removes the selected table and moves
        /// the selection.
        /// </summary>
        public bool RemoveShaping()
        {
            // The application is looked up only to reach its log.
            PATestApplication app = this.Ancestor<PATestApplication>();

            if (Shapings.Count <= 1)
            {
                app.Log.WriteLine(TraceLevel.Warning, "Last shaping table can't be removed.");
                return false;
            }

            if (SelectedShapingIndex < 0 || SelectedShapingIndex >= Shapings.Count)
            {
                app.Log.WriteLine(TraceLevel.Warning, "Selcet shaping table can't be removed.");
                return false;
            }

            int idx = SelectedShapingIndex;

            Shapings.RemoveAt(idx);

            // Clips the old index to the new range. Removing index 2 of three tables leaves two,
            // so the selection becomes 1; removing index 0 keeps 0.
            SelectedShapingIndex = ((idx).Clip(0, Shapings.Count - 1));

            return true;
        }

        /// <summary>
        /// The file is read before anything is added, so a failing read leaves the list unchanged.
        /// The new Table shaping then takes the file text and the file's base name, so "curve.csv"
        /// gives "curve". SelectedShapingIndex is not moved to the new table.
        /// </summary>
        public void OpenShaping(String filename)
        {
            string text = Tools.ReadAllText(filename);

            AddShaping();

            // The last item is the shaping AddShaping just appended.
            ShapingModel shaping = Shapings.LastOrDefault();

            if (shaping != null)
            {
                shaping.Text = text;
                shaping.Name = Path.GetFileNameWithoutExtension(filename);
            }
        }

        /// <summary>
        /// With an out-of-range selection no file is written. Otherwise the selected table's items
        /// are saved as CSV and the table is renamed to the file's base name.
        /// </summary>
        public void SaveShaping(String filename)
        {
            if (SelectedShapingIndex < 0 || SelectedShapingIndex >= Shapings.Count) return;

            ShapingModel shaping = Shapings[SelectedShapingIndex];

            string text = shaping.Items.ToCsv();

            Tools.WriteAllText(filename, text);

            shaping.Name = Path.GetFileNameWithoutExtension(filename);
        }

        /// <summary>
        /// Returns "Untitled" unless some table already has exactly that name, ignoring case. In
        /// that case it returns the first free "UntitledN", counting up from 1. With tables
        /// Untitled and Untitled1, i = 0 tries Untitled1, which is taken, and i = 1 tries
        /// Untitled2, which is free. Since one matching name is plain "Untitled", at most Length -
        /// 1 candidates can be taken, so the loop always finds one.
        /// </summary>
        private string BuildValidName()
        {
            string validName = "Untitled";

            var shapingsArr = Shapings.Where(x => x.Name != null && x.Name.StartsWith("Untitled", StringComparison.OrdinalIgnoreCase)).ToArray();

            //some shaping tables start with "Untitled"
            if (shapingsArr.Length > 0)
            {
                //"Untitled" is there
                if (shapingsArr.Any(x => "Untitled".Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    for (int i = 0; i < shapingsArr.Length; i++)
                    {
                        validName = String.Concat("Untitled", (i + 1));
                        if (shapingsArr.Any(x => validName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)) == false)
                        {
                            break;
                        }
                    }

                }
                
            }

            return validName;

        }

        /// <summary>
        /// Sends the RF waveform only outside Normal mode, with envelope tracking enabled and an RF
        /// generator address set. The work runs through the application's LockedInvoke.
        /// </summary>
        public void Apply()
        {
            PATestApplication app = Owner as PATestApplication;

            if (app == null || app.ConfigurationModel.Mode == Mode.Normal || !app.EnvelopeTrackingModel.Enabled) return;

            if (String.IsNullOrEmpty(app.SignalGeneratorModel.Address)) return;

            app.LockedInvoke(() => DoApply(app), false);
        }

        /// <summary>
        /// The generator's connection details are refreshed first. Nothing is applied unless the
        /// model check passes and the instrument reports the "PATest" app. The generator object is
        /// disposed when the block ends.
        /// </summary>
        static void DoApply(PATestApplication app)
        {
            var engine = new Engine.RealtimeETWaveformGenerator(app);

            using (var siggen = new SignalGenerator(app.SignalGeneratorModel.CurrentResource))
            {
                siggen.HardwareResource.UpdateConnection(siggen);

                if (ModelNumberInfo.IsMxgB(siggen.HardwareResource.ModelNumber) == false || siggen.IsAppAvailable("PATest") == false) return;

                engine.Apply();
            }
        }

        /// <summary>
        /// Unlike AutoCalibrate, this always measures again and leaves etScalingDict untouched.
        /// </summary>
        public void CalibrateScaling()
        {
            PATestApplication app = Owner as PATestApplication;

            if (app == null || !app.EnvelopeTrackingModel.Enabled) return;

            if (String.IsNullOrEmpty(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address)) return;

            app.LockedInvoke(() => DoCalibrate(app), false);
        }

        /// <summary>
        /// Calibrated scaling keyed by envelope generator serial number; it lives as long as this
        /// model.
        /// </summary>
        private Dictionary<string, double> etScalingDict = new Dictionary<string, double>();

        /// <summary>
        /// Measures only the first time a connected generator's serial number is seen. Later calls
        /// copy the cached value into Scaling.
        /// </summary>
        public void AutoCalibrate(PATestApplication app)
        {
            if (app.EnvelopeTrackingModel.Enabled)
            {
                if (app.EnvelopePlaybackManager.CurrentModel.IsConnected && ModelNumberInfo.IsMxgB(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                {
                    double scaling;
                    if (etScalingDict.TryGetValue(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SerialNumber, out scaling))
                    {
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling = scaling;
                    }
                    else
                    {
                        DoCalibrate(app);

                        //store the scaling for reuse.
                        etScalingDict[app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SerialNumber] = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling;
                    }
                }
            }
        }

        /// <summary>
        /// Plays a constant waveform and sets Scaling to calTarget / physic. With level 0.7 and 6
        /// dB, atto = 10^(6/20) ≈ 1.995 and calTarget ≈ 0.351. A reading of 0.8 gives physic = 0.4
        /// and Scaling ≈ 0.877.
        /// </summary>
        void DoCalibrate(PATestApplication app)
        {
            using (var siggen = new SignalGenerator(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource))
            {
                siggen.HardwareResource.UpdateConnection(siggen);

                if (ModelNumberInfo.IsMxgB(siggen.HardwareResource.ModelNumber) == false) return;

                double level = 0.7;
                double att = 6;
                double atto = Math.Pow(10, att / 20);
                double calTarget = level / atto;

                Complex[] data = new Complex[200];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = new Complex(1, 1);
                }

                // The ARB is switched off before the download and the settings, and is turned back
                // on only after all of them are written.
                siggen.ArbEnabled = false;
                siggen.Download(data, "DCTest", true);
                siggen.MultiBbgSync = MultiBbgSync.Off;
                siggen.TriggerType = TriggerType.Off;
                siggen.Continuous = Continuous.On;
                // Given in percent, so the 0.7 level becomes 70.
                siggen.RuntimeScaling = level * 100;
                siggen.IQModulationAttenuationMode = ModulationAttenuationMode.CrestFactor;
                siggen.IQModulationAttenuation = att;
                siggen.IQAdjustmentsEnabled = false;
                siggen.ArbEnabled = true;

                // The first query's reply is discarded. The Send selects the measurement point,
                // and the third command returns the averaged reading.
                siggen.Query("DIAG:BLOCK:ABUS?");
                siggen.Send("DIAG:BLOCK:ABUS 'BB:ADC_EXT_I'");
                double reading = siggen.QueryNumber("DIAG:BLOCK:ABUS:AVER? 10,100");
                double physic = reading / 2;

                // Readings whose halved value is 0.1 or below are reported as a failure, and
                // Scaling keeps its previous value. This also keeps the division away from zero.
                if (physic > 0.1)
                {
                    app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling = calTarget / physic;

                    app.Log.WriteLine(String.Format("The calibrated scaling is {0}", app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling));
                }
                else
                {
                    app.Log.WriteLine("Failed to calibrate the scaling.");
                }
            }
        }

        /// <summary>
        /// Visibility and read-only state are rebuilt from the current values on every call,
        /// whichever setting changed.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            FileNameSetting.Visible = (EnvelopeSource == EnvelopeSource.UserDefined);
            EnvelopeFileTypeSetting.Visible = (EnvelopeSource == EnvelopeSource.UserDefined);
            ConversionInputTypeSetting.Visible = (EnvelopeSource != EnvelopeSource.UserDefined);
            OverrideAbsoluteRFAmplitudeSetting.Visible = ConversionInputTypeSetting.Visible && (ConversionInputType == ConversionInputType.OverrideAbsoluteRF);

            TriggerMasterSetting.ReadOnly = !Enabled;

            // With two tables and index 5, the index becomes 1; with no tables it becomes -1.
            if (SelectedShapingIndex >= Shapings.Count) SelectedShapingIndex = Shapings.Count - 1;
        }

        /// <summary>
        /// Any existing file is deleted first, so an empty envelope or a caught error leaves no
        /// file at that path. Errors during calculation or writing are logged, not thrown.
        /// </summary>
        public void ExportEnvelope(String envelopeFilename)
        {
            if (String.IsNullOrEmpty(envelopeFilename)) return;
            if (File.Exists(envelopeFilename)) File.Delete(envelopeFilename);

            PATestApplication app = this.Ancestor<PATestApplication>();

            try
            {
                var envelope = CaculateEnvelope(app);
                if (envelope == null || envelope.Length == 0) return;

                // When any sample's magnitude exceeds 1, -1 is passed instead of 1, and the
                // normalization warning below is logged.
                double iqScaling = 1;
                float maxAbs = envelope.Max(x => Math.Abs(x));
                if (maxAbs > 1)
                {
                    iqScaling = -1;
                }

                // Two bytes per envelope sample.
                byte[] dataBuffer = new byte[envelope.Length * 2];
                Function.ConvertToWaveform(envelope, dataBuffer, 0, iqScaling);

                Tools.WriteBytes(envelopeFilename, dataBuffer);

                if (maxAbs > 1)
                {
                    app.Log.WriteLine(TraceLevel.Warning, "Envelope has been normalized before export. User need care about Voltage value under Envelope Signal Generator.");
                }

            }
            catch (Exception ex)
            {
                app.Log.WriteLine(TraceLevel.Error, "Envelope file exporting ERROR. " + ex.ToString());
            }

        }

        /// <summary>
        /// With no apply pending, it returns the ETWaveform of the stored "Waveform Generator"
        /// engine. With an apply pending, a Predistorted source only logs an error, and other
        /// sources run a fresh generator. When no data is available it returns an empty array.
        /// </summary>
        public float[] CaculateEnvelope(PATestApplication app)
        {
            if (!app.ApplyNeeded)
            {
                var engine = app.Get<Storage>()["Waveform Generator"] as SignalStudio.PATest.Engine.ETWaveformGenerator;
                if (engine != null)
                {
                    return engine.ETWaveform;
                }
            }
            else
            {
                if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
                {
                    app.Log.WriteLine(TraceLevel.Error, "Envelope data is not available, run application and try again.");
                }
                else
                {
                    SignalStudio.PATest.Engine.ETWaveformGenerator engine = new SignalStudio.PATest.Engine.ETWaveformGenerator(app);
                    if (engine.Generate())
                    {
                        return engine.ETWaveform;
                    }
                }

            }

            return new float[0];
        }

        /// <summary>
        /// Output stays null when there is no owning application or the model is disabled.
        /// Otherwise the input IQ is turned into envelope samples by ET, packed two bytes per
        /// sample, and wrapped in an "ETOutput" handle.
        /// </summary>
        public void GenerateEnvelope(IDataHandle input, out IDataHandle output)
        {
            output = null;

            PATestApplication app = Owner as PATestApplication;

            if (app == null || !Enabled) return;

            DataHandleManager manager = app.Get<DataHandleManager>();

            float[] envelopeData = null;

            // The lambda gives DataHandleToWaveform the manager's ETInput as its alternative
            // source.
            SmallWaveform64 waveform = manager.DataHandleToWaveform(input, () => manager.ETInput) as SmallWaveform64;
            ComplexF[] etInput = waveform.IQArray().ToComplexFArray();

            SignalStudio.PATest.Engine.ET et = new SignalStudio.PATest.Engine.ET(app);
            envelopeData = et.InternalCaculate(etInput);


            double iqScaling = 1;

            // Same rule as ExportEnvelope: -1 is passed only when a sample's magnitude exceeds 1.
            if (envelopeData.Max(x => Math.Abs(x)) > 1)
            {
                iqScaling = -1;
            }


            byte[] buffer = new byte[envelopeData.Length * 2];
            double waveformScaling = Function.ConvertToWaveform(envelopeData, buffer, 0, iqScaling);
            //Create feature string from the FW build info etc
            string feature = SignalStudio.PATest.Engine.PATestFeatureMethods.CreateFeatureText(app, "N7614EMBC", "");

            output = manager.NonWaveformToDataHandle(app, "ETOutput", buffer, feature);
            // The metadata records the scaling returned by ConvertToWaveform, the envelope
            // generator's Voltage as VPP, and the BINX format.
            output.MetaData["Scaling"] = waveformScaling;
            output.MetaData["VPP"] = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage;
            output.MetaData["DataFormat"] = "BINX";

        }

        #endregion

        #region Internal Convert

        /// <summary>
        /// Only the string "ArbitraryWaveformGenerator" is mapped, to EnvelopeSignalGenerator.
        /// Every other value and all writing go through StringEnumConverter unchanged.
        /// </summary>
        private class MyStringEnumConverter : StringEnumConverter
        {
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                string value = reader.Value as string;

                if (value == "ArbitraryWaveformGenerator")
                {
                    return TriggerMaster.EnvelopeSignalGenerator;
                }

                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
        }

        #endregion
    }

    /// <summary>
    /// Exported for composition as PATestLocalSettings; the constructor calls ToRoot on itself.
    /// </summary>
    [Export(typeof(PATestLocalSettings))]
    public class PATestLocalSettings : LocalSettings
    {
        public PATestLocalSettings()
        {
            this.ToRoot();
        }
    }

}
