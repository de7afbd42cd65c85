/*
 * Holds the numeric settings for empirical alignment: a sample clock, a start time and three step
 * sizes, each settable.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class AlignEmpiricalConfig
    {
        public AlignEmpiricalConfig()
        {
              
        }
        public double SampleClock { get; set; }
        public double StartTime { get; set; }
        public double CoarseStep { get; set; }
        public double WideStep { get; set; }
        public double AcpBalanceStep { get; set; }
    }
}
