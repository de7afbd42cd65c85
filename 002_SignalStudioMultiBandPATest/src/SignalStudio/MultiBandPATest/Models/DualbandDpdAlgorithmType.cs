/*
 * Two DPD algorithm choices. BuiltinJdaAlgorithm aliases Internal as 0, and
 * UserDefinedMatlabScript is 1.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum DualbandDpdAlgorithmType
    {
        [Description("Memory Polynomial")]
        Internal,
        BuiltinJdaAlgorithm = Internal,
        [Description("User Defined Matlab Script")]
        UserDefinedMatlabScript
    }
}
