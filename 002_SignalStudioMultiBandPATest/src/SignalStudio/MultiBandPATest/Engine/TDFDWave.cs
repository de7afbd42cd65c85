using SignalStudio.Engine;
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    // TD/FD class
    public class TDFDWave
    {
        #region Constants

        // 0 이하는 셀 수 없이 limit를 줌
        private const double m_TD_MinValue = -60.0;     // dB - TD Power
        private const double m_FD_MinValue = -120.0;     // dB - FD Power

        #endregion 상수 정의

        #region Member Variable

        // TD power display를 위한 배열
        private double[] m_TD_PowerWaveformCash;

        // FD power display를 위한 배열
        private double[] m_FD_PowerWaveformCash;

        // TD I value를 위한 배열
        private double[] m_TD_I_WaveformCash;

        // TD Q value를 위한 배열
        private double[] m_TD_Q_WaveformCash;

        // A value
        private string m_TD_X_Max;

        #endregion 내부 변수 선언

        // 함수 - 기본 생성자
        public TDFDWave()
        {
        }

        #region External Function

        // 계산 후 x좌표 max 값
        public string TD_X_Max
        {
            set
            {
                this.m_TD_X_Max = value;
            }
            get
            {
                return this.m_TD_X_Max;
            }
        }

        // TD Power wave
        public double[] TD_Power
        {
            get
            {
                // Returns the array itself. The next calculatePowerCash assigns a new array rather
                // than overwriting this one, so an array obtained earlier keeps its contents.
                return this.m_TD_PowerWaveformCash;
            }
        }

        // FD Power wave
        public double[] FD_Power
        {
            get
            {
                return this.m_FD_PowerWaveformCash;
            }
        }

        // TD I wave
        public double[] TD_I_Signal
        {
            get
            {
                return this.m_TD_I_WaveformCash;
            }
        }

        // TD Q wave
        public double[] TD_Q_Signal
        {
            get
            {
                return this.m_TD_Q_WaveformCash;
            }
        }
        #endregion External Function

        #region Internal Function

        // Log10 시 내려갈 수 있는 lower limit를 주고 에러 처리를 함
        private double toLog10_inTD(double val)
        {
            // Converts a magnitude ratio with 20·log10, so 0.5 gives about -6.02. Anything below
            // 1E-6, including 0 (which Math.Log10 would turn into negative infinity), returns the
            // fixed -60 instead.
            if (val < 0.000001)
                return m_TD_MinValue;
            else
                return (20.0 * Math.Log10(val));
        }

        private double toLog10_inFD(double val)
        {
            // Same conversion for spectrum bins, but the cutoff is 1E-12 and the fixed result is
            // -120.
            if (val < 0.000000000001) // 1e-12
                return m_FD_MinValue;
            else
                return (20.0 * Math.Log10(val));
        }

        // TD Power wave 계산
        public void calculatePowerCash(double[] input)
        {
            // A null input clears only the power cache; TD_X_Max keeps its previous value.
            if (input == null)
            {
                this.m_TD_PowerWaveformCash = null;
                return;
            }

            // IQ 데이터 갯수
            int totalCnt = input.Length / 2;
            // The index of the last IQ pair as text, so 1000 pairs give "999" and an empty or
            // one-element input gives "-1".
            this.TD_X_Max = (totalCnt - 1).ToString();

            // Multiple 값들
            int multiCnt = Convert.ToInt32(Math.Floor(totalCnt / 500.0 + 0.5));
            // multiCnt is totalCnt / 500 rounded half up, which gives about 500 groups. Below 250
            // pairs it rounds to 0 and is raised to 1, so every pair becomes its own group. With
            // 1750 pairs: 3.5 + 0.5 gives 4, calcCnt is 437 and remainCnt is 2.
            if (multiCnt < 1)
                multiCnt = 1;

            // multiple 값들이 몇번에 걸쳐 계산되는가 (몫)
            int calcCnt = (int)(totalCnt / multiCnt);

            // 계산하고 남는 count(나머지)
            int remainCnt = totalCnt - calcCnt * multiCnt;

            // 배열 만들기
            this.m_TD_PowerWaveformCash = new double[(calcCnt + (remainCnt == 0 ? 0 : 1)) * 4];

            // returnVal1 holds a group's first value, returnVal2 its maximum, returnVal3 its
            // minimum, and returnVal4 ends as its last value. The cache stores them in that order
            // and is sized (calcCnt, plus one if remainCnt > 0) × 4, so 1750 pairs give 438 × 4 =
            // 1752 slots.
            double returnVal1, returnVal2, returnVal3, returnVal4;

            // Power 계산
            double maxVal = MaxAbs(input);
            // i counts IQ pairs across all groups and is never reset. After the main loop it
            // equals calcCnt × multiCnt, the first pair of the remainder group.
            int i = 0;
            int outerindex, innerindex;
            for (outerindex = 0; outerindex < calcCnt; outerindex++)
            {
                // Divides each magnitude by maxVal, the peak IQ magnitude from MaxAbs, so the
                // strongest sample maps to 0 dB and all others fall below it.
                double val = toLog10_inTD(Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]) / maxVal);
                // All four slots start at the first value, so when multiCnt is 1 the same number
                // is stored four times.
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                i++;
                for (innerindex = 1; innerindex < multiCnt; innerindex++)
                {
                    returnVal4 = toLog10_inTD(Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]) / maxVal);
                    i++;
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;

                }
                m_TD_PowerWaveformCash[outerindex * 4] = returnVal1;
                m_TD_PowerWaveformCash[outerindex * 4 + 1] = returnVal2;
                m_TD_PowerWaveformCash[outerindex * 4 + 2] = returnVal3;
                m_TD_PowerWaveformCash[outerindex * 4 + 3] = returnVal4;
            }
            // Pairs left over after the full groups form one shorter final group, which runs up to
            // totalCnt and is processed the same way.
            if (remainCnt > 0)
            {
                double val = toLog10_inTD(Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]) / maxVal);
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                
                i++;
                for (; i < totalCnt; i++)
                {
                    returnVal4 = toLog10_inTD(Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]) / maxVal);
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;

                }
                // The remainder group fills the last four slots from calcCnt × 4. These slots
                // exist only because the allocation added one group when remainCnt > 0.
                m_TD_PowerWaveformCash[calcCnt* 4] = returnVal1;
                m_TD_PowerWaveformCash[calcCnt * 4 + 1] = returnVal2;
                m_TD_PowerWaveformCash[calcCnt * 4 + 2] = returnVal3;
                m_TD_PowerWaveformCash[calcCnt * 4 + 3] = returnVal4;
            }
        }

        public void calculateIQCash(double[] input)
        {
            if (input == null)
            {
                this.m_TD_I_WaveformCash = null;
                this.m_TD_Q_WaveformCash = null;
                return;
            }

            // IQ 데이터 갯수
            int totalCnt = input.Length / 2;
            this.TD_X_Max = (totalCnt - 1).ToString();

            // Multiple 값들
            int multiCnt = Convert.ToInt32(Math.Floor(totalCnt / 500.0 + 0.5));
            if (multiCnt < 1)
                multiCnt = 1;

            // multiple 값들이 몇번에 걸쳐 계산되는가
            int calcCnt = (int)(totalCnt / multiCnt);
            int remainCnt = totalCnt - calcCnt * multiCnt;

            // 배열 만들기
            this.m_TD_I_WaveformCash = new double[(calcCnt + (remainCnt == 0 ? 0 : 1)) * 4];
            this.m_TD_Q_WaveformCash = new double[(calcCnt + (remainCnt == 0 ? 0 : 1)) * 4];

            double returnVal1, returnVal2, returnVal3, returnVal4, returnVal5, returnVal6, returnVal7, returnVal8;
            // 확대 비율
            double maxI = MaxI(input);
            // maxI and maxQ are the peak absolute values of each component. They are taken from
            // the raw input before grouping and are used only in the final scaling.
            double maxQ = MaxQ(input);

            int i = 0; ;
            int outerindex, innerindex;
            for (outerindex = 0; outerindex < calcCnt; outerindex++)
            {
                double val = input[i * 2];
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                double val2 = input[i * 2 + 1];
                returnVal7 = returnVal6 = returnVal5 = val2;
                returnVal8 = val2;

                i++;
                for (innerindex = 1; innerindex < multiCnt; innerindex++)
                {
                    returnVal4 = input[i * 2];
                    returnVal8 = input[i * 2 + 1];
                    i++;
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;

                    if (returnVal8 > returnVal6)
                        returnVal6 = returnVal8;

                    if (returnVal8 < returnVal7)
                        returnVal7 = returnVal8;

                }

                m_TD_I_WaveformCash[outerindex * 4] = returnVal1;
                m_TD_I_WaveformCash[outerindex * 4 + 1] = returnVal2;
                m_TD_I_WaveformCash[outerindex * 4 + 2] = returnVal3;
                m_TD_I_WaveformCash[outerindex * 4 + 3] = returnVal4;

                m_TD_Q_WaveformCash[outerindex * 4] = returnVal5;
                m_TD_Q_WaveformCash[outerindex * 4 + 1] = returnVal6;
                m_TD_Q_WaveformCash[outerindex * 4 + 2] = returnVal7;
                m_TD_Q_WaveformCash[outerindex * 4 + 3] = returnVal8;
            }
            if (remainCnt > 0)
            {
                double val = input[i * 2];
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                double val2 = input[i * 2 + 1];
                returnVal7 = returnVal6 = returnVal5 = val2;
                returnVal8 = val2;
                
                i++;
                for (; i < totalCnt; i++)
                {
                    returnVal4 = input[i * 2];
                    returnVal8 = input[i * 2 + 1];
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;

                    if (returnVal8 > returnVal6)
                        returnVal6 = returnVal8;

                    if (returnVal8 < returnVal7)
                        returnVal7 = returnVal8;

                }

                m_TD_I_WaveformCash[calcCnt * 4] = returnVal1;
                m_TD_I_WaveformCash[calcCnt * 4 + 1] = returnVal2;
                m_TD_I_WaveformCash[calcCnt * 4 + 2] = returnVal3;
                m_TD_I_WaveformCash[calcCnt * 4 + 3] = returnVal4;

                m_TD_Q_WaveformCash[calcCnt * 4] = returnVal5;
                m_TD_Q_WaveformCash[calcCnt * 4 + 1] = returnVal6;
                m_TD_Q_WaveformCash[calcCnt * 4 + 2] = returnVal7;
                m_TD_Q_WaveformCash[calcCnt * 4 + 3] = returnVal8;

            }
            for (outerindex = 0; outerindex < m_TD_I_WaveformCash.Length; outerindex++)
            {
                m_TD_I_WaveformCash[outerindex] = (m_TD_I_WaveformCash[outerindex]) / maxI;
            }
            for (outerindex = 0; outerindex < m_TD_Q_WaveformCash.Length; outerindex++)
            {
                m_TD_Q_WaveformCash[outerindex] = (m_TD_Q_WaveformCash[outerindex]) / maxQ;
            }

        }

        /// <summary>
        /// Takes at most the first 16384 IQ pairs, transforms them with Dft.ForwardDFT, then
        /// normalizes and rotates the bins. The result is reduced to the same four-values-per-group
        /// dB layout as the time-domain caches.
        /// </summary>
        public void calculateFDCash(double[] input)
        {
            // IQ 데이터 갯수
            int totalCnt = input.Length / 2;
            // Longer inputs are cut to their first 16384 pairs, and the later samples do not enter
            // the spectrum.
            if (totalCnt > 16384) // 16384 이상이면 
            {
                totalCnt = 16384; // plot을 위한 16384
            }

            // 복소수 변수 선언
            Complex[] cInput = new Complex[totalCnt];

            int i;
            for (i = 0; i < totalCnt; i++)
            {
                cInput[i].Real = input[2 * i];
                cInput[i].Imaginary = input[2 * i + 1];
            }

            // DFT 인스턴스 하나 생성
            Dft dft = new Dft(totalCnt);

            Complex[] dftIQ = new Complex[totalCnt];

            // DFT 변환
            dft.ForwardDFT(cInput, dftIQ, totalCnt);

            // FD Power로 변환
            double[] convTemp = new double[totalCnt * 2];
            for (i = 0; i < totalCnt; i++)
            {
                convTemp[2 * i] = dftIQ[i].Real;
                convTemp[2 * i + 1] = dftIQ[i].Imaginary;
            }

            // Normalizes by the largest bin magnitude, so the strongest bin becomes 1, which
            // toLog10_inFD maps to 0 dB.
            double maxVal = MaxAbs(convTemp);
            for (i = 0; i < convTemp.Length; i++)
            {
                convTemp[i] = convTemp[i] / maxVal;
            }

            // Rotates by half = floor(totalCnt / 2) bins, counted as doubles, hence the × 2. The
            // last half bins move to the front and bin 0 lands at position floor(totalCnt / 2).
            // With 8 bins, bins 4..7 come first, then 0..3; with 5 bins, bins 3 and 4 come first,
            // then 0..2.
            double[] newTemp = new double[convTemp.Length];

            // -33 에서 33으로 이동이 필요
            int half = (totalCnt / 2) * 2;
            for (i = 0; i < convTemp.Length - half; i++)
            {
                newTemp[i + half] = convTemp[i];
            }
            for (i = 0; i < half; i++)
            {
                newTemp[i] = convTemp[i + convTemp.Length - half];
            }

            // Copied back so the grouping below reads the rotated order from convTemp.
            for (i = 0; i < convTemp.Length; i++)
            {
                convTemp[i] = newTemp[i];
            }

            // Multiple 값들
            int multiCnt = Convert.ToInt32(Math.Floor(convTemp.Length / 2.0 / 500.0 + 0.5));
            // convTemp.Length / 2 is the pair count again. For the full 16384 pairs, multiCnt is
            // floor(32.768 + 0.5) = 33, which gives calcCnt 496, remainCnt 16 and 497 × 4 = 1988
            // slots.
            if (multiCnt < 1)
                multiCnt = 1;

            // multiple 값들이 몇번에 걸쳐 계산되는가
            int calcCnt = (int)(convTemp.Length / 2 / multiCnt);
            int remainCnt = convTemp.Length / 2 - calcCnt * multiCnt;

            // 배열 만들기
            this.m_FD_PowerWaveformCash = new double[(calcCnt + (remainCnt == 0 ? 0 : 1)) * 4];

            // dB로 환산해서 FD Power 계산
            double returnVal1, returnVal2, returnVal3, returnVal4;

            i = 0;
            int outerindex, innerindex;
            for (outerindex = 0; outerindex < calcCnt; outerindex++)
            {
                // The bins are already normalized, so no peak division happens here, only the dB
                // conversion of each magnitude.
                double val = toLog10_inFD(Math.Sqrt(convTemp[i * 2] * convTemp[i * 2] + convTemp[i * 2 + 1] * convTemp[i * 2 + 1]));
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                i++;
                for (innerindex = 1; innerindex < multiCnt; innerindex++)
                {
                    returnVal4 = toLog10_inFD(Math.Sqrt(convTemp[i * 2] * convTemp[i * 2] + convTemp[i * 2 + 1] * convTemp[i * 2 + 1]));
                    i++;
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;

                }
                m_FD_PowerWaveformCash[outerindex * 4] = returnVal1;
                m_FD_PowerWaveformCash[outerindex * 4 + 1] = returnVal2;
                m_FD_PowerWaveformCash[outerindex * 4 + 2] = returnVal3;
                m_FD_PowerWaveformCash[outerindex * 4 + 3] = returnVal4;
            }

            if (remainCnt > 0)
            {
                double val = toLog10_inFD(Math.Sqrt(convTemp[i * 2] * convTemp[i * 2] + convTemp[i * 2 + 1] * convTemp[i * 2 + 1]));
                returnVal3 = returnVal2 = returnVal1 = val;
                returnVal4 = val;
                i++;
                // Runs to convTemp.Length / 2, which is the pair count after the 16384 cap.
                for (; i < convTemp.Length / 2; i++)
                {
                    returnVal4 = toLog10_inFD(Math.Sqrt(convTemp[i * 2] * convTemp[i * 2] + convTemp[i * 2 + 1] * convTemp[i * 2 + 1]));
                    if (returnVal4 > returnVal2)
                        returnVal2 = returnVal4;

                    if (returnVal4 < returnVal3)
                        returnVal3 = returnVal4;
                }
                m_FD_PowerWaveformCash[calcCnt * 4] = returnVal1;
                m_FD_PowerWaveformCash[calcCnt * 4 + 1] = returnVal2;
                m_FD_PowerWaveformCash[calcCnt * 4 + 2] = returnVal3;
                m_FD_PowerWaveformCash[calcCnt * 4 + 3] = returnVal4;
            }
        }

        /// <summary>
        /// The largest IQ magnitude over all pairs. It starts from 0, so an empty array returns 0,
        /// and a trailing odd element is never read.
        /// </summary>
        private double MaxAbs(double[] input)
        {
            double abs = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp_abs = Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]);
                if (temp_abs > abs)
                    abs = temp_abs;
            }
            return abs;
        }

        private double MaxI(double[] input)
        {
            double abs = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp_abs = Math.Abs(input[i * 2]);
                if (temp_abs > abs)
                    abs = temp_abs;
            }
            return abs;
        }

        private double MaxQ(double[] input)
        {
            double abs = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double temp_abs = Math.Abs(input[i * 2 + 1]);
                if (temp_abs > abs)
                    abs = temp_abs;
            }
            return abs;
        }

        #endregion Internal Function

    }  // end TDFDWave
}
