/*
 * Two WLAN guard interval ratios, valued 0 and 1 in declared order.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum WlanGuardInterval
    {
        [Description("1/4")]
        GuardInterval_1_4, // 1/4
        [Description("1/8")]
        GuardInterval_1_8  // 1/8
    }
}
