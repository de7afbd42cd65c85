using System;

using SignalStudio.Engine;

namespace SignalStudio.MultiBandPATest.Models
{
    public class TDFDWave
    {

        /// <summary>
        /// dB floor for time-domain power, which toLog10_inTD returns for any ratio below 1e-6.
        /// </summary>
        private const double m_TD_MinValue = - 60.0;
        /// <summary>
        /// dB floor for frequency-domain power, which toLog10_inFD returns for any ratio below
        /// 1e-12.
        /// </summary>
        private const double m_FD_MinValue = -120.0;
        private const int MAX_SIZE_OF_PLOT = 262144;

        // Data
        private double[] m_TD_PowerWaveformCash = null;
        /// <summary>
        /// Each cache holds four doubles per plot group, so group g occupies indices 4g to 4g+3.
        /// Every cache stays null until its calculate method runs.
        /// </summary>
        private double[] m_FD_PowerWaveformCash = null;
        private double[] m_TD_I_WaveformCash = null;
        private double[] m_TD_Q_WaveformCash = null;

        /// <summary>
        /// Index of the last input sample as text ("-1" for an empty input). It is written by
        /// calculatePowerCash and calculateIQCash but not by calculateFDCash.
        /// </summary>
        private string m_TD_X_Max;
        public TDFDWave()
        {
        }
        public string TD_X_Max
        {
            get { return m_TD_X_Max; } set { m_TD_X_Max = value; }
        }

        /// <summary>
        /// Get Time Domain Power Waveform 
        /// </summary>
        /// <remarks>
        /// 配列は、先頭値、最大値、最小値、末尾値
        /// </remarks>
        public double[] TD_Power
        {
            // Null before calculatePowerCash has run, and again after that method is given null
            // input.
            get { return m_TD_PowerWaveformCash; }
        }
        /// <summary>
        /// Get Freqency Domain Power Waveform 
        /// </summary>
        /// <remarks>
        /// 配列は、先頭値、最大値、最小値、末尾値
        /// </remarks>
        public double[] FD_Power
        {
            // Null until calculateFDCash runs, and no method resets it to null.
            get { return m_FD_PowerWaveformCash; }
        }
        /// <summary>
        /// Time Domainの I信号　配列値は、先頭値、最大値、最小値、末尾値
        /// </summary>
        public double[] TD_I_Signal
        {
            // Built and cleared together with TD_Q_Signal by calculateIQCash, so both arrays
            // always have the same length.
            get { return m_TD_I_WaveformCash; }
        }
        /// <summary>
        /// Time Domainの Q信号　配列値は、先頭値、最大値、最小値、末尾値
        /// </summary>
        public double[] TD_Q_Signal
        {
            get { return m_TD_Q_WaveformCash; }
        }

        /// <summary>
        /// dB値
        /// </summary>
        /// <param name="val">入力値</param>
        /// <returns>dB値</returns>
        private double toLog10_inTD(double val)
        {
            // The guard also covers zero, where Log10 would return negative infinity. Example: a
            // ratio of 0.5 gives 20*log10(0.5) ≈ -6.02 dB, and a ratio of 1.0 gives 0 dB.
            if (val < 1.0e-6)
            {
                return m_TD_MinValue;
            }
            return 20.0 * Math.Log10(val);
        }
        /// <summary>
        /// 周波数方向のdB変換
        /// </summary>
        /// <param name="val">入力値</param>
        /// <returns>dB値</returns>
        private double toLog10_inFD(double val)
        {
            // Same conversion as toLog10_inTD, but with a threshold of 1e-12 and m_FD_MinValue as
            // the returned floor.
            if (val < 1.0e-12)
            {
                return m_FD_MinValue;
            }
            return 20.0 * Math.Log10(val);
        }
        
