/*
 * Applies digital predistortion to complex baseband samples using lookup tables. An AM/AM table
 * maps input magnitude to output magnitude, and an AM/PM table maps input magnitude to a phase
 * offset given in degrees. Apply chooses a scale factor: 1 for relative tables, or a value derived
 * from a target power in dBm for absolute tables. It then chains the AM and PM steps in the order
 * the mode asks for. Each step copies its table into a two-column array, sorts it by input
 * magnitude and looks every sample up through Shape, which interpolates linearly between entries
 * and clamps outside the table. NormalizeWaveform and VoltToDb are separate helpers that scale a
 * waveform to a peak and convert volts to dB.
 */
using System;
using System.Linq;

using SignalStudio.PATest.Models;
using SignalStudio;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// IQ domain DPD using lookup table approach. 
    /// </summary>
    public class DpdIQLutApplicationAlg
    {
        public DpdIQLutApplicationAlg(){}

        /// <summary>
        /// Apply lookup table on the source waveform 
        /// </summary>
        /// <param name="src">Source digital input waveform in I/Q.</param>
        /// <returns>Distorted signal in I/Q.</returns>
        public Complex[] Apply(Complex[] src, ModelCollection<AmamMapping> amLutTable, ModelCollection<AmpmMapping> pmLutTable, LutApplyModeEnum applyMode, LutTypeEnum lutType, double absAmplitude)
        {
            // A null source and an empty source both raise ArgumentNullException, and each step
            // applies the same rule to its table.
            if ((src == null) || (src.Length == 0))
            {
                throw new ArgumentNullException();
            }

            double scale = 1;
            if (lutType == LutTypeEnum.Absolute)
            {
                //absolute power = Erms * scale;
                double rmsIn = Math.Sqrt(src.Sum(sample => sample.MagnitudeSquared) / src.Length);

                // The peak and RMS are voltage magnitudes, so papr below is a voltage ratio, not a
                // dB value.
                double peakIn = Math.Sqrt(src.Max(sample => sample.MagnitudeSquared));

                double papr = peakIn / rmsIn;

                //From Power dBm to Erms:
                //Erms * Erms / 50 * 1000 = 10^(dBm/10)
                double rmsOut = Math.Sqrt((Math.Pow(10, absAmplitude / 10) / 1000 * 50) * 2);

                // Target RMS voltage into 50 ohms, times two, times the source's peak-to-RMS
                // ratio. At 0 dBm: 10^0 / 1000 * 50 = 0.05, doubled is 0.1, and its square root is
                // 0.316. With papr 3, scale is about 0.949, so a sample of magnitude 1 is looked
                // up at 0.949 in the table's absolute units.
                scale = rmsOut * papr;
            }

            // The result stays null when applyMode matches none of the four branches.
            Complex[] result = null;

            if (applyMode == LutApplyModeEnum.AmamOnly)
            {
                result = ApplyAMPredistortion(src, amLutTable, scale);
            }
            else if (applyMode == LutApplyModeEnum.AmpmOnly)
            {
                result = ApplyPMPredistortion(src, pmLutTable, scale);
            }
            else if (applyMode == LutApplyModeEnum.AmamAndAmpm)
            {
                // The AM step runs first. For relative tables the intermediate result is rescaled
                // to a peak magnitude of 1 so that the relative PM table can index it. An all-zero
                // result is left unscaled, which avoids dividing by zero.
                Complex[] opStep = ApplyAMPredistortion(src, amLutTable, scale);

                if (lutType == LutTypeEnum.Relative)
                {
                    double peakOut = opStep.MaxMagnitude();

                    if (peakOut > 0)
                    {
                        for (int i = 0; i < opStep.Length; i++)
                        {
                            opStep[i].Real /= peakOut;
                            opStep[i].Imaginary /= peakOut;
                        }
                    }
                }

                // The scale is 1 because the intermediate magnitudes are already in the PM table's
                // units, whether normalised or absolute.
                result = ApplyPMPredistortion(opStep, pmLutTable, 1);
            }
            else if (applyMode == LutApplyModeEnum.AmpmThenAmam)
            {
                // The PM step keeps magnitudes unchanged, so the AM step after it sees the same
                // magnitudes and reuses the same scale.
                Complex[] opStep1 = ApplyPMPredistortion(src, pmLutTable, scale);
                result = ApplyAMPredistortion(opStep1, amLutTable, scale);
            }

            return result;
        }

        private Complex[] ApplyAMPredistortion(Complex[] src, ModelCollection<AmamMapping> lutTable, double scale)
        {
            if ((src == null) || (src.Length == 0))
            {
                throw new ArgumentNullException();
            }

            if ((lutTable == null) || (lutTable.Count == 0))
            {
                throw new ArgumentNullException();
            }

            // A new array is returned, and src is left untouched.
            Complex[] ret = new Complex[src.Length];

            int index = 0;

            int length = lutTable.Count;
            double[,] table = new double[length, 2];

            for (index = 0; index < length; index++)
            {
                table[index, 0] = lutTable[index].AMIn;
                table[index, 1] = lutTable[index].AMOut;
            }

            // Shape needs the rows in ascending order of AMIn.
            m_SortTable(ref table);

            // The scale is capped at the largest AMIn in the table. For example, a top entry of
            // 0.8 with a scale of 0.949 gives a scale of 0.8.
            double tableMaxAmp = table[length - 1, 0];
            if (scale > tableMaxAmp)
            {
                scale = tableMaxAmp;
            }

            for (int i = 0; i < src.Length; i++)
            {
                // Only the magnitude is replaced by the table lookup; the phase of each sample is
                // kept.
                double magOut = Shape(src[i].Magnitude * scale, table);
                double phOut = src[i].Phase;

                ret[i].Real = magOut * Math.Cos(phOut);
                ret[i].Imaginary = magOut * Math.Sin(phOut);
            }

            return ret;
        }

        private Complex[] ApplyPMPredistortion(Complex[] src, ModelCollection<AmpmMapping> lutTable, double scale)
        {
            if ((src == null) || (src.Length == 0))
            {
                throw new ArgumentNullException();
            }

            if ((lutTable == null) || (lutTable.Count == 0))
            {
                throw new ArgumentNullException();
            }

            Complex[] ret = new Complex[src.Length];

            int index = 0;

            int length = lutTable.Count;
            double degreeToRadian = (Math.PI / 180.0);
            double[,] table = new double[length, 2];

            for (index = 0; index < length; index++)
            {
                table[index, 0] = lutTable[index].AMIn;
                // Phase outputs are converted to radians once, here, so Shape returns radians
                // ready to add to Phase.
                table[index, 1] = lutTable[index].PMOut * degreeToRadian;
            }

            m_SortTable(ref table);

            for (int i = 0; i < src.Length; i++)
            {
                double magOut = src[i].Magnitude;
                // The magnitude is kept. The phase offset is looked up at the scaled magnitude and
                // added. Unlike the AM step, the scale is not capped here.
                double phOut = src[i].Phase + Shape(magOut * scale, table);

                ret[i].Real = magOut * Math.Cos(phOut);
                ret[i].Imaginary = magOut * Math.Sin(phOut);
            }

            return ret;
        }

        /// <summary>
        /// Sorts rows in ascending order of column 0, moving column 1 with each row. After every
        /// swap the scan restarts from the top, and sorting ends once a full pass makes no swap.
        /// Equal keys are never swapped. For example, (1,a),(0,b) becomes (0,b),(1,a) after one
        /// swap.
        /// </summary>
        private static void m_SortTable(ref double[,] table)
        {
            bool flag = true;
            int row = table.GetLength(0);

            while (flag == true)
            {
                flag = false;

                for (int index = 0; index < (row - 1); index++)
                {
                    if (table[index, 0] > table[(index + 1), 0])
                    {
                        double tempAMIn = table[index, 0];
                        double tempPhase = table[index, 1];

                        table[index, 0] = table[(index + 1), 0];
                        table[index, 1] = table[(index + 1), 1];

                        table[(index + 1), 0] = tempAMIn;
                        table[(index + 1), 1] = tempPhase;

                        flag = true;

                        break;
                    }
                }
            }

        }

        #region for feedforward

        /// <summary>
        /// Scales data in place by the smaller of peak / RMS and peak / the largest |I| or |Q|, so
        /// after scaling neither the RMS nor any single component is above peak. For example, RMS
        /// 0.5, largest component 2 and peak 1 give the factors 2 and 0.5, so 0.5 is used. Returns
        /// the RMS after scaling.
        /// </summary>
        private double NormalizeWaveform(double peak, ref Complex[] data)
        {
            double magIMax = 0.0, magQMax = 0.0, magPowerMax = 0.0, magAvg = 0.0;

            for (int index = 0; index < data.Length; index++)
            {
                double a = data[index].Real;
                double b = data[index].Imaginary;

                if (System.Math.Abs(a) > magIMax)
                {
                    magIMax = System.Math.Abs(a);
                }
                if (System.Math.Abs(b) > magQMax)
                {
                    magQMax = System.Math.Abs(b);
                }

                double magPower = a * a + b * b;

                if (magPower > magPowerMax)
                {
                    magPowerMax = magPower;
                }

                magAvg += magPower;
            }

            magAvg = magAvg / ((double)data.Length);

            double rmsMax = 1.0;
            double rmsMax_Derived = (rmsMax * peak) / System.Math.Sqrt(magAvg);
            double magMax = magIMax;

            if (magQMax > magIMax)
            {
                magMax = magQMax;
            }

            double peakMax = peak;
            double rmsMax_Derived2 = (peakMax) / magMax;
            double magNorm = 0.0;

            if (rmsMax_Derived < rmsMax_Derived2)
            {
                magNorm = rmsMax_Derived;
            }
            else
            {
                magNorm = rmsMax_Derived2;
            }

            double magPowerSum = 0.0;

            for (int i = 0; i < data.Length; i++)
            {
                data[i].Real = data[i].Real * magNorm;
                data[i].Imaginary = data[i].Imaginary * magNorm;

                magPowerSum += (data[i].Real * data[i].Real + data[i].Imaginary * data[i].Imaginary);
            }

            magAvg = System.Math.Sqrt(magPowerSum / ((double)data.Length));

            return magAvg;
        }

        /// <summary>
        /// Converts an amplitude to dB as 20·log10, so 0.1 gives -20. Anything below 1e-6,
        /// including zero and negative values, returns the floor of -100.
        /// </summary>
        private double VoltToDb(double pwrInVolt)
        {
            if (pwrInVolt < 1e-6)
            {
                return -100;
            }
            else
            {
                return (20 * System.Math.Log10(pwrInVolt));
            }
        }

        #endregion

        /// <summary>
        /// Implementation of lookup table
        /// </summary>
        /// <param name="x">Source input.</param>
        /// <returns>Result after shaping.</returns>
        private double Shape(double x, double[,] table)
        {
            // The search starts at the last, largest entry. An x at or above it returns that
            // entry's output, which clamps the top of the table.
            int index = table.GetLength(0) - 1;
            bool flag = false;
            double y = table[index, 1];

            if (x < table[index, 0])
            {
                // Walks down the table until it finds an entry whose AMIn is at or below x.
                while (index > 0 && flag == false)
                {
                    try
                    {
                        index--;
                        double xMin = table[index, 0];

                        if (x == xMin)
                        {
                            y = table[index, 1];
                            flag = true;
                            break;
                        }
                        if (x > xMin)
                        {
                            double xMax = table[index + 1, 0];
                            double yMin = table[index, 1];
                            double yMax = table[index + 1, 1];

                            // Linear interpolation between the two rows around x. With rows (0.5,
                            // 0.6) and (1, 1.0), x = 0.75 gives 0.6 + 0.25 * 0.4 / 0.5 = 0.8.
                            y = 1.0 * yMin + (x - xMin) * (yMax - yMin) / (xMax - xMin);
                            flag = true;
                            break;
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        y = table[0, 1];
                    }
                }
                // An x below the first AMIn returns the first output, which clamps the bottom of
                // the table.
                if (flag == false)
                {
                    y = table[0, 1];
                }
            }
            return y;
        }
    }
}
