/*
 * Display names for the blocks of the test setup, held as static readonly strings so every caller
 * uses the same spelling of each name.
 */
namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// Numbered names come in pairs (Waveform, Crest Factor Reduction and RF Signal Generator 1 and
    /// 2), while every other block has a single name. A field name can be shorter than its text, as
    /// with ETPS.
    /// </summary>
    public class BlockNames
    {
        public static readonly string Configuration = "Configuration";
        public static readonly string MostCommonlyUsedSettings = "Most Commonly Used Settings";
        public static readonly string Waveform1 = "Waveform 1";
        public static readonly string Waveform2 = "Waveform 2";
        public static readonly string CrestFactorReduction1 = "Crest Factor Reduction 1";
        public static readonly string CrestFactorReduction2 = "Crest Factor Reduction 2";
        public static readonly string EnvelopeTracking = "Envelope Tracking";
        public static readonly string DigitalPredistortion = "Digital Predistortion";
        public static readonly string RFSignalGenerator1 = "RF Signal Generator 1";
        public static readonly string RFSignalGenerator2 = "RF Signal Generator 2";
        public static readonly string EnvelopeSignalGenerator = "Envelope Signal Generator";
        public static readonly string SignalAnalyzer = "Signal Analyzer";
        public static readonly string PA = "Power Amplifier";
        public static readonly string ETPS = "Envelope Tracking Power Supply";
    }
}
