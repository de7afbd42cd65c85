/*
 * Ways to obtain the envelope. Original aliases NonPredistorted as 0, Predistorted is 1 and
 * UserDefined is 2.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum EnvelopeSource
    {
        [Description("From Non-predistorted Signal")]
        NonPredistorted,
        Original = NonPredistorted,
        [Description("From Predistorted Signal")]
        Predistorted,
        [Description("User Defined")]
        UserDefined
    }
}
