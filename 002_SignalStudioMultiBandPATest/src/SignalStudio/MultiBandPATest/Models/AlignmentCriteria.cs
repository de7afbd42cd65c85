/*
 * Two alignment criteria, AMAM = 0 and ACP = 1, each with display text.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum AlignmentCriteria
    {
        [Description("AM-AM")]
        AMAM,
        [Description("ACP")]
        ACP
    }
}
