/*
 * Waveform formats with display text: Wlan = 0, LteFdd = 1 and Raw = 2.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum WaveformFormat
    {
        [Description("WLAN")]
        Wlan,
        [Description("LTE FDD")]
        LteFdd,
        [Description("Raw")]
        Raw
    }
}
