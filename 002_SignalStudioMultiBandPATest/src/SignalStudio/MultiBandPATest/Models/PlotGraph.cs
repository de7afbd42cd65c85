
/*
 * Callback taking a waveform array, span text, marker bytes, an index and an offset frequency.
 */
namespace SignalStudio.MultiBandPATest.Models
{
    public delegate void PlotGraph(double[] waveform, string span, byte[] markers, int index, double offFreq);
}
