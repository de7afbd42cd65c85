using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// The drivers an application supports: when an instrument connects, <see cref="InstrumentModel"/> takes
    /// the first of them that matches it (<see cref="Instrument.IsMatch"/>) as its driver.
    /// </summary>
    public abstract class InstrumentService
    {
        /// <summary>
        /// Order matters: the first matching driver wins, so list specific drivers before general
        /// ones.
        /// </summary>
        public abstract IEnumerable<Instrument> Instruments { get; }
    }
}
