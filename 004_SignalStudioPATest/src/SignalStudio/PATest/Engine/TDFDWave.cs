using System;
using System.Linq;
using SignalStudio.Hardware;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;
namespace SignalStudio.PATest.Engine
{
    public class TDFDWave
    {
        /// <summary>
        /// Values returned by the dB helpers for inputs below their cutoffs.
        /// </summary>
        private const double m_TD_MinValue = -60;
        private const double m_FD_MinValue = -120;
        private const int MAX_SIZE_OF_PLOT = 262144;
        private double[] m_TD_PowerWaveformCash;
        private double[] m_FD_PowerWaveformCash;
        private double[] m_TD_I_WaveformCash;
        private double[] m_TD_Q_WaveformCash;

        /// <summary>
        /// Highest time index as text, the sample count minus one, set by both time-domain methods.
        /// </summary>
        private string m_TD_X_Max;
        public TDFDWave()
        {

        }

        public string TD_X_Max
        {
            get
            {
                return m_TD_X_Max;
            }
            set
            {
                m_TD_X_Max = value;
            }
        }
        /// <summary>
        /// Groups of four per bucket: first, max, min, last.
        /// </summary>
        public double[] TD_Power
        {
            get
            {
                return m_TD_PowerWaveformCash;
            }
        }

        public double[] FD_Power
        {
            get
            {
                return m_FD_PowerWaveformCash;
            }
        }

        public double[] TD_I_Signal
        {
            get
            {
                return m_TD_I_WaveformCash;
            }
        }
        public double[] TD_Q_Signal
        {
            get
            {
                return m_TD_Q_WaveformCash;
            }
        }
        /// <summary>
        /// Returns -60 for magnitudes below 1e-6 instead of taking a log. This is a cutoff, not a
        /// clamp, so magnitudes from 1e-6 up to 1e-3 still map below -60 dB; for example, 1e-4
        /// gives -80.
        /// </summary>
        private double toLog10_inTD(double val)
        {
            if (val < 1e-6)
                return m_TD_MinValue;
            return 20 * Math.Log10(val);
        }
        /// <summary>
        /// Same pattern with a 1e-12 cutoff returning -120; magnitudes just above the cutoff can
        /// reach about -240 dB.
        /// </summary>
        private double toLog10_inFD(double val)
        {
            if (val < 1e-12)
                return m_FD_MinValue;
            return 20 * Math.Log10(val);
        }
        public void calculatePowerCash(Complex[] input)
        {
            // A null input clears only the time-domain power array, leaving the I/Q and frequency
            // arrays unchanged.
            if (input == null)
            {
                m_TD_PowerWaveformCash = null;
                return;
            }
            int index = input.Length;
            TD_X_Max = (index - 1).ToString();
            // The bucket size is N/500 rounded to nearest, with a minimum of 1. Example: N = 1001
            // gives size 2, 500 full buckets and one leftover sample, so 501 buckets and 2004
            // values; N = 300 gives size 1, one bucket per sample.
            int multipleNum = Convert.ToInt32(Math.Floor(index / 500.0 + 0.5));
            if (multipleNum < 1)
                multipleNum = 1;
            int allValue = index / multipleNum;
            int remainVlaue = index - allValue * multipleNum;
            m_TD_PowerWaveformCash = new double[(allValue + (remainVlaue == 0 ? 0 : 1)) * 4];
            double curMin, curMax, minSamplePower, samplePower;
            // Magnitudes are divided by the peak magnitude, so the largest sample plots at 0 dB.
            double peak = input.MaxAbs();
            int index1 = 0;
            for (int i = 0; i < allValue; i++)
            {
                double samplePowerr = toLog10_inTD(input[index1].Magnitude / peak);
                samplePower = samplePowerr;
                // minSamplePower keeps the bucket's first value, not its minimum; curMin holds the
                // minimum.
                minSamplePower = samplePower;
                curMax = samplePower;
                curMin = samplePower;
                index1++;
                for (int j = 1; j < multipleNum; j++)
                {
                    samplePower = toLog10_inTD(input[index1].Magnitude / peak);
                    index1++;
                    if (samplePower > curMax)
                        curMax = samplePower;
                    if (samplePower < curMin)
                        curMin = samplePower;
                }
                m_TD_PowerWaveformCash[i * 4] = minSamplePower;
                m_TD_PowerWaveformCash[i * 4 + 1] = curMax;
                m_TD_PowerWaveformCash[i * 4 + 2] = curMin;
                // After the inner loop, samplePower holds the bucket's last value.
                m_TD_PowerWaveformCash[i * 4 + 3] = samplePower;
            }
            // Samples left over after the full buckets form one shorter final bucket.
            if (remainVlaue > 0)
            {
                double samplePowerr = toLog10_inTD(input[index1].Magnitude / peak);
                samplePower = samplePowerr;
                minSamplePower = samplePower;
                curMax = samplePower;
                curMin = samplePower;
                index1++;
                for (; index1 < index; index1++)
                {
                    samplePower = toLog10_inTD(input[index1].Magnitude / peak);
                    if (samplePower > curMax)
                        curMax = samplePower;
                    if (samplePower < curMin)
                        curMin = samplePower;
                }
                m_TD_PowerWaveformCash[allValue * 4] = minSamplePower;
                m_TD_PowerWaveformCash[allValue * 4 + 1] = curMax;
                m_TD_PowerWaveformCash[allValue * 4 + 2] = curMin;
                m_TD_PowerWaveformCash[allValue * 4 + 3] = samplePower;
            }
        }

