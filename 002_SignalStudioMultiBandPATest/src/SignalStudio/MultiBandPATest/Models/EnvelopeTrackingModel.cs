/*
 * Holds the settings for envelope tracking in a multi-band PA test and the rules that link them.
 * Each public property reads or writes the Value of a Setting field, so the setting objects are
 * the real storage. Couple recomputes which settings are visible or read-only from the envelope
 * source and algorithm. The shaping list is kept at one or more entries by Reset, AddShaping and
 * RemoveShaping, and SelectedShapingIndex points into it. The delay settings carry handlers that
 * push time alignment to the instruments. AutoCalibrate measures the envelope generator's scaling
 * once per serial number and reuses the cached result after that.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SignalStudio.Hardware.EnvelopePlayback;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SignalStudio.MultiBandPATest.Models
{
    using Caliburn.Micro;

    [Obfuscation(Exclude = true)]
    public class EnvelopeTrackingModel : ModelBase
    {
        private const string catBasic = "1. Basic";
        private const string catTimeAlignment = "2. Time Alignment";

        public BoolSetting EnabledSetting = new BoolSetting("Enabled").Init(false).Visible(false);
        /// <summary>
        /// The DisplayIndex values set the order of items within the "1. Basic" category; some
        /// values repeat, for example 20 and 40.
        /// </summary>
        public EnumSetting<EnvelopeSource> EnvelopeSourceSetting = new EnumSetting<EnvelopeSource>("EnvelopeSource").Init(EnvelopeSource.NonPredistorted).Text("Envelope Source", catBasic).DisplayIndex(10);
        public EnumSetting<TriggerMaster> TriggerMasterSetting = new EnumSetting<TriggerMaster>("TriggerMaster").Init(TriggerMaster.EnvelopeSignalGenerator).Text("Trigger Master", catBasic).DisplayIndex(30);
        public EnumSetting<ETAlgorithmType> ETAlgorithmTypeSetting = new EnumSetting<ETAlgorithmType>("ETAlgorithmType").Init(ETAlgorithmType.Internal).Text("Algorithm", catBasic).DisplayIndex(40);
        public EnumSetting<AlignmentCriteria> AlignmentCriteriaSetting = new EnumSetting<AlignmentCriteria>("AlignmentCriteria").Init(AlignmentCriteria.ACP).Visible(false).Text("Alignment Criteria", catBasic).DisplayIndex(20);

        // When EnvelopeSource is UserDefined
        public StringSetting FileNameSetting = new StringSetting("FileName").Init("Untitled").Editor(new OpenFileEditor() { Filter = "*.*|*.*" }).Text("Envelope File Name", catBasic).DisplayIndex(20);
        public EnumSetting<EnvelopeFileTypeEnum> EnvelopeFileTypeSetting = new EnumSetting<EnvelopeFileTypeEnum>("EnvelopeFileType").Init(EnvelopeFileTypeEnum.BigEndian16bit).Text("Envelope File Type", catBasic).DisplayIndex(15);

        // When EnvelopeSource is not UserDefined
        public Int32Setting OversamplingRatioSetting = new Int32Setting("OversamplingRatio").Init(3, 1, 32).Text("OSR for Envelope", catBasic).DisplayIndex(40);
        public EnumSetting<ConversionInputType> ConversionInputTypeSetting = new EnumSetting<ConversionInputType>("ConversionInputType").Init(ConversionInputType.AbsoluteRFOutputVoltage).Text("Conversion Input Type", catBasic).DisplayIndex(50).ReadOnly(true);
        /// <summary>
        /// Couple shows this amplitude only while the conversion input setting is visible and set
        /// to OverrideAbsoluteRF.
        /// </summary>
        public DoubleSetting OverrideAbsoluteRFAmplitudeSetting = new DoubleSetting("OverrideAbsoluteRFAmplitude").Init(-10.0, -144, 30).Converter(new DBm()).Text("Override Absolute RF Amplitude", catBasic).DisplayIndex(50);
        public BoolSetting ApplyInternalShapingSetting = new BoolSetting("ApplyInternalShaping").Init(true).Text("ApplyShaping", catBasic).DisplayIndex(51);
        public Setting<ModelCollection<ShapingModel>> ShapingsSetting = new Setting<ModelCollection<ShapingModel>>("Shapings").Init(new ModelCollection<ShapingModel>());
        /// <summary>
        /// The lower bound of -1 lets Couple store Count - 1 when the shaping list is empty.
        /// </summary>
        public Int32Setting SelectedShapingIndexSetting = new Int32Setting("SelectedShapingIndex").Init(0, -1, 1000).Visible(false);

        // Time Alignment
        public DoubleSetting DelaySetting = new DoubleSetting("Delay").Init(0, -20.0, 20.0, 1e-12).Converter(new ShortTime()).Visible(false).Text("Delay", catTimeAlignment).DisplayIndex(20).Register<MultiBandPATestApplication>(app =>
        {
            var est1 = (app.PlaybackManagers[0].CurrentModel as SGPlaybackModel);
            var est2 = (app.PlaybackManagers[1].CurrentModel as SGPlaybackModel);
            var envelope = app.EnvelopePlaybackManager.CurrentModel;

            if (string.IsNullOrEmpty(est1.SignalGeneratorModel.Address) || string.IsNullOrEmpty(est2.SignalGeneratorModel.Address) || string.IsNullOrEmpty(envelope.EnvelopeSignalGeneratorModel.Address))
            {
                return;
            }

            var delayAdjuster = DelayAdjuster.Create(app);
            if (!app.ApplyNeeded)
            {
                delayAdjuster.FullSynchronizationEnabled = false;
            }

            delayAdjuster.Apply(true);

            app.ApplyNeeded = false;
        });
        /// <summary>
        /// Same flow as the Delay handler, except it calls ApplyEx instead of Apply. The range here
        /// is ±4e-7 seconds, far narrower than Delay's ±20.
        /// </summary>
        public DoubleSetting DeltaDelaySetting = new DoubleSetting("DeltaDelay").Init(0, -4e-7, 4e-7, 1e-12).Converter(new ShortTime()).Visible(false).Text("DeltaDelay", catTimeAlignment).DisplayIndex(20).Register<MultiBandPATestApplication>(app =>
        {
            var est1 = (app.PlaybackManagers[0].CurrentModel as SGPlaybackModel);
            var est2 = (app.PlaybackManagers[1].CurrentModel as SGPlaybackModel);
            var envelope = app.EnvelopePlaybackManager.CurrentModel;

            if (string.IsNullOrEmpty(est1.SignalGeneratorModel.Address) || string.IsNullOrEmpty(est2.SignalGeneratorModel.Address) || string.IsNullOrEmpty(envelope.EnvelopeSignalGeneratorModel.Address))
            {
                return;
            }

            var delayAdjuster = DelayAdjuster.Create(app);
            if (!app.ApplyNeeded)
            {
                delayAdjuster.FullSynchronizationEnabled = false;
            }

            delayAdjuster.ApplyEx(true);

            app.ApplyNeeded = false;
        });
        public DoubleSetting DelayStepSetting = new DoubleSetting("DelayStep").Init(1e-9, 1e-9, 1e-7, 1e-12).Converter(new ShortTime()).Visible(false).Text("Delay Step", catTimeAlignment).DisplayIndex(30);

        // Internal Envelope Voltage Adaption
        public BoolSetting EnvelopeVoltageAdaptionEnabledSetting = new BoolSetting("EnvelopeVoltageAdaptionEnabled").Init(false).Visible(false).Text("Envelope Voltage Adaption", catBasic).DisplayIndex(90);

        public Setting<DualBandETMathScriptModel> DualBandETMathScriptModelSetting = new Setting<DualBandETMathScriptModel>("DualBandETMathScriptModel").Init(new DualBandETMathScriptModel()).Visible(false);

        //Calibrated envelope scaling by serial number
        private Dictionary<string, double> etScalingDict = new Dictionary<string, double>();


        #region Public Properties

        public bool Enabled
        {
            get { return EnabledSetting.Value; }
            set { EnabledSetting.Value = value; }
        }

        public EnvelopeSource EnvelopeSource
        {
            get { return EnvelopeSourceSetting.Value; }
            set { EnvelopeSourceSetting.Value = value; }
        }

        [Newtonsoft.Json.JsonConverter(typeof(MyStringEnumConverter))]
        public TriggerMaster TriggerMaster
        {
            get { return TriggerMasterSetting.Value; }
            set { TriggerMasterSetting.Value = value; }
        }

        public ETAlgorithmType ETAlgorithmType
        {
            get { return ETAlgorithmTypeSetting.Value; }
            set { ETAlgorithmTypeSetting.Value = value; }
        }

        public AlignmentCriteria AlignmentCriteria
        {
            get { return AlignmentCriteriaSetting.Value; }
            set { AlignmentCriteriaSetting.Value = value; }
        }

        public string FileName
        {
            get { return FileNameSetting.Value; }
            set { FileNameSetting.Value = value; }
        }

        public EnvelopeFileTypeEnum EnvelopeFileType
        {
            get { return EnvelopeFileTypeSetting.Value; }
            set { EnvelopeFileTypeSetting.Value = value; }
        }

        public int OversamplingRatio
        {
            get { return OversamplingRatioSetting.Value; }
            set { OversamplingRatioSetting.Value = value; }
        }

        public ConversionInputType ConversionInputType
        {
            get { return ConversionInputTypeSetting.Value; }
            set { ConversionInputTypeSetting.Value = value; }
        }

        public double OverrideAbsoluteRFAmplitude
        {
            get { return OverrideAbsoluteRFAmplitudeSetting.Value; }
            set { OverrideAbsoluteRFAmplitudeSetting.Value = value; }
        }

        public bool ApplyInternalShaping
        {
            get { return ApplyInternalShapingSetting.Value; }
            set { ApplyInternalShapingSetting.Value = value; }
        }

     
        public ModelCollection<ShapingModel> Shapings
        {
            get { return ShapingsSetting.Value; }
            set { ShapingsSetting.Value = value; }
        }

        public int SelectedShapingIndex
        {
            get { return SelectedShapingIndexSetting.Value; }
            set { SelectedShapingIndexSetting.Value = value; }
        }

        public double Delay
        {
            get { return DelaySetting.Value; }
            set { DelaySetting.Value = value; }
        }

        public double DeltaDelay
        {
            get { return DeltaDelaySetting.Value; }
            set { DeltaDelaySetting.Value = value; }
        }

        public double DelayStep
        {
            get { return DelayStepSetting.Value; }
            set { DelayStepSetting.Value = value; }
        }

        public bool EnvelopeVoltageAdaptionEnabled
        {
            get { return EnvelopeVoltageAdaptionEnabledSetting.Value; }
            set { EnvelopeVoltageAdaptionEnabledSetting.Value = value; }
        }

        /// <summary>
        /// Returns null instead of throwing when the index is -1 or past the end, for example after
        /// the list shrinks.
        /// </summary>
        public ShapingModel GetSelectedShapingModel()
        {
            int index = this.SelectedShapingIndex;
            if (index < 0 || index >= this.Shapings.Count)
            {
                return null;
            }

            return this.Shapings[index];
        }

        public DualBandETMathScriptModel DualBandETMathScriptModel
        {
            get { return DualBandETMathScriptModelSetting.Value; }
            set { DualBandETMathScriptModelSetting.Value = value; }
        }
        
        #endregion

        #region Reset

        /// <summary>
        /// Trims the list down to its first shaping, or creates one if the list is empty, so after
        /// Reset there is exactly one shaping. This happens before base.Reset runs.
        /// </summary>
        public override void Reset()
        {
            while (this.Shapings.Count > 1)
            {
                this.Shapings.RemoveAt(this.Shapings.Count - 1);
            }

            if (this.Shapings.Count == 0)
            {
                this.AddShaping();
            }

            base.Reset();
        }

        /// <summary>
        /// The new item is added inside an edit scope. Its index is computed only after the scope
        /// ends.
        /// </summary>
        public int AddShaping(ShapingType shapingType = ShapingType.Table)
        {
            using (BeginEdit())
            {
                var item = new ShapingModel(shapingType);
                item.Reset();
                this.Shapings.Add(item );
            }

            var index = this.Shapings.Count - 1;
            // Only items after the first are renamed. BuildValidName runs while the new item is
            // already in the list, so the item's own current name takes part in the uniqueness
            // scan.
            if (index > 0)
            {
                this.Shapings[index].Name = BuildValidName();
            }

            // Returns the index of the added item, which is always the last one.
            return (this.Shapings.Count - 1);
        }

        public bool RemoveShaping()
        {
            var app = this.Ancestor<MultiBandPATestApplication>();

            // At least one shaping must always remain. Both refusals are logged as warnings and
            // return false without changing the list.
            if (this.Shapings.Count <= 1)
            {
                app.Log.WriteLine(TraceLevel.Warning, string.Format("Last shaping table can't be removed."));
                return false;
            }

            if (this.SelectedShapingIndex < 0 || this.SelectedShapingIndex >= this.Shapings.Count)
            {
                app.Log.WriteLine(TraceLevel.Warning, string.Format("Selcet shaping table can't be removed."));
                return false;
            }

            var oldIndex = this.SelectedShapingIndex;
            this.Shapings.RemoveAt(oldIndex);

            // The old index is clipped to the new range from 0 to Count - 1. For example, removing
            // index 2 of three items leaves two items, and the selection is limited to index 1.
            var newIndex = oldIndex.Clip(0, this.Shapings.Count - 1, 0);
            this.SelectedShapingIndex = newIndex;

            return true;
        }

        /// <summary>
        /// The file's text is loaded into a new shaping that is appended at the end. The shaping's
        /// name becomes the file name without its extension. SelectedShapingIndex is not changed.
        /// </summary>
        public void OpenShaping(string filename)
        {
            var text = Tools.ReadAllText(filename);

            this.AddShaping();

            var shaping = this.Shapings.LastOrDefault();
            if (shaping != null)
            {
                shaping.Text = text;
                shaping.Name = Path.GetFileNameWithoutExtension(filename);
            }
        }

        /// <summary>
        /// Writes the selected shaping's items as CSV text and then renames that shaping after the
        /// file. If the selection is out of range, it does nothing.
        /// </summary>
        public void SaveShaping(string filename)
        {
            if (this.SelectedShapingIndex < 0 || this.SelectedShapingIndex >= this.Shapings.Count)
            {
                return ;
            }

            var item = this.Shapings[this.SelectedShapingIndex];
            var text = item.Items.ToCsv();
            Tools.WriteAllText(filename, text);

            item.Name = Path.GetFileNameWithoutExtension(filename);
        }

        /// <summary>
        /// Returns "Untitled" when no name starts with it case-insensitively, or when none is
        /// exactly "Untitled". Otherwise it tries "Untitled1", "Untitled2" and so on. For example,
        /// with "Untitled" and "Untitled1" present, it returns "Untitled2". With n matching items,
        /// at most n-1 of them can differ from "Untitled", so one of the n candidates is always
        /// free.
        /// </summary>
        private string BuildValidName()
        {
            string validName = "Untitled";
            var untitledItems = this.Shapings.Where(x=>x.Name != null && x.Name.StartsWith("Untitled", StringComparison.OrdinalIgnoreCase)).ToArray();

            if (untitledItems.Length == 0)
            {
                return validName;
            }

            if (untitledItems.Any(x=>"Untitled".Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
            {
                for (int i = 0; i < untitledItems.Length; i++)
                {
                    validName = "Untitled" + (i+1);
                    if (!untitledItems.Any(x=>validName.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        break;
                    }
                }
            }

            return validName;
        }
        #endregion

        /// <summary>
        /// Runs only when tracking is enabled and the envelope generator is connected and its model
        /// number passes IsMxgB. A cached scaling for the same serial number is written back
        /// without any measurement. Otherwise DoCalibrate runs and whatever Scaling holds
        /// afterwards is cached, even if the calibration logged a failure and left Scaling
        /// unchanged.
        /// </summary>
        public void AutoCalibrate(MultiBandPATestApplication app)
        {
            if (app.EnvelopeTrackingModel.Enabled && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.IsConnected &&
                ModelNumberInfo.IsMxgB(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
            {
                double value;
                if (etScalingDict.TryGetValue(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SerialNumber, out value))
                {
                    app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling = value;
                }
                else
                {
                    this.DoCalibrate(app);
                    etScalingDict[app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SerialNumber] = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling;
                }
            }
        }

        /// <summary>
        /// Opens its own SignalGenerator session on the envelope generator's current resource, and
        /// the using block disposes it at the end. Nothing happens unless the model number passes
        /// IsMxg.
        /// </summary>
        private void DoCalibrate(MultiBandPATestApplication app)
        {
            using (var gen = new SignalGenerator(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource))
            {
                gen.HardwareResource.UpdateConnection(gen);
                if (ModelNumberInfo.IsMxg(gen.HardwareResource.ModelNumber))
                {
                    double outputVoltage = 0.7;
                    double atten = 6.0;
                    // The expected level: 6 dB of attenuation gives op = 10^(6/20) ≈ 1.995, so
                    // calibratedValue = 0.7 / 1.995 ≈ 0.351.
                    double op = Math.Pow(10, atten/20);
                    double calibratedValue = outputVoltage/op;

                    // Builds a 200-sample constant waveform with every point at 1+1j, downloads it
                    // as "DCTest" and plays it with 6 dB of IQ attenuation and a runtime scaling
                    // of 70, which is outputVoltage × 100.
                    Complex[] cVec = new Complex[200];
                    for (int i = 0; i < cVec.Length; i++)
                    {
                        cVec[i] = new Complex(1, 1);
                    }

                    gen.ArbEnabled = false;
                    gen.Download(cVec, "DCTest", true);
                    gen.MultiBbgSync = MultiBbgSync.Off;
                    gen.TriggerType = TriggerType.Continuous;
                    gen.Continuous = Continuous.False;
                    gen.RuntimeScaling = outputVoltage*100;
                    gen.IQModulationAttenuationMode = ModulationAttenuationMode.Auto;
                    gen.IQModulationAttenuation = atten;
                    gen.IQAdjustmentsEnabled = false;
                    gen.ArbEnabled = true;
 
                    // The analog bus is switched to the external I ADC input, and an averaged
                    // reading is queried. Halving the returned number gives the measured voltage.
                    gen.Query("DIAG:BLOCK:ABUS?");
                    gen.Send("DIAG:BLOCK:ABUS 'BB:ADC_EXT_I'");
                    double value = gen.QueryNumber("DIAG:BLOCK:ABUS:AVER? 10,100");
                    double realVoltage = value/2;

                    // Readings at or below 0.1 V count as failures and leave Scaling unchanged.
                    // For example, a query result of 0.8 gives realVoltage = 0.4 and Scaling =
                    // 0.351 / 0.4 ≈ 0.877.
                    if (realVoltage > 0.1)
                    {
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling = calibratedValue/realVoltage;
                        app.Log.WriteLine(string.Format("The calibrated scaling is {0}", app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling));
                    }
                    else
                    {
                        app.Log.WriteLine("Failed to calibrate the scaling.");
                    }
                }
            }
        }

        /// <summary>
        /// Called with the setting that changed, but the rules below do not use that argument and
        /// recompute everything. TriggerMaster is forced to SignalGenerator1 and locked on every
        /// call, whatever value was loaded. The selected index is pulled back to the last item only
        /// when it is past the end.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            this.FileNameSetting.Visible = this.EnvelopeSource == EnvelopeSource.UserDefined;
            this.EnvelopeFileTypeSetting.Visible = this.EnvelopeSource == EnvelopeSource.UserDefined;

            this.OversamplingRatioSetting.Visible = this.EnvelopeSource != EnvelopeSource.UserDefined;
            this.ConversionInputTypeSetting.Visible = this.EnvelopeSource != EnvelopeSource.UserDefined && this.ETAlgorithmType == ETAlgorithmType.Internal;
            this.OverrideAbsoluteRFAmplitudeSetting.Visible = this.ConversionInputTypeSetting.Visible && this.ConversionInputType == ConversionInputType.OverrideAbsoluteRF;

            this.TriggerMasterSetting.ReadOnly = true;
            this.TriggerMaster = TriggerMaster.SignalGenerator1;

            if (this.SelectedShapingIndex >= this.Shapings.Count)
            {
                this.SelectedShapingIndex = this.Shapings.Count - 1;
            }

            this.ETAlgorithmTypeSetting.Visible = !(this.EnvelopeSource == EnvelopeSource.UserDefined);
            this.ApplyInternalShapingSetting.Visible = !(this.EnvelopeSource == EnvelopeSource.UserDefined);

            // The WBET algorithm always turns internal shaping on and locks it. Other algorithms
            // unlock the setting but leave its current value alone.
            if (this.ETAlgorithmType == ETAlgorithmType.WBET)
            {
                this.ApplyInternalShaping = true;
                this.ApplyInternalShapingSetting.ReadOnly = true;
            }
            else
            {
                this.ApplyInternalShapingSetting.ReadOnly = false;
            }
        }

        /// <summary>
        /// An existing file is deleted before the envelope is computed. So if the envelope is empty
        /// or null, the old file is gone and nothing new is written. The deletion and the Ancestor
        /// lookup sit outside the try, so an exception there reaches the caller. Exceptions inside
        /// the try are only logged.
        /// </summary>
        public void ExportEnvelope(string envelopeFilename)
        {
            if (string.IsNullOrEmpty(envelopeFilename)) { return; }

            if (File.Exists(envelopeFilename))
            {
                File.Delete(envelopeFilename);
            }

            var app = this.Ancestor<MultiBandPATestApplication>();

            try
            {
                var envelopes = this.CaculateEnvelope(app);

                if (envelopes == null || envelopes.Length == 0)
                {
                    return;
                }

                bool savedInBin = false;   
                // savedInBin is false here, so the raw 16-bit path is the one taken and the CSV
                // branch does not run.
                if (!savedInBin)
                {
                    double scale = 1.0;
                    // If any sample's magnitude is above 1, a scale of -1 is passed to
                    // ConvertToWaveform and a warning says the data was normalized. Otherwise the
                    // samples are converted with a scale of 1.0. Each sample takes two bytes in
                    // rawdata.
                    var max = envelopes.Max(x => Math.Abs(x));
                    if (max > 1)
                    {
                        scale = -1;
                    }

                    var rawdata = new byte[envelopes.Length * 2];
                    Function.ConvertToWaveform(envelopes, rawdata, 0, scale);
                    Tools.WriteBytes(envelopeFilename, rawdata);

                    if (max > 1)
                    {
                        app.Log.WriteLine(TraceLevel.Warning, string.Format("Envelope has been normalized before export. User need care about Voltage value under Envelope Signal Generator."));
                    }
                }
                else
                {
                    var text = envelopes.ToCsv();
                    Tools.WriteAllText(envelopeFilename, text);
                }
            }
            catch (Exception exp)
            {
                app.Log.WriteLine(TraceLevel.Error, "Envelope file exporting ERROR. " + exp.ToString());
            }
        }

        /// <summary>
        /// Reads the output of the storage entry "Waveform Generator" when it is an
        /// EnvelopeGenerator. Otherwise it returns an empty array, which ExportEnvelope treats the
        /// same as null.
        /// </summary>
        public float[] CaculateEnvelope(MultiBandPATestApplication app)
        {
            var generator = app.Get<Storage>()["Waveform Generator"] as EnvelopeGenerator;
            if (generator != null)
            {
                return generator.Output;
            }
            else
            {
                return new float[] {};
            }
        }

        /// <summary>
        /// Applied only to the TriggerMaster property through its JsonConverter attribute. When
        /// reading, the string "ArbitraryWaveformGenerator" maps to
        /// TriggerMaster.EnvelopeSignalGenerator, and every other value is left to the standard
        /// string-enum conversion. Writing is not changed.
        /// </summary>
        private class MyStringEnumConverter: StringEnumConverter
        {

            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                var value = reader.Value as string;
                if (value == "ArbitraryWaveformGenerator")
                {
                    return TriggerMaster.EnvelopeSignalGenerator;
                }

                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
        }
    }
}
