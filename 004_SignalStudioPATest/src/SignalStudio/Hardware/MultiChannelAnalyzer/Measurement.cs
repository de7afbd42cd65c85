/*
 * Plain data holder for one multi-channel capture: acquisition parameters, its per-channel data
 * and the traces computed from them. No member holds any logic.
 */
using System.Collections.Generic;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
  public class Measurement
  {
    /// <summary>
    /// Set only from outside this class; it is left null until some other code assigns it.
    /// </summary>
    public double[] SyncedCombinedTrace;

    public double Frequency { get; set; }

    public long CaptureLength { get; set; }

    public double SampleRate { get; set; }

    public SATriggerSource TriggerSource { get; set; }

    public double TriggerDelay { get; set; }

    public string Address { get; set; }

    public List<MeasurementChannel> Channels { get; set; }

    public double BandWidth { get; set; }

    public double[] data { get; set; }

    public double CaptureTimeLength { get; set; }

    public double[] PowerTrace { get; set; }

    public double[] CombinedTrace { get; set; }
  }
}
