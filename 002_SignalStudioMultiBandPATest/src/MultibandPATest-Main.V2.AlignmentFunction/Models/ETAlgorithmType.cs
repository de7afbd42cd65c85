using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum ETAlgorithmType
    {
        [Description("2D Supply Modulation Technique")]
        Internal,
        [Description("User Defined Matlab Script")]
        UserDefinedMatlabScript
    }
}
