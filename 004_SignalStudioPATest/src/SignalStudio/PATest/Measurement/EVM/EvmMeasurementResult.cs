/*
 * Turns the comma-separated reply of an EVM query into five figures: RMS EVM, average burst power,
 * quadrature error, IQ gain imbalance and IQ timing skew. Each field starts at -999 and is set to
 * -999 whenever the reply marks that value invalid, so callers test for -999 to spot a bad
 * reading. WLAN and LTE FDD replies use different field positions, and LTE EVM is converted to dB.
 */
using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Measurement.EVM
{
    public class EvmMeasurementResult
    {
        public double RMS_EVM_Avg = -999;
        public double Avg_Burst_Power_Avg = -999;
        public double Quadrature_Error_Avg = -999;
        public double IqGain_Imbalance_Avg = -999;
        public double IqTiming_Skew_Avg = -999;

        public void ParseResult(string EVM_1_result, WaveformFormat format, LteDirection dir)
        {
            if (string.IsNullOrEmpty(EVM_1_result))
            {
                // A null or empty reply throws; the exception reaches the caller.
                throw new ArgumentNullException("EVM_1_result is not valid");
            }

            string[] EVM_1_result_inStrs = EVM_1_result.Split(new char[] { ',' }, 
                StringSplitOptions.RemoveEmptyEntries);

            if (EVM_1_result_inStrs == null)
            {
                throw new ArgumentException("EVM_1_result_inStrs is not valid");
            }

            double[] EVM_1_results = new double[EVM_1_result_inStrs.Length];

            // Minimum field counts are 42 for WLAN and 24 for LTE; other formats pass these checks
            // and leave every field unchanged.
            if (format == WaveformFormat.Wlan && EVM_1_results.Length < 42)
            {
                throw new ArgumentException("EVM_1_result_inStrs is not valid");
            }

            if (format == WaveformFormat.LteFdd && EVM_1_results.Length < 24)
            {
                throw new ArgumentException("EVM_1_result_inStrs is not valid");
            }

            int intPointer = 0;
            foreach (string itemStr in EVM_1_result_inStrs)
            {
                // double.Parse with invariant culture throws on any non-numeric field, which
                // aborts the whole parse.
                EVM_1_results[intPointer] = double.Parse(itemStr, System.Globalization.CultureInfo.InvariantCulture);
                intPointer++;
            }

            if (format == WaveformFormat.Wlan)
            {
                // WLAN reads fields 1, 19, 17, 15 and 31; because -999 is passed as the invalid
                // value, Validate hands them through unchanged.
                RMS_EVM_Avg = Validate(EVM_1_results[1], -999);
                Avg_Burst_Power_Avg = Validate(EVM_1_results[19], -999);
                Quadrature_Error_Avg = Validate(EVM_1_results[17], -999);
                IqGain_Imbalance_Avg = Validate(EVM_1_results[15], -999);
                IqTiming_Skew_Avg = Validate(EVM_1_results[31], -999);
            }
            else if (format == WaveformFormat.LteFdd)
            {
                if (dir == LteDirection.Downlink)
                {                    
                    // LTE marks invalid values with 9.91E+37, which Validate maps to -999. The EVM
                    // percentage is then converted to dB, e.g. 1.0 % gives 20·log10(0.01) = -40
                    // dB.
                    RMS_EVM_Avg = Validate(EVM_1_results[0], 9.91E+37);
                    if (RMS_EVM_Avg != -999)
                    {
                        RMS_EVM_Avg = 20 * Math.Log10(RMS_EVM_Avg / 100.0);
                    }

                    Avg_Burst_Power_Avg = Validate(EVM_1_results[29], 9.91E+37);
                    IqGain_Imbalance_Avg = Validate(EVM_1_results[19], 9.91E+37);
                    Quadrature_Error_Avg = Validate(EVM_1_results[20], 9.91E+37);
                    IqTiming_Skew_Avg = Validate(EVM_1_results[21], 9.91E+37);
                }
                else
                {
                    // Uplink differs from downlink only in reading burst power from field 23
                    // instead of field 29.
                    RMS_EVM_Avg = Validate(EVM_1_results[0], 9.91E+37);
                    if (RMS_EVM_Avg != -999)
                    {
                        RMS_EVM_Avg = 20 * Math.Log10(RMS_EVM_Avg / 100.0);
                    }

                    Avg_Burst_Power_Avg = Validate(EVM_1_results[23], 9.91E+37);
                    IqGain_Imbalance_Avg = Validate(EVM_1_results[19], 9.91E+37);
                    Quadrature_Error_Avg = Validate(EVM_1_results[20], 9.91E+37);
                    IqTiming_Skew_Avg = Validate(EVM_1_results[21], 9.91E+37);
                }
            }
        }

        /// <summary>
        /// Returns -999 when the value exactly equals invalidValue; otherwise returns the value
        /// itself.
        /// </summary>
        private double Validate(double queriedValue, double invalidValue)
        {
            double tempResult = -999;
            if (queriedValue != invalidValue)
            {
               tempResult = queriedValue;
            }

            return tempResult;
        }
    }
}
