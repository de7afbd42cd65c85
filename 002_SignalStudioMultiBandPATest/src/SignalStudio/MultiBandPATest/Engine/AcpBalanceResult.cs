/*
 * Stores one trial offset, set by the constructor, with the lower, upper and AcpDiff values
 * measured for it.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class AcpBalanceResult
    {
        public AcpBalanceResult(double offset)
        {
            this.Offset = offset;
        }

        public double Offset { get; set; }
        public double AcpDiff { get; set; }
        public double Lower { get; set; }
        public double Upper { get; set; }
    }
}
