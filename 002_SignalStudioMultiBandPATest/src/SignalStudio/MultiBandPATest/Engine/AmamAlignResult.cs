/*
 * Pairs one trial delay, set by the constructor, with the single value measured at that delay.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class AmamAlignResult
    {
        public AmamAlignResult(double delay)
        {
            this.Delay = delay;
        }

        public double Delay { get; set; }
        public double MeasureResult { get; set; }
    }
}
