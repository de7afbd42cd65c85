/*
 * Defines the DPD memory-polynomial options: the run mode, the least-squares solver and the
 * nonlinear order selection. DpdModeEnum has only two distinct values, and six alias names fold
 * onto them with matching labels.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    public enum DpdModeEnum
    {
        [Description("Extract and Apply")]
        ExtractAndApply = 0,
        [Description("Apply Only")]
        ApplyOnly = 1,
        /// <summary>
        /// Extract, Natural and Run are 0, and Hardware, Simulate and AmAmAmPmToDPD are 1, so a
        /// switch over this enum sees just two cases.
        /// </summary>
        [Description("Extract and Apply")]
        Extract = ExtractAndApply,
        [Description("Extract and Apply")]
        Natural = ExtractAndApply,
        [Description("Extract and Apply")]
        Run = ExtractAndApply,
        [Description("Apply Only")]
        Hardware = ApplyOnly,
        [Description("Apply Only")]
        Simulate = ApplyOnly,
        [Description("Apply Only")]
        AmAmAmPmToDPD = ApplyOnly
    }
    public enum ModelIdentificationAlgorithmEnum
    {
        [Description("LSE using QR")]
        QR = 0,
        [Description("LSE using SVD")]
        Svd = 1
    }
    public enum NonlinearOrderSelectionEnum
    {
        [Description("ALL Orders")]
        AllOrder = 0,
        [Description("Only Odd")]
        OnlyOdd = 1
    }
    #endregion
}
