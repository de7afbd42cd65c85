namespace SignalStudio
{
    /// <summary>
    /// The envelope source when it is an MXG/EXG signal generator (<see cref="EnvelopeSignalGeneratorConfigurationType.SignalGenerator"/>):
    /// the envelope waveform plays on the generator's baseband, which <see cref="SignalGenerator"/> drives.
    /// </summary>
    public class EnvelopeSignalGenerator : ArbitraryWaveformGenerator
    {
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

        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            return model is EnvelopeSignalGeneratorModel && ModelNumberInfo.IsSG(scpi.HardwareResource.ModelNumber);
        }
    }
}
