namespace SignalStudio
{
    using System.ComponentModel;

    /// <summary>
    /// Enumeration for Operate Modes for Power control
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    [System.ComponentModel.TypeConverter(typeof(EnumDescConverter))]
    public enum AuxInputStrobe
    {
        /// <summary>
        /// User trigger
        /// </summary>
        [System.ComponentModel.Description("User")]
        User = 1,
        
        /// <summary>
        /// Free run
        /// </summary>
        [System.ComponentModel.Description("Free Run")]
        FreeRun = 0,
    }
}
