/*
 * Defines the signal format choices: the trigger master, the WLAN guard interval, radio standard
 * and equalizer training, and the LTE direction and preset bandwidth. Labeled members carry their
 * display text in a Description. TriggerMaster also has alias names.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    public enum TriggerMaster
    {
        [Description("Envelope Signal Generator")]
        EnvelopeSignalGenerator = 0,
        [Description("RF Signal Generator")]
        SignalGenerator = 1,
        /// <summary>
        /// BasebandGenerator and SignalGenerator1 equal SignalGenerator (1) and have no label of
        /// their own.
        /// </summary>
        BasebandGenerator = SignalGenerator,
        SignalGenerator1 = SignalGenerator,
        /// <summary>
        /// SignalAnalyzer is 2 either way, since the implicit value after SignalGenerator1 would be
        /// 1 + 1 = 2.
        /// </summary>
        [Description("Signal Analyzer")]
        SignalAnalyzer = 2
    }
    public enum WlanGuardInterval
    {
        [Description("1/4")]
        GuardInterval_1_4 = 0,
        [Description("1/8")]
        GuardInterval_1_8 = 1
    }

    public enum WlanRadioStd
    {
        [Description("802.11a/g (OFDM)")]
        WLAN_AG_OFDM = 0,
        [Description("802.11n (20 MHz)")]
        WLAN_N_20MHz = 1,
        [Description("802.11n (40 MHz)")]
        WLAN_N_40MHz = 2,
        [Description("802.11ac (20 MHz)")]
        WLAN_AC_20MHz = 3,
        [Description("802.11ac (40 MHz)")]
        WLAN_AC_40MHz = 4,
        [Description("802.11ac (80 MHz)")]
        WLAN_AC_80MHz = 5,
        [Description("802.11ac (160 MHz)")]
        WLAN_AC_160MHz = 6
    }

    public enum WlanEqualizerTraining
    {
        [Description("Preamble Only")]
        PreambleOnly = 0,
        [Description("Preamble, Pilots & Data")]
        PreamblePilotsData = 1
    }

    /// <summary>
    /// Uplink is 0, so the default value of this enum is Uplink.
    /// </summary>
    public enum LteDirection
    {
        Uplink = 0,
        Downlink = 1
    }

    /// <summary>
    /// Values rise from 0 to 5 with bandwidth, from 1.4 MHz to 20 MHz, and each label also gives
    /// the resource block count.
    /// </summary>
    public enum LtePresetRadioStd
    {
        [Description("1.4MHz(6 RB)")]
        Bandwidth1M4 = 0,
        [Description("3MHz(15 RB)")]
        Bandwidth3M = 1,
        [Description("5MHz(25 RB)")]
        Bandwidth5M = 2,
        [Description("10MHz(50 RB)")]
        Bandwidth10M = 3,
        [Description("15MHz(75 RB)")]
        Bandwidth15M = 4,
        [Description("20MHz(100 RB)")]
        Bandwidth20M = 5
    }

    #endregion
}
