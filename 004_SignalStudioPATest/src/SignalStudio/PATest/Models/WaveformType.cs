namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The kinds of waveform PA Test plays. Names that different versions gave one kind share its value.
    /// </summary>
    public enum WaveformType
    {
        /// <summary>
        /// Enum.ToString on a value that several names share may return any of those names.
        /// </summary>
        SignalStudioWaveform,
        SignalStudio = SignalStudioWaveform,
        SignalStudioFile = SignalStudioWaveform,
        File = SignalStudioWaveform,
        Wfm = SignalStudioWaveform,
        /// <summary>
        /// An unassigned member takes the previous value plus one, so this is 1,
        /// PredefinedWaveforms 2 and RandomData_QAM256 3.
        /// </summary>
        UserDefinedWaveform,
        UserDefined = UserDefinedWaveform,
        User = UserDefinedWaveform,
        Generic = UserDefinedWaveform,
        TextFormat = UserDefinedWaveform,
        PredefinedWaveforms,
        Preload = PredefinedWaveforms,
        RandomData_QAM256,
        FromMatlab,
        MatlabWorkspace = FromMatlab,
        InstrumentWaveform,
        InstrumentFile = InstrumentWaveform,
        FileGroup,
        StaticMemory,
        AnalysisWindow,
        ModulationDefinitionFile,
        SignalGenerationDefinitionFile,
        None
    }
}
