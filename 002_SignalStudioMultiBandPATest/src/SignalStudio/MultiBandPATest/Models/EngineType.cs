/*
 * Two engine modes, NormalRuning = 0 and Allignment = 1, with no descriptions.
 */
namespace SignalStudio.MultiBandPATest.Models
{
    public enum EngineType
    {
        NormalRuning,
        Allignment
    }
}
