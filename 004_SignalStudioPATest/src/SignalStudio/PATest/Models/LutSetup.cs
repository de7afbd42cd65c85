/*
 * Defines the look-up table type and the order in which AM/AM and AM/PM corrections are applied.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    public enum LutTypeEnum
    {
        [Description("Normalized")]
        Normalized = 0,
        [Description("Absolute")]
        Absolute = 1,
        /// <summary>
        /// Baseband, Relative and Direct all equal Normalized (0) and show its label.
        /// </summary>
        [Description("Normalized")]
        Baseband = Normalized,
        [Description("Normalized")]
        Relative = Normalized,
        [Description("Normalized")]
        Direct = Normalized
    }
    #endregion

    public enum LutApplyModeEnum
    {
        [Description("AM/AM, then AM/PM")]
        AmamThenAmpm = 0,
        [Description("AM/PM, then AM/AM")]
        AmpmThenAmam = 1,
        [Description("AM/AM Only")]
        AmamOnly = 2,
        [Description("AM/PM Only")]
        AmpmOnly = 3,
        /// <summary>
        /// AmamAndAmpm is 0, the same as AmamThenAmpm, so it means AM/AM applied first.
        /// </summary>
        [Description("AM/AM, then AM/PM")]
        AmamAndAmpm = AmamThenAmpm
    }
}
