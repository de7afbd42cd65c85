using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    // CCDF 계산 class
    public class CCDFCal
    {
        #region 상수 정의

        // 전력값들
        internal const double minCCDF_Scale = -40;

        // 최대 데시벨
        private const double MAX_DB = 20;

        #endregion 상수 정의

        #region 내부 변수 선언

        // 평균 전력
        double[] m_rms;

        // peak 전력
        double m_peak;

        // PAR
        double[] m_peak_ratio;

        // CCDF
        double[][] m_ccdf;

        // Display CCDF values
        double[][] m_ccdf_datas;

        /// <summary>result is some point. (10dB, 1dB, 0.1dB, 0.01dB, 0.001dB, 0.0001dB, peak)</summary>
        double[][] m_results;

        #endregion 내부 변수 선언

        /// <summary>
        /// Row 0 of each per-row array is the whole waveform and row 1 the marked samples only.
        /// m_results has exactly the two rows that calculateCCDF produces.
        /// </summary>
        internal CCDFCal()
        {
            this.m_rms = new double[1];
            this.m_peak = 0;
            this.m_peak_ratio = new double[1];
            this.m_ccdf = null;
            m_results = new double[2][];
            m_results[0] = new double[6];
            m_results[1] = new double[6];
        }

        internal CCDFCal(double[] waveform, byte[] marker)
            : this()
        {
            // Resolution 50 gives 1001 points, 0.02 dB apart.
            this.calculateCCDF(waveform, marker, 50);
        }

        /// <summary>
        /// After this the instance cannot be recalculated, because m_calculateCurve dereferences
        /// m_results, which is now null.
        /// </summary>
        internal void DisposeMe()
        {
            m_rms = null;

            m_peak_ratio = null;

            if (m_ccdf != null)
            {
                for (int i = 0; i < m_ccdf.Length; i++)
                {
                    m_ccdf[i] = null;
                }
                m_ccdf = null;
            }

            if (m_ccdf_datas != null)
            {
                for (int i = 0; i < m_ccdf_datas.Length; i++)
                {
                    m_ccdf_datas[i] = null;
                }
                m_ccdf_datas = null;
            }

            if (m_results != null)
            {
                for (int i = 0; i < m_results.Length; i++)
                {
                    m_results[i] = null;
                }
                m_results = null;
            }
        }

        internal double[] RMS
        {
            get
            {
                return this.m_rms;
            }
        }

        internal double Peak
        {
            get
            {
                return this.m_peak;
            }
        }

        internal double[] PeakRatio
        {
            get
            {
                return this.m_peak_ratio;
            }
        }

        internal double[][] GetCCDFcurve
        {
            get
            {
                return this.m_ccdf;
            }
        }

        internal double[][] CurveData
        {
            get
            {
                return this.m_ccdf_datas;
            }
        }

        internal double[][] Result
        {
            get
            {
                return this.m_results;
            }
        }

        /// <summary>
        /// CCDF 계산
        /// </summary>
        /// <param name="input"></param>
        /// <param name="marker"></param>
        /// <param name="resolution">resolution of CCDF curve</param>
        public void calculateCCDF(double[] input, byte[] marker, int resolution)
        {
            // 입력 데이터 없으면 예외처리
            if (input == null)
            {
                return;
            }

            // IQ수 확인
            int wavelength = input.GetLength(0) / 2;
            // input holds interleaved I/Q, so marker needs input.Length / 2 entries. An odd final
            // value is ignored.
            if (marker.Length != wavelength)
                throw new Exception("The length of vectors is not equal!");

            // i와 q tracking용
            double[] data_i = new double[wavelength];
            double[] data_q = new double[wavelength];
            for (int i = 0; i < wavelength; i++)
            {
                data_i[i] = input[i * 2];
                data_q[i] = input[i * 2 + 1];
            }

            // power 값 계산
            calcPower(data_i, data_q, marker);
            // The curves are not rebuilt here, so CurveData and Result still hold the previous
            // calculation. Callers check RMS[1] to tell.
            if (m_rms[1] == 0)
            {
                return;
            }

            // CCDF 만들기, 전체 data와 marker
            int max = 2;
            m_ccdf = new double[max][];
            for (int i = 0; i < max; i++)
            {
                // A null marker makes calcDistribution use every sample, measured against the
                // whole-waveform RMS.
                byte[] t = (i == 0) ? null : marker;
                m_ccdf[i] = calcDistribution(data_i, data_q, t, resolution, m_rms[i]);
            }

            // curve 만들기 - 10log(value)
            m_calculateCurve();
        }

        /// <summary>
        /// 분포 계산, dB로 표시했을 때 resolution당 1개
        /// </summary>
        /// <param name="data_i">in-phase</param>
        /// <param name="data_q">quadra-phase</param>
        /// <param name="mkr">marker</param>
        /// <param name="resolution">resolution</param>
        /// <param name="rms">rms 값</param>
        /// <returns>The array of power for normal distribution.</returns>
        private double[] calcDistribution(double[] data_i, double[] data_q, byte[] mkr, int resolution, double rms)
        {
            // 20dB에 대해 resolution값으로 계산
            int max = (int)(resolution * MAX_DB + 1);

            // 초기화
            double[] retVal = new double[max];

            // rms값이 0이면 계산할 수 없으니까 전력 0dB 값만 100으로
            if (rms == 0)
            {
                // Without an RMS no level can be formed, so every sample is reported at 0 dB,
                // which is 100%.
                retVal[0] = 100;
                return retVal;
            }

            // data 길이
            int length = data_i.Length;
            int num = 0;

            // rms^2
            double rms2 = rms * rms;

            if (mkr == null)
            {
                // 전체 계산
                for (int i = 0; i < length; i++)
                {
                    // 전력
                    double d = data_i[i] * data_i[i] + data_q[i] * data_q[i];

                    double level = 10 * Math.Log10(d / rms2);
                    // Levels at or below 0 dB fill no bin but still count toward num, so they
                    // lower every percentage. This includes zero-power samples, since Log10 of 0
                    // is negative infinity.
                    if (level <= 0)
                        continue;

                    // 몇번째 영역에 들어가는지
                    // resolution = 10일 때 0.1 간격으로 데이터 저장
                    int data = (int)(level * resolution);
                    // Truncation puts a level into the bin below it, e.g. 3.07 dB at resolution 20
                    // goes to bin 61. Anything at or above 20 dB is held in the last bin.
                    if (data > max - 1)
                        data = max - 1;

                    retVal[data]++;
                }

                // 갯수
                num = length;
            }
            else
            {
                // marker 있는 값만 계산
                for (int i = 0; i < length; i++)
                {
                    if (mkr[i] != 1) // marker가 1이 아니면 계산 안함
                        continue;

                    // 전력
                    double d = data_i[i] * data_i[i] + data_q[i] * data_q[i];

                    double level = 10 * Math.Log10(d / rms2);
                    if (level > 0)
                    {
                        // 몇번째 영역에 들어가는지
                        // resolution = 10일 때 0.1 간격으로 데이터 저장
                        int data = (int)(level * resolution);
                        if (data > max - 1)
                            data = max - 1;

                        retVal[data]++;
                    }

                    // 갯수
                    num++;
                }
            }

            // 높은순으로 정렬
            if (max > 1)
            {
                // After this suffix sum, bin i counts samples at or above i/resolution dB, and bin
                // 0 counts those above 0 dB. The curve therefore never rises as i grows.
                for (int i = max - 2; i >= 0; i--)
                    retVal[i] = retVal[i] + retVal[i + 1];
            }

            // pdf를 cdf처럼 보이게
            double cdfMax = 100.0 / num;
            // Converts counts to percent of the samples considered, e.g. 5 of 2000 samples gives
            // 0.25.
            for (int i = 0; i < max; i++)
                retVal[i] *= cdfMax;

            // 결과 return - 1dB 당 1개
            return retVal;
        }

        /// <summary>
        /// m_ccdf_datas, m_results를 계산함
        /// </summary>
        private void m_calculateCurve()
        {
            // m_ccdf 수만큼 반복
            int max = m_ccdf.Length;
            m_ccdf_datas = new double[max][];
            for (int j = 0; j < max; j++)
            {
                double[] data = m_ccdf[j];
                m_ccdf_datas[j] = new double[data.Length];
                // Each row is cleared first. A threshold that no bin reaches leaves its entry at
                // 0, which is read downstream as 0 dB.
                Array.Clear(m_results[j], 0, m_results[j].Length);

                // 10log로 변환
                for (int i = 0; i < data.Length; i++)
                {
                    double d = data[i];
                    // results 배열은 그래프 몇 test 계산에 필요
                    if (d >= 10)
                        m_results[j][0] = i;

                    if (d >= 1.0)
                        m_results[j][1] = i;

                    if (d >= 0.1)
                        m_results[j][2] = i;

                    if (d >= 0.01)
                        m_results[j][3] = i;

                    if (d >= 0.001)
                        m_results[j][4] = i;

                    if (d >= 0.0001)
                        m_results[j][5] = i;

                    // Converts percent to dB: 100% is 20, 1% is 0 and 0.0001% is -40. Anything
                    // smaller is floored at minCCDF_Scale, which is the same -40.
                    m_ccdf_datas[j][i] = (d < 0.0001) ? CCDFCal.minCCDF_Scale : 10 * Math.Log10(d);
                }
            }
        }

        /// <summary>
        /// Marker IQ 전력 계산
        /// </summary>
        /// <param name="Ipart">I array</param>
        /// <param name="Qpart">Q array</param>
        /// <param name="mkr">Marker values</param>
        private void calcPower(double[] Ipart, double[] Qpart, byte[] mkr)
        {
            if (Ipart == null || Qpart == null)
            {
                return;
            }
            if ((Ipart.Length != Qpart.Length) || (Qpart.Length != mkr.Length))
            {
                throw new Exception("The data length is not equal!");
            }

            // 변수 선언 및 초기화
            int cnt = Ipart.Length;

            // RMS 전력 [0..1]
            int numRMS = 2;
            // New arrays are made each call, so arrays a caller got earlier from RMS or PeakRatio
            // keep their old values.
            this.m_rms = new double[numRMS];
            this.m_peak_ratio = new double[numRMS];
            double ptotal = 0, pmkrtotal = 0;
            double pval;
            double ppeak = 0, ppeakval = 0;
            double pmkrpeak = 0, pmkrpeakval = 0;
            int pmkrcnt = 0;

            // 파형별로 power 계산
            for (int i = 0; i < cnt; i++)
            {
                // 전력값
                pval = Ipart[i] * Ipart[i] + Qpart[i] * Qpart[i];

                // 총 파워값
                ptotal += pval;
                if (mkr[i] == 1)
                {
                    // 마커가 있는 곳의 파워값
                    pmkrtotal += pval;

                    // 첨두값 찾음
                    pmkrpeakval = Math.Sqrt(pval);
                    if (pmkrpeak < pmkrpeakval)
                        pmkrpeak = pmkrpeakval;

                    // 마커가 있는 곳의 총 포인트 수
                    pmkrcnt++;
                }

                // 첨두값 찾음
                ppeakval = Math.Sqrt(pval);
                if (ppeak < ppeakval)
                    ppeak = ppeakval;
            }

            // 평균 전력 값 
            this.m_rms[0] = Math.Sqrt(ptotal / cnt);
            // Empty input makes the whole-waveform RMS 0/0, which is NaN. With no marked samples
            // the marked RMS is 0, the value calculateCCDF stops on.
            this.m_rms[1] = (pmkrcnt > 0) ? Math.Sqrt(pmkrtotal / pmkrcnt) : 0; // for Marker

            // 최대 Peak
            this.m_peak = ppeak;

            // PAR
            this.m_peak_ratio[0] = Math.Log10(ppeak / m_rms[0]) * MAX_DB;
            // MAX_DB serves as the factor 20, since 20*log10 of an amplitude ratio is the power
            // ratio in dB. For example, peak 2 over RMS 1 gives 6.02 dB.
            this.m_peak_ratio[1] = Math.Log10(pmkrpeak / m_rms[1]) * MAX_DB;
        }

        #region Function not in use

        /// <summary>
        /// 사용하지 않음
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string getCCDFString(int index)
        {
            // The bound comes from m_peak_ratio, which has one row before the first calculation
            // and two after.
            if (index < 0 || index >= m_peak_ratio.Length)
                return null;

            string retVal = null;

            // Any failure, such as no curve having been calculated yet, returns null instead of
            // throwing.
            try
            {
                int startPoint = m_ccdf_datas[index].Length;
                string[] pointVals = new string[6];

                // real value
                // 앞쪽에 [0] 배열로 꼭 있어야 그래프 계산됨!
                for (int i = 0; i < 6; i++)
                {
                    // This is the same index-to-dB conversion as in CCDFAlg, with the last index
                    // shown as 20 dB or more.
                    double data = m_results[index][i];
                    if (data == 0)
                        pointVals[i] = "<=0.0 dB";
                    else if (data == startPoint - 1)
                        pointVals[i] = ">=20.0 dB";
                    else if (data >= 0)
                        pointVals[i] = (MAX_DB * data / (startPoint - 1)).ToString("0.00") + " dB";
                    else
                        pointVals[i] = "--- dB";
                }
                retVal = pointVals[0].ToString() + "," + pointVals[1].ToString() + "," + pointVals[2].ToString() + "," +
                         pointVals[3].ToString() + "," + pointVals[4].ToString() + "," + pointVals[5].ToString() + "," + m_peak_ratio[index].ToString("0.00") + " dB";
            }
            catch
            {
                retVal = null;
            }
            return retVal;
        }

        #endregion Function not in use

    }  // end CCDFCal
}
