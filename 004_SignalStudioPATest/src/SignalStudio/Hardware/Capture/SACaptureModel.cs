/*
 * Exposes an RF signal analyzer as a SCPI capture instrument by forwarding all of its capture
 * settings to one SignalAnalyzerModel held in a setting. Build creates the SignalAnalyzer driver
 * from the current Address. Connect, UpdateModelToInstrument and Disconnect then work through that
 * driver as connection.SA, so Build has to run first. The registered SARanger and CreateIQCapture
 * both read their settings from the same analyzer model.
 */
namespace SignalStudio.Hardware.Capture
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Capture through an RF signal analyzer (X-series, SCPI): the analyzer the ACP, channel power and EVM
    /// measurements run on, and the I/Q capture for AM/AM, AM/PM and DPD.
    /// </summary>
    [Export(typeof(CaptureModel))]
    public class SACaptureModel : CaptureModel
    {
        /// <summary>
        /// Init gives the setting a new model, so the delegating properties and the constructor can
        /// dereference SignalAnalyzerModel straight away.
        /// </summary>
        public Setting<SignalAnalyzerModel> SignalAnalyzerModelSetting = CreateModelSetting<SACaptureModel, SignalAnalyzerModel>(x => x.SignalAnalyzerModel)
            .Init(new SignalAnalyzerModel());

        /// <summary>
        /// Address and each override after it keep no state here; reads and writes go to the same
        /// property of SignalAnalyzerModel, so a change made through either object shows through
        /// both.
        /// </summary>
        public override string Address
        {
            get { return SignalAnalyzerModel.Address; }
            set { SignalAnalyzerModel.Address = value; }
        }

        public override double Frequency
        {
            get { return SignalAnalyzerModel.Frequency; }
            set { SignalAnalyzerModel.Frequency = value; }
        }

        public override long CaptureLength
        {
            get { return SignalAnalyzerModel.CaptureLength; }
            set { SignalAnalyzerModel.CaptureLength = value; }
        }

        public override double SampleRate
        {
            get { return SignalAnalyzerModel.SampleRate; }
            set { SignalAnalyzerModel.SampleRate = value; }
        }

        public override SATriggerSource TriggerSource
        {
            get { return SignalAnalyzerModel.TriggerSource; }
            set { SignalAnalyzerModel.TriggerSource = value; }
        }

        public override double TriggerDelay
        {
            get { return SignalAnalyzerModel.TriggerDelay; }
            set { SignalAnalyzerModel.TriggerDelay = value; }
        }

        public override int RefPower
        {
            get { return SignalAnalyzerModel.RefPower; }
            set { SignalAnalyzerModel.RefPower = value; }
        }

        public override AutoManual RefPowerMode
        {
            get { return SignalAnalyzerModel.RefPowerMode; }
            set { SignalAnalyzerModel.RefPowerMode = value; }
        }

        public override bool MirrorSpectrumEnabled
        {
            get { return SignalAnalyzerModel.MirrorSpectrumEnabled; }
            set { SignalAnalyzerModel.MirrorSpectrumEnabled = value; }
        }

        /// <summary>
        /// Setting this swaps the model behind every delegating property; the driver assigned in
        /// the constructor belongs to the model present then, so a replacement model keeps its own
        /// Driver.
        /// </summary>
        public SignalAnalyzerModel SignalAnalyzerModel
        {
            get { return SignalAnalyzerModelSetting.Value; }
            set { SignalAnalyzerModelSetting.Value = value; }
        }

        public override bool IsConnected
        {
            get { return SignalAnalyzerModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get { return true; }
        }

        public SACaptureModel()
            : base()
        {
            DisplayName = "RF Signal Analyzer";
            Name = RFSignalAnalyzerConfigurationType.RFSignalAnalyzer;
            this.Sequence = 0;

            SignalAnalyzerModel.Driver = new SignalAnalyzer();
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return SignalAnalyzerModel;
        }

        /// <summary>
        /// The changed setting goes first to the base class and then to the analyzer model.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            SignalAnalyzerModel.Couple(currentSetting);
        }

        public override bool Connect(Connection connection = null)
        {
            using (var log = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // A null connection passes null to the model's Connect; the result is the model's
                // IsConnected flag read after the call.
                SignalAnalyzerModel.Connect(connection == null ? null : connection.SA);

                return SignalAnalyzerModel.IsConnected;
            }
        }

        public override void Disconnect(Connection connection = null)
        {
            using (var log = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // The driver is closed only when the connection carries one, but IsConnected is
                // cleared in every case.
                if (connection != null && connection.SA != null)
                {
                    connection.SA.Close();
                }

                SignalAnalyzerModel.IsConnected = false;
            }
        }

        protected override void InitializeEngines()
        {
            // SARanger pushes this model to the instrument and then auto-ranges or applies
            // RefPower, depending on RefPowerMode.
            AddEngine(typeof(Ranger), new SARanger(this));
        }

        public override WaveformCapture CreateIQCapture()
        {
            // The analyzer model's values are read at the moment of the call; FastCaptureEnabled
            // and TriggerLevel come from the analyzer model directly, as this class has no
            // override for them.
            return new WaveformCapture(
                this.Ancestor<ApplicationBase>(),
                SignalAnalyzerModel.Frequency,
                SignalAnalyzerModel.TriggerSource,
                SignalAnalyzerModel.TriggerDelay,
                SignalAnalyzerModel.SampleRate,
                SignalAnalyzerModel.RefPowerMode,
                SignalAnalyzerModel.RefPower,
                SignalAnalyzerModel.CaptureLength,
                SignalAnalyzerModel.MirrorSpectrumEnabled,
                SignalAnalyzerModel.FastCaptureEnabled,
                SignalAnalyzerModel.TriggerLevel);
        }

        public override Connection Build(Connection connection = null)
        {
            if (connection == null)
                connection = new Connection();

            // Each call makes a new driver from the current Address; one instance is stored as
            // both SA and SignalAnalyzer, so closing SA in Disconnect closes the object both names
            // refer to.
            connection.SA = new SignalAnalyzer(Address) { Log = this.Get<Log>() };
            connection.SignalAnalyzer = connection.SA;

            return connection;
        }

        public override void UpdateModelToInstrument(Connection connection)
        {
            // Expects a connection whose SA is set, as Build leaves it; a null connection or SA
            // throws here.
            connection.SA.UpdateModelToInstrument(SignalAnalyzerModel);
        }

        public override object CreateViewModel()
        {
            // The view model gets this model and the MatlabModel of the nearest ApplicationBase
            // ancestor.
            return new SACaptureViewModel(this, this.Ancestor<ApplicationBase>().MatlabModel);
        }
    }
}
