namespace SignalStudio
{
    /// <summary>
    /// Enumeration used to shows modes for Operating Aux I/O operation.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AuxOperatingMode
    {
        /// <summary>
        /// Value for dedicated
        /// </summary>
        Dedicated,

        /// <summary>
        /// Value for multiplexed
        /// </summary>
        Multiplexed,
    }
}
