namespace SignalStudio
{
    /// <summary>
    /// An output channel of a two channel instrument, numbered as in its SCPI commands (":ABOR1", ":ABOR2").
    /// </summary>
    public enum Channel
    {
        /// <summary>
        /// The values are the SCPI channel suffixes, so they must stay 1 and 2.
        /// </summary>
        Channel1 = 1,
        Channel2 = 2
    }
}
