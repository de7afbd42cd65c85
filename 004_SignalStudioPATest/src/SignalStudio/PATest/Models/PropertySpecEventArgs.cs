using System;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The event data of <see cref="PropertySpecEventHandler"/>.
    /// </summary>
    public class PropertySpecEventArgs : EventArgs
    {
    }
}
