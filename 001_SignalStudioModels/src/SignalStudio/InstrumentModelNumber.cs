namespace SignalStudio
{
    /// <summary>
    /// Model numbers of the signal generators that the drivers tell apart; NA when the model is not one of them.
    /// </summary>
    public enum InstrumentModelNumber
    {
        /// <summary>
        /// NA is first, so it is the default value of an unset field.
        /// </summary>
        NA,
        N5182A,
        N5182B,
        E4438C,
        E8267D,
        E6607A,
        N5106A,
        M8190A
    }
}
