/*
 * ET algorithm choices. Internal and three aliases all hold 0, so UserDefinedMatlabScript is 1.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum ETAlgorithmType
    {
        [Description("2D Supply Modulation Technique")]
        Internal,
        /// <summary>
        /// Each alias compares equal to Internal.
        /// </summary>
        BuiltInAlgorithm = Internal,
        HWPreparation = Internal,
        WBET = Internal,
        [Description("User Defined Matlab Script")]
        UserDefinedMatlabScript
    }
}
