/*
 * Result of trying one delay value during ACP alignment, holding the measured value and the lower,
 * upper and channel powers.
 */
namespace SignalStudio.PATest.Engine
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

    /// <summary>
    /// Delay is multiplied by 1e9 and labelled ns, so it is stored in seconds: a Delay of 2.5e-9
    /// prints as "Delay 2.500 ns".
    /// </summary>
    public override string ToString()
    {
      return string.Format("Delay {0:F3} ns, at Result {1:F3} dBc.", (object) (this.Delay * 1000000000.0), (object) this.MeasureResult);
    }
  }
}
