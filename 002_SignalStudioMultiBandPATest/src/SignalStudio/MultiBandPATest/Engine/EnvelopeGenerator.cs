/*
 * Produces an envelope-tracking supply waveform as a float array, either loaded from a user file
 * or computed from the I/Q waveforms in Input. In the computed path each waveform is interpolated
 * by osrET and reduced to a peak-normalized magnitude envelope. Unless the conversion is
 * NormalizedEnvelope, each envelope is then scaled to an absolute peak voltage from its PA input
 * power and PAPR, and the envelopes are summed sample by sample. The combined envelope is mapped
 * through the shaping table with piecewise-linear interpolation, optionally clipped to the Vcc
 * limits, and converted by the offset and dB gain. Run needs Input and the constructor settings in
 * place, and it stores the result in Output.
 */
using System;
using System.Linq;
using SignalStudio.MultiBandPATest.Models;
using System.IO;
using SignalStudio.Engine;
using System.Diagnostics;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Settings are fixed at construction; afterwards only Input, EngineType and
    /// SampleRateOfGeneratedEnvelope can be changed from outside, and Output is written by Run.
    /// </summary>
    public class EnvelopeGenerator : EngineBase
    {
        #region Protected Fields

        /// <summary>
        /// PA input power per waveform in dBm, indexed by a waveform's position in Input; it needs
        /// an entry for every waveform whenever scaling is applied.
        /// </summary>
        protected double[] paInputPowerDBs;
        /// <summary>
        /// Table of RF-to-ET value pairs: RF is the lookup axis and ET is the value written into
        /// the envelope.
        /// </summary>
        protected ShapingModel shaping;
        protected EnvelopeSource envelopeSource;
        /// <summary>
        /// Interpolation factor applied to every I/Q waveform, so the envelope has osrET samples
        /// per input sample.
        /// </summary>
        protected int osrET;
        /// <summary>
        /// Any value other than NormalizedEnvelope scales each envelope to absolute peak volts
        /// before the envelopes are summed.
        /// </summary>
        protected ConversionInputType conversion;
        protected EnvelopeFileTypeEnum envelopeFileType;
        protected string fileName;
        /// <summary>
        /// When set, the shaped envelope is clamped to [vccMin, vccMax] before the offset and gain
        /// are applied.
        /// </summary>
        protected bool vccClippingEnabled;
        protected double vccMax;
        protected double vccMin;
        /// <summary>
        /// Gain in dB, divided out at the end as the amplitude factor 10^(dB/20) after vccOffset is
        /// subtracted.
        /// </summary>
        protected double etpsGainDB;
        protected double vccOffset;
        protected double vcm;

        #endregion

        #region Public Properties

        public EngineType EngineType { get; set; }

        public SmallWaveform64[] Input { get; set; }

        /// <summary>
        /// Filled only by Run, so it stays null until Run has been called.
        /// </summary>
        public float[] Output { get; protected set; }

        /// <summary>
        /// Set by InternalCaculateEx to the first waveform's sample rate times osrET.
        /// </summary>
        public double SampleRateOfGeneratedEnvelope { get; set; }

        #endregion

        public EnvelopeGenerator(EnvelopeSource envelopeSource, int osrET, ConversionInputType conversion, double[] paInputPowerDBs, ShapingModel shaping, EnvelopeFileTypeEnum envelopeFileType,
            string fileName, double etpsGainDB, double vccOffset, double vcm, bool vccClippingEnabled, double vccMax, double vccMin)
        {
            this.envelopeSource = envelopeSource;
            this.osrET = osrET;
            this.conversion = conversion;
            this.paInputPowerDBs = paInputPowerDBs;
            this.shaping = shaping;
            this.envelopeFileType = envelopeFileType;
            this.fileName = fileName;
            this.vccClippingEnabled = vccClippingEnabled;
            this.vccMax = vccMax;
            this.vccMin = vccMin;
            this.etpsGainDB = etpsGainDB;
            this.vccOffset = vccOffset;
            this.vcm = vcm;

            EngineType = EngineType.NormalRuning;
        }

        /// <summary>
        /// Runs the whole calculation and stores its result in Output; the connection argument is
        /// not used here.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            Output = Calculate();
        }

        /// <summary>
        /// Chooses where the envelope comes from: a user file when envelopeSource is UserDefined,
        /// otherwise the computation from Input. For a file type other than SignedInt16 or Matlab,
        /// the result stays null.
        /// </summary>
        public float[] Calculate()
        {
            float[] result = null;

            if (this.envelopeSource == EnvelopeSource.UserDefined)
            {
                // A missing file fails before its format is examined.
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("User Defined envelope file is not found.");
                }

                if (this.envelopeFileType == EnvelopeFileTypeEnum.SignedInt16)
                {
                    byte[] buffer = Tools.ReadBytes(fileName);
                    int bufferLength = buffer.Length;
                    int bufferIndex = 0;

                    // Each sample takes two bytes, so a trailing odd byte is dropped.
                    int count = bufferLength / 2;
                    result = new float[count];
                    const float normalizedGain = 1f / short.MaxValue;
                    for (int i = 0; i < count; i++)
                    {
                        // Samples are big-endian, so the first byte becomes the high byte. For
                        // bytes 0xFF, 0xFE the sum is 65534, which the short cast turns into -2,
                        // giving about -6.1e-5 after normalization.
                        short envelopeSample = buffer[bufferIndex++];
                        envelopeSample = (short)((envelopeSample << 8) + buffer[bufferIndex++]);

                        // Dividing by 32767 maps full scale to about ±1; -32768 lands slightly
                        // below -1.
                        result[i] = envelopeSample * normalizedGain;
                    }

                }
                else if (this.envelopeFileType == EnvelopeFileTypeEnum.Matlab)
                {
                    MatlabDataFile file = new MatlabDataFile(fileName);
                    result = file.ReadSingle().ToArray();
                }
            }
            else
            {
                result = InternalCaculate();
            }

            return result;
        }

        /// <summary>
        /// The output length comes from the first waveform. Every other waveform must interpolate
        /// to at least that many samples, or the summing loop indexes past the end of its envelope.
        /// </summary>
        internal float[] InternalCaculate()
        {
            int waveformIndex = 0;
            float[] result = new float[Input[0].IQArray().ToComplexFArray().Length * osrET];

            foreach (SmallWaveform64 waveform in Input)
            {
                var complex = waveform.IQArray().ToComplexFArray();
                // Upsamples the I/Q by osrET so the envelope is built at the tracking rate.
                var filterOut = DspMethods.Interpolate(complex, osrET, -1);

                float[] et = CalculateNormalizedEnvelope(filterOut);
                if (conversion != ConversionInputType.NormalizedEnvelope)
                {
                    // PAPR is measured on the waveform before interpolation, while the scale is
                    // applied to the interpolated envelope.
                    ApplyScaling(complex, et, waveformIndex);
                }

                // Envelopes are summed linearly, so two normalized envelopes both at their peak
                // give 2 at that sample.
                for (long index = 0; index < result.LongLength; index++)
                {
                    result[index] += et[index];
                }

                waveformIndex++;
            }

            ModelCollection<VoltageMapping> mappings = shaping.Items;
            // Negative RF entries are raised to 0, so the lookup axis never starts below zero.
            float[] voltages = mappings.Select(mapping => (float)(mapping.RF < 0 ? 0 : mapping.RF)).ToArray();
            float[] setValues = mappings.Select(mapping => ((float)mapping.ET)).ToArray();

            float voltagesMax = voltages.Max();
            float voltagesMin = voltages.Min();
            float resultMax = result.Max();
            float resultMin = result.Min();
            // Out-of-range envelope values are only logged; ApplyLinearInterpolate then
            // extrapolates them from the end segments of the table.
            if (resultMax > voltagesMax)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Max = {0:F3}, Shaping Table Max = {1:F3}.", resultMax, voltagesMax));
            }
            if (resultMin < voltagesMin)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Min = {0:F3}, Shaping Table Min = {1:F3}.", resultMin, voltagesMin));
            }

            // Replaces each envelope sample, in place, with its table value.
            ApplyLinearInterpolate(voltages, setValues, result);
            if (vccClippingEnabled)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = result[i].Clip((float)vccMin, (float)vccMax);
                }
            }

            // Example: an etpsGainDB of 6 gives a factor of about 1.995, so a shaped value of 3.0
            // with a vccOffset of 1.0 becomes about 1.002.
            var conversionGain = (float)Math.Pow(10, etpsGainDB / 20);
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (result[i] - (float)vccOffset) / conversionGain;
            }

            return result;
        }

        /// <summary>
        /// Runs the same pipeline as InternalCaculate, except that envelopes are combined as a root
        /// sum of squares and the output sample rate is recorded. Example: envelopes of 0.6 and 0.8
        /// at one sample combine to 1.0 rather than 1.4.
        /// </summary>
        internal float[] InternalCaculateEx()
        {
            int waveformIndex = 0;
            float[] result = new float[Input[0].IQArray().ToComplexFArray().Length * osrET];
            float[] voltageArray = new float[Input[0].IQArray().ToComplexFArray().Length * osrET];

            foreach (SmallWaveform64 waveform in Input)
            {
                var complex = waveform.IQArray().ToComplexFArray();
                var filterOut = DspMethods.Interpolate(complex, osrET, -1);

                float[] et = CalculateNormalizedEnvelope(filterOut);
                if (conversion != ConversionInputType.NormalizedEnvelope)
                {
                    ApplyScaling(complex, et, waveformIndex);
                }

                for (long index = 0; index < voltageArray.LongLength; index++)
                {
                    // Here result holds the running sum of squares; the loop is bounded by
                    // voltageArray, which has the same length.
                    result[index] += et[index] * et[index];
                }

                waveformIndex++;
            }

            SampleRateOfGeneratedEnvelope = Input[0].SampleRate * osrET;
            for (long index = 0; index < voltageArray.LongLength; index++)
            {
                // voltageArray starts at zero, so after this loop it holds the square root of each
                // sum.
                voltageArray[index] += (float)Math.Sqrt(result[index]);
            }

            ModelCollection<VoltageMapping> mappings = shaping.Items;
            float[] voltages = mappings.Select(mapping => (float)(mapping.RF < 0 ? 0 : mapping.RF)).ToArray();
            float[] setValues = mappings.Select(mapping => ((float)mapping.ET)).ToArray();

            float voltagesMax = voltages.Max();
            float voltagesMin = voltages.Min();
            float resultMax = voltageArray.Max();
            float resultMin = voltageArray.Min();
            if (resultMax > voltagesMax)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Max = {0:F3}, Shaping Table Max = {1:F3}.", resultMax, voltagesMax));
            }
            if (resultMin < voltagesMin)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Min = {0:F3}, Shaping Table Min = {1:F3}.", resultMin, voltagesMin));
            }

            ApplyLinearInterpolate(voltages, setValues, voltageArray);
            if (vccClippingEnabled)
            {
                for (int i = 0; i < voltageArray.Length; i++)
                {
                    voltageArray[i] = voltageArray[i].Clip((float)vccMin, (float)vccMax);
                }
            }

            var conversionGain = (float)Math.Pow(10, etpsGainDB / 20);
            for (int i = 0; i < voltageArray.Length; i++)
            {
                voltageArray[i] = (voltageArray[i] - (float)vccOffset) / conversionGain;
            }

            return voltageArray;
        }

        #region Protected Methods

        /// <summary>
        /// Divides the magnitude of each complex sample by the largest magnitude, so the peak
        /// becomes exactly 1. Example: magnitudes of 0.5 and 2 become 0.25 and 1. An all-zero
        /// waveform throws because there is no peak to divide by.
        /// </summary>
        protected static float[] CalculateNormalizedEnvelope(ComplexF[] filterOut)
        {
            float[] et = new float[filterOut.Length];
            float absoultePeak = 0f;
            for (int index = 0; index < et.Length; index++)
            {
                var complex = filterOut[index];
                float real = complex.Real;
                float imaginary = complex.Imaginary;

                float envelope = (float)Math.Sqrt(real * real + imaginary * imaginary);
                et[index] = envelope;
                absoultePeak = envelope > absoultePeak ? envelope : absoultePeak;
            }

            if (absoultePeak == 0)
            {
                throw new InvalidOperationException("Incorrect I/Q waveform.");
            }

            float normalizedGain = 1 / absoultePeak;
            for (int index = 0; index < et.Length; index++)
            {
                et[index] = et[index] * normalizedGain;
            }

            return et;
        }

        /// <summary>
        /// Computes the same normalized magnitude as CalculateNormalizedEnvelope, with the same
        /// all-zero check.
        /// </summary>
        private static float[] CalculateNormalizedEnvelopeEx(ComplexF[] filterOut)
        {
            float[] et = new float[filterOut.Length];
            float absoultePeak = 0f;
            for (int index = 0; index < et.Length; index++)
            {
                var complex = filterOut[index];
                float real = complex.Real;
                float imaginary = complex.Imaginary;

                float envelope = (float)Math.Sqrt(real * real + imaginary * imaginary);
                et[index] = envelope;
                absoultePeak = envelope > absoultePeak ? envelope : absoultePeak;
            }

            if (absoultePeak == 0)
            {
                throw new InvalidOperationException("Incorrect I/Q waveform.");
            }

            float normalizedGain = 1 / absoultePeak;
            for (int index = 0; index < et.Length; index++)
            {
                et[index] = et[index] * normalizedGain;
            }

            return et;
        }

        /// <summary>
        /// Calls to this method are removed unless DEBUG is defined, so it cannot affect release
        /// results.
        /// </summary>
        [Conditional("DEBUG")]
        protected void WriteOversampledPapr(float[] et, int waveformIndex)
        {
            //output papr
            double rms = Math.Sqrt(et.Power(0, et.Length, true));
            // et is peak-normalized, so peak over RMS reduces to 1/rms.
            double papr = 1 / rms;
            double paprdb = 20 * Math.Log10(papr);
            Log.Info("RMS  = {0:F3} before ET of waveform." + waveformIndex, rms);
            Log.Info("PAPR = {0:F3} dB before ET of waveform." + waveformIndex, paprdb);
            double magnitude = paInputPowerDBs[waveformIndex] + paprdb;
            // Converts dBm to watts, then to the peak volts of a sine into 50 ohms, sqrt(2·P·R).
            double peakVoltage = Math.Sqrt(Math.Pow(10, magnitude / 10) / 1000 * 50 * 2);
            Log.Info("PA Input Peak Voltage = {0:F3}", peakVoltage);
        }

        /// <summary>
        /// Multiplies the normalized envelope in place by a single factor: the PA input peak
        /// voltage times the waveform's PAPR.
        /// </summary>
        protected void ApplyScaling(ComplexF[] waveform, float[] et, int waveformIndex)
        {
            double papr = CalculatePapr(waveform);
            float absolutePeakVoltage = (float)GetAbsolutePeakVoltage(papr, waveformIndex);

            for (int index = 0; index < et.Length; index++)
            {
                et[index] *= absolutePeakVoltage;
            }
        }

        /// <summary>
        /// Returns PAPR as a linear amplitude ratio: the peak magnitude over the square root of
        /// waveform.Power(). Only the logged value is in dB.
        /// </summary>
        private double CalculatePapr(ComplexF[] waveform)
        {
            double rms = Math.Sqrt(waveform.Power());
            // This holds the peak magnitude, because the square root of the largest squared
            // magnitude is taken.
            double maxMagitudeSquare = Math.Sqrt(waveform.Max(sample => sample.MagnitudeSquared));
            double papr = maxMagitudeSquare / rms;
            double paprdb = 20 * Math.Log10(papr);

            Log.Info(string.Format("RMS =  {0}", rms));
            Log.Info(string.Format("PAPR = {0} dB", paprdb));
            return papr;
        }

        /// <summary>
        /// Treats paInputPowerDBs[waveformIndex] as dBm, turns it into the peak voltage of a sine
        /// of that power in 50 ohms, and multiplies that by papr. Example: 0 dBm gives 0.001 W and
        /// sqrt(0.001·100) ≈ 0.316 V, so a papr of 2 yields about 0.632 V.
        /// </summary>
        public double GetAbsolutePeakVoltage(double papr, int waveformIndex)
        {
            double peakVoltage = Math.Sqrt(Math.Pow(10, paInputPowerDBs[waveformIndex] / 10.0) / 1000 * 50 * 2);
            double absolutePeakVoltage = peakVoltage * papr;

            return absolutePeakVoltage;
        }

        #endregion

        /// <summary>
        /// Maps every value in data, in place, through the piecewise-linear curve that passes
        /// through the (x, y) points. It needs at least two points and equal lengths. Values at or
        /// below the smallest x use the first segment and values at or above the largest x use the
        /// last, so they are extrapolated rather than clamped.
        /// </summary>
        public static void ApplyLinearInterpolate(float[] x, float[] y, float[] data)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (y == null) throw new ArgumentNullException("y");
            if (x.Length < 2 || x.Length != y.Length) throw new ArgumentOutOfRangeException();
            if (data == null) throw new ArgumentNullException("data");

            // Pairs are sorted by x so each y stays with its x. The caller's arrays are not
            // reordered, because x and y are reassigned to new arrays.
            var dict = x.Zip(y, (xItem, yItem) => new { X = xItem, Y = yItem }).OrderBy(kvp => kvp.X);
            x = dict.Select(kvp => kvp.X).ToArray();
            y = dict.Select(kvp => kvp.Y).ToArray();

            int[] grid = BuildGrid(x);
            float min = x[0];
            float max = x[x.Length - 1];
            // Uses the same bucket width as BuildGrid, with x.Length as the divisor, so the bucket
            // numbers computed here match the grid.
            float unitWidth = (max - min) / x.Length;
            for (int index = 0; index < data.Length; index++)
            {
                float item = data[index];

                // For values strictly inside the range this lands between 0 and x.Length-1, a
                // valid grid index; outside the range it is computed but not used.
                int gridIndex = (int)((item - min) / unitWidth);
                int realIndex = -1;
                if (item <= min)
                {
                    realIndex = 0;
                }
                else if (item >= max)
                {
                    realIndex = x.Length - 2;
                }
                else
                {
                    int potentialIndex = 0;
                    // grid[gridIndex] is the first point at or above the bucket's start, and that
                    // start is at or below item, so the point just before it is the earliest
                    // possible segment start. The scan keeps the last point not above item.
                    // Example: with x {0,1,2}, y {0,10,40} and item 1.5, the bucket is 2, the scan
                    // starts at index 1 and stops at x=2, and the result is 10 + 0.5·30 = 25.
                    for (int xIndex = Math.Max(0, grid[gridIndex] - 1); xIndex < x.Length; xIndex++)
                    {
                        var xItem = x[xIndex];
                        if (item < xItem)
                        {
                            break;
                        }
                        else
                        {
                            potentialIndex = xIndex;
                        }
                    }

                    realIndex = potentialIndex;
                }

                float x1 = x[realIndex], x2 = x[realIndex + 1];
                float y1 = y[realIndex], y2 = y[realIndex + 1];
                float value = ((item - x1) * (y2 - y1) / (x2 - x1)) + y1;
                data[index] = value;
            }
        }

        /// <summary>
        /// Splits [min, max) into x.Length equal buckets and records, for each bucket start, the
        /// index of the first sorted x not below it. Example: x {0,1,2} has width 2/3, bucket
        /// starts 0, 0.667 and 1.333, and grid {0,1,2}. x must be sorted ascending; because every
        /// bucket start stays below max, index never passes the last point.
        /// </summary>
        internal static int[] BuildGrid(float[] x)
        {
            float min = x[0];
            float max = x[x.Length - 1];
            float unitWidth = (max - min) / x.Length;
            int[] result = new int[x.Length];
            int index = 0;
            int xIndex = 0;
            while (xIndex < result.Length)
            {
                var unit = (min + unitWidth * xIndex);
                // Advancing index without advancing xIndex walks past every point below the
                // current bucket start.
                if (unit > x[index])
                {
                    index++;
                }
                else
                {
                    result[xIndex] = index;
                    xIndex++;
                }
            }

            return result;
        }
    }
}
