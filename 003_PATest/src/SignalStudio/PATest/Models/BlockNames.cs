/*
 * Holds the display text of each block of the PA Test diagram as shared static strings, so every
 * caller uses the same spelling for a block.
 */
namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The names of the blocks of the PA Test block diagram; the block diagram navigates by them.
    /// </summary>
    public class BlockNames
    {
        /// <summary>
        /// Being static readonly rather than const, these strings are read at run time by other
        /// assemblies instead of being copied into them at compile time.
        /// </summary>
        public static readonly string Configuration = "Configuration";
        public static readonly string MostCommonlyUsedSettings = "Most Commonly Used Settings";
        public static readonly string Waveform = "Waveform";
        public static readonly string CrestFactorReduction = "Crest Factor Reduction";
        public static readonly string DigitalPredistortion = "Digital Predistortion";
        public static readonly string EnvelopeTracking = "Envelope Tracking";
        public static readonly string RFSignalGenerator = "RF Signal Generator";
        public static readonly string EnvelopeSignalGenerator = "Envelope Signal Generator";
        public static readonly string SignalAnalyzer = "Signal Analyzer";
        /// <summary>
        /// This field and the next have short names but spelled-out values; code that matches
        /// blocks sees the values.
        /// </summary>
        public static readonly string PA = "Power Amplifier";
        public static readonly string ETPS = "Envelope Tracking Power Supply";
        public static readonly string PAEAnalyzer = "PAE Analyzer";
    }
}
