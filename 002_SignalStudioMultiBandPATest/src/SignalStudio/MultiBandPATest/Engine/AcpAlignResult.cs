/*
 * Holds one point of an ACP alignment sweep: the delay tried, in seconds, with the lower, upper,
 * averaged and total ACPR and the channel power read there.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class AcpAlignResult
    {
        public AcpAlignResult(double delay)
        {
            this.Delay = delay;
        }

        public double Delay { get; set; }
        public double MeasureResult { get; set; }
        public double Lower { get; set; }
        public double Upper { get; set; }
        public double ChannelPower { get; set; }
        public double TotalACPR { get; set; }

        public override string ToString()
        {
            // Delay is stored in seconds, so multiplying by 1e9 prints it in nanoseconds.
            return string.Format("Delay {0:F3} ns, at Result {1:F3} dBc.",
                Delay * 1e9, MeasureResult);
        }
    }
}
