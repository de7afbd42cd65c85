/*
 * Builds a fixed array of seven instrument driver objects once, in the constructor, and hands that
 * same array out through the Instruments override, along with the application the service was
 * created for.
 */
using System.Collections.Generic;

namespace SignalStudio.PATest.Models.Helper
{
    /// <summary>
    /// The drivers PA Test supports: a connecting instrument is matched against them in this order.
    /// </summary>
    public class BasicInstrumentService : InstrumentService
    {
        private readonly Instrument[] instruments;

        public BasicInstrumentService(PATestApplication application)
        {
            this.Application = application;
            // Each service creates its own driver objects, and Instruments yields them in exactly
            // this listed order.
            this.instruments = new Instrument[]
            {
                new Upconverter(),
                new AxieAwg(),
                new SignalGenerator(),
                new EnvelopeSignalGenerator(),
                new Awg33611A(),
                new ArbitraryWaveformGenerator(),
                new SignalAnalyzer(),
            };
        }

        public PATestApplication Application { get; private set; }

        public override IEnumerable<Instrument> Instruments
        {
            get { return this.instruments; }
        }
    }
}
