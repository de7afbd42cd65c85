/*
 * Base engine that holds a reference and a captured complex waveform for derived extractors; its
 * own Run does nothing, so subclasses such as MemoryExtractor supply the actual extraction.
 */
using System;

namespace SignalStudio.PATest.Engine
{
    public class Extractor : EngineBase
    {
        #region Properties

        /// <summary>
        /// Reference waveform
        /// </summary>
        public Complex[] Reference { get; set; }

        /// <summary>
        /// Captured waveform
        /// </summary>
        public Complex[] Captured { get; set; }

        #endregion

        #region Constructor
        public Extractor(IServiceProvider serviceProvider) : base(serviceProvider) { }
        #endregion

        #region Methods
        public override void Run(Connection connection = null)
        {

        }
        #endregion
    }
}
