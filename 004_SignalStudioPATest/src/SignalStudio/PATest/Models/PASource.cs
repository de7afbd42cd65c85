/*
 * Defines the PA source options: marker routing, generation mode, waveform format and waveform
 * location, each with a display label.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region Using Enum Type
    /// <summary>
    /// None is 0 and MarkerN is N, so the value matches the marker number.
    /// </summary>
    [TypeConverterAttribute(typeof(EnumDescConverter))]
    public enum MarkerRoutingMinor
    {
        [Description("None")]
        None = 0,
        [Description("Marker 1")]
        Marker1 = 1,
        [Description("Marker 2")]
        Marker2 = 2
    }

    #endregion

    public enum Mode
    {
        [Description("ARB")]
        Arb = 0,
        [Description("Real-time")]
        Realtime = 1,
        [Description("Analysis")]
        Analysis = 2,
        /// <summary>
        /// File, Normal and Baseband carry no Description; they equal Analysis (2) and Arb (0).
        /// </summary>
        File = Analysis,
        Normal = Arb,
        Baseband = Arb
    }

    public enum WaveformFormat
    {
        [Description("WLAN")]
        Wlan = 0,
        [Description("LTE FDD")]
        LteFdd = 1,
        [Description("Raw")]
        Raw = 2
    }

    public enum WaveformLocation
    {
        [Description("PC")]
        PC = 0,
        [Description("RF Signal Generator")]
        RFSignalGenerator = 1
    }
}