        /// <summary>
        /// Builds TD_Power. Each sample's magnitude sqrt(I²+Q²) is divided by the largest magnitude
        /// in the input and converted to dB, so the peak sample reads 0 dB. Null input clears only
        /// this cache. An odd trailing element is ignored because pairs are counted with integer
        /// division.
        /// </summary>
        public void calculatePowerCash(double[] input)
        {
            if (input == null)
            {
                m_TD_PowerWaveformCash = null;
                return;
            }

            // データ数
            int dataLength = input.Length / 2;

            // スイープ終点説明用
            TD_X_Max = (dataLength - 1).ToString();

            // 表示ポイント数での制限を行う。
            int n_avg = System.Convert.ToInt32(System.Math.Floor(
                dataLength / 500.0 + 0.5));
            // n_avg is the number of samples per group, rounded to the nearest integer. For
            // example, 1200 pairs give floor(2.4+0.5)=2, which yields 600 groups. Below 250 pairs
            // the value rounds to 0 and is raised to 1, giving one group per sample.
            if (n_avg < 1)
            {
                n_avg = 1;
            }
            // mod counts the samples left over after the whole groups, and these form one shorter
            // extra group. Example: 1001 pairs give n_avg 2, plotLength 500 and mod 1, so there
            // are 501 groups and 2004 array entries.
            int plotLength = dataLength / n_avg;

            // 表示ポイント数が半端なら追加
            int mod = dataLength - plotLength * n_avg;

            // 表示用データを作成
            m_TD_PowerWaveformCash = new double[(plotLength + (mod == 0 ? 0 : 1)) * 4];
            double maxI;
            double sumI;
            double minI;
            double meanI;
            // The peak magnitude serves as the 0 dB reference and is computed once over all pairs
            // before the loop.
            double peakI = MaxAbs(input);
            int ptr = 0;
            for (int i = 0; i < plotLength; i++)
            {
                // ptr counts sample pairs across groups, so each group starts where the previous
                // one ended. The first sample's dB value seeds slot 0 (through sumI), max and min.
                // It also seeds meanI, so a one-sample group stores it as the last value too.
                double val = toLog10_inTD(Math.Sqrt(input[ptr * 2] * input[ptr * 2]
                    + input[ptr * 2 + 1] * input[ptr * 2 + 1]) / peakI);
                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;
                ptr++;

                // The group's remaining samples update max and min. meanI is overwritten on each
                // pass and ends as the group's last value.
                for (int n = 1; n < n_avg; n++)
                {
                    meanI = toLog10_inTD(Math.Sqrt(input[ptr * 2] * input[ptr * 2]
                        + input[ptr * 2 + 1] * input[ptr * 2 + 1]) / peakI);
                    ptr++;
                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI < minI)
                    {
                        minI = meanI;
                    }
                }
                m_TD_PowerWaveformCash[i * 4 + 0] = sumI;
                m_TD_PowerWaveformCash[i * 4 + 1] = maxI;
                m_TD_PowerWaveformCash[i * 4 + 2] = minI;
                m_TD_PowerWaveformCash[i * 4 + 3] = meanI;
            }

