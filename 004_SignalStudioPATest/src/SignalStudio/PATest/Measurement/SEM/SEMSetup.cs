/*
 * Defines the spectrum emission mask setup choices: offset frequency definition, offset side,
 * offset names, measurement method, reference type and fail mask. These are separate types from
 * the like-named ACP enums, so code that imports both namespaces must qualify them.
 */
namespace SignalStudio.PATest.Measurement.SEM
{
    #region SEM Setup Enums
    public enum OffsetFreqDefine
    {
        CenterToCenter = 0,
        CenterToEdge = 1,
        EdgeToCenter = 2,
        EdgeToEdge = 3
    }

    public enum OffsetSide
    {
        Neg = 0,
        Both = 1,
        Pos = 2
    }

    public enum OffsetName
    {
        OffsetA = 0,
        OffsetB = 1,
        OffsetC = 2,
        OffsetD = 3,
        OffsetE = 4,
        OffsetF = 5
    }

    public enum MeasurementMethod
    {
        IntegBW = 0,
        RrcWeight = 1
    }

    public enum MeasType
    {
        TotalPowerRef = 0,
        PSDRef = 1,
        SpectumPkRef = 2
    }

    public enum FailMask
    {
        Absolute = 0,
        Relative = 1,
        Abs_AND_Rel = 2,
        Abs_OR_Rel = 3
    }
    #endregion
}
