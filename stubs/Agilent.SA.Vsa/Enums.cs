// Stand-in for the enumerations of the Keysight 89600 VSA .NET API (Agilent.SA.Vsa): only the members that the
// VSA drivers of the parts use. Where driver variants spell one member two ways (Dc, DC) both names are given, with
// one value. The three status enumerations are the driver variants' names for one status register: their members
// have the bit values of that register (StatusValue combines with each of them).
using System;

namespace Agilent.SA.Vsa
{
    public enum AnalogChannelConnection
    {
        Default,
        Normal,
        Differential,
        Direct,
    }

    public enum AnalogChannelCoupling
    {
        Dc,
        DC = Dc,
    }

    public enum AverageStyle
    {
        Normal,
        Exponential,
        TRMS,
    }

    public enum TimeQualificationCriteria
    {
        None,
        Auto,
        Maximum,
    }

    public enum TraceFormatType
    {
        Log,
        SpectrumLin,
        Adc1,
    }

    public enum TriggerStyle
    {
        Free,
        External,
        EdgeExternal,
        Manual,
        Power,
        Line,
        IFMagnitude,
    }

    public enum ArrangeWindowHints
    {
        All,
        MediumPlotGrid,
        TileHorz,
    }

    public enum TraceDataSelect
    {
        Magnitude,
    }

    public enum InstrumentType
    {
        UserDefined,
        Tcpip,
        Analyzer,
    }

    /// <summary>Bits of the measurement status register (names of Vsa driver of SignalStudio.Hardware).</summary>
    [Flags]
    public enum StatusBit
    {
        Complete = StatusValue.Done,
        QuestReadingData = StatusValue.Reading,
        QuestWaitTrigDropped = StatusValue.WaitingForTrigger,
        QuestADCOverload = StatusValue.Overload,
    }

    /// <summary>Bits of the measurement status register (names of the multi-channel VSA drivers).</summary>
    [Flags]
    public enum VsaMeasurementStatus
    {
        Done = StatusValue.Done,
        Reading = StatusValue.Reading,
        WaitingForTrigger = StatusValue.WaitingForTrigger,
        AdcOverload = StatusValue.Overload,
    }

    /// <summary>Bits of the measurement status register (names of the scope and analyzer driver).</summary>
    [Flags]
    public enum MeasurementStatusBits
    {
        Overloaded = StatusValue.Overload,
    }
}
