using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// The kinds of waveform a band plays. Names that different versions gave one kind share its value:
    /// a Signal Studio waveform file (.wfm), a user I/Q file (text, binary or MATLAB, as a VSA recording is),
    /// a burst waveform, or a waveform that a MATLAB script makes.
    /// </summary>
    [TypeConverter(typeof(EnumDescConverter))]
    public enum WaveformType
    {
        [Description("Signal Studio File")]
        SignalStudioFile,
        /// <summary>
        /// Aliases must stay right after the name they copy: UserFile takes the value of the line
        /// before it plus one, so it is 1, and Burst follows at 2.
        /// </summary>
        SignalStudio = SignalStudioFile,
        File = SignalStudioFile,
        MultiBandPATest = SignalStudioFile,
        ModXXXX = SignalStudioFile,
        [Description("User File")]
        UserFile,
        IQ = UserFile,
        MatlabFile = UserFile,
        Vsa = UserFile,
        [Description("Burst")]
        Burst,
        [Description("MATLAB Script")]
        MatlabScript
    }
}
