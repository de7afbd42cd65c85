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

        /// <summary>
        /// Application has run and its waveform is playing: names of <see cref="Connected"/>.
        /// </summary>
        Ready = Connected,
        /// <summary>
        /// Ready and Playing share Connected's value 1, and Disconnected shares Idle's value 0. A
        /// switch cannot list both names, and ToString may return either.
        /// </summary>
        Playing = Connected,

        /// <summary>
        /// Application is not connected: a name of <see cref="Idle"/>.
        /// </summary>
        Disconnected = Idle,

        /// <summary>
        /// Application has closed.
        /// </summary>
        [System.ComponentModel.Description("Exited")]
        Exited = Connected + 1,
    }
}
