using System.Windows.Forms;

namespace SignalStudio
{
    /// <summary>
    /// Keys to used by the Data property, which is a dictionary
    /// </summary>
    public class IQFileKeys
    {
        /// <summary>
        /// Key strings for IQFile.Data; each value equals its constant's name.
        /// </summary>
        public const string Y = "Y";
        public const string XDelta = "XDelta";
        public const string Marker = "Marker";
    }
}
