namespace SignalStudio
{
    /// <summary>
    /// The burst trigger mode
    /// </summary>
    public enum AwgBurstMode
    {
        ///<summary>The Burst Mode Is Triggered.</summary>
        Triggered,
        ///<summary>The Burst Mode Is Gated.</summary>
        Gated
    }

    /// <summary>
    /// Defines generator channel.
    /// </summary>
    public enum AwgChannel
    {
        /// <summary>Channel 1.</summary>
        Ch1,
        /// <summary>Channel 2.</summary>
        Ch2
    }

    /// <summary>
    /// The cutoff frequency of the selected filter
    /// </summary>
    public enum AwgFilter
    {
        ///<summary>Normal Filter Mode.</summary>
        Normal,
        ///<summary>Step Filter Mode.</summary>
        Step,
        ///<summary>Filter Is Off.</summary>
        Off
    }

    /// <summary>
    /// The type of stimulus produced at the generator output.
    /// </summary>
    public enum AwgFunction
    {
        /// <summary>Sinusoidal waveform.</summary>
        Sinusoid,
        /// <summary>Square waveform.</summary>
        Square,
        /// <summary>Triangular waveform.</summary>
        Triangle,
        /// <summary>Ramp waveform.</summary>
        Ramp,
        /// <summary>Pulse waveform.</summary>
        Pulse,
        /// <summary>Pseudo random binary sequence waveform.</summary>
        Prbs,
        /// <summary>White noise.</summary>
        Noise,
        /// <summary>Arbitrary waveform.</summary>
        Arb,
        /// <summary>Constant high or low.</summary>
        DC,
        /// <summary>Arbitrary waveform, by its long SCPI name.</summary>
        Arbitrary,
        /// <summary>Arbitrary waveform.</summary>
        ArbWaveForm,
        /// <summary>User waveform.</summary>
        User,
        /// <summary>A built-in function.</summary>
        Func,
        /// <summary>Amplitude waveform.</summary>
        Amplitude
    }

    /// <summary>
    /// The type of output controlled while in Gated burst mode.
    /// </summary>
    public enum AwgOutputMode
    {
        /// <summary>The output is propagated without gating.</summary>
        Normal,

        /// <summary>The output is gated.</summary>
        Gated
    }

    /// <summary>
    /// Generates a clock oriented output signal or a programmable marker depending on the mode.
    /// </summary>
    public enum AwgOutputSyncMode
    {
        /// <summary>Normal Output Sync mode.</summary>
        Normal,
        /// <summary>Carrier frquency is used to output the clock.</summary>
        Carrier,
        /// <summary>Sets the clock to toggle synchronously with the baseband marker bits.</summary>
        Marker
    }

    /// <summary>
    /// The polarity of the selected generator output channel.
    /// </summary>
    public enum AwgPolarity
    {
        /// <summary>The output channel of the specified source is positive.</summary>
        Normal,

        /// <summary>The output channel of the specified source is inverted.</summary>
        Inverted
    }
}
