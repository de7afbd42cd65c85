namespace SignalStudio
{
    /// <summary>
    /// Arming mode of an M8190A channel.
    /// </summary>
    public enum AxieAwgArmMode
    {
        /// <summary>
        /// Members number from zero in declaration order, so reordering any enum here changes its
        /// underlying values.
        /// </summary>
        Self,
        Armed
    }

    /// <summary>
    /// Source of the M8190A arm trigger.
    /// </summary>
    public enum AxieAwgArmTriggerSource
    {
        Internal,
        External
    }

    /// <summary>
    /// Sample clock source of an M8190A channel.
    /// </summary>
    public enum AxieAwgChannelClockSource
    {
        Internal,
        External
    }

    /// <summary>
    /// DAC format of an M8190A channel.
    /// </summary>
    public enum AxieAwgDacFormat
    {
        RZ,
        DNRZ,
        NRZ,
        Doublet
    }

    /// <summary>
    /// Input impedance of the M8190A trigger and event inputs.
    /// </summary>
    public enum AxieAwgImpedance
    {
        Low,
        High
    }

    /// <summary>
    /// Waveform memory DAC width of an M8190A channel.
    /// </summary>
    public enum AxieAwgOutputDacWidth
    {
        WSPeed,
        WPRecision,
        INTX3,
        INTX12,
        INTX24,
        INTX48
    }

    /// <summary>
    /// Resolution of an M8190A channel in direct mode.
    /// </summary>
    public enum AxieAwgOutputDirectMode
    {
        Bits14,
        Bits12,
        TwoCompFilteredPlus1Direct
    }

    /// <summary>
    /// Output mode of an M8190A channel.
    /// </summary>
    public enum AxieAwgOutputMode
    {
        /// <summary>
        /// With a single member, Direct is also the default value of any field of this type.
        /// </summary>
        Direct
    }

    /// <summary>
    /// Output path of an M8190A channel.
    /// </summary>
    public enum AxieAwgOutputRoute
    {
        Direct,
        DC,
        AC
    }

    /// <summary>
    /// Source of the M8190A reference clock.
    /// </summary>
    public enum AxieAwgReferenceSource
    {
        /// <summary>
        /// External is the zero value and the model's initial reference source. ReferenceFrequency
        /// is shown only while this is selected.
        /// </summary>
        External,
        Axi,
        Internal
    }

    /// <summary>
    /// Sequencing mode of an M8190A channel.
    /// </summary>
    public enum AxieAwgSequenceMode
    {
        Arbitrary,
        STSequence,
        STScenario
    }

    /// <summary>
    /// Slope of the M8190A trigger and event inputs.
    /// </summary>
    public enum AxieAwgSlope
    {
        Positive,
        Negative,
        Either
    }

    /// <summary>
    /// Trigger mode of an M8190A channel.
    /// </summary>
    public enum AxieAwgTriggerMode
    {
        /// <summary>
        /// With a single member, Continuous is also the default value of any field of this type.
        /// </summary>
        Continuous
    }

    /// <summary>
    /// Trigger source of the M8190A model.
    /// </summary>
    public enum AxieAwgTriggerSource
    {
        /// <summary>
        /// Bus is the model's initial trigger source, and Couple lists both members as valid
        /// values.
        /// </summary>
        External,
        Bus
    }

    /// <summary>
    /// Source of the M8190A advancement event.
    /// </summary>
    public enum AxieAwgTriggerSourceAdvance
    {
        Trigger,
        Event,
        Internal
    }

    /// <summary>
    /// Source of the M8190A enable event.
    /// </summary>
    public enum AxieAwgTriggerSourceEnable
    {
        Trigger,
        Event
    }
}
