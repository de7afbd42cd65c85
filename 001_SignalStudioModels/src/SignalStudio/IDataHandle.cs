using System;
using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// A handle to data (a waveform or other array) that the shell and the applications pass to each other.
    /// </summary>
    public interface IDataHandle
    {
        int Id { get; }
        bool IsProtected { get; }
        Dictionary<string, object> MetaData { get; }

        /// <summary>
        /// The element type is not fixed by this interface, so callers cast the returned array.
        /// </summary>
        Array GetDataArray();
    }
}
