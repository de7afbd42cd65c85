/*
 * Six LTE bandwidth presets, numbered 0 to 5. Each description pairs the channel bandwidth with
 * its resource block count, for example Bandwidth10M showing 10MHz with 50 RB.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum LtePresetRadioStd
    {
        [Description("1.4MHz(6 RB)")]
        Bandwidth1M4,
        [Description("3MHz(15 RB)")]
        Bandwidth3M,
        [Description("5MHz(25 RB)")]
        Bandwidth5M,
        [Description("10MHz(50 RB)")]
        Bandwidth10M,
        [Description("15MHz(75 RB)")]
        Bandwidth15M,
        [Description("20MHz(100 RB)")]
        Bandwidth20M
    }
}
