/*
 * Holds one dynamic-EVM sample and renders it as input power, channel power and RMS EVM,
 * comma-separated in that order.
 */
namespace SignalStudio.PATest.Measurement.EVM
{
    public struct DynamicEvmPoint
    {
        public double InputPower { get; set; }
        public double ChannelPower { get; set; }
        public double RMS_EVM_Avg { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, {1}, {2}", InputPower, ChannelPower, RMS_EVM_Avg);
        }
    }
}
