using SignalStudio.Engine;
using System;
using System.Linq;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// Holds four independent caches. Each calculate call allocates a new array, so an array a
    /// caller got earlier from a property is left as it was rather than changed in place.
    /// </summary>
    public class TDFDWave
    {
        public TDFDWave()
        {

        }

        /// <summary>
        /// Text of the last sample index, written by calculatePowerCash and calculateIQCash as
        /// input length minus one, e.g. "999" for 1000 samples; a null input leaves it unchanged,
        /// and an empty input gives "-1".
        /// </summary>
        public string TD_X_Max
        {
            get { return this.m_TD_X_Max; }
            set { this.m_TD_X_Max = value; }
        }

        /// <summary>
        /// Returns the cached array itself, laid out as groups of four per block (start, max, min,
        /// end), in dB relative to the input's MaxAbs value.
        /// </summary>
        public double[] TD_Power
        {
            get { return this.m_TD_PowerWaveformCash; }
        }

        /// <summary>
        /// Same four-per-block layout over the rotated spectrum bins, in dB relative to the largest
        /// bin magnitude.
        /// </summary>
        public double[] FD_Power
        {
            get { return this.m_FD_PowerWaveformCash; }
        }

        /// <summary>
        /// Real parts in four-per-block groups, each divided by the largest real value of the
        /// input.
        /// </summary>
        public double[] TD_I_Signal
        {
            get { return this.m_TD_I_WaveformCash; }
        }

        /// <summary>
        /// Imaginary parts in the same layout, divided by the largest imaginary value.
        /// </summary>
        public double[] TD_Q_Signal
        {
            get { return this.m_TD_Q_WaveformCash; }
        }

        /// <summary>
        /// Floor values returned in place of the log of very small magnitudes, so a zero never
        /// reaches Math.Log10, which would give negative infinity.
        /// </summary>
        private const double m_TD_MinValue = -60;
        private const double m_FD_MinValue = -120;

        /// <summary>
        /// Converts a normalized magnitude to dB as 20·log10; anything below 1e-6 returns -60
        /// instead, e.g. 0.5 gives about -6.02 and 0 gives -60.
        /// </summary>
        private double toLog10_inTD(double val)
        {
            if (val < 0.000001)
            {
                return m_TD_MinValue;
            }
            return 20.0 * Math.Log10(val);
        }

        /// <summary>
        /// Frequency-domain counterpart with a threshold of 1e-12 and a floor of -120, e.g. 0.001
        /// gives -60.
        /// </summary>
        private double toLog10_inFD(double val)
        {
            if (val < 0.000000000001)
            {
                return m_FD_MinValue;
            }
            return 20 * Math.Log10(val);
        }

        /// <summary>
        /// Fills the time-domain power cache from each sample's magnitude divided by
        /// input.MaxAbs(), converted by toLog10_inTD; a null input clears only this cache and
        /// returns.
        /// </summary>
        public void calculatePowerCash(Complex[] input)
        {
            if (input == null)
            {
                this.m_TD_PowerWaveformCash = null;
                return;
            }
            int m_waveformLength = input.Length;
            this.TD_X_Max = (m_waveformLength - 1).ToString();

            // Block size is the length divided by 500, rounded half up, e.g. 1234 samples give
            // floor(2.468 + 0.5) = 2; lengths under 250 round to 0 and are raised to 1, so every
            // sample becomes its own block.
            int pointsPerComp = Convert.ToInt32(Math.Floor((double)m_waveformLength / 500 + 0.5));
            if (pointsPerComp < 1)
            {
                pointsPerComp = 1;
            }
            // Full blocks plus a remainder: 1001 samples with block size 2 give 500 full blocks
            // and 1 leftover sample, so the cache gets 501 groups, 2004 values; an empty input
            // gives a zero-length cache.
            int numOfCompLeft = m_waveformLength / pointsPerComp;
            int numOfPointsLeft = m_waveformLength - numOfCompLeft * pointsPerComp; //the points left after comp
            this.m_TD_PowerWaveformCash = new double[(numOfCompLeft + ((numOfPointsLeft > 0) ? 1 : 0)) * 4];

            int dataIndex = 0;
            double powerMin, powerMax, abc_min, abc_max;
            double max = input.MaxAbs();

            for (int i = 0; i < numOfCompLeft; i++)
            {
                // The block's first value seeds the running max and min and stays in abc_max.
                // abc_min is overwritten by each later sample, so after the inner loop it holds
                // the block's last value, or the first again when the block has one sample.
                double abc_i = toLog10_inTD(Math.Sqrt(input[dataIndex].Real * input[dataIndex].Real + input[dataIndex].Imaginary * input[dataIndex].Imaginary) / max);

                //comp get power_max/power_min for 'pointsPerComp' points
                abc_max = abc_i;
                abc_min = abc_max;
                powerMax = abc_i;
                powerMin = abc_i;
                dataIndex++;
                for (int j = 1; j < pointsPerComp; j++)
                {

                    abc_min = toLog10_inTD(Math.Sqrt(input[dataIndex].Real * input[dataIndex].Real + input[dataIndex].Imaginary * input[dataIndex].Imaginary) / max);

                    dataIndex++;
                    if (abc_min > powerMax)
                    {
                        powerMax = abc_min;
                    }
                    if (abc_min < powerMin)
                    {
                        powerMin = abc_min;
                    }

                }
                // Storing start, max, min and end per block keeps both the value range and the
                // values at the block edges.
                this.m_TD_PowerWaveformCash[i * 4] = abc_max; //comp start point 1
                this.m_TD_PowerWaveformCash[i * 4 + 1] = powerMax; //comp max point 2
                this.m_TD_PowerWaveformCash[i * 4 + 2] = powerMin; //comp min point 3
                this.m_TD_PowerWaveformCash[i * 4 + 3] = abc_min; //comp end point 4
            }
            // The leftover samples form one shorter final block. Its inner loop starts j at
            // dataIndex, so it runs once for each remaining sample up to the end of input.
            if (numOfPointsLeft > 0)
            {
                double abc_i = toLog10_inTD(Math.Sqrt(input[dataIndex].Real * input[dataIndex].Real + input[dataIndex].Imaginary * input[dataIndex].Imaginary) / max);

                //comp get power_max/power_min for 'pointsPerComp' points
                abc_max = abc_i;
                abc_min = abc_max;
                powerMax = abc_i;
                powerMin = abc_i;
                dataIndex++;
                for (int j = dataIndex; j < m_waveformLength; j++)
                {

                    abc_min = toLog10_inTD(Math.Sqrt(input[dataIndex].Real * input[dataIndex].Real + input[dataIndex].Imaginary * input[dataIndex].Imaginary) / max);

                    dataIndex++;
                    if (abc_min > powerMax)
                    {
                        powerMax = abc_min;
                    }
                    if (abc_min < powerMin)
                    {
                        powerMin = abc_min;
                    }
                }
                this.m_TD_PowerWaveformCash[numOfCompLeft * 4] = abc_max;
                this.m_TD_PowerWaveformCash[numOfCompLeft * 4 + 1] = powerMax;
                this.m_TD_PowerWaveformCash[numOfCompLeft * 4 + 2] = powerMin;
                this.m_TD_PowerWaveformCash[numOfCompLeft * 4 + 3] = abc_min;
            }
        }

        public void calculateIQCash(Complex[] input)
        {
            if (input == null)
            {
                this.m_TD_I_WaveformCash = null;
                this.m_TD_Q_WaveformCash = null;
                return;
            }
            int m_waveformLength = input.Length;
            this.TD_X_Max = (m_waveformLength - 1).ToString();

            int pointsPerComp = Convert.ToInt32(Math.Floor((double)m_waveformLength / 500 + 0.5));
            if (pointsPerComp < 1)
            {
                pointsPerComp = 1;
            }
            int numOfCompLeft = m_waveformLength / pointsPerComp;
            int numOfPointsLeft = m_waveformLength - numOfCompLeft * pointsPerComp; //the points left after comp
            this.m_TD_I_WaveformCash = new double[(numOfCompLeft + ((numOfPointsLeft > 0)  ? 1 : 0))* 4];
            this.m_TD_Q_WaveformCash = new double[(numOfCompLeft + ((numOfPointsLeft > 0) ? 1 : 0)) * 4];

            int dataIndex = 0;
            double i_max, i_min, i_abc_min, i_abc_max;
            double q_max, q_min, q_abc_min, q_abc_max;

            for (int i = 0; i < numOfCompLeft; i++)
            {
                //comp get power_max/power_min for 'pointsPerComp' points
                i_abc_max = input[dataIndex].Real;
                i_abc_min = i_abc_max;
                i_max = i_abc_max;
                i_min = i_abc_max;

                q_abc_max = input[dataIndex].Imaginary;
                q_abc_min = q_abc_max;
                q_max = q_abc_max;
                q_min = q_abc_max;

                dataIndex++;
                for (int j = 1; j < pointsPerComp; j++)
                {
                    i_abc_min = input[dataIndex].Real;
                    q_abc_min = input[dataIndex].Imaginary;

                    dataIndex++;
                    if (i_abc_min > i_max)
                    {
                        i_max = i_abc_min;
                    }
                    if (i_abc_min < i_min)
                    {
                        i_min = i_abc_min;
                    }
                    if (q_abc_min > q_max)
                    {
                        q_max = q_abc_min;
                    }
                    if (q_abc_min < q_min)
                    {
                        q_min = q_abc_min;
                    }
                }
                this.m_TD_I_WaveformCash[i * 4] = i_abc_max; //comp start point 1
                this.m_TD_I_WaveformCash[i * 4 + 1] = i_max; //comp max point 2
                this.m_TD_I_WaveformCash[i * 4 + 2] = i_min; //comp min point 3
                this.m_TD_I_WaveformCash[i * 4 + 3] = i_abc_min; //comp end point 4
                this.m_TD_Q_WaveformCash[i * 4] = q_abc_max; //comp start point 1
                this.m_TD_Q_WaveformCash[i * 4 + 1] = q_max; //comp max point 2
                this.m_TD_Q_WaveformCash[i * 4 + 2] = q_min; //comp min point 3
                this.m_TD_Q_WaveformCash[i * 4 + 3] = q_abc_min; //comp end point 4
            }
            if (numOfPointsLeft > 0)
            {
                //comp get power_max/power_min for 'pointsPerComp' points
                i_abc_max = input[dataIndex].Real;
                i_abc_min = i_abc_max;
                i_max = i_abc_max;
                i_min = i_abc_max;

                q_abc_max = input[dataIndex].Imaginary;
                q_abc_min = q_abc_max;
                q_max = q_abc_max;
                q_min = q_abc_max;

                dataIndex++;
                for (int j = dataIndex; j < m_waveformLength; j++)
                {
                    i_abc_min = input[dataIndex].Real;
                    q_abc_min = input[dataIndex].Imaginary;

                    dataIndex++;
                    if (i_abc_min > i_max)
                    {
                        i_max = i_abc_min;
                    }
                    if (i_abc_min < i_min)
                    {
                        i_min = i_abc_min;
                    }
                    if (q_abc_min > q_max)
                    {
                        q_max = q_abc_min;
                    }
                    if (q_abc_min < q_min)
                    {
                        q_min = q_abc_min;
                    }
                }
                this.m_TD_I_WaveformCash[numOfCompLeft * 4] = i_abc_max; //comp start point 1
                this.m_TD_I_WaveformCash[numOfCompLeft * 4 + 1] = i_max; //comp max point 2
                this.m_TD_I_WaveformCash[numOfCompLeft * 4 + 2] = i_min; //comp min point 3
                this.m_TD_I_WaveformCash[numOfCompLeft * 4 + 3] = i_abc_min; //comp end point 4

                this.m_TD_Q_WaveformCash[numOfCompLeft * 4] = q_abc_max; //comp start point 1
                this.m_TD_Q_WaveformCash[numOfCompLeft * 4 + 1] = q_max; //comp max point 2
                this.m_TD_Q_WaveformCash[numOfCompLeft * 4 + 2] = q_min; //comp min point 3
                this.m_TD_Q_WaveformCash[numOfCompLeft * 4 + 3] = q_abc_min; //comp end point 4
            }
            //normalization
            double max_I = input.Select(x => x.Real).Max();
            double max_Q = input.Select(x => x.Imaginary).Max();
            for (int k = 0; k < this.m_TD_I_WaveformCash.Length; k++)
            {
                this.m_TD_I_WaveformCash[k] = this.m_TD_I_WaveformCash[k] / max_I;
            }
            for (int k = 0; k < this.m_TD_Q_WaveformCash.Length; k++)
            {
                this.m_TD_Q_WaveformCash[k] = this.m_TD_Q_WaveformCash[k] / max_Q;
            }
        }

        /// <summary>
        /// Fills the spectrum cache: transforms at most 16384 samples with the Dft engine,
        /// normalizes the bins by the largest bin magnitude, rotates them, then blocks the dB
        /// magnitudes as the time-domain power does. There is no null check, so input must not be
        /// null.
        /// </summary>
        public void calculateFDCash(Complex[] input)
        {
            Complex[] dataWave = input;
            // Longer inputs are cut through Function.SubArray starting at index 0, which bounds
            // the transform length at 16384.
            if (input.Length > 16384)
            {
                dataWave = Function.SubArray(input, 0, 16384);
            }

            int fftLen = dataWave.Length;
            Dft dftEngine = new Dft(fftLen);
            Complex[] fd_data = new Complex[fftLen];
            dftEngine.ForwardDFT(dataWave, fd_data, dataWave.Length);

            // Bins are interleaved as real, imaginary pairs, so bin k sits at indices 2k and 2k+1;
            // the private MaxAbs and every later loop read this layout.
            double[] fd_data_real = new double[fftLen * 2];
            for (int i = 0; i < fftLen; i++)
            {
                fd_data_real[2 * i] = fd_data[i].Real;
                fd_data_real[2 * i + 1] = fd_data[i].Imaginary;
            }

            double max_val = MaxAbs(fd_data_real);

            for (int i = 0; i < fd_data_real.Length; i++)
            {
                fd_data_real[i] = fd_data_real[i] / max_val;
            }

            double[] fd_data_real_sec = new double[fd_data_real.Length];
            // Rotates the bins by fftLen/2 (integer division), i.e. fftLen/2*2 doubles, so the
            // last fftLen/2 bins move to the front and bin 0 lands at index fftLen/2. With fftLen
            // 8, bins 4 to 7 go to positions 0 to 3 and bins 0 to 3 to positions 4 to 7; with
            // fftLen 5, bins 3 and 4 come first and bin 0 lands at 2.
            for (int i = 0; i < fd_data_real.Length - fftLen / 2 * 2; i++)
            {
                fd_data_real_sec[i + fftLen / 2 * 2] = fd_data_real[i];
            }
            for (int i = 0; i < fftLen / 2 * 2; i++)
            {
                fd_data_real_sec[i] = fd_data_real[i + fd_data_real.Length - fftLen / 2 * 2];
            }
            // Copies the rotated order back, so the blocking below reads fd_data_real in its new
            // order.
            for (int i = 0; i < fd_data_real.Length; i++)
            {
                fd_data_real[i] = fd_data_real_sec[i];
            }

            // Block size uses the bin count, half the double count. 16384 bins give floor(32.768 +
            // 0.5) = 33, so 496 full blocks cover 16368 bins and the last 16 form a shorter block,
            // 497 groups and 1988 values in all.
            int pointsPerComp = Convert.ToInt32(Math.Floor((double)fd_data_real.Length / 2 / 500 + 0.5));
            if (pointsPerComp < 1)
            {
                pointsPerComp = 1;
            }
            int numOfCompLeft = (int)fd_data_real.Length / 2 / pointsPerComp;
            int numOfPointsLeft = (int)fd_data_real.Length / 2 - numOfCompLeft * pointsPerComp; //the points left after comp

            this.m_FD_PowerWaveformCash = new double[(numOfCompLeft + ((numOfPointsLeft > 0) ? 1 : 0)) * 4];
            int dataIndex = 0;
            double powerMin, powerMax, abc_min, abc_max;

            for (int i = 0; i < numOfCompLeft; i++)
            {
                //comp get power_max/power_min for 'pointsPerComp' points
                double abc_i = toLog10_inFD(Math.Sqrt(fd_data_real[dataIndex * 2] * fd_data_real[dataIndex * 2] +
                                                   fd_data_real[dataIndex * 2 + 1] * fd_data_real[dataIndex * 2 + 1]));
                // Bin magnitudes are already relative to the largest, so the peak maps to 0 dB.
                // abc_max keeps the block's first bin and abc_min ends as its last.
                abc_max = abc_i;
                abc_min = abc_max;
                powerMax = abc_i;
                powerMin = abc_i;
                dataIndex++;
                for (int j = 1; j < pointsPerComp; j++)
                {

                    abc_min = toLog10_inFD(Math.Sqrt(fd_data_real[dataIndex * 2] * fd_data_real[dataIndex * 2] +
                                                   fd_data_real[dataIndex * 2 + 1] * fd_data_real[dataIndex * 2 + 1]));
                    dataIndex++;
                    if (abc_min > powerMax)
                    {
                        powerMax = abc_min;
                    }
                    if (abc_min < powerMin)
                    {
                        powerMin = abc_min;
                    }

                }
                this.m_FD_PowerWaveformCash[i * 4] = abc_max; //comp start point 1
                this.m_FD_PowerWaveformCash[i * 4 + 1] = powerMax; //comp max point 2
                this.m_FD_PowerWaveformCash[i * 4 + 2] = powerMin; //comp min point 3
                this.m_FD_PowerWaveformCash[i * 4 + 3] = abc_min; //comp end point 4
            }
            if (numOfPointsLeft > 0)
            {
                //comp get power_max/power_min for 'pointsPerComp' points
                double abc_i = toLog10_inFD(Math.Sqrt(fd_data_real[dataIndex * 2] * fd_data_real[dataIndex * 2] +
                                                   fd_data_real[dataIndex * 2 + 1] * fd_data_real[dataIndex * 2 + 1]));
                abc_max = abc_i;
                abc_min = abc_max;
                powerMax = abc_i;
                powerMin = abc_i;
                dataIndex++;
                // As in the time-domain remainder, this runs once for each bin left after the full
                // blocks.
                for (int j = dataIndex; j < (int)fd_data_real.Length / 2; j++)
                {

                    abc_min = toLog10_inFD(Math.Sqrt(fd_data_real[dataIndex * 2] * fd_data_real[dataIndex * 2] +
                                                   fd_data_real[dataIndex * 2 + 1] * fd_data_real[dataIndex * 2 + 1]));
                    dataIndex++;
                    if (abc_min > powerMax)
                    {
                        powerMax = abc_min;
                    }
                    if (abc_min < powerMin)
                    {
                        powerMin = abc_min;
                    }
                }
                this.m_FD_PowerWaveformCash[numOfCompLeft * 4] = abc_max;
                this.m_FD_PowerWaveformCash[numOfCompLeft * 4 + 1] = powerMax;
                this.m_FD_PowerWaveformCash[numOfCompLeft * 4 + 2] = powerMin;
                this.m_FD_PowerWaveformCash[numOfCompLeft * 4 + 3] = abc_min;
            }
        }

        /// <summary>
        /// Treats the array as interleaved real, imaginary pairs and returns the largest pair
        /// magnitude. It starts from 0, so an empty array returns 0, and an odd trailing element is
        /// ignored.
        /// </summary>
        private double MaxAbs(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double current = Math.Sqrt(input[i * 2] * input[i * 2] + input[i * 2 + 1] * input[i * 2 + 1]);
                if (current > max)
                {
                    max = current;
                }
            }
            return max;
        }

        /// <summary>
        /// Largest absolute value among the even (real) entries of an interleaved array, 0 when
        /// empty; MaxQ below does the same for the odd (imaginary) entries.
        /// </summary>
        private double MaxI(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double current = Math.Abs(input[i * 2]);
                if (current > max)
                {
                    max = current;
                }
            }
            return max;
        }

        private double MaxQ(double[] input)
        {
            double max = 0;
            for (int i = 0; i < input.Length / 2; i++)
            {
                double current = Math.Abs(input[i * 2 + 1]);
                if (current > max)
                {
                    max = current;
                }
            }
            return max;
        }

        /// <summary>
        /// Backing arrays for the public properties, null until their calculate method first runs;
        /// the power and I/Q caches are also set back to null by a null input.
        /// </summary>
        private double[] m_TD_PowerWaveformCash;

        private double[] m_FD_PowerWaveformCash;

        private double[] m_TD_I_WaveformCash;

        private double[] m_TD_Q_WaveformCash;

        private string m_TD_X_Max;
        
        private const int MAX_SIZE_OF_PLOT = 262144;
    }

    /// <summary>
    /// Numeric control that works in time units; the constructor only replaces the suffix table.
    /// </summary>
    public class ShortTimeNumericControl : NumericControlBaseEx
    {
        public ShortTimeNumericControl()
        {
            // Each suffix pairs a unit label with its decimal multiplier relative to seconds,
            // ordered from picoseconds up to seconds.
            this.m_suffixes = new Suffix[]
            {
                new Suffix("ps", 1e-12m),
                new Suffix("ns", 1e-9m),
                new Suffix("us", 1e-6m),
                new Suffix("ms", 1e-3m),
                new Suffix( "s",   1.0m)
            };
        }
    }
}
