namespace SignalStudio
{
    /// <summary>
    /// What a waveform marker is used for (routed to the generator's marker functions).
    /// </summary>
    public enum MarkerMappingEnum
    {
        /// <summary>
        /// Members are numbered by position, so inserting or reordering shifts the values of later
        /// ones. User/USER and RFBLANKING/RfBlanking are separate members.
        /// </summary>
        None,
        FromWaveformFile,
        User,
        USER,
        Enable,
        Trigger,
        Pattern,
        CommandLevel,
        WaveformStart,
        WaveformLength,
        Pulse,
        PulseBlank,
        Pulse_SignalGenerator,
        Pulse_AwgAndUpConverter,
        WfmPulseAndLevelOrWfmPulse,
        ALCHold,
        AlcHold_AwgAndUpConverter,
        RFALC,
        RFAlcControl,
        RFPulse,
        RFBLANKING,
        RfBlanking,
        RfControl,
        PaEnableMask,
        PaCurrent_AwgAndUpConverter,
        PaEnvelopDelayCorrection_AwgAndUpConverter,
        I120MHz,
        Q120MHz
    }
}
