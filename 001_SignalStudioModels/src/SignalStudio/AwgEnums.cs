namespace SignalStudio
{
    /// <summary>
    /// How channel 2 tracks channel 1 (SCPI SOURce:TRACk ON|OFF|INVerted).
    /// </summary>
    public enum AwgTrack
    {
        /// <summary>
        /// Off is 0, which is both default(AwgTrack) and the initial value of TrackSetting.
        /// </summary>
        Off,
        On,
        Inverted,
        Waveform,
        Both,
        AmAllWaveforms
    }

    /// <summary>
    /// Slope of the trigger input (SCPI TRIGger:SLOPe POSitive|NEGative).
    /// </summary>
    public enum AwgTriggerSlope
    {
        /// <summary>
        /// Positive is 0, which is both the default value and the initial value of
        /// TriggerSlopeSetting.
        /// </summary>
        Positive,
        Negative,
        Rising
    }

    /// <summary>
    /// Trigger source (SCPI TRIGger:SOURce IMMediate|EXTernal|TIMer|BUS).
    /// </summary>
    public enum AwgTriggerSource
    {
        Immediate,
        External,
        Timer,
        Bus,
        Internal,
        Trigger1,
        SignalGenerator,
        AnalogWaveformGenerator
    }

    /// <summary>
    /// Unit of the output amplitude (SCPI VOLTage:UNIT VPP|VRMS|DBM).
    /// </summary>
    public enum AwgVoltageUnit
    {
        Vpp,
        Vrms,
        Dbm
    }
}
