namespace SignalStudio
{
    /// <summary>
    /// RF path of the upconverter's low band.
    /// </summary>
    public enum LowBandRFPath
    {
        /// <summary>
        /// These names are sent to the instrument as written, so renaming them changes the command.
        /// </summary>
        Normal,
        Wide
    }

    /// <summary>
    /// I/Q path of the upconverter.
    /// </summary>
    public enum IQPath
    {
        /// <summary>
        /// This is the only member, which is why the I/Q path setting is read-only.
        /// </summary>
        Wide
    }
}
