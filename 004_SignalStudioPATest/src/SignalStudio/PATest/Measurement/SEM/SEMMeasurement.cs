/*
 * Runs a spectral emission mask measurement on a signal analyzer and turns its comma-separated
 * replies into typed results. DoMeasurement creates an analyzer object for a fixed resource
 * string, selects spectrum analysis mode, starts the measurement and fetches five numbered result
 * sets. It hands the sets to SemMeasurmentResult. That constructor parses set 1 into a center
 * block and six SemOffsetResult objects, reads pass/fail flags from set 7, and builds a
 * SemTraceResult from set 2. The validity of that trace decides IsResultsValid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using SignalStudio.PATest.Measurement.SEM;

namespace SignalStudio.PATest.Measurement.SEM
{
    public class SemMeasurement
    {

        SemMeasurmentSetting MeasurementSetting;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="measureSetting"></param>
        public SemMeasurement(SemMeasurmentSetting measureSetting)
        {
            this.MeasurementSetting = measureSetting;
        }

        /// <summary>
        /// run DoMeasurement
        /// </summary>
        /// <returns></returns>
        public SemMeasurmentResult DoMeasurement()
        {
            string VISA_N9020A = "signal-analyzer.example";

            // Each call builds its own analyzer object from the fixed resource string.
            SignalAnalyzer N9020A = new SignalAnalyzer(VISA_N9020A);

            // Select spectrum analyzer mode first so that the SEMask commands that follow apply to
            // that mode.
            N9020A.Send("INST:SEL SA");

            // Start the mask measurement; the fetch queries below read back its numbered result
            // sets.
            N9020A.Send(":INITiate:SEMask");

            // By the way SemMeasurmentResult parses them, set 1 carries the powers and margins,
            // set 2 the spectrum trace and set 7 the pass/fail flags.
            string SEM_1_result = N9020A.Query("FETCh:SEMask1?");
            string SEM_2_result = N9020A.Query("FETCh:SEMask2?");
            string SEM_3_result = N9020A.Query("FETCh:SEMask3?");
            string SEM_4_result = N9020A.Query("FETCh:SEMask4?");
            string SEM_7_result = N9020A.Query("FETCh:SEMask7?");


            // Parsing throws if set 1 or set 7 is empty or has the wrong count, and DoMeasurement
            // lets that exception reach its caller.
            SemMeasurmentResult SEMResult = new SemMeasurmentResult(SEM_1_result, SEM_2_result, SEM_3_result, SEM_4_result, SEM_7_result);

            return SEMResult;
        }
    }

    /// <summary>
    /// A spectrum trace of 2001 points; ValidTrace is true only when exactly that many values are
    /// present and, for the text constructor, all of them parse.
    /// </summary>
    public class SemTraceResult
    {
        const int TraceLengh = 2001;
        public Boolean ValidTrace = false;

        public IEnumerable<SpectrumPoint> TraceData;
        /// <summary>
        /// read Trace From Instrument.
        /// </summary>
        /// <param name="saResult"></param>
        public SemTraceResult(string saResult)
        {
            ValidTrace = false;
            // Split on commas and drop empty entries, so trailing or doubled commas add no
            // element. Any count other than 2001 skips the block and leaves ValidTrace false and
            // TraceData null.
            string[] temp = saResult.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (temp != null && temp.Length == TraceLengh)
            {
                Double[] traceData = new double[TraceLengh];
                Int32 index = 0;

                foreach (var item in temp)
                {
                   
                    // Parse with the invariant culture so that '.' is the decimal point on every
                    // machine. The first entry that fails to parse stops the loop, so index stays
                    // below 2001 and the later slots stay zero.
                    if (!Double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out traceData[index]))
                    {
                        break;
                    }
                    ++index;
                }
                // Example: if entry 500 fails, index stops at 500 and ValidTrace is false, but
                // TraceData still yields 2001 points, zero from 500 on.
                ValidTrace = (index == TraceLengh ? true : false);
                // TraceData is a deferred LINQ query over traceData; every enumeration creates
                // fresh SpectrumPoint values whose Index is the sample position 0 to 2000.
                TraceData = Enumerable.Range(0, traceData.Length)
                                        .Select(j => new SpectrumPoint()
                                        {
                                            Value = traceData[j],
                                            Index = j
                                        });

            }
        }

        /// <summary>
        /// Builds a trace from numbers already parsed; it expects a non-null array. ValidTrace is
        /// set true only for exactly 2001 values, while TraceData is built for any length.
        /// </summary>
        public SemTraceResult(Double[] traceData)
        {
            if(traceData != null && traceData.Length == TraceLengh)
            {
                ValidTrace = true;
            }
            TraceData = Enumerable.Range(0, traceData.Length)
                                        .Select(j => new SpectrumPoint()
                                        {
                                            Value = traceData[j],
                                            Index = j
                                        });

        }
       
    }

    /// <summary>
    /// SEMMask result for each offset
    /// </summary>
    public class SemOffsetResult
    {
        /// <summary>
        /// power ralative to the absolute peak power
        /// </summary>
        public double NegativeRelativeIntegratedPower;
        /// <summary>
        /// Fields from here to PositivePeakPowerOffsetFrequency mirror the ten entries of one block
        /// in set 1, in the same order.
        /// </summary>
        public double NegativeAbsoluteIntegratedPower;
        public double NegativeRelativePeakPower;
        public double NegativeAbsolutePeakPower;
        public double NegativePeakPowerOffsetFrequency;

        public double PositiveRelativeIntegratedPower;
        public double PositiveAbsoluteIntegratedPower;
        public double PositiveRelativePeakPower;
        public double PositiveAbsolutePeakPower;
        public double PositivePeakPowerOffsetFrequency;

        /// <summary>
        /// Negative Minimum Margin of the offset, the value is in dB
        /// </summary>
        public double NegativeMinimumMargin;
        /// <summary>
        /// The positive-side counterpart of NegativeMinimumMargin, in dB.
        /// </summary>
        public double PositiveMinimumMargin;
        /// <summary>
        /// -1 = no UnAbsolutePeakPowerAvailable
        /// 0 = failed
        /// 1 = passed
        /// </summary>
        public Int32 NegativePassFail; 
        public Int32 PositivePassFail;

        /// <summary>
        /// Process one offset result return by the instrument
        /// for FETCh:SEMask1? and  FETCh:SEMask7?
        /// </summary>
        /// <param name="SEMask_1_result"></param>
        /// <param name="offsetIndex">offset Index</param>
        public SemOffsetResult(Double[] SEMask_1_result,int offsetIndex,Double[] SEMask_7_result)
        {
            // Set 1 holds blocks of ten values: block 0 is the center channel and block k+1 is
            // offset k, with five negative-side values followed by five positive-side ones.
            // Example: offsetIndex 2 reads entries 30 to 39.
            NegativeRelativeIntegratedPower = SEMask_1_result[(offsetIndex + 1) * 10 + 0];
            NegativeAbsoluteIntegratedPower = SEMask_1_result[(offsetIndex + 1) * 10 + 1];
            NegativeRelativePeakPower = SEMask_1_result[(offsetIndex + 1) * 10 + 2];
            NegativeAbsolutePeakPower = SEMask_1_result[(offsetIndex + 1) * 10 + 3];
            NegativePeakPowerOffsetFrequency = SEMask_1_result[(offsetIndex + 1) * 10 + 4];
            PositiveRelativeIntegratedPower = SEMask_1_result[(offsetIndex + 1) * 10 + 5];
            PositiveAbsoluteIntegratedPower = SEMask_1_result[(offsetIndex + 1) * 10 + 6];
            PositiveRelativePeakPower = SEMask_1_result[(offsetIndex + 1) * 10 + 7];
            PositiveAbsolutePeakPower = SEMask_1_result[(offsetIndex + 1) * 10 + 8];
            PositivePeakPowerOffsetFrequency = SEMask_1_result[(offsetIndex + 1) * 10 + 9];

            // After seven ten-value blocks, entries 70 to 81 hold a negative/positive margin pair
            // per offset; offset 2 reads entries 74 and 75.
            NegativeMinimumMargin = SEMask_1_result[70 + offsetIndex * 2];
            PositiveMinimumMargin = SEMask_1_result[70 + offsetIndex * 2 + 1];

            // Set 7 starts with two entries not read here, then holds one negative/positive flag
            // pair per offset, so offset 2 reads entries 6 and 7. The cast truncates toward zero,
            // so 1.0 becomes 1 and -1.0 becomes -1.
            NegativePassFail = (Int32)SEMask_7_result[2 + offsetIndex*2];
            PositivePassFail = (Int32)SEMask_7_result[2 + offsetIndex*2 + 1];

        }
    }

    /// <summary>
    /// SEM: spectral emission mask measurement result
    /// </summary>
    public class SemMeasurmentResult
    {
        /// <summary>
        /// set to true when Measurement Done and IsResultsValid
        /// </summary>
        public Boolean IsResultsValid;
        /// <summary>
        /// Six offsets; the length checks and the slicing loop below depend on this count.
        /// </summary>
        public const Int32 MaxOffsetsCount = 6;
        public double CenterFreqAbsolutePower; 

        /// <summary>
        /// result for six offsets
        /// </summary>
        public SemOffsetResult[] Offset = new SemOffsetResult[MaxOffsetsCount];

        public double CenterFreqPeakFrequency;

        /// <summary>
        /// The Spectrum trace
        /// </summary>
        public SemTraceResult SpectrumTrace;

        /// <summary>
        /// Process the result returned by the instrument
        /// for FETCh:SEMask1? and FETCh:SEMask7?
        /// </summary>
        /// <param name="SEMask_1_result"></param>
        /// <param name="SEMask_2_result"></param>
        /// <param name="SEMask_3_result"></param>
        /// <param name="SEMask_4_result"></param>
        /// <param name="SEMask_7_result"></param>
        public SemMeasurmentResult(string SEMask_1_result,string SEMask_2_result, string SEMask_3_result, string SEMask_4_result, string SEMask_7_result)
        {
            // A null or empty set 1 or set 7 throws before any parsing starts.
            if (String.IsNullOrEmpty(SEMask_1_result) || String.IsNullOrEmpty(SEMask_7_result))
            {
                throw new ArgumentNullException("SEMask_1_result or SEMask_7_result is not valid");
            }

            string[] sem_1_results = SEMask_1_result.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] sem_7_results = SEMask_7_result.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Expected counts: set 1 has 7 blocks of 10 plus 6 margin pairs, 82 values; set 7 has
            // 2 plus 6 pairs, 14 values. This check keeps every index read in SemOffsetResult in
            // range.
            if (sem_1_results.Length != 7 * 10 + 6 * 2 || sem_7_results.Length != 2 + 6 * 2)
            {
                throw new ArgumentException("SEMask_1_result or SEMask_7_result is not valid");
            }
            double[] SEMask_1_results = new double[sem_1_results.Length];
            double[] SEMask_7_results = new double[sem_7_results.Length];
            
            Int32 index = 0;
            foreach (var item in sem_1_results)
            {
                // Double.Parse throws on any entry that is not a number, so a single bad value
                // aborts the whole result.
                SEMask_1_results[index] = Double.Parse(item, CultureInfo.InvariantCulture);
                ++index;
            }
            
            index = 0;
            foreach (var item in sem_7_results)
            {
                SEMask_7_results[index] = Double.Parse(item, CultureInfo.InvariantCulture);
                ++index;
            }

            // Every offset gets its own object, each slicing its entries out of the same two
            // parsed arrays.
            for (index = 0; index < MaxOffsetsCount; ++index)
            {
                Offset[index] = new SemOffsetResult(SEMask_1_results, index, SEMask_7_results);
            }


            // Entries 1 and 4 of center block 0 supply the center-channel absolute power and peak
            // frequency.
            CenterFreqAbsolutePower = SEMask_1_results[1];
            CenterFreqPeakFrequency = SEMask_1_results[4];


            // A trace with the wrong count does not throw here; it only comes back with ValidTrace
            // false.
            SpectrumTrace = new SemTraceResult(SEMask_2_result);


            // Validity rests on the trace alone, because sets 1 and 7 would already have thrown if
            // their counts or values were bad.
            IsResultsValid = SpectrumTrace.ValidTrace;
        }
    }

}
