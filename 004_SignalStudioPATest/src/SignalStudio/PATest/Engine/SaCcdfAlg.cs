/*
 * Computes CCDF statistics of IQ power: the percentage of samples whose instantaneous power
 * exceeds the average by a given number of dB, over a span of 0 to 20 dB. CCDFCal does the work.
 * Its calculateCCDF first finds RMS, peak and peak-to-average ratio, both for all samples and for
 * the marked samples. It then builds a cumulative distribution for each set, turns each into a dB
 * curve, and records the bin crossed at 10%, 1% and so on down to 0.0001%. CCDFAlg runs CCDFCal at
 * 20 bins per dB, rejects short or near-silent input, and converts the crossings into seven dB
 * figures per curve. Results live in fields that each completed calculation replaces.
 */
using System;
using System.Collections.Generic;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// 最基本的 概率密度 功率数组计算。

    /// 用于DPD的原始数据处理
    /// 用于SA的CCDF复杂数据处理

    /// </summary>
    public class CCDFAlg
    {
        #region Constructors

        public CCDFAlg()
        {
            m_Waveform = new TDFDWave();
            m_Ccdf = new CCDFCal();
        }

        #endregion

        #region Public Methods

        public void CalculateCCDF(Complex[] waveform, byte[] mkrs)
        {
            // Input that is null, shorter than 10 samples, or has a largest magnitude below 1e-7
            // is ignored, and CcdfTrace and CcdfList keep their earlier contents.
            if (null == waveform || waveform.Length < 10)
                return;
            double max = waveform.MaxAbs();
            if (max < 0.0000001)
                return;

            m_Waveform.calculatePowerCash(waveform);
            m_Waveform.calculateIQCash(waveform);

            // Resolution 20 gives 20 × 20 + 1 = 401 bins, each 0.05 dB wide.
            m_Ccdf.calculateCCDF(waveform, mkrs, 20);

            m_CcdfTrace = m_Ccdf.CurveData;
            // CurveData is still null if no curve was ever computed, for example when the marked
            // RMS is 0 on the first call.
            if (m_CcdfTrace == null)
                return;

            // 处理  CCDF List 数据
            m_CcdfList = new double[m_CcdfTrace.Length][];

            if (m_CcdfTrace[0] != null)
            {
                for (int i = 0; i < m_CcdfTrace.Length; i++)
                {
                    m_CcdfList[i] = new double[7];
                    // no is the bin count, 401 here. A crossing index maps to dB as 20 × index /
                    // (no - 1), so index 160 gives 8.0 dB. The first bin reads 0 and the last
                    // reads 20.
                    int no = m_CcdfTrace[i].Length;
                    for (int j = 0; j < 6; j++)
                    {
                        double val = m_Ccdf.Result[i][j];
                        if (val == 0)
                        {
                            m_CcdfList[i][j] = 0;
                        }
                        else if (val == (no - 1))
                        {
                            m_CcdfList[i][j] = 20;
                        }
                        else if (val >= 0)
                        {
                            m_CcdfList[i][j] = (20 * val) / (no - 1);
                        }
                        else
                        {
                            m_CcdfList[i][j] = -1;
                        }
                    }
                    // Column 6 is the peak-to-average ratio in dB of the same sample set: row 0
                    // covers all samples, row 1 the marked ones.
                    m_CcdfList[i][6] = m_Ccdf.PeakRatio[i];
                }
            }
        }

        public void CalculateCCDF(Complex[] waveform)
        {
            // Every sample is marked as counted, so both rows describe the whole waveform.
            // waveform must not be null, because its Length is read before the other overload's
            // null check.
            byte[] mkr = new byte[waveform.Length];
            for (int i = 0; i < waveform.Length; i++)
            {
                mkr[i] = 1;
            }
            CalculateCCDF(waveform, mkr);
        }


        #endregion

        #region Fields
        private TDFDWave m_Waveform;
        private CCDFCal m_Ccdf;

        /// <summary>
        /// One dB curve per sample set, taken from CCDFCal.CurveData.
        /// </summary>
        private double[][] m_CcdfTrace;
        public double[][] CcdfTrace { get { return m_CcdfTrace; } set { m_CcdfTrace = value; } }

        /// <summary>
        /// For each sample set: six crossing levels in dB, from 10% down to 0.0001%, followed by
        /// the peak ratio.
        /// </summary>
        private double[][] m_CcdfList;
        public double[][] CcdfList { get { return m_CcdfList; } set { m_CcdfList = value; } }
        #endregion
    }


    /// <summary>
    /// Used for 89600 CCDF calculations.

    /// CCDF cal
    /// 
    /// this class is used to calculate the PAR and CCDF of a waveform
    /// </summary>
    public class CCDFCal
    {
        #region Constructors

        internal CCDFCal()
        {
            // Before any calculation, m_rms and m_peak_ratio have one entry each; calcPower
            // replaces them with two. m_results has one row of six crossing indexes for each of
            // the two sample sets.
            m_rms = new double[1];
            m_peak = 0.0;
            m_peak_ratio = new double[1];
            m_ccdf = null;
            m_results = new double[2][];
            m_results[0] = new double[6];
            m_results[1] = new double[6];
        }

        internal CCDFCal(Complex[] waveform, byte[] marker)
            : this()
        {
            // Resolution 50 here, which gives 1001 bins of 0.02 dB.
            calculateCCDF(waveform, marker, 50);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Dispose all memory used
        /// </summary>
        internal void DisposeMe()
        {
            // Release all the class level storage
            m_rms = null;
            m_peak_ratio = null;
            if (m_ccdf != null)
            {
                for (int i = 0; i < m_ccdf.Length; i++)
                    m_ccdf[i] = null;
                m_ccdf = null;
            }
            if (m_ccdf_datas != null)
            {
                for (int i = 0; i < m_ccdf_datas.Length; i++)
                    m_ccdf_datas[i] = null;
                m_ccdf_datas = null;
            }
            // m_results is allocated only by the constructor, so after this the instance can no
            // longer build curves.
            if (m_results != null)
            {
                for (int i = 0; i < m_results.Length; i++)
                    m_results[i] = null;
                m_results = null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// get the rms of the raw input
        /// result[0] is all points'
        /// result[1] is marker = 1 points's.
        /// </summary>
        internal double[] RMS
        {
            get { return m_rms; }
        }

        /// <summary>
        /// get the peak of the raw input
        /// </summary>
        internal double Peak
        {
            get { return m_peak; }
        }

        /// <summary>
        /// get the peak ratio of the raw input

        /// Ratio[0] the peak to average power ratio
        /// Ratio[1] the peak to average power ratio with the user's marker

        /// </summary>
        internal double[] PeakRatio
        {
            get { return m_peak_ratio; }
        }

        /// <summary>
        /// get the ccdf curve of the raw input.
        /// </summary>
        internal double[][] GetCCDFcurve
        {
            get { return m_ccdf; }
        }

        /// <summary>
        /// get the ccdf curve of the raw input.
        /// </summary>
        internal double[][] CurveData
        {
            // The dB form of GetCCDFcurve: 10·log10 of each percentage, with -40 as the floor.
            get { return m_ccdf_datas; }
        }

        /// <summary>
        /// get the caculated result of each ccdf curve.
        /// </summary>
        internal double[][] Result
        {
            // Bin indexes, not dB. Each row holds the last bin whose percentage reaches 10%, 1%,
            // 0.1%, 0.01%, 0.001% and 0.0001%.
            get { return m_results; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// calculate and get the ccdf curve of the raw input
        /// value of each point = 10*log10(raw_input)/FFT_N) - rms
        /// </summary>
        /// <param name="input">"input": the raw input

        /// "marker": 0 is ignored
        ///           1 is counted

        /// the length of "input" and "marker" should be equal,
        /// or an exception will be thrown.
        /// </param>
        public void calculateCCDF(Complex[] input, byte[] marker, int resolution)
        {
            // A null input returns silently, but a null marker throws when its Length is read.
            if (input == null)
                return;
            int length = input.Length;
            if (marker.Length != length)
            {
                throw new Exception("The length of vectors is not equal!");
            }
            double[] data_i, data_q;
            data_i = new double[length];
            data_q = new double[length];
            int j;
            for (j = 0; j < length; j++)
            {
                data_i[j] = input[j].Real;
                data_q[j] = input[j].Imaginary;

            }
            // Calculate the PAR.
            calcPower(input, marker);
            // m_rms[1] is 0 when nothing is marked or every marked sample is zero. The method then
            // stops, and curves and results from any earlier call remain.
            if (m_rms[1] == 0)
            {
                return;
            }
            int tmp = 2;
            // Calculate the distribution function.
            m_ccdf = new double[tmp][];
            for (int i = 0; i < tmp; i++)
            {
                // Row 0 passes no marker, so every sample counts against the overall RMS. Row 1
                // counts only marked samples, against their own RMS.
                byte[] ref_mk = i == 0 ? null : marker;
                m_ccdf[i] = calcDistribution(data_i, data_q, ref_mk, resolution, m_rms[i]);
            }
            m_calculateCurve();
        }

        /// <summary>
        /// calculate the distribution function.
        /// </summary>
        /// <param name="data_i">the data of "i".</param>
        /// <param name="data_q">the data of "q".</param>
        /// <param name="mkr">marker, all should set as "1" </param>
        /// <param name="resolution">resolution for calculation, may be 10, 30, 50</param>
        /// <param name="rms">the rms value of the data</param>
        /// <returns></returns>
        private double[] calcDistribution(double[] data_i, double[] data_q, byte[] mkr, int resolution, double rms)
        {
            const double MAX_DB = 20.0f;
            // resolution bins per dB over 20 dB, plus one; resolution 50 gives 1001.
            int arrSize = (int)(resolution * MAX_DB) + 1;
            double[] res = new double[arrSize];
            if (rms == 0) // 如果rms为0，那么《=0dB。
            {
                // Returns before the percentage scaling, so the caller sees 100 in bin 0 and 0
                // everywhere else.
                res[0] = 100;
                return res;
            }
            int length = data_i.Length;
            int total_points = 0;
            double rms_2 = rms * rms;
            if (mkr == null)
            {
                for (int i = 0; i < length; i++)
                {
                    double inst_power = data_i[i] * data_i[i] + data_q[i] * data_q[i];
                    double db_value = 10 * Math.Log10(inst_power / rms_2);
                    // Samples at or below average power are skipped, including exact zeros whose
                    // log is negative infinity. They still count toward total_points, so the curve
                    // is a share of all counted samples.
                    if (db_value <= 0)
                    {
                        continue;
                    }
                    // The bin is the floor of dB × resolution, and anything beyond the span goes
                    // to the last bin. At resolution 20, 3.07 dB lands in bin 61.
                    int index = (int)(db_value * resolution);
                    if (index > arrSize - 1)
                    {
                        index = arrSize - 1;
                    }
                    res[index]++;
                }
                total_points = length;
            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    if (mkr[i] != 1)
                        continue;
                    double inst_power = data_i[i] * data_i[i] + data_q[i] * data_q[i];
                    double db_value = 10 * Math.Log10(inst_power / rms_2);
                    if (db_value > 0)
                    {
                        int index = (int)(db_value * resolution);
                        if (index > arrSize - 1)
                        {
                            index = arrSize - 1;
                        }
                        res[index]++;
                    }
                    total_points++;
                }
            }

            int arrSize_tmp1 = arrSize - 2;
            if (arrSize > 1)
            {
                // Summing from the top down turns per-bin counts into counts at or above each
                // bin's lower edge, so the array never increases with index.
                for (int i = arrSize_tmp1; i >= 0; i--)
                {
                    res[i] += res[i + 1];
                }
            }
            // Counts become percentages: 3 samples in bin 200 or higher out of 1000 give 0.3 at
            // index 200. Through calculateCCDF, total_points is never 0 here, because a zero
            // marked RMS stops that method first.
            double escaler = 100.0 / total_points;

            for (int i = 0; i < arrSize; i++)
                res[i] = res[i] * escaler;

            return res;
        }

        /// <summary>
        /// 计算分布曲线（单通道）
        /// </summary>
        private void m_calculateCurve()
        {
            // Same -40 floor as the class constant.
            const double minCCDF_Scale = -40;
            int length = m_ccdf.Length;
            m_ccdf_datas = new double[length][];
            for (int j = 0; j < length; j++)
            {
                double[] data = m_ccdf[j];
                // Each slot restarts at 0. A threshold that is never reached leaves 0, which is
                // indistinguishable from bin 0 and reads as <=0 dB.
                Array.Clear(m_results[j], 0, m_results[j].Length);
                m_ccdf_datas[j] = new double[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    double value = data[i];
                    // Because the curve never increases, each test keeps overwriting its slot
                    // until the last bin that meets the threshold. Slot 0 is the 10% level and
                    // slot 5 is the 0.0001% level.
                    if (value >= 10)
                        m_results[j][0] = i;
                    if (value >= 1)
                        m_results[j][1] = i;
                    if (value >= 0.1)
                        m_results[j][2] = i;
                    if (value >= 0.01)
                        m_results[j][3] = i;
                    if (value >= 0.001)
                        m_results[j][4] = i;
                    if (value >= 0.0001)
                        m_results[j][5] = i;
                    // Percentages below 0.0001 become -40 dB; 1% becomes 0 dB and 100% becomes 20
                    // dB.
                    m_ccdf_datas[j][i] = value < 0.0001 ? minCCDF_Scale : 10 * Math.Log10(value);
                }
            }
        }

        /// <summary>
        /// calculate the PAR
        /// </summary>
        /// <param name="input">input signal data (IQ)</param>
        /// <param name="mkr">"marker", 0 is ignored, 1 is counted.</param>
        private void calcPower(Complex[] input, byte[] mkr)
        {
            if (input == null)
                return;
            if (input.Length != mkr.Length)
            {
                throw new Exception("The data length is not equal!");
            }
            int length = input.Length;
            int NUM = 2;
            // New arrays are made on each call, so arrays obtained earlier through RMS or
            // PeakRatio keep their old values.
            m_rms = new double[NUM];
            m_peak_ratio = new double[NUM];
            double[] total_powers = new double[NUM];
            double[] peak_values = new double[NUM];
            double tmp1, tmp2, tmp3, tmp4, tmp, tmp_peak;
            tmp2 = 0;
            tmp3 = 0;
            tmp4 = 0;
            tmp1 = 0;
            tmp_peak = 0;
            tmp = 0;
            int ii = 0;
            for (int i = 0; i < length; i++)
            {
                tmp3 = input[i].Real * input[i].Real + input[i].Imaginary * input[i].Imaginary;
                tmp1 += tmp3;
                // Overall power and peak cover every sample. The marked sum, count and peak cover
                // only samples whose marker is exactly 1.
                if (mkr[i] == 1)
                {
                    tmp2 += tmp3;
                    tmp = Math.Sqrt(tmp3);
                    if (tmp_peak < tmp)
                        tmp_peak = tmp;
                    ii++;
                }
                tmp4 = Math.Sqrt(tmp3);
                if (peak_values[0] < tmp4)
                    peak_values[0] = tmp4;
            }
            total_powers[0] = Math.Sqrt(tmp1 / length);
            m_peak = peak_values[0];
            // RMS is the square root of mean power, and the marked RMS is 0 when nothing is
            // marked.
            total_powers[1] = ii > 0 ? Math.Sqrt(tmp2 / ii) : 0;
            m_rms[0] = total_powers[0];
            m_rms[1] = total_powers[1];
            // 20·log10(peak / RMS): a peak of 1.0 with an RMS of 0.5 gives 6.02 dB. All-zero or
            // empty input makes the overall RMS 0/0, so the ratios come out NaN.
            m_peak_ratio[0] = Math.Log10(peak_values[0] / total_powers[0]) * 20;
            m_peak_ratio[1] = Math.Log10(tmp_peak / total_powers[1]) * 20;
        }

        /// <summary>
        /// 计算峰均比（统一针对I和Q）。

        /// calculate the PAR
        /// </summary>
        /// <param name="i_data"></param>
        /// <param name="q_data"></param>
        /// <returns></returns>
        private bool calcPowerAndRMS(double[] i_data, double[] q_data)
        {
            // Writes only index 0 of m_rms and m_peak_ratio, which exist from construction on, and
            // reports whether that RMS is positive. q_data must be at least as long as i_data.
            if (i_data == null || q_data == null)
            {
                return false;
            }
            int length = i_data.Length;
            if (length < 1)
            {
                return false;
            }
            double total_power = 0;
            double max = 0;
            double tmp_power = 0;
            for (int i = 0; i < length; i++)
            {
                double tmp = i_data[i];
                double tmp2 = q_data[i];
                tmp_power = tmp * tmp + tmp2 * tmp2;
                total_power += tmp_power;
                tmp_power = Math.Sqrt(tmp_power);
                if (max < tmp_power)
                {
                    max = tmp_power;
                }
            }
            m_rms[0] = Math.Sqrt(total_power / length);

            m_peak = max;
            m_peak_ratio[0] = Math.Log10(m_peak / m_rms[0]) * 20.0;

            return m_rms[0] > 0;
        }

        /// <summary>
        /// get the caculated result by index.
        /// the result may be string like ">= 20 dB", "<= 0 dB", "--- dB".
        /// it constains 7 numbers, these numbers are separated by ','

        /// 0.0001% 0.001% 0.01% 0.1% 1% 10% Peak ratio

        /// </summary>
        /// <param name="index">0, the raw data's. 1, with marker's.</param>
        /// <returns>caculate result.</returns>
        public string getCCDFString(int index)
        {
            // Valid indexes follow m_peak_ratio's length: only 0 before the first calculation,
            // then 0 or 1.
            if (index < 0 || index >= m_peak_ratio.Length)
            {
                return null;
            }
            string tmp = null;
            try
            {
                // Any exception in this block, for example when no curve has been computed yet,
                // makes the method return null.
                int scale = m_ccdf_datas[index].Length;
                string[] strTmp = new string[6];
                for (int i = 0; i < 6; i++)
                {
                    // Same index-to-dB mapping as CCDFAlg. With resolution 50, scale is 1001, and
                    // index 400 prints as 8.00 dB.
                    double tres = m_results[index][i];
                    if (tres == 0) // 小于 0dB
                        strTmp[i] = "<=0.0 dB";
                    else if (tres == scale - 1)  //大于20dB
                        strTmp[i] = ">=20.0 dB";
                    else if (tres >= 0) // 在区间之内
                        strTmp[i] = (MAX_DB * tres / ((scale - 1))).ToString("0.00") + " dB";
                    else
                        strTmp[i] = "--- dB"; // 无统计数据
                }
                // Fields run from slot 0 (the 10% level) to slot 5 (the 0.0001% level), followed
                // by the peak ratio with two decimals.
                tmp = strTmp[0].ToString() + "," + strTmp[1].ToString() + "," + strTmp[2].ToString() + "," +
                      strTmp[3].ToString() + "," + strTmp[4].ToString() + "," + strTmp[5] + "," +
                      m_peak_ratio[index].ToString("0.00") + " dB";
            }
            catch
            {
                tmp = null;
            }
            return tmp;
        }
        #endregion

        //-40dB,  the minimum value in ccdf curve
        internal const double minCCDF_Scale = -40;

        /// <summary>
        /// Top of the dB axis; getCCDFString uses it to turn bin indexes back into dB.
        /// </summary>
        private const double MAX_DB = 20.0f; // 默认最大 20dB

        /// <summary>
        /// After calcPower, index 0 of these arrays refers to all samples and index 1 to marked
        /// samples.
        /// </summary>
        private double[] m_rms;
        private double m_peak;
        private double[] m_peak_ratio;
        /// <summary>
        /// m_ccdf holds percentages per bin, m_ccdf_datas the same values in dB, and m_results the
        /// six crossing bin indexes per row.
        /// </summary>
        private double[][] m_ccdf;
        private double[][] m_ccdf_datas;
        private double[][] m_results;
    }
}
