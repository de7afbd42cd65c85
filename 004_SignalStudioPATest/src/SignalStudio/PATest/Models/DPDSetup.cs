/*
 * Defines the DPD setup choices: the power reference point, PA model type, alignment criteria and
 * measurement display option. Alias names reuse the value of their primary member.
 */
using System;
using System.ComponentModel;
using SignalStudio;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    /// <summary>
    /// Conversion of this enum goes through EnumDescConverter.
    /// </summary>
    [TypeConverterAttribute(typeof(EnumDescConverter))]
    public enum PowerModeEnum
    {
        [Description("PA Input")]
        PAInput = 0,
        [Description("PA Output")]
        PAOutput = 1
    }
    #endregion

    public enum DpdPAModelEnum
    {
        [Description("Memory Polynomial")]
        MemoryPolynomial = 0,
        [Description("Volterra Series")]
        Volterra = 1,
        [Description("Look-up Table")]
        Lut = 2,
        [Description("User-defined Executable")]
        UserDefined = 3,
        [Description("User-defined MATLAB Script")]
        MathScript = 4,
        /// <summary>
        /// Each alias below repeats its primary member's Description, so a label read through any
        /// name matches.
        /// </summary>
        [Description("Memory Polynomial")]
        MemPoly = MemoryPolynomial,
        [Description("Memory Polynomial")]
        Memory = MemoryPolynomial,
        [Description("Look-up Table")]
        IQLut = Lut,
        [Description("User-defined Executable")]
        UserDefinedCurves = UserDefined,
        [Description("User-defined MATLAB Script")]
        Matlab = MathScript
    }

    public enum AlignmentCriteria
    {
        [Description("AM-AM")]
        AMAM = 0,
        [Description("ACP")]
        ACP = 1,
        DeltaEvmamAm = AMAM,
        ErrorVectorMagnitude = AMAM,
        /// <summary>
        /// The explicit 2 is needed. Without it, MinPower would follow ErrorVectorMagnitude and get
        /// 0 + 1 = 1, colliding with ACP.
        /// </summary>
        [Description("Minimum Power")]
        MinPower = 2,
        [Description("Maximum RF")]
        MaxRF = 3
    }

    public enum MeasurementDisplayOption
    {
        [Description("Show w/o DPD")]
        WithOutDpdOnly = 0,
        [Description("Show w/ DPD")]
        WithDpdOnly = 1,
        [Description("Show Both")]
        ShowBoth = 2
    }
}
