namespace SignalStudio
{
    /// <summary>
    /// Signal generator memory that a waveform is downloaded to (WFM, NVWFM, SWFM).
    /// </summary>
    public enum StorageUnit
    {
        /// <summary>
        /// Member order fixes the underlying values: Wfm 0, NvWfm 1, Swfm 2.
        /// </summary>
        Wfm,
        NvWfm,
        Swfm
    }
}
