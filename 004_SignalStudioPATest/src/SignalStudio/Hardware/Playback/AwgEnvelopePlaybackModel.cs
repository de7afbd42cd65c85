namespace SignalStudio.Hardware.Playback
{
    using System.ComponentModel.Composition;
    using System.Reflection;
    using SignalStudio.Hardware.EnvelopePlayback;

    /// <summary>
    /// Envelope playback through an arbitrary waveform generator (33522B, 33622A, 33611A; SCPI): the envelope
    /// waveform plays on channel 1 and drives the envelope tracking power supply.
    /// </summary>
    [Export(typeof(EnvelopePlaybackModel))]
    public class AwgEnvelopePlaybackModel : EnvelopePlaybackModel
    {
        public override bool IsConnected
        {
            get { return EnvelopeSignalGeneratorModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get { return true; }
        }

        public AwgEnvelopePlaybackModel()
            : base()
        {
            DisplayName = "Arbitrary Waveform Generator";
            Name = EnvelopeSignalGeneratorConfigurationType.ArbitraryWaveformGenerator;
            this.Sequence = 0;
        }

        public override bool Connect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // Reads the driver from connection.Awg, where Build puts it. A null connection
                // passes null to the generator model.
                EnvelopeSignalGeneratorModel.Connect(connection == null ? null : connection.Awg);

                return EnvelopeSignalGeneratorModel.IsConnected;
            }
        }

        public override void Disconnect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // Only the driver in the connection is closed. IsConnected is cleared in every
                // case.
                if (connection != null && connection.Awg != null)
                {
                    connection.Awg.Close();
                }

                EnvelopeSignalGeneratorModel.IsConnected = false;
            }
        }

        /// <summary>
        /// Adds the generator to the connection as <see cref="Connection.Awg"/>, with the driver that matched the
        /// connected model (<see cref="ArbitraryWaveformGenerator"/> or <see cref="Awg33611A"/>).
        /// </summary>
        public override Connection Build(Connection connection = null)
        {
            if (connection == null)
                connection = new Connection();

            // Makes a new driver of the same runtime type as the model's Driver. That type must
            // derive from ArbitraryWaveformGenerator; otherwise the cast gives null and the
            // Connect below throws.
            var awg = TypeCache.GetItem(EnvelopeSignalGeneratorModel.Driver.GetType()).CreateInstance() as ArbitraryWaveformGenerator;
            awg.Connect(EnvelopeSignalGeneratorModel.CurrentResource);
            connection.Awg = awg;

            return connection;
        }

        /// <summary>
        /// Sends the envelope generator settings and plays the selected arbitrary waveform.
        /// </summary>
        public override void Play(Connection connection)
        {
            var awg = connection.Awg;

            // The model settings go first. The offset, the arbitrary function and the output state
            // are set after them, so the output is switched last.
            awg.UpdateModelToInstrument(EnvelopeSignalGeneratorModel);
            awg.VoltageOffset = EnvelopeSignalGeneratorModel.VoltageOffset;
            awg.Function = AwgFunction.Arbitrary;
            awg.OutputEnabled = EnvelopeSignalGeneratorModel.OutputEnabled;
        }

        /// <summary>
        /// Selects a waveform that is already in the generator's volatile memory as the arbitrary waveform.
        /// </summary>
        public override void SelectWaveform(Connection connection, string waveformName)
        {
            var awg = connection.Awg;

            // The name is sent inside double quotes, as a SCPI string parameter. For example,
            // wave1 becomes "wave1", so the name must not carry quotes of its own.
            awg.ArbName = "\"" + waveformName + "\"";
            // The function is set after the name so that the generator plays the waveform just
            // named.
            awg.Function = AwgFunction.Arbitrary;
        }

        public override object CreateViewModel()
        {
            return new EnvelopePlaybackViewModel(this);
        }
    }
}
