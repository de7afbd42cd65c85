/*
 * Defines five variable names as string constants, three of which match the waveform property
 * names in UserDefinedModel.
 */
using System.Diagnostics.CodeAnalysis;
using c = SignalStudio.Constants;


namespace SignalStudio.PATest.Models
{
    public class VariableInfo
    {
        public const string ReferenceWaveform = "ReferenceWaveform";
        public const string CapturedWaveform = "CapturedWaveform";
        public const string PredistortedWaveform = "PredistortedWaveform";
        public const string IQWaveform = "IQWaveform";
        public const string LutCoeffs = "LutCoeffs";
    }

}
