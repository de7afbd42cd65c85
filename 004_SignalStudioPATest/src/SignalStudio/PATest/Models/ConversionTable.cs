/*
 * Defines the enums for conversion table input, file format, instrument state register and
 * reference signal, each labeled member carrying a Description. Several names are aliases that
 * share an integer with a primary member. Once stored as a value, an alias and its primary member
 * compare equal and cannot be told apart.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    /// <summary>
    /// Only the three primary members carry a Description; the five aliases map onto value 0 or 1
    /// and have no label of their own.
    /// </summary>
    public enum ConversionInputType
    {
        [Description("Normalized I/Q Amplitude")]
        NormalizedIQAmplitude = 0,
        [Description("Absolute RF Output Voltage")]
        AbsoluteRFOutputVoltage = 1,
        [Description("Override Absolute RF")]
        OverrideAbsoluteRF = 2,
        Normalized = NormalizedIQAmplitude,
        NormalizedEnvelope = NormalizedIQAmplitude,
        NormalizedToPaPlusLoss = NormalizedIQAmplitude,
        AbsoluteRfInput = AbsoluteRFOutputVoltage,
        Pout = AbsoluteRFOutputVoltage,
    }
    /// <summary>
    /// TypeDescriptor-based conversion of this enum is routed through EnumDescConverter.
    /// </summary>
    [TypeConverterAttribute(typeof(EnumDescConverter))]
    public enum FileTypeEnum
    {
        [Description("CSV / Text")]
        CsvOrText = 0,
        [Description("Big Endian 16 Bits")]
        BigEndian16bit = 1,
        [Description("MATLAB")]
        Matlab = 2,
        [Description("64-bit Float")]
        Double = 3,
        [Description("32-bit Float")]
        Single = 4,
        /// <summary>
        /// Text repeats the CsvOrText label, so either name shows the same text.
        /// </summary>
        [Description("CSV / Text")]
        Text = CsvOrText
    }
    /// <summary>
    /// None is 0 and each RegisterN has value N, so the integer equals the register number; for
    /// example, Register12 is 12.
    /// </summary>
    public enum InstrumentStateRegister
    {
        [Description("None")]
        None = 0,
        [Description("Register 1")]
        Register1 = 1,
        [Description("Register 2")]
        Register2 = 2,
        [Description("Register 3")]
        Register3 = 3,
        [Description("Register 4")]
        Register4 = 4,
        [Description("Register 5")]
        Register5 = 5,
        [Description("Register 6")]
        Register6 = 6,
        [Description("Register 7")]
        Register7 = 7,
        [Description("Register 8")]
        Register8 = 8,
        [Description("Register 9")]
        Register9 = 9,
        [Description("Register 10")]
        Register10 = 10,
        [Description("Register 11")]
        Register11 = 11,
        [Description("Register 12")]
        Register12 = 12,
        [Description("Register 13")]
        Register13 = 13,
        [Description("Register 14")]
        Register14 = 14,
        [Description("Register 15")]
        Register15 = 15,
        [Description("Register 16")]
        Register16 = 16
    }
    #endregion

    public enum ReferenceSignalEnum
    {
        [Description("Playing Waveform")]
        PlayingWaveform = 0,
        [Description("Captured Waveform")]
        CapturedWaveform = 1,
        [Description("File")]
        File = 2
    }
}
