/*
 * Produces the supply envelope for envelope tracking from an I/Q waveform, either by loading a
 * user-supplied envelope file or by computing it. Run converts Input to single-precision complex
 * samples and passes them to Calculate, which picks the source. The computed path oversamples the
 * waveform and normalizes its magnitude to a peak of 1. When the conversion type is Pout it then
 * scales the envelope to volts from the PA input power and PAPR. It maps the result through the
 * shaping table by piecewise-linear interpolation, optionally clips it and finally removes the
 * offset and gain. All settings are fixed by the constructor, and Output holds the last result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class EnvelopeGenerator : EngineBase
    {
        private EnvelopeSource envelopeSource;

        private int osrET;

        private ConversionInputType conversion;

        /// <summary>
        /// Treated as dBm: GetAbsolutePeakVoltage and WriteOversampledPapr divide 10^(value/10) by
        /// 1000 to get watts.
        /// </summary>
        private double paInputPowerDB;

        private ShapingModel shaping;

        private EnvelopeFileTypeEnum envelopeFileType;

        private string fileName;
        // Envelope Shaping
        private bool vccClippingEnabled;
        /// <summary>
        /// Clip bounds, used only when vccClippingEnabled is true; they are applied after shaping
        /// and before the offset and gain step.
        /// </summary>
        private double vccMax;
        private double vccMin;
        private double etpsGainDB;
        private double vccOffset;
        private double vcm;

        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Set by Run. It stays null until Run completes, and it is also null when a user-defined
        /// file type is neither Binary nor Matlab.
        /// </summary>
        public float[] Output { get; protected set; }

        public EnvelopeGenerator(EnvelopeSource envelopeSource,
                                int osrET,
                                ConversionInputType conversion,
                                double paInputPowerDB,
                                ShapingModel shaping,
                                EnvelopeFileTypeEnum envelopeFileType,
                                string fileName,
                                double etpsGainDB,
                                double vccOffset,
                                double vcm,
                                bool vccClippingEnabled,
                                double vccMax,
                                double vccMin)
        {
            this.envelopeSource = envelopeSource;
            this.osrET = osrET;
            this.conversion = conversion;
            this.paInputPowerDB = paInputPowerDB;
            this.shaping = shaping;
            this.envelopeFileType = envelopeFileType;
            this.fileName = fileName;

            this.vccClippingEnabled = vccClippingEnabled;
            this.vccMax = vccMax;
            this.vccMin = vccMin;
            this.etpsGainDB = etpsGainDB;
            this.vccOffset = vccOffset;
            this.vcm = vcm;
        }

        public override void Run(Connection connection = null)
        {
            // Input must be set before Run; its I/Q samples are converted to ComplexF for
            // Calculate.
            var waveform = ((SmallWaveform)Input).IQArray().ToComplexFArray();

            this.Output = Calculate(waveform);
        }
        public float[] Calculate(ComplexF[] waveform)
        {
            float[] et = null;
            // For a user-defined source the waveform argument is ignored and the envelope comes
            // from fileName; an unsupported file type leaves et null.
            if (envelopeSource == EnvelopeSource.UserDefined)
            {
                // User-defined enveolop source
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("User Defined envelope file is not found.");
                }

                if (envelopeFileType == EnvelopeFileTypeEnum.Binary)
                {
                    // Binary file
                    byte[] recBytes = fileName.ReadBytes();

                    int bytesLenth = recBytes.Length;
                    int byteCount = 0;

                    // Each sample takes two bytes, so an odd trailing byte is dropped.
                    int envCount = bytesLenth / 2;
                    et = new float[envCount];
                    for (int i = 0; i < envCount; i++)
                    {
                        // Samples are big-endian signed 16-bit: the first byte goes into the high
                        // half and the cast to short restores the sign. Example: 0x7F,0xFF gives
                        // 32767, which scales to 1.0; 0x80,0x00 gives -32768, which scales to
                        // about -1.00003.
                        short m = recBytes[byteCount++];
                        m = (short)((m << 8) + recBytes[byteCount++]);
                        et[i] = m * (1f / 32767);
                    }
                }
                else
                    if (envelopeFileType == EnvelopeFileTypeEnum.Matlab)
                    {
                        // Matlab file
                        var reader = new MatlabDataFile(fileName);
                        et = reader.ReadSingle().ToArray();
                    }
            } // User-definded enveolop source
            else
            {
                et = InternalCaculate(waveform);
            }

            return et;
        }

        internal float[] InternalCaculate(ComplexF[] waveform)
        {
            var filterOut = waveform.Interpolate((int)osrET);
            var tk = CalculateNormalizedEnvelope(filterOut);
            if (conversion == ConversionInputType.Pout)
            {
                // The PAPR used for scaling is measured on the original waveform, not the
                // interpolated one. Afterwards the envelope peak equals the absolute peak voltage,
                // and it is compared against the table's RF values in that unit.
                ApplyScaling(waveform, tk);
            }
            var multipler = shaping.Items;
            // Negative RF entries are raised to 0 to match the non-negative envelope magnitudes.
            var orignalRF = (from mapping in multipler select (float)(mapping.RF < 0 ? 0 : mapping.RF)).ToArray();
            var orignalET = (from mapping in multipler select (float)mapping.ET).ToArray();
            float maxORF = orignalRF.Max();
            float minORF = orignalRF.Min();
            float maxtk = tk.Max();
            float mintk = tk.Min();
            // An out-of-range envelope only logs a warning, and ApplyLinearInterpolate then
            // extrapolates along the first or last table segment.
            if (maxtk > maxORF)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Max = {0:F3}, Shaping Table Max = {1:F3}.", maxtk, maxORF));
            }
            if (mintk < minORF)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Min = {0:F3}, Shaping Table Min = {1:F3}.", mintk, minORF));
            }
            ApplyLinearInterpolate(orignalRF, orignalET, tk);
            // (1) The Vcc is clipped to fall within a maximum voltage and a minimum voltage
            if (vccClippingEnabled == true)
            {
                for (int i = 0; i < tk.Length; i++)
                {
                    tk[i] = tk[i].Clip((float)this.vccMin, (float)this.vccMax);
                }
            }
            // Both names refer to the same tk array, so the loop rewrites tk in place and the
            // returned array has the offset and gain removed. Example: etpsGainDB = 6 gives gain ≈
            // 1.995, so a shaped value of 3.0 with vccOffset 1.0 becomes (3.0 − 1.0) / 1.995 ≈
            // 1.002.
            var offsettedEt = tk;
            var inverseGainEt = tk;
            // (2) inverse gain
            var gain = (float)Math.Pow(10, this.etpsGainDB / 20);
            for (int i = 0; i < offsettedEt.Length; i++)
            {
                inverseGainEt[i] = (offsettedEt[i] - (float)this.vccOffset) / gain;
            }
            return tk;
        }
        /// <summary>
        /// Divides each sample's magnitude by the largest magnitude, so the peak becomes exactly 1
        /// and all values fall in [0, 1]. An empty or all-zero input has a maximum of 0 and throws
        /// instead of dividing by zero.
        /// </summary>
        private static float[] CalculateNormalizedEnvelope(ComplexF[] filterOut)
        {
            float[] normalizedEnv = new float[filterOut.Length];
            float maxValue = 0;
            for (int i = 0; i < normalizedEnv.Length; i++)
            {
                var I = filterOut[i].Real;
                var Q = filterOut[i].Imaginary;
                var sample = (float)Math.Sqrt(I * I + Q * Q);

                normalizedEnv[i] = sample;
                maxValue = sample > maxValue ? sample : maxValue;
            }

            if (maxValue == 0)
            {
                throw new InvalidOperationException(
                    "Incorrect I/Q waveform."
                );
            }

            float scale = 1 / maxValue;

            for (int i = 0; i < normalizedEnv.Length; i++)
            {
                normalizedEnv[i] = normalizedEnv[i] * scale;
            }

            return normalizedEnv;
        }

        /// <summary>
        /// Compiled into DEBUG builds only. With et normalized to a peak of 1, the PAPR is 1 over
        /// its RMS. The PAPR in dB is added to the input power, and that peak power is turned into
        /// a voltage as sqrt(2·P·50).
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void WriteOversampledPapr(float[] et)
        {
            var vRms = Math.Sqrt(et.Power(0, et.Length));
            var papr = 1 / vRms;
            var paprDb = 20 * Math.Log10(papr);

            Log.Info("RMS  = {0:F3} before ET.", vRms);
            Log.Info("PAPR = {0:F3} dB before ET.", paprDb);

            var pinDbm = paInputPowerDB + paprDb;
            var pin = Math.Sqrt(Math.Pow(10, pinDbm / 10) / 1000 * 50 * 2);

            Log.Info(string.Format("PA Input Peak Voltage = {0:F3}", pin));
        }

        /// <summary>
        /// Scales the normalized envelope in place, so that its peak of 1 becomes the absolute peak
        /// voltage.
        /// </summary>
        private void ApplyScaling(ComplexF[] waveform, float[] et)
        {
            var papr = CalculatePapr(waveform);
            float peakVoltage = (float)GetAbsolutePeakVoltage(papr);
            for (int i = 0; i < et.Length; i++)
            {
                et[i] *= peakVoltage;
            }
        }
        /// <summary>
        /// Returns the PAPR as a linear amplitude ratio: peak magnitude over RMS, where RMS is the
        /// square root of waveform.Power(). Example: peak 2 and RMS 1 give 2, which is logged as
        /// about 6.02 dB.
        /// </summary>
        private double CalculatePapr(ComplexF[] waveform)
        {
            var rms = Math.Sqrt(waveform.Power());

            var peakValue = Math.Sqrt(waveform.Max(sample => sample.MagnitudeSquared));

            var papr = (double)peakValue / rms;

            var aux = 20 * Math.Log10(papr);
            Log.Info(string.Format("RMS =  {0}", rms));
            Log.Info(string.Format("PAPR = {0} dB", aux));

            return papr;
        }

        /// <summary>
        /// Converts dBm to watts, then to the peak amplitude of a sine of that average power into
        /// 50 ohms, sqrt(2·P·50), and multiplies by the linear PAPR. Example: 0 dBm is 0.001 W,
        /// which gives ≈ 0.316 V; with a PAPR of 2 this becomes ≈ 0.632 V.
        /// </summary>
        public double GetAbsolutePeakVoltage(double papr)
        {
            var inputPowerWatt = Math.Pow(10, paInputPowerDB / 10) / 1000;
            var rms = Math.Sqrt(inputPowerWatt * 50 * 2);

            var peakVoltage = rms * papr;

            return peakVoltage;
        }

        #region 曲线分段线性插值
        // 输入的X和Y,注意映射关系，X源轴求Y
        /// <summary>
        /// apply linear  interpolate
        /// </summary>
        /// <param name="x">原始输入的散点图数据</param>
        /// <param name="y">原始输出的散点图数据</param>
        /// <param name="data">插值后的输出</param>
        public static void ApplyLinearInterpolate(float[] x, float[] y, float[] data)
        {
            #region 前提条件检测
            // Maps every value in data, in place, through the curve given by the (x, y) pairs and
            // needs at least two points. x and y are replaced by sorted local copies, so the
            // caller's arrays keep their order.
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }
            if (y == null)
            {
                throw new ArgumentNullException("y");
            }
            if (x.Length < 2 || x.Length != y.Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            #endregion

            #region x y 按 x 从小到大重新排序
            var ds = x.Zip(y, (xItem, yItem) => new KeyValuePair<float, float>(xItem, yItem)).OrderBy(kvp => kvp.Key);
           
            x = ds.Select(kvp => kvp.Key).ToArray();
            y = ds.Select(kvp => kvp.Value).ToArray();
            #endregion

            #region 建立格子表，保存 X 轴的信息，数组 X 附近的坐标
            int[] grid = BuildGrid(x);

            var minX = x[0];
            var maxX = x[x.Length - 1];
            // Uses x.Length, not x.Length − 1, to match BuildGrid's spacing; grid lookups only
            // line up if both use the same step.
            var xStep = (maxX - minX) / x.Length;
            #endregion

            for (int n = 0; n < data.Length; n++)
            {
                var val = data[n];

                var gridIndex = (int)((val - minX) / xStep);
                int xIndex = -1;
                // Values at or beyond either end use the end segments, so they are extrapolated
                // linearly rather than clamped.
                if (val <= minX)
                {
                    xIndex = 0;
                }
                else if (val >= maxX)
                {
                    xIndex = x.Length - 2; // (x.Length - 1) - 1
                }
                else
                {
                    int index = 0;
                    // Starting one slot before grid[gridIndex] ensures x[start] ≤ val, and the
                    // loop stops on the last x not above val. Example: x = {0,1,2,4} and val = 3
                    // give gridIndex 3; the search starts at 2 and picks segment [2,4].
                    for (int i = Math.Max(0, grid[gridIndex] - 1); i < x.Length; i++)
                    {
                        if (val < x[i])
                        {
                            break;
                        }

                        index = i;
                    }

                    xIndex = index;
                }

                var X0 = x[xIndex];
                var X1 = x[xIndex + 1];
                var Y0 = y[xIndex];
                var Y1 = y[xIndex + 1];

                // Equal neighbouring x values make the denominator zero, which yields an infinity
                // or NaN.
                data[n] = (val - X0) * (Y1 - Y0) / (X1 - X0) + Y0;
            }
        }

        /// <summary>
        /// 构造索引表
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        internal static int[] BuildGrid(float[] x)
        {
            // 构造索引表
            var itpTableXMin = x[0];
            // Requires x sorted ascending. For each of x.Length points spaced (max − min) /
            // x.Length apart from x[0], it records the index of the first x at or above that
            // point. Example: x = {0,1,2,4} has step 1 and gives {0,1,2,3}.
            var itpTableXMax = x[x.Length - 1];
            var gridIndexDb = (itpTableXMax - itpTableXMin) / x.Length;
            int[] gridIndexRec = new int[x.Length];
            int indexCut = 0;
            int i = 0;
            while (i < gridIndexRec.Length)
            {
                // The last grid point lies below the maximum x, so indexCut cannot run past the
                // array.
                if (itpTableXMin + gridIndexDb * i > x[indexCut])
                {
                    indexCut = indexCut + 1;
                    continue;
                }
                else
                {
                    gridIndexRec[i] = indexCut;
                    i = i + 1;
                }
            }

            return gridIndexRec;
        }
        #endregion
    }
}
