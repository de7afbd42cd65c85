namespace SignalStudio
{
    /// <summary>
    /// Fast power detector type.
    /// </summary>
    public enum DetectorTypeChoices
    {
        RmsAverage
    }

    /// <summary>
    /// Fast power frequency reference source.
    /// </summary>
    public enum FrequencyReferenceSourceChoices
    {
        AutoExternalFrequencyReference
    }

    /// <summary>
    /// Fast power IF path.
    /// </summary>
    public enum IFTypeChoices
    {
        /// <summary>
        /// Underlying values follow declaration order from 0, so inserting a member renumbers every
        /// later one.
        /// </summary>
        B10M,
        B25M,
        B40M,
        B85M,
        B125M,
        B140M,
        B160M,
        B255M,
        B510M,
        B1G
    }

    /// <summary>
    /// Fast power LO mode.
    /// </summary>
    public enum LOModeChoices
    {
        SLW
    }

    /// <summary>
    /// Fast power measurement method.
    /// </summary>
    public enum MeasurementMethodChoices
    {
        HardwareFFT
    }

    /// <summary>
    /// Fast power on/off state.
    /// </summary>
    public enum OnOffChoices
    {
        /// <summary>
        /// Off is 0, the default of the enum, so an unset field reads as Off.
        /// </summary>
        Off,
        On
    }

    /// <summary>
    /// Fast power resolution bandwidth mode.
    /// </summary>
    public enum ResolutionBWModeChoices
    {
        BestSpeed
    }

    /// <summary>
    /// Fast power signal input.
    /// </summary>
    public enum SignalInputChoices
    {
        FpMainRf
    }

    /// <summary>
    /// Fast power trigger slope.
    /// </summary>
    public enum TriggerSlopeChoices
    {
        Positive,
        Negative
    }

    /// <summary>
    /// Fast power trigger source.
    /// </summary>
    public enum TriggerSourceChoices
    {
        /// <summary>
        /// Free is 0, so an unset trigger source reads as Free.
        /// </summary>
        Free,
        Ext1,
        Ext2
    }
}