            // Tail group covering the samples from ptr to dataLength, fewer than n_avg. It is
            // handled like a full group and written after the plotLength full groups.
            if (mod > 0)
            {
                double val = toLog10_inTD(Math.Sqrt(input[ptr * 2] * input[ptr * 2]
                    + input[ptr * 2 + 1] * input[ptr * 2 + 1]) / peakI);
                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;
                ptr++;

                for (; ptr < dataLength; ptr++)
                {
                    meanI = toLog10_inTD(Math.Sqrt(input[ptr * 2] * input[ptr * 2]
                        + input[ptr * 2 + 1] * input[ptr * 2 + 1]) / peakI);

                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI < minI)
                    {
                        minI = meanI;
                    }

                }
                m_TD_PowerWaveformCash[plotLength * 4 + 0] = sumI;
                m_TD_PowerWaveformCash[plotLength * 4 + 1] = maxI;
                m_TD_PowerWaveformCash[plotLength * 4 + 2] = minI;
                m_TD_PowerWaveformCash[plotLength * 4 + 3] = meanI;
            }
            return;
        }
        public void calculateIQCash(double[] input)
        {
            if (input == null)
            {
                m_TD_I_WaveformCash = null;
                m_TD_Q_WaveformCash = null;
                return;
            }

            // データ数
            int dataLength = input.Length / 2;

            // スイープ終点説明用
            TD_X_Max = (dataLength - 1).ToString();

            // 表示ポイント数での制限を行う。
            int n_avg = System.Convert.ToInt32(System.Math.Floor(
                dataLength / 500.0 + 0.5));
            if (n_avg < 1)
            {
                n_avg = 1;
            }
            int plotLength = dataLength / n_avg;

            // 表示ポイント数が半端なら追加
            int mod = dataLength - plotLength * n_avg;

            // 表示用データを作成
            m_TD_I_WaveformCash = new double[(plotLength + (mod == 0 ? 0 : 1)) * 4];
            m_TD_Q_WaveformCash = new double[(plotLength + (mod == 0 ? 0 : 1)) * 4];

            double maxI;
            double sumI;
            double minI;
            double meanI;

            double maxQ;
            double sumQ;
            double minQ;
            double meanQ;

            double peakI = MaxI(input);
            double peakQ = MaxQ(input);

            int ptr = 0;
            for (int i = 0; i < plotLength; i++)
            {
                double val = input[ptr * 2];

                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;

                val = input[ptr * 2 + 1];
                meanQ = val;
                minQ = val;
                maxQ = val;
                sumQ = val;

                ptr++;

                for (int n = 1; n < n_avg; n++)
                {
                    meanI = input[ptr * 2];
                    meanQ = input[ptr * 2 + 1];

                    ptr++;
                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI < minI)
                    {
                        minI = meanI;
                    }
                    if (meanQ > maxQ)
                    {
                        maxQ = meanQ;
                    }
                    if (meanQ < minQ)
                    {
                        minQ = meanQ;
                    }
                }
                m_TD_I_WaveformCash[i * 4 + 0] = sumI;
                m_TD_I_WaveformCash[i * 4 + 1] = maxI;
                m_TD_I_WaveformCash[i * 4 + 2] = minI;
                m_TD_I_WaveformCash[i * 4 + 3] = meanI;

                m_TD_Q_WaveformCash[i * 4 + 0] = sumQ;
                m_TD_Q_WaveformCash[i * 4 + 1] = maxQ;
                m_TD_Q_WaveformCash[i * 4 + 2] = minQ;
                m_TD_Q_WaveformCash[i * 4 + 3] = meanQ;

            }

            if (mod > 0)
            {
                double val = input[ptr * 2];

                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;

                val = input[ptr * 2 + 1];
                meanQ = val;
                minQ = val;
                maxQ = val;
                sumQ = val;

                ptr++;

                for (; ptr < dataLength; ptr++)
                {
                    meanI = input[ptr * 2];
                    meanQ = input[ptr * 2 + 1];

                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI < minI)
                    {
                        minI = meanI;
                    }
                    if (meanQ > maxQ)
                    {
                        maxQ = meanQ;
                    }
                    if (meanQ < minQ)
                    {
                        minQ = meanQ;
                    }
                }
                m_TD_I_WaveformCash[plotLength * 4] = sumI;
                m_TD_I_WaveformCash[plotLength * 4 + 1] = maxI;
                m_TD_I_WaveformCash[plotLength * 4 + 2] = minI;
                m_TD_I_WaveformCash[plotLength * 4 + 3] = meanI;

                m_TD_Q_WaveformCash[plotLength * 4] = sumQ;
                m_TD_Q_WaveformCash[plotLength * 4 + 1] = maxQ;
                m_TD_Q_WaveformCash[plotLength * 4 + 2] = minQ;
                m_TD_Q_WaveformCash[plotLength * 4 + 3] = meanQ;

            }

            for (int i = 0; i < m_TD_I_WaveformCash.Length; i++)
            {
                m_TD_I_WaveformCash[i] = m_TD_I_WaveformCash[i] / peakI;
            }

            for (int i = 0; i < m_TD_Q_WaveformCash.Length; i++)
            {
                m_TD_Q_WaveformCash[i] = m_TD_Q_WaveformCash[i] / peakQ;
            }

            return;
        }

        /// <summary>
        /// Builds FD_Power from a transform of at most the first 16384 sample pairs. Longer inputs
        /// are truncated before the Dft call, so the spectrum covers only that leading segment.
        /// </summary>
        public void calculateFDCash(double[] input)
        {

            // データ数
            int dataLength = input.Length / 2;

            if (dataLength > 16384)
            {
                dataLength = 16384; // パフォーマンス優先
            }

            // 型コンバート
            Complex[] inputComplex = new Complex[dataLength];
            // Copies the interleaved pairs into Complex elements for the Dft call. The output is
            // read back into interleaved form below.
            for (int n = 0; n < dataLength; n++)
            {
                inputComplex[n].Real = input[2 * n];
                inputComplex[n].Imaginary = input[2 * n + 1];
            }

            // DFT演算
            Dft dftObj = new Dft(dataLength);
            Complex[] dftComplex = new Complex[dataLength];
            dftObj.ForwardDFT(inputComplex, dftComplex, dataLength);

            // output型コンバート
            double[] dft = new double[dataLength * 2];
            for (int n = 0; n < dataLength; n++)
            {
                dft[2 * n] = dftComplex[n].Real;
                dft[2 * n + 1] = dftComplex[n].Imaginary;
            }

            // ノーマライズする
            double peakI = MaxAbs(dft);
            // Divides by the largest bin magnitude, so the strongest bin becomes 1 and reads 0 dB
            // after toLog10_inFD.
            for (int i = 0; i < dft.Length; i++)
            {
                dft[i] = dft[i] / peakI;
            }

            // Freq 0 を中央に配置する
            double[] tmp = new double[dft.Length];
            // half is the number of doubles in the first floor(N/2) bins. The first N - floor(N/2)
            // bins move to the back and the rest move to the front, which puts bin 0 at index
            // floor(N/2). Example: for N=8, bins 0..3 go to positions 4..7 and bins 4..7 go to
            // 0..3. For N=5, bins 0..2 go to 2..4 and bins 3..4 go to 0..1.
            int half = (dataLength / 2) * 2;
            for (int i = 0; i < dft.Length - half; i++)
            {
                tmp[i + half] = dft[i];
            }
            for (int i = 0; i < half; i++)
            {
                tmp[i] = dft[i + dft.Length - half];
            }
            // Copies the result back so the grouping below reads the reordered spectrum from dft.
            for (int i = 0; i < dft.Length; i++)
            {
                dft[i] = tmp[i];
            }

            // 表示ポイント数での制限を行う。
            int n_avg = System.Convert.ToInt32(System.Math.Floor(
                dft.Length / 2.0 / 500.0 + 0.5));
            // Grouping uses the capped bin count. For example, 16384 bins give n_avg
            // floor(32.77+0.5)=33, plotLength 496 and mod 16, so there are 497 groups.
            if (n_avg < 1)
            {
                n_avg = 1;
            }
            int plotLength = dft.Length / 2 / n_avg;

            // 表示ポイント数が半端なら追加
            int mod = dft.Length / 2 - plotLength * n_avg;

            m_FD_PowerWaveformCash = new double[(plotLength + (mod == 0 ? 0 : 1)) * 4];

            double maxI;
            double sumI;
            double minI;
            double meanI;

            int ptr = 0;
            for (int i = 0; i < plotLength; i++)
            {
                // The bins are already normalized, so unlike calculatePowerCash there is no peak
                // division here.
                double val = toLog10_inFD(Math.Sqrt(dft[ptr * 2] * dft[ptr * 2]
                    + dft[ptr * 2 + 1] * dft[ptr * 2 + 1]));
                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;
                ptr++;

                for (int n = 1; n < n_avg; n++)
                {
                    meanI = toLog10_inFD(Math.Sqrt(dft[ptr * 2] * dft[ptr * 2]
                        + dft[ptr * 2 + 1] * dft[ptr * 2 + 1]));
                    ptr++;
                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI< minI)
                    {
                        minI = meanI;
                    }
                }
                m_FD_PowerWaveformCash[i * 4 + 0] = sumI;
                m_FD_PowerWaveformCash[i * 4 + 1] = maxI;
                m_FD_PowerWaveformCash[i * 4 + 2] = minI;
                m_FD_PowerWaveformCash[i * 4 + 3] = meanI;
            }

            // The tail group ends at dataLength, which equals dft.Length / 2 after the cap.
            if (mod > 0)
            {
                double val = toLog10_inFD(Math.Sqrt(dft[ptr * 2] * dft[ptr * 2]
                    + dft[ptr * 2 + 1] * dft[ptr * 2 + 1]));
                meanI = val;
                minI = val;
                maxI = val;
                sumI = val;
                ptr++;

                for (; ptr < dataLength; ptr++)
                {
                    meanI = toLog10_inFD(Math.Sqrt(dft[ptr * 2] * dft[ptr * 2]
                        + dft[ptr * 2 + 1] * dft[ptr * 2 + 1]));
                    if (meanI > maxI)
                    {
                        maxI = meanI;
                    }
                    if (meanI < minI)
                    {
                        minI = meanI;
                    }
                }
                m_FD_PowerWaveformCash[plotLength * 4 + 0] = sumI;
                m_FD_PowerWaveformCash[plotLength * 4 + 1] = maxI;
                m_FD_PowerWaveformCash[plotLength * 4 + 2] = minI;
                m_FD_PowerWaveformCash[plotLength * 4 + 3] = meanI;
            }
        }
        /// <summary>
        /// The most largest Abs is returned.
        /// 一番大きくなるRmsを戻す。
        /// </summary>
        /// <param name="input">input array.入力配列</param>
        /// <returns>Maximam AbsValue last num.最大となるRms値</returns>
        private double MaxAbs(double[] input)
        {
            // Starts at 0, so an empty input or all-zero samples return 0.
            double ret = 0.0;

            for (int i = 0; i < input.Length / 2; i++)
            {
                double tmp = Math.Sqrt(input[i * 2] * input[i * 2]
                    + input[i * 2 + 1] * input[i * 2 + 1]);
                if (tmp > ret)
                {
                    ret = tmp;
                }
            }
            return ret;
        }

        private double MaxI(double[] input)
        {
            double ret = 0.0;

            for (int i = 0; i < input.Length / 2; i++)
            {
                double tmp = Math.Abs(input[i * 2]);
                if (tmp > ret)
                {
                    ret = tmp;
                }
            }
            return ret;
        }

        /// <summary>
        /// Largest absolute value at the odd (Q) indices, used by calculateIQCash as the Q scale.
        /// </summary>
        private double MaxQ(double[] input)
        {
            double ret = 0.0;

            for (int i = 0; i < input.Length / 2; i++)
            {
                double tmp = Math.Abs(input[i * 2 + 1]);
                if (tmp > ret)
                {
                    ret = tmp;
                }
            }
            return ret;
        }
    }
}
