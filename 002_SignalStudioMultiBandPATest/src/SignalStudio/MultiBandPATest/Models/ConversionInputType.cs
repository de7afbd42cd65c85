/*
 * Input types for conversion, numbered from 0. NormalizedEnvelope repeats 0, so
 * AbsoluteRFOutputVoltage is 1 and OverrideAbsoluteRF is 2.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum ConversionInputType
    {
        [Description("Normalized I/Q Amplitude")]
        NormalizedIQAmplitude,
        /// <summary>
        /// This alias equals NormalizedIQAmplitude, so Enum.ToString on 0 may return either name.
        /// </summary>
        NormalizedEnvelope = NormalizedIQAmplitude,
        [Description("Absolute RF Output Voltage")]
        AbsoluteRFOutputVoltage,
        [Description("Override Absolute RF")]
        OverrideAbsoluteRF
    }
}
