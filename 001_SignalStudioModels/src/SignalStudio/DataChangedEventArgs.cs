using System;

namespace SignalStudio
{
    /// <summary>
    /// Event data of <see cref="ApplicationBase.DataChanged"/>: an engine has new data.
    /// </summary>
    public class DataChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The source is stored as given, and null is not rejected.
        /// </summary>
        public DataChangedEventArgs(object source)
        {
            this.Source = source;
        }

        public object Source { get; private set; }
    }
}
