namespace SignalStudio
{
    /// <summary>
    /// Operate Modes for the Ag. e4422b generator
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AutoManual
    {
        /// <summary>
        /// The ALC hold mode causes the sample picked from the detector output the first time the source setting has changed.
        /// </summary>
        Auto,

        /// <summary>
        /// The manual mode is chosen, the automatic measurement are disable
        /// </summary>
        Manual,
    }
}
