namespace SignalStudio
{
    using System.Diagnostics;

    /// <summary>
    /// The envelope source when it is an MXG/EXG signal generator (<see cref="EnvelopeSignalGeneratorConfigurationType.SignalGenerator"/>):
    /// the envelope waveform plays on the generator's baseband, which <see cref="SignalGenerator"/> drives.
    /// </summary>
    public class EnvelopeSignalGenerator : ArbitraryWaveformGenerator
    {
        /// <summary>
        /// Created on first use by the SignalGenerator property and kept for the life of this
        /// object.
        /// </summary>
        private SignalGenerator signalGenerator;

        public EnvelopeSignalGenerator()
            : base()
        {
        }

        public EnvelopeSignalGenerator(HardwareResource resource)
            : base(resource)
        {
        }

        public SignalGenerator SignalGenerator
        {
            get
            {
                if (this.signalGenerator == null)
                {
                    this.signalGenerator = new SignalGenerator(this.HardwareResource);
                }

                return this.signalGenerator;
            }
        }

        /// <summary>
        /// Hidden from debugger windows, like the other overrides below, so inspecting the object
        /// does not evaluate getters that create and call SignalGenerator.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override bool OutputEnabled
        {
            get
            {
                return SignalGenerator.ArbEnabled;
            }
            set
            {
                SignalGenerator.ArbEnabled = value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double SampleRate
        {
            get
            {
                return SignalGenerator.SampleClock;
            }
            set
            {
                SignalGenerator.SampleClock = value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double TriggerDelay
        {
            get
            {
                return SignalGenerator.ExternalDelayTime;
            }
            set
            {
                SignalGenerator.ExternalDelayTime = value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override AwgTriggerSource TriggerSource
        {
            get
            {
                // Any generator trigger source other than Bus reads back as External.
                return SignalGenerator.TriggerSource == SignalStudio.TriggerSource.Bus ? AwgTriggerSource.Bus : AwgTriggerSource.External;
            }
            set
            {
                // Only Bus or External is ever written to the generator.
                SignalGenerator.TriggerSource = value == AwgTriggerSource.Bus ? SignalStudio.TriggerSource.Bus : SignalStudio.TriggerSource.External;
            }
        }

        // the DC offset of the I output, which drives the envelope tracking power supply
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double VoltageOffset
        {
            get
            {
                return SignalGenerator.QueryNumber(":SOURce:DM:IQADjustment:EXTernal:IOFFset?");
            }
            set
            {
                SignalGenerator.SendNumber(":SOURce:DM:IQADjustment:EXTernal:IOFFset", value);
            }
        }

        /// <summary>
        /// Plays the 16-bit envelope samples as the I of the I/Q waveform WFM1:<paramref name="instrumentFileName"/>, with Q zero.
        /// </summary>
        public override void Download(byte[] data, string instrumentFileName, bool selectWaveform = true)
        {
            // Each 2-byte sample becomes a 4-byte I/Q pair. Bytes [a,b,c,d] become
            // [a,b,0,0,c,d,0,0]: i=0 fills iq[0..1] and i=2 fills iq[4..5], while the Q bytes keep
            // the array's zero default.
            var iq = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i += 2)
            {
                iq[2 * i] = data[i];
                iq[2 * i + 1] = data[i + 1];
            }

            SignalGenerator.Download(iq, instrumentFileName, selectWaveform);
        }

        public override void Abort()
        {
            // Stopping playback disables the ARB, which is also what setting OutputEnabled to
            // false does.
            SignalGenerator.ArbEnabled = false;
        }

        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            // Both conditions must hold: the model must be an EnvelopeSignalGeneratorModel, and
            // the connected model number must pass ModelNumberInfo.IsSG.
            return model is EnvelopeSignalGeneratorModel && ModelNumberInfo.IsSG(scpi.HardwareResource.ModelNumber);
        }
    }
}
