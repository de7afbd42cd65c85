namespace SignalStudio
{
    /// <summary>
    /// Avge function variables
    /// </summary>
    public enum AverageMode
    {
        /// <summary>
        /// exponential
        /// </summary>
        Exponential = 0,

        /// <summary>
        /// repeat
        /// </summary>
        Repeat = 1,
    }
}