        public void calculateIQCash(Complex[] input)
        {
            if (input == null)
            {
                m_TD_I_WaveformCash = null;
                m_TD_Q_WaveformCash = null;
                return;
            }
            int index = input.Length;
            TD_X_Max = (index - 1).ToString();
            int multipleNum = Convert.ToInt32(Math.Floor(index / 500.0 + 0.5));
            if (multipleNum < 1)
                multipleNum = 1;
            int allValue = index / multipleNum;
            int remainVlaue = index - allValue * multipleNum;
            m_TD_I_WaveformCash = new double[(allValue + (remainVlaue == 0 ? 0 : 1)) * 4];
            m_TD_Q_WaveformCash = new double[(allValue + (remainVlaue == 0 ? 0 : 1)) * 4];
            double curMinI, curMaxI, minSampleI, sampleI;
            double curMinQ, curMaxQ, minSampleQ, sampleQ;
            double ratioI = input.Max(x => Math.Abs(x.Real));
            double ratioQ = input.Max(x => Math.Abs(x.Imaginary));
            int index1 = 0;
            for (int i = 0; i < allValue; i++)
            {
                sampleI = input[index1].Real;
                minSampleI = sampleI;
                curMinI = sampleI;
                curMaxI = sampleI;
                sampleQ = input[index1].Imaginary;
                minSampleQ = sampleQ;
                curMinQ = sampleQ;
                curMaxQ = sampleQ;
                index1++;
                for (int j = 1; j < multipleNum; j++)
                {
                    sampleI = input[index1].Real;
                    sampleQ = input[index1].Imaginary;
                    index1++;
                    if (sampleI > curMaxI)
                        curMaxI = sampleI;
                    if (sampleI < curMinI)
                        curMinI = sampleI;
                    if (sampleQ > curMaxQ)
                        curMaxQ = sampleQ;
                    if (sampleQ < curMinQ)
                        curMinQ = sampleQ;
                }
                m_TD_I_WaveformCash[i * 4] = minSampleI;
                m_TD_I_WaveformCash[i * 4 + 1] = curMaxI;
                m_TD_I_WaveformCash[i * 4 + 2] = curMinI;
                m_TD_I_WaveformCash[i * 4 + 3] = sampleI;
                m_TD_Q_WaveformCash[i * 4] = minSampleQ;
                m_TD_Q_WaveformCash[i * 4 + 1] = curMaxQ;
                m_TD_Q_WaveformCash[i * 4 + 2] = curMinQ;
                m_TD_Q_WaveformCash[i * 4 + 3] = sampleQ;
            }
            if (remainVlaue > 0)
            {
                sampleI = input[index1].Real;
                minSampleI = sampleI;
                curMinI = sampleI;
                curMaxI = sampleI;
                sampleQ = input[index1].Imaginary;
                minSampleQ = sampleQ;
                curMinQ = sampleQ;
                curMaxQ = sampleQ;
                index1++;
                for (; index1 < index; index1++)
                {
                    sampleI = input[index1].Real;
                    sampleQ = input[index1].Imaginary;
                    if (sampleI > curMaxI)
                        curMaxI = sampleI;
                    if (sampleI < curMinI)
                        curMinI = sampleI;
                    if (sampleQ > curMaxQ)
                        curMaxQ = sampleQ;
                    if (sampleQ < curMinQ)
                        curMinQ = sampleQ;
                }
                m_TD_I_WaveformCash[allValue * 4] = minSampleI;
                m_TD_I_WaveformCash[allValue * 4 + 1] = curMaxI;
                m_TD_I_WaveformCash[allValue * 4 + 2] = curMinI;
                m_TD_I_WaveformCash[allValue * 4 + 3] = sampleI;
                m_TD_Q_WaveformCash[allValue * 4] = minSampleQ;
                m_TD_Q_WaveformCash[allValue * 4 + 1] = curMaxQ;
                m_TD_Q_WaveformCash[allValue * 4 + 2] = curMinQ;
                m_TD_Q_WaveformCash[allValue * 4 + 3] = sampleQ;
            }
            // Normalization runs after bucketing and covers all four stored values of every
            // bucket.
            for (int i = 0; i < m_TD_I_WaveformCash.Length; i++)
            {
                m_TD_I_WaveformCash[i] = m_TD_I_WaveformCash[i] / ratioI;
            }
            for (int i = 0; i < m_TD_Q_WaveformCash.Length; i++)
            {
                m_TD_Q_WaveformCash[i] = m_TD_Q_WaveformCash[i] / ratioQ;
            }
        }
        /// <summary>
        /// input holds interleaved real and imaginary doubles. Only the first 16384 complex samples
        /// are used, and an odd trailing double is dropped.
        /// </summary>
        public void calculateFDCash(double[] input)
        {
            //concat all sample to signal array
            int index = input.Length / 2;
            if (index > 16384)
                index = 16384;
            Complex[] signal = new Complex[index];
            for (int i = 0; i < index; i++)
            {
                signal[i].Real = input[2 * i];
                signal[i].Imaginary = input[2 * i + 1];
            }
            //do FFT operations
            Dft dft = new Dft(index);
            Complex[] output = new Complex[index];
            // Forward transform of the whole index-length signal into output.
            dft.ForwardDFT(signal, output, index);
            double[] data = new double[index * 2];
            for (int i = 0; i < index; i++)
            {
                data[2 * i] = output[i].Real;
                data[2 * i + 1] = output[i].Imaginary;
            }
            //normalize phasor
            double max = MaxAbs(data);
            if (max != 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = data[i] / max;
                }
            }
            double[] realdata = new double[data.Length];
            // Rotates the spectrum by index/2 bins (shift counts doubles) so the upper half comes
            // first and the zero-frequency bin sits mid-array. Example: index = 8 gives a shift of
            // 8 doubles, so bins 4–7 move to positions 0–3 and bins 0–3 move to 4–7.
            int shift = 2 * (index / 2);
            for (int i = 0; i < (data.Length - shift); i++)
            {
                realdata[i + shift] = data[i];
            }
            for (int i = 0; i < shift; i++)
            {
                realdata[i] = data[i + (data.Length - shift)];
            }
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = realdata[i];
            }
            // Same bucketing as the time-domain methods, applied to the data.Length / 2 complex
            // bins.
            int multipleNum = Convert.ToInt32(Math.Floor(data.Length / 2.0 / 500 + 0.5));
            if (multipleNum < 1)
                multipleNum = 1;
            int allValue = data.Length / 2 / multipleNum;
            int remainVlaue = data.Length / 2 - allValue * multipleNum;
            m_FD_PowerWaveformCash = new double[(allValue + (remainVlaue == 0 ? 0 : 1)) * 4];
            double curMin, curMax, minSamplePower, samplePower;
            int index1 = 0;
            for (int i = 0; i < allValue; i++)
            {
                // Each bin's magnitude is taken from its interleaved real and imaginary pair
                // before the dB conversion.
                samplePower = toLog10_inFD(Math.Sqrt(data[index1 * 2] * data[index1 * 2] + data[index1 * 2 + 1] * data[index1 * 2 + 1]));
                minSamplePower = samplePower;
                curMax = samplePower;
                curMin = samplePower;
                index1++;
                for (int j = 1; j < multipleNum; j++)
                {
                    samplePower = toLog10_inFD(Math.Sqrt(data[index1 * 2] * data[index1 * 2] + data[index1 * 2 + 1] * data[index1 * 2 + 1]));
                    index1++;
                    if (samplePower > curMax)
                        curMax = samplePower;
                    if (samplePower < curMin)
                        curMin = samplePower;
                }
                m_FD_PowerWaveformCash[i * 4] = minSamplePower;
                m_FD_PowerWaveformCash[i * 4 + 1] = curMax;
                m_FD_PowerWaveformCash[i * 4 + 2] = curMin;
                m_FD_PowerWaveformCash[i * 4 + 3] = samplePower;
            }
            if (remainVlaue > 0)
            {
                samplePower = toLog10_inFD(Math.Sqrt(data[index1 * 2] * data[index1 * 2] + data[index1 * 2 + 1] * data[index1 * 2 + 1]));
                minSamplePower = samplePower;
                curMax = samplePower;
                curMin = samplePower;
                index1++;
                for (; index1 < data.Length / 2; index1++)
                {
                    samplePower = toLog10_inFD(Math.Sqrt(data[index1 * 2] * data[index1 * 2] + data[index1 * 2 + 1] * data[index1 * 2 + 1]));
                    if (samplePower > curMax)
                        curMax = samplePower;
                    if (samplePower < curMin)
                        curMin = samplePower;
                }
                m_FD_PowerWaveformCash[allValue * 4] = minSamplePower;
                m_FD_PowerWaveformCash[allValue * 4 + 1] = curMax;
                m_FD_PowerWaveformCash[allValue * 4 + 2] = curMin;
                m_FD_PowerWaveformCash[allValue * 4 + 3] = samplePower;
            }
        }

        /// <summary>
        /// Largest magnitude over interleaved (real, imaginary) pairs. It returns 0 for an empty
        /// array and ignores an odd trailing element.
        /// </summary>
        double MaxAbs(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp = Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]);
                if (temp > max)
                {
                    max = temp;
                }
            }
            return max;
        }
        /// <summary>
        /// Largest absolute real part over interleaved pairs, 0 when empty.
        /// </summary>
        double MaxI(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp = Math.Abs(input[i * 2]);
                if (temp > max)
                {
                    max = temp;
                }
            }
            return max;
        }
        /// <summary>
        /// Largest absolute imaginary part over interleaved pairs, 0 when empty.
        /// </summary>
        double MaxQ(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp = Math.Abs(input[i * 2 + 1]);
                if (temp > max)
                {
                    max = temp;
                }
            }
            return max;
        }
    }
}
