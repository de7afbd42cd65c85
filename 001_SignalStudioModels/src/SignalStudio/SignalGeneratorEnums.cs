namespace SignalStudio
{
    /// <summary>
    /// Polarity of a marker, strobe or external trigger; Normal is Positive and Inverted or Reverse is Negative.
    /// </summary>
    public enum Polarity
    {
        Positive,
        Negative,
        /// <summary>
        /// Aliases share the value of the member they name, so Enum.GetValues lists duplicates and
        /// a switch may hold only one case label per value. ToString on Negative can print any of
        /// its three names, so compare values rather than names.
        /// </summary>
        Normal = Positive,
        Inverted = Negative,
        Reverse = Negative
    }

    /// <summary>
    /// Marker that drives a dual ARB marker function (RF blanking, ALC hold, alternate amplitude).
    /// </summary>
    public enum MarkerRouting
    {
        /// <summary>
        /// None is 0, which makes it the default of an unassigned field. Later members take values
        /// by declaration order, so inserting one shifts every value after it.
        /// </summary>
        None,
        Marker1,
        Marker2,
        Marker3,
        Marker4,
        AlcHold,
        Pulse0,
        CLK,
        CPLD
    }

    /// <summary>
    /// ARB trigger type.
    /// </summary>
    public enum TriggerType
    {
        Continuous,
        Single,
        Gated,
        SegmentAdvance,
        Off,
        Immediate,
        Swept,
        External,
        EdgeTrigger
    }

    /// <summary>
    /// ARB trigger source.
    /// </summary>
    public enum TriggerSource
    {
        External,
        Bus,
        TriggerKey,
        Internal,
        OneShot,
        External1,
        Key
    }

    /// <summary>
    /// Connector of an external ARB trigger.
    /// </summary>
    public enum ExternalSource
    {
        PatternTriggerIn1,
        PatternTriggerIn2,
        Probe,
        Trigger_Connector,
        Source2,
        Between
    }

    /// <summary>
    /// Behaviour of the continuous ARB trigger type.
    /// </summary>
    public enum Continuous
    {
        FreeRun,
        TriggerAndRun,
        ResetAndRun,
        /// <summary>
        /// A member may share its enum's name; Continuous.Continuous here is the member with value
        /// 3.
        /// </summary>
        Continuous,
        Single,
        On,
        Off,
        Enabled,
        One,
        False
    }

    /// <summary>
    /// Retrigger behaviour of the single ARB trigger type.
    /// </summary>
    public enum SingleTrigger
    {
        BufferedTrigger,
        NoRetrigger,
        RestartOnTrigger
    }

    /// <summary>
    /// Behaviour of the segment advance ARB trigger type.
    /// </summary>
    public enum SegmentAdvance
    {
        /// <summary>
        /// These Continuous and Single belong to SegmentAdvance and are unrelated to
        /// Continuous.Continuous and Continuous.Single; the two enums cannot be compared without a
        /// cast.
        /// </summary>
        Continuous,
        Single
    }

    /// <summary>
    /// Active level of the gated ARB trigger type.
    /// </summary>
    public enum Gated
    {
        ActiveHigh,
        ActiveLow
    }

    /// <summary>
    /// Role of the generator in multi baseband generator synchronization.
    /// </summary>
    public enum MultiBbgSync
    {
        /// <summary>
        /// Off is 0, so a default MultiBbgSync value is Off.
        /// </summary>
        Off,
        Master,
        Slave
    }

    /// <summary>
    /// Source of the ARB VCO clock.
    /// </summary>
    public enum VcoClock
    {
        Internal,
        External
    }

    /// <summary>
    /// Source of the ARB reference.
    /// </summary>
    public enum Reference
    {
        Internal,
        External
    }

    /// <summary>
    /// I/Q modulation filter.
    /// </summary>
    public enum IQModFilter
    {
        Auto,
        Bw2_1MHz,
        Bw40MHz,
        Through,
        Disabled,
        Wide,
        Standard,
        Enhanced
    }

    /// <summary>
    /// I/Q output filter.
    /// </summary>
    public enum IQOutputFilter
    {
        Auto,
        Bw40MHz,
        Through,
        Disabled,
        Standard,
        Wide
    }

    /// <summary>
    /// ARB modulation filter type.
    /// </summary>
    public enum ModulationFilter
    {
        RootNyquist,
        Nyquist,
        User,
        U2TxParametric
    }

    /// <summary>
    /// How the I/Q modulator attenuation is set.
    /// </summary>
    public enum ModulationAttenuationMode
    {
        Auto,
        Manual,
        Fixed,
        Normalize,
        Disabled,
        CustomIQModulationAttenuation,
        CrestFactor
    }

    /// <summary>
    /// Path that the I/Q corrections are optimized for.
    /// </summary>
    public enum IQCorrectionOptimizedPath
    {
        RFOutput,
        ExternalIQOutput
    }

    /// <summary>
    /// Path that the I/Q timing skew applies to.
    /// </summary>
    public enum IQTimingSkewPath
    {
        RF,
        BB
    }

    /// <summary>
    /// ALC power search mode.
    /// </summary>
    public enum PowerSearchMode
    {
        Manual,
        Auto,
        Span
    }

    /// <summary>
    /// Reference of the ALC power search.
    /// </summary>
    public enum PowerSearchReference
    {
        Fixed,
        Rms,
        Manual,
        Modulated,
        Peak
    }

    /// <summary>
    /// RF output level during the power search.
    /// </summary>
    public enum RFDuringPowerSearch
    {
        Normal,
        Minimum
    }
}
