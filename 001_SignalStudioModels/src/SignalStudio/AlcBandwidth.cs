namespace SignalStudio
{
    /// <summary>
    /// Level control loop bandwidth for control receiver level using source option
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    [System.ComponentModel.TypeConverter(typeof(EnumDescConverter))]
    public enum AlcBandwidth
    {
        /// <summary>
        /// Bandwidth Auto
        /// </summary>
        [System.ComponentModel.Description("Auto")]
        BwAuto,

        /// <summary>
        /// Bandwidth 100 Hz
        /// </summary>
        [System.ComponentModel.Description("100 Hz")]
        Bw100Hz,

        /// <summary>
        /// Bandwidth 1 kHz
        /// </summary>
        [System.ComponentModel.Description("1 kHz")]
        Bw1kHz,

        /// <summary>
        /// Bandwidth 10 kHz
        /// </summary>
        [System.ComponentModel.Description("10 kHz")]
        Bw10kHz,

        /// <summary>
        /// Bandwidth 100 kHz
        /// </summary>
        [System.ComponentModel.Description("100 kHz")]
        Bw100kHz,

        /// <summary>
        /// Bandwidth 200 Hz
        /// </summary>
        [System.ComponentModel.Description("200 Hz")]
        Bw200Hz,

        /// <summary>
        /// Bandwidth 2 kHz
        /// </summary>
        [System.ComponentModel.Description("2 kHz")]
        Bw2kHz,

        /// <summary>
        /// Bandwidth 20 kHz
        /// </summary>
        [System.ComponentModel.Description("20 kHz")]
        Bw20kHz,

        /// <summary>
        /// Very slow loop setting of bandwidth
        /// </summary>
        [System.ComponentModel.Description("Very Slow")]
        VerySlow,

        /// <summary>
        /// Slow loop setting of bandwidth
        /// </summary>
        [System.ComponentModel.Description("Slow")]
        Slow,

        /// <summary>
        /// Medium level of bandwidth
        /// </summary>
        [System.ComponentModel.Description("Medium")]
        Medium,

        /// <summary>
        /// Fast level of bandwidth
        /// </summary>
        [System.ComponentModel.Description("Fast")]
        Fast
    }
}
