using System.ComponentModel;

namespace SignalStudio.PATest.Controls
{
    /// <summary>
    /// The power on the x axis of the dynamic EVM trace.
    /// </summary>
    public enum XAxisType
    {
        /// <summary>
        /// Each Description holds the readable name of its value.
        /// </summary>
        [Description("PA Input Power")]
        PAin,
        [Description("PA Output Power")]
        PAout
    }
}
