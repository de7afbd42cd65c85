namespace SignalStudio
{
    /// <summary>
    /// Trigger source of a signal analyzer capture.
    /// </summary>
    public enum SATriggerSource
    {
        /// <summary>
        /// Only the first seven members, Immediate through RFBurst, are offered by the analyzer
        /// model's trigger source setting.
        /// </summary>
        Immediate,
        Video,
        Line,
        External1,
        External2,
        External3,
        RFBurst,
        Frame,
        IF,
        External,
        None,
        IqHs,
        IFNotch,
        CPR,
        Ch4Ext,
        PrimarySync,
        SecondarySync,
        Port,
        PortBackPanel,
        Power,
        ACLine,
        FreeRun,
        TriggerSourceIF,
        TriggerSourceIFPowerLevel400Mv,
        TriggerSourceVideo,
        TriggerSourceVideoPowerLevel400Mv,
        TriggerSourceExternal,
        TriggerSourceExternal2,
        TriggerSourceTriggerPort,
        SoftTrigger,
        AutoTrigger
    }

    /// <summary>
    /// IF gain of the spectrum and waveform measurements.
    /// </summary>
    public enum IFGain
    {
        Auto
    }

    /// <summary>
    /// Band of the internal preamplifier.
    /// </summary>
    public enum Preamplifier
    {
        Off,
        Low,
        Full,
        X20dB,
        X35dB
    }

    /// <summary>
    /// Phase noise optimization, sent as its number ([:SENSe]:WAVeform:FREQuency:SYNThesis 1|2|3).
    /// </summary>
    public enum PhNoiseOpt
    {
        /// <summary>
        /// The numbers are the command arguments themselves, so renumbering a member selects a
        /// different synthesis mode on the instrument.
        /// </summary>
        BestCloseIn = 1,
        BestWideOffset = 2,
        FastTuning = 3
    }

    /// <summary>
    /// Digital IF filter type of the waveform measurement ([:SENSe]:WAVeform:DIF:FILTer:TYPE GAUSsian|FLATtop).
    /// </summary>
    public enum WaveformFilterType
    {
        Gaussian,
        Flattop
    }
}
