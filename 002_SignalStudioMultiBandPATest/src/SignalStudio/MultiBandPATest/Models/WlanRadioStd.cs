/*
 * Seven WLAN standards and channel widths, numbered 0 to 6 in declared order. Each description
 * names the 802.11 variant and bandwidth, from a/g OFDM to 802.11ac at 160 MHz.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum WlanRadioStd
    {
        [Description("802.11a/g (OFDM)")]
        WLAN_AG_OFDM,
        [Description("802.11n (20 MHz)")]
        WLAN_N_20MHz,
        [Description("802.11n (40 MHz)")]
        WLAN_N_40MHz,
        [Description("802.11ac (20 MHz)")]
        WLAN_AC_20MHz,
        [Description("802.11ac (40 MHz)")]
        WLAN_AC_40MHz,
        [Description("802.11ac (80 MHz)")]
        WLAN_AC_80MHz,
        [Description("802.11ac (160 MHz)")]
        WLAN_AC_160MHz
    }
}
