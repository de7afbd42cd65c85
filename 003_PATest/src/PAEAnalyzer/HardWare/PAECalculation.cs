/*
 * Computes power-added efficiency traces for a power amplifier from captured IQ measurements. Each
 * public Calculate method converts raw IQ to complex data, resamples the RF-output capture to the
 * supply capture's sample rate, and turns channels into envelopes. It then builds a supply-power
 * trace from shunt-resistor voltages. A shared Synchronization instance time-aligns that supply
 * trace with the RF-output envelope through RawSyncAlg, which trims both to one length with no
 * prime factor above 839. The aligned traces give per-sample PAE, log-scale output power and
 * scalar statistics, returned as a dictionary of named double arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SignalStudio.Hardware;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Engine;
using System.Windows;
using SignalStudio;

namespace PAEAnalyzer.HardWare
{
    /// <summary>
    /// Holds settings that callers assign (shunt resistance, input amplitude, sample rate, filter)
    /// and one Synchronization object that every calculation reuses, so calls on one instance
    /// should not overlap.
    /// </summary>
    public class PAECalculation
    {
        public Log log { get; set; }

        #region Signal Studio Objects

        /// <summary>
        /// Only FilterNoise2 uses this, so it must be assigned before Debug is called.
        /// </summary>
        public ComplexFilter Filter { get; set; }

        #endregion

        #region External Attributes

        /// <summary>
        /// Shunt Resistor property
        /// </summary>
        public double ShuntResistor { get; set; }
        /// <summary>
        /// PAIn
        /// </summary>
        public double PAInAmplitude { get; set; }

        #endregion

        /// <summary>
        /// updated registrated sample rate
        /// </summary>
        public double UpdatedSampleRate { get; set; }

        /// <summary>
        /// Calculate PA with Single-Ended Connection
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        public Dictionary<string, double[]> Calculate_SingleEndedConnection(List<Measurement> measurements)
        {
            // Each entry maps a display name to an array. Scalar statistics are wrapped in
            // one-element arrays so every value has the double[] type. Dictionary.Add throws on a
            // repeated key, so the keys must stay distinct.
            var results = new Dictionary<string, double[]>();
            // Raw IQ must become complexIQData before AllignSampleRate reads it.
            preCalculatePAE(measurements);
            // measurements[0] (two channels) sets the target rate, and only channel 0 of
            // measurements[1] is resampled to it.
            AllignSampleRate(measurements);
            measurements[0].Channels[0].complexDataToEnvelopTrace();
            measurements[0].Channels[1].complexDataToEnvelopTrace();
            measurements[1].Channels[0].complexDataToEnvelopTrace();
            // The length comes from channel 0 alone, so channel 1's envelope must be at least as
            // long or the loop throws IndexOutOfRangeException.
            var len = measurements[0].Channels[0].envelopeTrace.Length;
            measurements[0].CombinedTrace = new double[len];
            // Supply power per sample is V2 times the shunt voltage V1−V2, divided by
            // ShuntResistor. Example: V1 = 5.1, V2 = 5.0, R = 0.1 gives 5.0 × 0.1 / 0.1 = 5.0.
            for (var i = 0; i < len; i++)
                measurements[0].CombinedTrace[i] =
                    measurements[0].Channels[1].envelopeTrace[i] *
                    (measurements[0].Channels[0].envelopeTrace[i] - measurements[0].Channels[1].envelopeTrace[i]) /
                    ShuntResistor;
            // The output trace is the same array object as the envelope, not a copy.
            measurements[1].CombinedTrace = measurements[1].Channels[0].envelopeTrace;

            // syncronize the input and output traces
            int syncReflength = Math.Min(measurements[0].CombinedTrace.Length, measurements[1].CombinedTrace.Length);
            // The process length is the shorter trace length and the offset is 0, so Run copies
            // the reference straight through with no wrap-around. This overload also leaves
            // reference scaling off.
            this.synchronization.Initialize(syncReflength, 0);
            // The supply trace is the reference and the RF output is the signal. Both come back
            // trimmed to the same length, with one of them shifted by the detected delay.
            this.synchronization.run(measurements[0].CombinedTrace, measurements[1].CombinedTrace,
                out measurements[0].SyncedCombinedTrace, out measurements[1].SyncedCombinedTrace);

            double[] UnSyncedPAin = new double[measurements[1].Channels[0].envelopeTrace.Length];
            // PAin is derived from the unsynchronized output envelope, normalized and scaled by
            // PAInAmplitude.
            var PAin = GetPAIn(measurements[1].CombinedTrace);

            // This is the number of samples RawSyncAlg dropped, so the loop below reads the final
            // SyncedCombinedTrace.Length samples of PAin. Example: 1000 samples in and 990 synced
            // gives difference 10, so UnSyncedPAin[0] = PAin[10].
            int difference = measurements[1].CombinedTrace.Length - measurements[1].SyncedCombinedTrace.Length;
            UnSyncedPAin = new double[measurements[1].SyncedCombinedTrace.Length];
            // The bound uses measurements[0]'s synced length, which equals measurements[1]'s
            // because RawSyncAlg allocates both outputs with the same data_length.
            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                UnSyncedPAin[i] = PAin[i + difference];
            }
            // Dumps both aligned traces to text files. Errors there are swallowed and do not stop
            // the calculation.
            PrintDebugTrace("PS", measurements[0].SyncedCombinedTrace);
            PrintDebugTrace("PAOut", measurements[1].SyncedCombinedTrace);

            var PAE = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPSPower = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPout = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPsDBm = new double[measurements[0].SyncedCombinedTrace.Length];
            var tTimeLine = new double[measurements[0].SyncedCombinedTrace.Length];

            // V1 and V2 are taken from the start of the unshifted envelopes, cut to the synced
            // length. Both envelopes must be at least that long.
            var SyncedV1 = SyncedTrace(measurements[0].Channels[0].envelopeTrace, measurements[0].SyncedCombinedTrace.Length);
            var SyncedV2 = SyncedTrace(measurements[0].Channels[1].envelopeTrace, measurements[0].SyncedCombinedTrace.Length);

            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                // PAE = (Pout − Pin) / Psupply, where each RF power is a squared envelope divided
                // by 100. Example: output 10, PAin 1 and supply 5 give (100 − 1) / 100 / 5 =
                // 0.198. A zero supply sample gives Infinity or NaN, not an exception.
                PAE[i] = (measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] - UnSyncedPAin[i] * UnSyncedPAin[i]) / 100/*rfpower*/ / measurements[0].SyncedCombinedTrace[i];
                // Log-scale output power is 10·log10(P) + 30. Example: envelope 10 gives P = 1 and
                // a result of 30. A zero envelope gives negative infinity.
                tPsDBm[i] = 10 * Math.Log10(measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100/*rfpower*/) + 30;
                // Sample index times the sample period, scaled by 1e6. With UpdatedSampleRate =
                // 50e6, i = 100 gives 2.
                tTimeLine[i] = i * (1.0 / UpdatedSampleRate) * 1e6;
                tPout[i] = measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100;
                tPSPower[i] = measurements[0].SyncedCombinedTrace[i];
                // Overwrites the copies from SyncedTrace with the same unshifted samples.
                SyncedV2[i] = measurements[0].Channels[1].envelopeTrace[i];

                // The series stored as V1 holds V1−V2, the shunt voltage, not V1 itself.
                SyncedV1[i] = measurements[0].Channels[0].envelopeTrace[i] - measurements[0].Channels[1].envelopeTrace[i];
            }

            // Max and Min throw InvalidOperationException on an empty series, so synchronization
            // must leave at least one sample.
            var MaxV1V2Delta = new double[1];
            var MinV1V2Delta = new double[1];
            MaxV1V2Delta[0] = SyncedV1.Max();
            MinV1V2Delta[0] = SyncedV1.Min();

            results.Add("PAE", PAE);
            results.Add("timeline", tTimeLine);
            results.Add("RFPowerLog_dBm", tPsDBm);
            results.Add("V1-V2", SyncedV1);
            results.Add("V2RmsValue", rmsValue(SyncedV2));
            results.Add("MaxV1V2Delta", MaxV1V2Delta);
            results.Add("MinV1V2Delta", MinV1V2Delta);
            results.Add("Averagedv1V2Delta", AverageValue(SyncedV1));
            // The average is taken over per-sample ratios, so a single Infinity or NaN sample
            // caused by a zero supply value carries into the mean.
            results.Add("AveragedPAE", AverageValue(PAE));

            results.Add("V2", SyncedV2);
            results.Add("RfPower", tPout);
            results.Add("PsPower", tPSPower);
            return results;
        }
        /// <summary>
        /// Calcluate PAE with differential Mesurement
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        public Dictionary<string, double[]> CalculateDifferentialConnection(List<Measurement> measurements)
        {
            var results = new Dictionary<string, double[]>();
            preCalculatePAE(measurements);
            AllignSampleRate(measurements);
            measurements[0].Channels[0].complexDataToEnvelopTrace();
            measurements[0].Channels[1].complexDataToEnvelopTrace();
            measurements[1].Channels[0].complexDataToEnvelopTrace();
            // Unlike the single-ended path, the length is the shorter of the two channel
            // envelopes, so channels of different lengths do not overflow here.
            var len = Math.Min(measurements[0].Channels[0].envelopeTrace.Length, measurements[0].Channels[1].envelopeTrace.Length);
            measurements[0].CombinedTrace = new double[len];
            // Same supply-power formula as the single-ended method, (V1−V2)·V2/R, written in a
            // different order.
            for (var i = 0; i < len; i++)
                measurements[0].CombinedTrace[i] =
                    (measurements[0].Channels[0].envelopeTrace[i] - measurements[0].Channels[1].envelopeTrace[i]) *
                     measurements[0].Channels[1].envelopeTrace[i] /
                    ShuntResistor;
            measurements[1].CombinedTrace = measurements[1].Channels[0].envelopeTrace;

            // syncronize the input and output traces
            int syncReflength = Math.Min(measurements[0].CombinedTrace.Length, measurements[1].CombinedTrace.Length);
            this.synchronization.Initialize(syncReflength, 0);
            this.synchronization.run(measurements[0].CombinedTrace, measurements[1].CombinedTrace,
                out measurements[0].SyncedCombinedTrace, out measurements[1].SyncedCombinedTrace);

            double[] UnSyncedPAin = new double[measurements[1].Channels[0].envelopeTrace.Length];
            var PAin = GetPAIn(measurements[1].CombinedTrace);

            // Same tail selection as in Calculate_SingleEndedConnection.
            int difference = measurements[1].CombinedTrace.Length - measurements[1].SyncedCombinedTrace.Length;
            UnSyncedPAin = new double[measurements[1].SyncedCombinedTrace.Length];
            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                UnSyncedPAin[i] = PAin[i + difference];
            }
            PrintDebugTrace("PS", measurements[0].SyncedCombinedTrace);
            PrintDebugTrace("RAout", measurements[1].SyncedCombinedTrace);

            var PAE = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPsDBm = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPout = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPsPower = new double[measurements[0].SyncedCombinedTrace.Length];
            var tTimeLine = new double[measurements[0].SyncedCombinedTrace.Length];
            var SyncedV1 = SyncedTrace(measurements[0].Channels[0].envelopeTrace, measurements[0].SyncedCombinedTrace.Length);
            var SyncedV2 = SyncedTrace(measurements[0].Channels[1].envelopeTrace, measurements[0].SyncedCombinedTrace.Length);

            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                PAE[i] = (measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] - UnSyncedPAin[i] * UnSyncedPAin[i]) / 100/*rfpower*/ / measurements[0].SyncedCombinedTrace[i];
                tPsDBm[i] = 10 * Math.Log10(measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100/*rfpower*/) + 30;
                tPout[i] = measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100;
                SyncedV1[i] = measurements[0].Channels[0].envelopeTrace[i]-measurements[0].Channels[1].envelopeTrace[i];
                SyncedV2[i] = measurements[0].Channels[1].envelopeTrace[i];
                // Supply power is recomputed here from the unshifted V1−V2 and V2 samples instead
                // of being copied from the synchronized supply trace. It can therefore be offset
                // from the trace used for PAE by the sync delay.
                tPsPower[i] = SyncedV1[i] * SyncedV2[i] / ShuntResistor;
                // Same timeline as the single-ended method, with the multiplication by 1e6 done
                // before dividing by the rate.
                tTimeLine[i] = (double)(i * 1e6) * (1.0 / UpdatedSampleRate);
            }

            var MaxV1V2Delta = new double[1];
            var MinV1V2Delta = new double[1];
            MaxV1V2Delta[0] = SyncedV1.Max();
            MinV1V2Delta[0] = SyncedV1.Min();
            // The keys and their order match Calculate_SingleEndedConnection.
            results.Add("PAE", PAE);
            results.Add("timeline", tTimeLine);
            results.Add("RFPowerLog_dBm", tPsDBm);
            results.Add("V1-V2", SyncedV1);
            results.Add("V2RmsValue", rmsValue(SyncedV2));
            results.Add("MaxV1V2Delta", MaxV1V2Delta);
            results.Add("MinV1V2Delta", MinV1V2Delta);
            results.Add("Averagedv1V2Delta", AverageValue(SyncedV1));
            results.Add("AveragedPAE", AverageValue(PAE));

            results.Add("V2", SyncedV2);
            results.Add("RfPower", tPout);
            results.Add("PsPower", tPsPower);
            return results;
        }
        /// <summary>
        /// Get PAIn
        /// </summary>
        /// <param name="Input"></param>
        /// <returns></returns>
        private double[] GetPAIn(double[] Input)
        {
            // This allocation is replaced by Normalize's result, and the scale factor is then
            // applied in place to the returned array.
            var y_reduced = new double[Input.Length];
            y_reduced = StaticMethods.Normalize(Input);

            // Divisor is sqrt(10^((|PAInAmplitude| + 10) / 10)). Example: PAInAmplitude −10 gives
            // 10^2 = 100 and Vamplitude 10, so each normalized sample is multiplied by 0.1. The
            // sign of PAInAmplitude is ignored.
            var Vamplitude = Math.Sqrt(Math.Pow(10.0, (Math.Abs(this.PAInAmplitude) + 10.0) / 10.0));
            var aLength = Input.Length;
            for (int i = 0; i < aLength; i++)
                y_reduced[i] = y_reduced[i] * (1.0/Vamplitude);
            return y_reduced;
        }

        /// <summary>
        /// Copies the first length samples into a new array. Throws IndexOutOfRangeException if the
        /// source is shorter.
        /// </summary>
        private double[] SyncedTrace(double[] UnSyncedTrace, int length)
        {
            var SyncedTrace = new double[length];
            for (int i = 0; i < length; i++)
            {
                SyncedTrace[i] = UnSyncedTrace[i];
            }
            return SyncedTrace;
        }


        /// <summary>
        /// Writes one value per line, formatted with the current culture, to a file named fileName
        /// in a fixed temp folder, replacing any earlier content.
        /// </summary>
        private void PrintDebugTrace(string fileName, double[] trace)
        {
            var path = @"c:\temp\" + fileName;
            // IOException (which covers a missing directory) and UnauthorizedAccessException are
            // caught and ignored, so a failed write only skips the dump.
            try
            {

            // Without braces, this if governs only the using below, which creates an empty file
            // when none exists and closes it at once.
            if (!File.Exists(path))
            // Create a file to write to.

            using (File.CreateText(path))
            {
            }

            // Open the stream and write to it.
            using (StreamWriter outputFile = new StreamWriter(path))
            {
                var arrayLength = trace.Length;
                for (int i = 0; i < arrayLength; i++)
                {
                    outputFile.WriteLine(trace[i].ToString());
                }
            }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }


        /// <summary>
        /// Calculate PAE from three single-channel measurements
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        public Dictionary<string, double[]> Calculate2(List<Measurement> measurements, CurrentProblingEnum CurrentProblingType)
        {
            // Expects three single-channel measurements. The envelopes of [0] and [1] multiply to
            // the supply power, and [2] is the RF output.
            var results = new Dictionary<string, double[]>();
            preCalculatePAE(measurements);
            // Resamples measurements[2] to the rate of measurements[0] and leaves [0] and [1]
            // unchanged.
            AllignSampleRate2(measurements);
            measurements[0].Channels[0].complexDataToEnvelopTrace();
            measurements[1].Channels[0].complexDataToEnvelopTrace();
            measurements[2].Channels[0].complexDataToEnvelopTrace();
            
            var len = measurements[0].Channels[0].envelopeTrace.Length;
            measurements[0].CombinedTrace = new double[len];
            // Supply power comes from channel 0 of two separate measurements. measurements[1]'s
            // envelope must be at least as long as measurements[0]'s.
            for (var i = 0; i < len; i++)
                measurements[0].CombinedTrace[i] =
                    (measurements[0].Channels[0].envelopeTrace[i]) *
                     measurements[1].Channels[0].envelopeTrace[i] /
                    ShuntResistor;

            measurements[2].CombinedTrace = measurements[2].Channels[0].envelopeTrace;

            // syncronize the input and output traces
            int syncReflength = Math.Min(measurements[0].CombinedTrace.Length, measurements[2].CombinedTrace.Length);
            this.synchronization.Initialize(syncReflength, 0);
            this.synchronization.run(measurements[0].CombinedTrace, measurements[2].CombinedTrace,
                out measurements[0].SyncedCombinedTrace, out measurements[2].SyncedCombinedTrace);


            var PAE = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPsDBm = new double[measurements[0].SyncedCombinedTrace.Length];

            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                // No input-power term is subtracted here, so the ratio is output power over supply
                // power. Example: output 10 and supply 5 give 100 / 100 / 5 = 0.2.
                PAE[i] = measurements[2].SyncedCombinedTrace[i] * measurements[2].SyncedCombinedTrace[i] / 100 / measurements[0].SyncedCombinedTrace[i];

                tPsDBm[i] = 10 * Math.Log10(measurements[2].SyncedCombinedTrace[i] * measurements[2].SyncedCombinedTrace[i] / 100) + 30;
            }

            // For TimeLine Display.
            double[] tTimeLine = new double[PAE.Length];

            for (int i1 = 0; i1 < PAE.Length; i1++)
            {
                // Divides by measurements[0].SampleRate with no 1e6 factor, so the scale differs
                // from the timelines of the first two methods.
                tTimeLine[i1] = (double)(i1 / measurements[0].SampleRate);
            }

            results.Add("PAE", PAE);
            results.Add("timeline", tTimeLine);
            results.Add("RFPowerLog_dBm", tPsDBm);
            // The RMS values use the full unsynchronized envelopes, not the trimmed traces.
            results.Add("V1RmsValue", rmsValue(measurements[0].Channels[0].envelopeTrace));
            results.Add("V2RmsValue", rmsValue(measurements[1].Channels[0].envelopeTrace));
            return results;
        }
        /// <summary>
        /// Calculate PAE from a two-channel supply measurement and an RF output measurement
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        public Dictionary<string, double[]> Calculate3(List<Measurement> measurements, CurrentProblingEnum CurrentProblingType)
        {
            var results = new Dictionary<string, double[]>();
            preCalculatePAE(measurements);
            // measurements[0] carries two channels whose envelopes multiply to the supply power,
            // and measurements[1] is the RF output.
            AllignSampleRate(measurements);
            measurements[0].Channels[0].complexDataToEnvelopTrace();
            measurements[0].Channels[1].complexDataToEnvelopTrace();


            measurements[1].Channels[0].complexDataToEnvelopTrace();
            var len = measurements[0].Channels[0].envelopeTrace.Length;
            measurements[0].CombinedTrace = new double[len];
            for (var i = 0; i < len; i++)
                measurements[0].CombinedTrace[i] =
                    (measurements[0].Channels[0].envelopeTrace[i]) *
                     measurements[0].Channels[1].envelopeTrace[i] /
                    ShuntResistor;

            measurements[1].CombinedTrace = measurements[1].Channels[0].envelopeTrace;
            // syncronize the input and output traces
            int syncReflength = Math.Min(measurements[0].CombinedTrace.Length, measurements[1].CombinedTrace.Length);
            this.synchronization.Initialize(syncReflength, 0);
            this.synchronization.run(measurements[0].CombinedTrace, measurements[1].CombinedTrace,
                out measurements[0].SyncedCombinedTrace, out measurements[1].SyncedCombinedTrace);

            var PAE = new double[measurements[0].SyncedCombinedTrace.Length];
            var tPsDBm = new double[measurements[0].SyncedCombinedTrace.Length];

            for (int i = 0; i < measurements[0].SyncedCombinedTrace.Length; i++)
            {
                // Same ratio as Calculate2: output power over supply power, with no input term.
                PAE[i] = measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100 / measurements[0].SyncedCombinedTrace[i];

                tPsDBm[i] = 10 * Math.Log10(measurements[1].SyncedCombinedTrace[i] * measurements[1].SyncedCombinedTrace[i] / 100) + 30;
            }

            // For TimeLine Display.
            double[] tTimeLine = new double[PAE.Length];

            for (int i1 = 0; i1 < PAE.Length; i1++)
            {
                tTimeLine[i1] = (double)(i1 / measurements[0].SampleRate);
            }

            results.Add("PAE", PAE);
            results.Add("timeline", tTimeLine);
            results.Add("RFPowerLog_dBm", tPsDBm);
            results.Add("V1RmsValue", rmsValue(measurements[0].Channels[0].envelopeTrace));
            // Here V2RmsValue comes from measurements[1], the same capture that provides the
            // output trace.
            results.Add("V2RmsValue", rmsValue(measurements[1].Channels[0].envelopeTrace));
            return results;
        }

        /// <summary>
        /// Runs the three-measurement pipeline with noise filtering on measurements[1] but no
        /// synchronization or PAE. It returns the raw envelopes of measurements[1] under the PAE
        /// key and of measurements[0] under RFPowerLog_dBm.
        /// </summary>
        public Dictionary<string, double[]> Debug(List<Measurement> measurements, CurrentProblingEnum CurrentProblingType)
        {
            var results = new Dictionary<string, double[]>();
             preCalculatePAE(measurements);
             // Filtering replaces measurements[1]'s complexIQData before AllignSampleRate2 copies
             // it into ResampledComplexData.
             FilterNoise2(measurements);
             AllignSampleRate2(measurements);
            measurements[0].Channels[0].complexDataToEnvelopTrace();
            measurements[1].Channels[0].complexDataToEnvelopTrace();
            measurements[2].Channels[0].complexDataToEnvelopTrace();

            var len = measurements[0].Channels[0].envelopeTrace.Length;
            // CombinedTrace is stored on the measurement but is not placed in the returned
            // dictionary.
            measurements[0].CombinedTrace = new double[len];
            for (var i = 0; i < len; i++)
                measurements[0].CombinedTrace[i] =
                    (measurements[0].Channels[0].envelopeTrace[i]) *
                    measurements[1].Channels[0].envelopeTrace[i] /
                    ShuntResistor;

            measurements[2].CombinedTrace = measurements[2].Channels[0].envelopeTrace;

            double[] tTimeLine = new double[measurements[1].Channels[0].envelopeTrace.Length];

            for (int i1 = 0; i1 < measurements[1].Channels[0].envelopeTrace.Length; i1++)
            {
                tTimeLine[i1] = (double)(i1 / measurements[0].SampleRate);
            }
            results.Add("PAE", measurements[1].Channels[0].envelopeTrace);
            results.Add("timeline", tTimeLine);
            results.Add("RFPowerLog_dBm", measurements[0].Channels[0].envelopeTrace);
            results.Add("V1RmsValue", rmsValue(measurements[0].Channels[0].envelopeTrace));
            results.Add("V2RmsValue", rmsValue(measurements[1].Channels[0].envelopeTrace));
            return results;
        }
        /// <summary>
        /// RMS is sqrt(Σ|x|² / n), returned as a one-element array. Example: [3, 4] gives
        /// sqrt(12.5) ≈ 3.536. An empty array gives 0/0 = NaN.
        /// </summary>
        private double[] rmsValue(double[] data)
        {
            var length = data.Length;
            double mseValues = 0.0;
            var rmsResult = new double[1];
            for (int i = 0; i < length; i++)
                mseValues += Math.Abs(data[i]) * Math.Abs(data[i]);

            rmsResult[0] = Math.Sqrt(mseValues / length);
            return rmsResult;
        }

        /// <summary>
        /// Arithmetic mean in a one-element array. Empty input gives NaN, and any NaN or infinite
        /// element carries into the result.
        /// </summary>
        private double[] AverageValue(double[] data)
        {
            var length = data.Length;
            double acc = 0.0;
            var Result = new double[1];
            for (int i = 0; i < length; i++)
                acc += data[i];

            Result[0] = acc / length;
            return Result;
        }
        /// <summary>
        /// PAE with Differential Mesurement
        /// </summary>
        /// <param name="measurements"></param>
        private void CalculatePAEWithDifferentialConnection(List<Measurement> measurements)
        {
        }

        /// <summary>
        /// PAE with DirectCurrentProbing Mesurement
        /// </summary>
        /// <param name="measurements"></param>
        private void CalculatePAEWithDirectCurrentProbing(List<Measurement> measurements)
        {
        }

        /// <summary>
        /// PAE with direct V1/V2 connection
        /// </summary>
        /// <param name="measurements"></param>
        private void CalculatePAEWithDirectV1V2Connection(List<Measurement> measurements)
        {
        }

        /// <summary>
        /// convert raw data to complex data for all channels
        /// </summary>
        /// <param name="measurements"></param>
        private void preCalculatePAE(List<Measurement> measurements)
        {
            // Converts every channel of every measurement, including channels the later steps do
            // not read.
            foreach (var measurement in measurements)
            {
                foreach (var channel in measurement.Channels)
                {
                    channel.rawIQDataToComplexData();
                }
            }
        }

        private void FilterNoise2(List<Measurement> measurements)
        {
            // The output buffer's length comes from measurements[0]'s first channel. The filtered
            // buffer then replaces measurements[1]'s complexIQData.
            var outIQ = new Complex[measurements[0].Channels[0].complexIQData.Length];
            Filter.Do(measurements[1].Channels[0].complexIQData, outIQ);
            measurements[1].Channels[0].complexIQData = outIQ;
        }
        /// <summary>
        /// alligne sample rate
        /// </summary>
        /// <param name="measurements"></param>
        private void AllignSampleRate(List<Measurement> measurements)
        {
            // Passing true makes the normalized bandwidth −1, so BandWidth is not read. The supply
            // channels are the rate reference and pass through unchanged.
            var resampler = CreateResampler(true, measurements);
            measurements[0].Channels[0].ResampledComplexData = measurements[0].Channels[0].complexIQData;
            measurements[0].Channels[1].ResampledComplexData = measurements[0].Channels[1].complexIQData;
            resampler.Input = new SmallWaveform64((IList<Complex>)measurements[1].Channels[0].complexIQData);
            resampler.Run();
            // The resampled IQ is read back from resampler.Output as an IQ array.
            measurements[1].Channels[0].ResampledComplexData = ((SmallWaveform)resampler.Output).IQArray();
        }

        /// <summary>
        /// alligne sample rate
        /// </summary>
        /// <param name="measurements"></param>
        private void AllignSampleRate2(List<Measurement> measurements)
        {
            // Same steps as AllignSampleRate for three single-channel captures, resampling only
            // measurements[2].
            var resampler = CreateResampler2(true, measurements);
            measurements[0].Channels[0].ResampledComplexData = measurements[0].Channels[0].complexIQData;
            measurements[1].Channels[0].ResampledComplexData = measurements[1].Channels[0].complexIQData;
            resampler.Input = new SmallWaveform64((IList<Complex>)measurements[2].Channels[0].complexIQData);
            resampler.Run();
            measurements[2].Channels[0].ResampledComplexData = ((SmallWaveform)resampler.Output).IQArray();
        }
        private PAEResampler CreateResampler(bool IsPassFilter, List<Measurement> measurements)
        {
            // With IsPassFilter true, −1 is passed as the bandwidth. Otherwise it is
            // measurements[1]'s bandwidth over its sample rate, e.g. 20e6 / 100e6 = 0.2.
            var normalizedBandwidthBeforeOversampling = IsPassFilter ? -1 : measurements[1].BandWidth / measurements[1].SampleRate;
            // The ratio is the target rate over the source rate, e.g. 100e6 / 50e6 = 2 for a
            // capture at half the reference rate.
            var resampler = new PAEResampler(measurements[0].SampleRate / measurements[1].SampleRate, normalizedBandwidthBeforeOversampling);
            return resampler;
        }
        private PAEResampler CreateResampler2(bool IsPassFilter, List<Measurement> measurements)
        {
            var normalizedBandwidthBeforeOversampling = IsPassFilter ? -1 : measurements[1].BandWidth / measurements[1].SampleRate;
            // Same ratio form against measurements[2], although the bandwidth branch still reads
            // measurements[1].
            var resampler = new PAEResampler(measurements[0].SampleRate / measurements[2].SampleRate, normalizedBandwidthBeforeOversampling);
            return resampler;
        }
        /// <summary>
        /// Constructed with power backoff off and threshold 0; these two values only reach
        /// FineSyncAlg. This one instance is reinitialized on every calculation.
        /// </summary>
        private Synchronization synchronization = new Synchronization(false, 0);
    }


    /// <summary>
    /// Adds a Run that resamples through DspMethods.Resample, using the ratio and bandwidth stored
    /// by the base Resampler.
    /// </summary>
    public class PAEResampler : Resampler
    {
        public PAEResampler(double ratio, double normalizedBandwidthBeforeOversampling)
            : base(ratio, normalizedBandwidthBeforeOversampling)
        {
        }

        public void Run()
        {
            // A ratio of exactly 1 hands back the input waveform object itself, with no copy and
            // no change to its sample rate.
            if (this.ratio == 1)
            {
                this.Output = this.Input;
                return;
            }

            var input = ((SmallWaveform)this.Input).IQArray();

            // GetOutputLength sets the output length for this ratio, and Resample fills that
            // buffer from the input.
            var output = new Complex[GetOutputLength(this.ratio, input.Length)];
            DspMethods.Resample(input, output, this.normalizedBandwidthBeforeOversampling);

            var samples = new byte[output.Length];
            // The new waveform pairs the IQ samples with a byte array of matching length. Its
            // sample rate becomes the input's times ratio, e.g. 50e6 × 2 = 100e6.
            this.Output = new SmallWaveform64(output, samples);
            ((Waveform)this.Output).SampleRate = ((Waveform)this.Input).SampleRate * this.ratio;
        }

    }



    /// <summary>
    /// Aligns a reference with a signal. Initialize sets the process length and offset. Run then
    /// copies that window of the reference, optionally rescales it, delegates the alignment to
    /// RawSyncAlg, and records the delay and amplitude gain.
    /// </summary>
    public class Synchronization
    {
        // raw sync
        private RawSyncAlg m_RawSync;

        // fine sync
        private FineSyncAlg m_FineSync;

        // processing parameter
        private int m_ProcessLength;
        private int m_SigOffset;

        /// <summary>
        /// Absolute sample shift found by the last raw sync; its sign is not kept.
        /// </summary>
        public int iDelay { get; private set; }

        // sync results
        private Complex[] m_AfterRawSyncRefV;
        public Complex[] AfterRawSyncRefV
        {
            get { return m_AfterRawSyncRefV; }
            set { m_AfterRawSyncRefV = value; }
        }
        private Complex[] m_AfterRawSyncSigV;
        public Complex[] AfterRawSyncSigV
        {
            get { return m_AfterRawSyncSigV; }
            set { m_AfterRawSyncSigV = value; }
        }

        private double m_AmplitudeGain;
        /// <summary>
        /// Square root of the signal-to-reference power ratio after raw sync, e.g. powers 4 and 1
        /// give 2.
        /// </summary>
        public double AmplitudeGain
        {
            get { return m_AmplitudeGain; }
            set { m_AmplitudeGain = value; }
        }

        private double m_InputRefPowerInDbm;

        /// <summary>
        /// Only the three-argument Initialize sets this to true, and it turns on
        /// AdjustReferencePower.
        /// </summary>
        private bool m_beScale;
        private bool m_bPowerBackoff;
        private double m_Threshold;

        // reference data used for processing
        private Complex[] m_InputRefV;

        // constructor/destructor
        public Synchronization(bool bPowerBackoff, double threshold)
        {
            m_bPowerBackoff = bPowerBackoff;
            m_Threshold = threshold;

            m_RawSync = new RawSyncAlg();
            m_FineSync = new FineSyncAlg();
        }

        // to initialize all members before run
        public void Initialize(int processLength, int sigOffset, double inRefPowerInDbm)
        {
            // This overload also stores the target reference power and turns scaling on.
            m_ProcessLength = processLength;
            m_SigOffset = sigOffset;
            m_InputRefPowerInDbm = inRefPowerInDbm;
            m_beScale = true;

            // re-allocate memory
            if (m_InputRefV == null || m_InputRefV.Length != m_ProcessLength)
            {
                // The buffer is reused across runs and reallocated only when the process length
                // changes, so Run always writes into an array of exactly that length.
                m_InputRefV = new Complex[m_ProcessLength];
            }
        }
        /// <summary>
        /// Turns scaling off and leaves any previously stored target power untouched.
        /// </summary>
        public void Initialize(int processLength, int sigOffset)
        {
            m_ProcessLength = processLength;
            m_SigOffset = sigOffset;
            m_beScale = false;

            // re-allocate memory
            if (m_InputRefV == null || m_InputRefV.Length != m_ProcessLength)
            {
                m_InputRefV = new Complex[m_ProcessLength];
            }
        }

        //double overload.
        public void run(double[] inRefV, double[] inSigV, out double[] outRefV, out double[] outSigV)
        {
            // Both inputs are cut to the shorter length and become complex samples with a zero
            // imaginary part.
            long length = Math.Min(inRefV.Length, inSigV.Length);
            Complex[] inReltfV = new Complex[length];//complex ref
            Complex[] inSigltfV = new Complex[length];//complex sig = complex input

            for (long i = 0; i < length; i++)
            {
                inReltfV[i].Real = inRefV[i];
                inReltfV[i].Imaginary = 0;
                inSigltfV[i].Real = inSigV[i];
                inSigltfV[i].Imaginary = 0;
            }

            Complex[] outrefV = new Complex[length];
            Complex[] outsigV = new Complex[length];

            // Run replaces the preallocated outrefV and outsigV with the arrays produced by raw
            // sync.
            Run(inReltfV, inSigltfV, out outrefV, out outsigV);

            double[] toutRefV = new double[outrefV.Length];
            double[] toutSigV = new double[outsigV.Length];

            for (long i = 0; i < outrefV.Length; i++)
            {
                // The results are magnitudes, so negative real inputs come back positive; e.g. −3
                // + 0i gives 3.
                toutRefV[i] = Math.Sqrt(outrefV[i].Real * outrefV[i].Real + outrefV[i].Imaginary * outrefV[i].Imaginary);
                toutSigV[i] = Math.Sqrt(outsigV[i].Real * outsigV[i].Real + outsigV[i].Imaginary * outsigV[i].Imaginary);

            }

            outRefV = toutRefV;
            outSigV = toutSigV;
        }
        // work functions
        public void Run(Complex[] inRefV, Complex[] inSigV, out Complex[] outRefV, out Complex[] outSigV)
        {
            // Null inputs, or a missing call to Initialize, throw ArgumentNullException.
            if (inRefV == null || inSigV == null || m_InputRefV == null)
            {
                throw new ArgumentNullException();
            }

            // The signal must hold at least m_ProcessLength samples.
            if ((m_InputRefV.Length < m_ProcessLength || inSigV.Length < m_ProcessLength))
            {
                throw new ArgumentOutOfRangeException();
            }

            // get the processing data
            if (inRefV.Length < m_ProcessLength + m_SigOffset)
            {
                //reset the offset
                int oldlen = inRefV.Length;
                // When the reference is shorter than offset plus length, indices wrap modulo its
                // length. Example: length 8, offset 3 and process length 8 read indices 3–7 and
                // then 0–2.
                for (int i = 0; i < m_ProcessLength; i++)
                {
                    m_InputRefV[i].Real = inRefV[(m_SigOffset + i) % oldlen].Real;
                    m_InputRefV[i].Imaginary = inRefV[(m_SigOffset + i) % oldlen].Imaginary;
                }
            }
            else
            {
                // Otherwise this is a straight copy of m_ProcessLength samples starting at
                // m_SigOffset.
                Array.Copy(inRefV, m_SigOffset, m_InputRefV, 0, m_ProcessLength);
            }

            // find the power of the reference data
            if (m_beScale)
            {
                AdjustReferencePower(ref m_InputRefV);
            }

            // raw sync
            m_RawSync.Run(m_InputRefV, inSigV, out m_AfterRawSyncRefV, out m_AfterRawSyncSigV);
            iDelay = m_RawSync.delay;

            // adjust the amplitude
            var powerA = ArrayExtensions.Power(m_AfterRawSyncRefV);
            var powerB = ArrayExtensions.Power(m_AfterRawSyncSigV);
            // If powerA is 0, the division gives Infinity or NaN rather than an exception.
            AmplitudeGain = Math.Sqrt(powerB / powerA);

            // The outputs are the same arrays held by AfterRawSyncRefV and AfterRawSyncSigV, so a
            // change made through either is visible in both.
            outRefV = m_AfterRawSyncRefV;
            outSigV = m_AfterRawSyncSigV;
        }

        /// <summary>
        /// Requires non-null arrays of equal length and throws ArgumentNullException otherwise. It
        /// returns FineSyncAlg's synchronized reference and adjusted signal.
        /// </summary>
        private void FineSync(Complex[] refV, Complex[] sigV, out Complex[] outrefV, out Complex[] outsigV)
        {
            if (sigV == null || refV == null || sigV.Length != refV.Length)
            {
                throw new ArgumentNullException();
            }

            int iLength = sigV.Length;
            // Fine sync is reinitialized with the current length, backoff flag and threshold on
            // every call.
            m_FineSync.Initialize(iLength, m_bPowerBackoff, m_Threshold);
            m_FineSync.Run(sigV, refV);

            // put results
            outrefV = m_FineSync.SychronizedRefSignal;
            outsigV = m_FineSync.AjustedSignalV;
        }

        // adjust the reference power to specified power value
        private int AdjustReferencePower(ref Complex[] inputV)
        {
            double avgpow, peakpow;
            StaticMethods.CalculatePAPR(inputV, out avgpow, out peakpow);
            // Gain is 10^((target − peak) / 20) and scales each sample in place. Example: target 0
            // and peak −6 give a gain of about 1.995. The method returns the array length.
            double gain = Math.Pow(10, (m_InputRefPowerInDbm - peakpow) / 20);

            int length = inputV.Length;
            for (int i = 0; i < length; i++)
            {
                inputV[i].Real = inputV[i].Real * gain;
                inputV[i].Imaginary = inputV[i].Imaginary * gain;
            }

            return (length);
        }
    }

    /// <summary>
    /// Finds the offset between two complex traces, drops the leading samples of the later one, and
    /// trims both to a length whose largest prime factor is at most 839.
    /// </summary>
    public class RawSyncAlg
    {
        // raw sync
        public int delay { get; private set; }

        // constructor/destructor
        public RawSyncAlg()
        {
        }

        // work functions

        public void Run(Complex[] PAinV, Complex[] PAoutV, out Complex[] SyncPAinV, out Complex[] SyncPAoutV)
        {
            // Null or empty inputs throw ArgumentNullException.
            if (PAinV == null || PAinV.Length < 1)
            {
                throw new ArgumentNullException();
            }
            if (PAoutV == null || PAoutV.Length < 1)
            {
                throw new ArgumentNullException();
            }

            // get the sync offset index
            int iLength = Math.Min(PAinV.Length, PAoutV.Length);
            // The output is passed first and the input second. Only the sign and magnitude of the
            // returned offset are used below.
            int sync_offset = WaveformSync.RawSync(PAoutV, PAinV, 0, false);

            // do the sync and truncation
            delay = Math.Abs(sync_offset);
            // data_length must be at least 2. DecomposePrime returns an empty array for 1 or less,
            // and the loop below indexes its last element.
            int data_length = iLength - delay;

            int[] lengthFactors = DecomposePrime(data_length);
            // Factors come back in ascending order, so the last one is the largest. While it
            // exceeds 839, it is lowered by one and the length is rebuilt from the factors.
            // Example: 1706 = 2·853 becomes 2·852 = 1704 = 2³·3·71, which passes.
            while (lengthFactors[lengthFactors.Length - 1] > 839)
            {
                lengthFactors[lengthFactors.Length - 1] = lengthFactors[lengthFactors.Length - 1] - 1;
                data_length = 1;
                for (int i = 0; i < lengthFactors.Length; i++)
                {
                    data_length = data_length * lengthFactors[i];
                }
                lengthFactors = DecomposePrime(data_length);
            }

            SyncPAinV = new Complex[data_length];
            SyncPAoutV = new Complex[data_length];

            // A positive offset keeps the input from its start and reads the output from delay
            // onward; otherwise the output starts at 0 and the input is shifted. Example: 1000
            // samples and offset +10 give data_length 990 (2·3²·5·11), input 0–989 and output
            // 10–999.
            if (sync_offset > 0)
            {
                for (int i = 0; i < data_length; i++)
                {
                    SyncPAinV[i].Real = PAinV[i].Real;
                    SyncPAinV[i].Imaginary = PAinV[i].Imaginary;
                }

                for (int i = 0; i < data_length; i++)
                {
                    SyncPAoutV[i].Real = PAoutV[delay + i].Real;
                    SyncPAoutV[i].Imaginary = PAoutV[delay + i].Imaginary;
                }
            }
            else
            {
                for (int i = 0; i < data_length; i++)
                {
                    SyncPAoutV[i].Real = PAoutV[i].Real;
                    SyncPAoutV[i].Imaginary = PAoutV[i].Imaginary;
                }

                for (int i = 0; i < data_length; i++)
                {
                    SyncPAinV[i].Real = PAinV[delay + i].Real;
                    SyncPAinV[i].Imaginary = PAinV[delay + i].Imaginary;
                }
            }

        }

        #region Prime Numbers

        /// <summary>
        /// Trial division from 2 upward, e.g. 12 gives [2, 2, 3]. Input 2 gives [2] because the
        /// loop is skipped and the remainder is added. Input 1 or less gives an empty array.
        /// </summary>
        private int[] DecomposePrime(int n)
        {
            List<int> result = new List<int>();

            //从质数2开始
            int theNumber = 2;
            while (n > theNumber)
            {
                while (n % theNumber == 0)
                {
                    n /= theNumber;
                    result.Add(theNumber);
                }
                theNumber++;
            }

            //最后剩下n就等于1,或者是一个质数
            if (n > 1)
                result.Add(n);

            // and return our prime factors
            return result.ToArray();
        }

        #endregion
    }

}
