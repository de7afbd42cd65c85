/*
 * Declares the option types for PA test measurement setup: an event handler signature taking
 * PropertySpecEventArgs, a graph plotting callback, the ACP offset names, general averaging and
 * switch settings, and the ACP configuration choices. These types hold no state and run no logic.
 * They only fix the names and integer values that other code passes around. Several ACP enums give
 * a second name to an existing value, so both names compare equal.
 */
using System.ComponentModel;
using SignalStudio.PATest.Measurement.ACP;

namespace SignalStudio.PATest.Models
{
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);

    /// <summary>
    /// Callback shape for drawing a trace: waveform samples, a span given as text, a marker byte
    /// array, an index and an offset frequency.
    /// </summary>
    public delegate void PlotGraph(double[] waveform, string span, byte[] markers, int index, double offFreq);

    public enum ACPOffset
    {
        [Description("Offset A")]
        OffsetA = 0,
        [Description("Offset B")]
        OffsetB = 1,
        [Description("Offset C")]
        OffsetC = 2,
        [Description("Offset D")]
        OffsetD = 3,
        [Description("Offset E")]
        OffsetE = 4,
        [Description("Offset F")]
        OffsetF = 5
    }
}

namespace SignalStudio.PATest.Measurement
{
    public enum SAppType
    {
        LTE_FDD,
        LTE_TDD,
        WLAN
    }

    public enum AverageMode
    {
        Exp = 0,
        Repeat = 1
    }

    public enum ParameterAutoManual
    {
        Auto = 0,
        Manual = 1
    }

    /// <summary>
    /// On is 0, so default(ParameterOnOff) and any unset field of this type read as On, not Off.
    /// </summary>
    public enum ParameterOnOff
    {
        On = 0,
        Off = 1
    }
}

namespace SignalStudio.PATest.Measurement.ACP
{
    #region ACP Enums
    public enum FilterTypeSetting
    {
        Gaussian = 0,
        Flattop = 1
    }

    public enum FilterBWSetting
    {
        DB3 = 0,
        DB6 = 1
    }

    public enum OffsetSide
    {
        Neg = 0,
        Both = 1,
        Pos = 2,
        /// <summary>
        /// Lower, Asymmetric and Upper reuse 0, 1 and 2, so Lower == Neg and Upper == Pos.
        /// </summary>
        Lower = Neg,
        Asymmetric = Both,
        Upper = Pos
    }

    public enum OffsetFreqDefine
    {
        CenterToCenter = 0,
        CenterToEdge = 1,
        EdgeToCenter = 2,
        EdgeToEdge = 3,
        AbsoluteFromTwoCarrierCenter = CenterToCenter,
        RelativeFromTwoCarrier = CenterToEdge,
        RelativeFromTwoCarrierCenter = EdgeToCenter,
        RelativeFromTwoCarrierEdge = EdgeToEdge
    }

    public enum AcpMeasMethod
    {
        IntegrationBW = 0,
        FilterdIBW = 1,
        RBW = 2,
        Fast = 3
    }

    public enum CarrierOffsetMethod
    {
        IntegBW = 0,
        RrcWeighted = 1
    }

    public enum MeasType
    {
        TotalPowerRef = 0,
        PSDRef = 1
    }

    public enum PSDRefUnit
    {
        dBmPerHz = 0,
        dBmPerMHz = 1
    }

    public enum FailMask
    {
        Absolute = 0,
        Relative = 1,
        Abs_AND_Rel = 2,
        Abs_OR_Rel = 3
    }

    #endregion
}
