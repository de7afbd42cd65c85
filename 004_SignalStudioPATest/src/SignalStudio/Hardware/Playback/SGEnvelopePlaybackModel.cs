namespace SignalStudio.Hardware.Playback
{
    using System;
    using System.ComponentModel.Composition;
    using System.Reflection;
    using SignalStudio.Hardware.EnvelopePlayback;

    /// <summary>
    /// Envelope playback through an MXG/EXG signal generator (SCPI): the envelope waveform plays on the generator's
    /// baseband and leaves at its I output, which drives the envelope tracking power supply.
    /// </summary>
    [Export(typeof(EnvelopePlaybackModel))]
    public class SGEnvelopePlaybackModel : EnvelopePlaybackModel
    {
        public override bool IsConnected
        {
            get { return EnvelopeSignalGeneratorModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get { return true; }
        }

        public SGEnvelopePlaybackModel()
            : base()
        {
            DisplayName = "MXG/EXG";
            Name = EnvelopeSignalGeneratorConfigurationType.SignalGenerator;
            // The Sequence differs from the arbitrary waveform generator model, which uses 0.
            this.Sequence = 1;

            // Gives a default identity and driver until a connected generator replaces them.
            EnvelopeSignalGeneratorModel.IdentitySetting.Init("Keysight, N5182B");
            EnvelopeSignalGeneratorModel.Driver = new EnvelopeSignalGenerator();
        }

        // The MXG hosts the real-time PA Test application that makes the envelope (RealtimeETWaveformGenerator).
        public override bool CanSupportRealtime()
        {
            return true;
        }

        public override bool Connect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // Uses the connection.Awg slot like the AWG model. Build stores the
                // EnvelopeSignalGenerator there.
                EnvelopeSignalGeneratorModel.Connect(connection == null ? null : connection.Awg);

                return EnvelopeSignalGeneratorModel.IsConnected;
            }
        }

        public override void Disconnect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                if (connection != null && connection.Awg != null)
                {
                    connection.Awg.Close();
                }

                EnvelopeSignalGeneratorModel.IsConnected = false;
            }
        }

        /// <summary>
        /// Adds the generator to the connection as <see cref="Connection.Awg"/>, an <see cref="EnvelopeSignalGenerator"/>.
        /// </summary>
        public override Connection Build(Connection connection = null)
        {
            if (connection == null)
                connection = new Connection();

            // A new driver on the current resource each time. Play and SelectWaveform cast
            // connection.Awg back to this type.
            connection.Awg = new EnvelopeSignalGenerator(EnvelopeSignalGeneratorModel.CurrentResource);

            return connection;
        }

        /// <summary>
        /// Plays the selected envelope waveform at the envelope sample rate, scaled to the peak voltage.
        /// </summary>
        public override void Play(Connection connection)
        {
            // connection.Awg must come from this model's Build. A driver of any other type makes
            // the cast null, and the next line throws.
            var sg = (connection.Awg as EnvelopeSignalGenerator).SignalGenerator;

            sg.SampleClock = EnvelopeSignalGeneratorModel.SampleRate;
            // Scaling is PeakVoltage × 100 × Scaling. For example, 0.5 × 100 × 1 gives 50.
            sg.RuntimeScaling = EnvelopeSignalGeneratorModel.PeakVoltage * 100 * EnvelopeSignalGeneratorModel.Scaling;
            // The ARB is turned on last, after the clock and scaling are set.
            sg.ArbEnabled = true;
        }

        /// <summary>
        /// Selects an envelope waveform that is already on the generator.
        /// </summary>
        public override void SelectWaveform(Connection connection, string waveformName)
        {
            var sg = (connection.Awg as EnvelopeSignalGenerator).SignalGenerator;

            // A name not found on the generator is reported as an exception rather than leaving
            // the previous waveform playing.
            if (!sg.SelectWaveform(waveformName))
            {
                throw new InvalidOperationException(string.Format("The waveform {0} can't be selected because it doesn't exist on the signal generator.", waveformName));
            }
        }

        public override object CreateViewModel()
        {
            return new EnvelopePlaybackViewModel(this);
        }
    }
}
