namespace SignalStudio
{
    /// <summary>
    ///  The application's state.
    /// </summary>
    public enum ApplicationState
    {
        /// <summary>
        /// Application is not connected with any device.
        /// </summary>
        [System.ComponentModel.Description("Idle")]
        Idle,

        /// <summary>
        /// Application is connected with device.
        /// </summary>
        [System.ComponentModel.Description("Connected")]
        Connected,
    }
}
