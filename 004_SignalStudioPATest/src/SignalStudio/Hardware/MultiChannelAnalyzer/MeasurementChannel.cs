/*
 * Holds one analyzer channel's settings and data as they move from interleaved raw IQ samples to
 * complex samples and then to an envelope (magnitude) trace. rawIQDataToComplexData fills
 * complexIQData from rawIQData. The two envelope methods read ResampledComplexData, which this
 * class never fills, so a caller must set it first.
 */
using SignalStudio;
using System;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
  public class MeasurementChannel
  {
    public int channelNumber;
    public InputImpedanceEnum inputImpedance;
    public double[] SyncedNormalizedEnvelopeTrace1;
    public double[] SyncedNormalizedEnvelopeTrace2;
    public double[] SyncedEnvelopeTrace1;
    public double[] SyncedEnvelopeTrace2;

    public double[] rawIQData { get; set; }

    public Complex[] complexIQData { get; set; }

    public Complex[] ResampledComplexData { get; set; }

    public double[] envelopeTrace { get; set; }

    public double ExternalCircuitsGain { get; set; }

    public double ExternalCircuitsOffset { get; set; }

    /// <summary>
    /// Reads rawIQData as I,Q pairs and keeps only each pair's magnitude in Real, with Imaginary
    /// set to 0. For example, a pair of 3 and 4 gives Real 5. An odd trailing value is dropped by
    /// the integer division.
    /// </summary>
    public void rawIQDataToComplexData()
    {
      long length = (long) this.rawIQData.Length;
      this.complexIQData = new Complex[length / 2L];
      for (long index = 0L; index < length / 2L; ++index)
      {
        this.complexIQData[index].Real = Math.Sqrt(this.rawIQData[2L * index] * this.rawIQData[2L * index] + this.rawIQData[2L * index + 1L] * this.rawIQData[2L * index + 1L]);
        this.complexIQData[index].Imaginary = 0.0;
      }
    }

    /// <summary>
    /// Stores sqrt(Re²+Im²) for each resampled sample into envelopeTrace. The computation is
    /// identical to complexDataToEnvelopTrace, and no NormalizedAmplitude scaling is applied here.
    /// </summary>
    public void complexDataToNormalizedEnvelopTrace()
    {
      long length = (long) this.ResampledComplexData.Length;
      this.envelopeTrace = new double[length];
      for (long index = 0L; index < length; ++index)
        this.envelopeTrace[index] = Math.Sqrt(this.ResampledComplexData[index].Real * this.ResampledComplexData[index].Real + this.ResampledComplexData[index].Imaginary * this.ResampledComplexData[index].Imaginary);
    }

    /// <summary>
    /// Overwrites envelopeTrace, replacing any result left by the normalized variant.
    /// </summary>
    public void complexDataToEnvelopTrace()
    {
      long length = (long) this.ResampledComplexData.Length;
      this.envelopeTrace = new double[length];
      for (long index = 0L; index < length; ++index)
        this.envelopeTrace[index] = Math.Sqrt(this.ResampledComplexData[index].Real * this.ResampledComplexData[index].Real + this.ResampledComplexData[index].Imaginary * this.ResampledComplexData[index].Imaginary);
    }

    public double NormalizedAmplitude { get; set; }
  }
}
