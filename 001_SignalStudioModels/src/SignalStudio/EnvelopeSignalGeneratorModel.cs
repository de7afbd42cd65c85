/*
 * Model for an envelope signal generator built on the arbitrary waveform generator model; it adds
 * delay, scaling and peak voltage settings and its own download path. The peak voltage setting
 * carries a callback that pushes a combined runtime scaling to a cloned driver, but only on a
 * connected instrument not reported as an SG model. EnvelopeSignalGeneratorConfigurationType lists
 * string keys, with display descriptions, for the supported output configurations.
 */
using System.Collections.Generic;

namespace SignalStudio
{
    public class EnvelopeSignalGeneratorModel : ArbitraryWaveformGeneratorModel
    {
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                // A new array is returned on each read.
                return new[] { "33522B", "33622A", "33611A", "N5182B" };
            }
        }

        // Setting
        public DoubleSetting IQDelaySetting = new DoubleSetting("IQDelay").Init(defaultValue: 0.0, minimum: -0.25e-6, maximum: 0.25e-6, resolution: 0.0).Text("Delay", "2. Basic").Converter(new ShortTime()).DisplayIndex(40);
        public DoubleSetting ScalingSetting = new DoubleSetting("Scaling").Init(defaultValue: 0.924, minimum: 0.6, maximum: 1.4, resolution: 0.0001).Text("Scaling for MXG I/Q", "3. Output").DisplayIndex(60).Visible(false);
        /// <summary>
        /// The callback sets RuntimeScaling to PeakVoltage times 100 times Scaling, so the defaults
        /// 0.4 and 0.924 give 36.96; the driver is cloned and disposed inside the callback instead
        /// of using model.Driver directly.
        /// </summary>
        public DoubleSetting PeakVoltageSetting = new DoubleSetting("PeakVoltage").Init(defaultValue: 0.4, minimum: 0.1, maximum: 1.1, resolution: 0.0001).Text("Peak Voltage", "3. Output").DisplayIndex(70).Converter(new Voltage()).Register<EnvelopeSignalGeneratorModel>((model) =>
        {
            if (model.IsConnected == false) { return; }
            if (ModelNumberInfo.IsSG(model.ModelNumber) == true) { return; }
            using (EnvelopeSignalGenerator driver = model.Driver.Clone() as EnvelopeSignalGenerator)
            {
                driver.SignalGenerator.RuntimeScaling = model.PeakVoltage * 100 * model.Scaling;
            }
        });

        // Virtual Setting Methods
        public virtual double IQDelay { get { return IQDelaySetting.Value; } set { IQDelaySetting.Value = value; } }
        public double Scaling { get { return ScalingSetting.Value; } set { ScalingSetting.Value = value; } }
        public double PeakVoltage { get { return PeakVoltageSetting.Value; } set { PeakVoltageSetting.Value = value; } }

        protected override void DoConnect(Instrument instrument)
        {
            base.DoConnect(instrument);
        }
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
        }
        public override bool Download(byte[] array, string instrumentFileName)
        {
            // Connect is called first so a disconnected model tries to connect; false is returned
            // only when it is still not connected afterwards.
            Connect();
            if (IsConnected)
            {
                ArbitraryWaveformGenerator awgDriver = Driver as ArbitraryWaveformGenerator;
                awgDriver.Download(array, instrumentFileName, true);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Each constant is a stored key, and its Description attribute holds the text shown for it.
    /// </summary>
    public class EnvelopeSignalGeneratorConfigurationType
    {
        [System.ComponentModel.Description("Arbitrary Waveform Generator")]
        public const string ArbitraryWaveformGenerator = "ArbitraryWaveformGenerator";
        [System.ComponentModel.Description("MXG/EXG")]
        public const string SignalGenerator = "SignalGenerator";
        [System.ComponentModel.Description("Signadyne Arbitrary waveform generator")]
        public const string SignadyneAwg = "PXI SignadyneAwg";
        [System.ComponentModel.Description("M8190A Arbitrary waveform generator")]
        public const string M8190AAwg = "M8190AAwg";
    }

}
