/*
 * Measures adjacent channel power on the signal analyzer of a connection, by one of two paths that
 * Run picks. The sweep path selects the analyzer's ACP measurement and loads the carrier and
 * offset setup, either from the settings or by reading back the setup the analyzer holds. It then
 * sets averaging and range, starts one measurement, and parses the fetched results with the span,
 * bandwidths, sweep time and reference level it queries. The fast power path defines symmetric
 * channels around the carrier, reads one binary result block and adds the output loss to the
 * absolute powers. Both paths fill a new result that replaces Result only when the run finishes.
 */
using System;
using System.Globalization;
using System.Linq;
using SignalStudio.PATest.Measurement.ACP;

namespace SignalStudio.Measurements.ACP
{
    /// <summary>
    /// The ACP measurement of the signal analyzer (X-series ACP measurement, or its fast power measurement where
    /// the settings ask for it and the analyzer has it).
    /// </summary>
    public class SAAcpMeasurement : ACPMeasurement
    {
        public override void Run(Connection connection = null)
        {
            // Both checks throw before anything is sent, so the analyzer and Result are left
            // untouched.
            if (AcpSettings == null)
                throw new InvalidOperationException("The ACP measurement has no settings.");
            if (connection == null || connection.SA == null)
                throw new InvalidOperationException("Signal Analyzer is not connected");

            SignalAnalyzer sa = connection.SA;
            var settings = AcpSettings;
            var result = new AcpMeasurmentResult();

            bool fastPower = false;
            // Fast power is considered only in the Current state; the other state always takes the
            // sweep path, where the setup held on the analyzer is read back.
            if (settings.FastPowerState && settings.SignalAnalyzerState == InstrumentStateRegister.Current)
            {
                // The fast path must cover the outermost offsets on both sides plus one channel
                // bandwidth: FreqOffset 5 MHz, 2 adjacent channels and IntegBW 3.84 MHz give 5*2*2
                // + 3.84 = 23.84 MHz, which the analyzer's fast power bandwidth must reach.
                double span = settings.FreqOffset * settings.AdjacentChannelCount * 2 + settings.IntegBW;
                fastPower = sa.SupportFastPower && sa.FastPowerBandwidth >= span;
                // When fast power was asked for but cannot be used, the run still goes on by
                // sweep, and the warning is written only when a log is set.
                if (!fastPower && Log != null)
                    Log.Warning("Fast Power can't be used on this Signal Analyzer; ACP is measured by sweep.");
            }

            if (fastPower)
                MeasureByFastPower(sa, settings, result);
            else
                MeasureBySweep(sa, settings, result);

            // Assigned only after a path returns, so if either one throws, the previous result
            // stays in place.
            Result = result;
        }

        private void MeasureBySweep(SignalAnalyzer sa, AcpMeasurmentSetting settings, AcpMeasurmentResult result)
        {
            var acp = settings.AcpSettings;
            var analyzer = settings.SignalAnalyzer;

            sa.Send("INST:SEL SA");
            // The ACP measurement is configured only when the analyzer does not already report it
            // as the current one.
            if (sa.Query("CONF?") != "ACP")
                sa.Send("CONF:ACP");

            if (analyzer != null)
            {
                // Here the output loss is set as the reference level offset, while the fast power
                // path adds it to its results instead.
                sa.RefLevelOffset = analyzer.LossOut;
                // A frequency of 0 or less leaves the analyzer's center frequency as it is.
                if (analyzer.Frequency > 0)
                    sa.SendNumber("FREQ:CENT", analyzer.Frequency);
                sa.TriggerSource = analyzer.TriggerSource;
            }

            if (settings.SignalAnalyzerState == InstrumentStateRegister.Current)
            {
                // Only the first carrier of the setup is used, matching the carrier count of 1
                // sent below.
                var carrier = acp.CarrierSetup.Carriers[0];
                sa.Send("ACP:BAND:AUTO 1");
                sa.Send("ACP:CARR:COUN 1");
                // The carrier width is the larger of spacing and measure bandwidth: spacing 5 MHz
                // with bandwidth 3.84 MHz sends 5 MHz, and a spacing of 0 sends 3.84 MHz.
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:WIDTh", Math.Max(carrier.CarrierSpacing, carrier.MeasureBandwidth));
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:BANDwidth", carrier.MeasureBandwidth);
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:STATe " + acp.GetOffsetStates());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST[:FREQuency] " + acp.GetOffsetFreq());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:BANDwidth " + acp.GetOffsetBWs());
            }
            else
            {
                // This writes into the caller's settings object: its offset setup,
                // MeasureNoiseBandwidth and AdjacentChannelCount are replaced by what the analyzer
                // holds.
                ReadSetup(sa, settings);
            }

            // A count of 0 or 1 sends no count and switches averaging off.
            if (settings.AvgCount > 1)
            {
                sa.SendNumber("ACP:AVER:COUN", settings.AvgCount);
                sa.Send("ACP:AVER ON");
            }
            else
            {
                sa.Send("ACP:AVER OFF");
            }

            sa.Send(":INIT:CONT OFF");
            sa.Send(":FORM:DATA ASC,8");

            // Without analyzer settings no range step is taken. With auto range, the measurement
            // command is handed to the range search, and its result, taken as whether the input
            // stayed overranged, is only logged.
            if (analyzer != null)
            {
                bool overRange = false;
                if (settings.DoAutoRange)
                    overRange = sa.AutoRange(analyzer.RefPower, ":INITiate:ACP");
                else
                    sa.AdjustRange(analyzer.RefPower);
                if (overRange && Log != null)
                    Log.Warning("[ACP OVERRANGE] Reference power {0} dBm", analyzer.RefPower);
            }

            sa.Send(":INITiate:ACP");

            // The replies go to ParseResult as raw text, together with the values read back below,
            // so the span, bandwidths and sweep time recorded are the ones the analyzer used.
            string acp1 = sa.Query("FETCh:ACP1?");
            string acp2 = sa.Query("FETCh:ACP2?");
            string acp3 = sa.Query("FETCh:ACP3?");
            string acp4 = sa.Query("FETCh:ACP4?");
            string acp7 = sa.Query("FETCh:ACP7?");

            double span = sa.QueryNumber("[:SENSe]:ACPower:FREQuency:SPAN?");
            double rbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth[:RESolution]?");
            double vbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth:VIDeo?");
            double sweepTime = sa.QueryNumber("[:SENSe]:ACPower:SWEep:TIME?");
            double refPower = sa.QueryNumber("DISPlay:ACPower:VIEW:WINDow:TRACe:Y:RLEV?");
            double centerFrequency = sa.QueryNumber("FREQ:CENT?");

            result.ParseResult(acp1, acp2, acp3, acp4, acp7, centerFrequency, span, refPower, rbw, vbw, sweepTime);
        }

        /// <summary>
        /// Reads the ACP setup that the analyzer holds into the offset setup of the settings.
        /// </summary>
        private static void ReadSetup(SignalAnalyzer sa, AcpMeasurmentSetting settings)
        {
            // Every array has the fixed offset count of the setup, whatever the analyzer returns:
            // missing entries become off, 0 Hz and both sides, and extra ones are dropped.
            int count = SignalStudio.PATest.Measurement.ACP.AcpMeasurmentSetting.MaxOffsetCount;
            string[] states = sa.Query("ACP:OFFS1:LIST:STAT?").Split(',');
            double[] freqs = Numbers(sa.Query("ACP:OFFS1:LIST?"));
            double[] bws = Numbers(sa.Query("ACP:OFFS1:LIST:BAND?"));
            string[] sides = sa.Query("ACP:OFFS1:LIST:SIDE?").Split(',');

            var offsetState = new bool[count];
            var offsetFreq = new double[count];
            var offsetBW = new double[count];
            var offsetSide = new OffsetSide[count];
            // on ends as one past the index of the last enabled offset, not the number enabled:
            // states 1,1,0,1,0 give 4.
            int on = 0;
            for (int i = 0; i < count; i++)
            {
                offsetState[i] = i < states.Length && states[i].Trim() == "1";
                offsetFreq[i] = i < freqs.Length ? freqs[i] : 0;
                offsetBW[i] = i < bws.Length ? bws[i] : 0;
                string side = i < sides.Length ? sides[i].Trim().ToUpperInvariant() : "BOTH";
                // Sides are matched by prefix, so any reply starting with POS or NEG counts, and
                // anything else is taken as both.
                offsetSide[i] = side.StartsWith("POS") ? OffsetSide.Pos : side.StartsWith("NEG") ? OffsetSide.Neg : OffsetSide.Both;
                if (offsetState[i])
                    on = i + 1;
            }

            // Any type reply other than the three matched keeps center to center.
            OffsetFreqDefine define = OffsetFreqDefine.CenterToCenter;
            switch (sa.Query("ACP:OFFS1:TYPE?").Trim().ToUpperInvariant())
            {
                case "CTOE": define = OffsetFreqDefine.CenterToEdge; break;
                case "ETOC": define = OffsetFreqDefine.EdgeToCenter; break;
                case "ETOE": define = OffsetFreqDefine.EdgeToEdge; break;
            }

            double carrierBW = sa.QueryNumber("ACP:CARR1:LIST:BAND?");
            double carrierSpacing = sa.QueryNumber("ACP:CARR1:LIST:WIDT?");
            settings.AcpSettings.Configure(1, carrierBW, carrierSpacing, offsetState, offsetFreq, offsetBW, define, offsetSide);
            settings.MeasureNoiseBandwidth = carrierBW;
            settings.AdjacentChannelCount = on;
        }

        private void MeasureByFastPower(SignalAnalyzer sa, AcpMeasurmentSetting settings, AcpMeasurmentResult result)
        {
            var analyzer = settings.SignalAnalyzer;
            // Fast power only adjusts the range once; the overrange search of the sweep path is
            // not used here.
            if (settings.DoAutoRange && analyzer != null)
                sa.AdjustRange(analyzer.RefPower);

            // Without analyzer settings the center frequency is read from the analyzer, the
            // trigger runs free with delay 0, and the acquisition time is 1 ms when no waveform
            // settings are given.
            double centerFrequency = analyzer != null ? analyzer.Frequency : sa.Frequency;
            double acquisitionTime = settings.WaveformSettings != null ? settings.WaveformSettings.MeasureTime : 1e-3;
            string trigger = analyzer == null || analyzer.TriggerSource == SATriggerSource.Immediate ? "Free"
                : analyzer.TriggerSource == SATriggerSource.External2 ? "Ext2" : "Ext1";

            int n = settings.AdjacentChannelCount;
            // Channel indices run from -n to n: with n = 2 they are -2,-1,0,1,2, so offsets are
            // those times FreqOffset, index 0 takes MeasureNoiseBandwidth and every other index
            // IntegBW. All four lists have 2n+1 entries in the same order.
            var channels = Enumerable.Range(-n, 2 * n + 1).ToArray();
            string bandwidths = string.Join(", ", channels.Select(i => Format(i == 0 ? settings.MeasureNoiseBandwidth : settings.IntegBW)));
            string offsets = string.Join(", ", channels.Select(i => Format(i * settings.FreqOffset)));
            string filters = string.Join(", ", channels.Select(i => "IBW"));
            string functions = string.Join(", ", channels.Select(i => "BandPower"));

            sa.Send("*CLS");
            sa.Send("CALC:FPOW:POW1:RES");
            sa.Send(string.Format(CultureInfo.InvariantCulture, "CALC:FPOW:POW1:DEF \"AcquisitionTime={0},CenterFrequency={1},DetectorType=RmsAverage,IFType=B40M,IncludePowerSpectrum=False\"", acquisitionTime, centerFrequency));
            sa.Send(string.Format(CultureInfo.InvariantCulture, "CALC:FPOW:POW1:DEF \"TriggerDelay={0},TriggerSource={1}\"", analyzer != null ? analyzer.TriggerDelay : 0, trigger));
            sa.Send(string.Format("CALC:FPOW:POW1:DEF \"Bandwidth=[{0}],FilterType=[{1}],Function=[{2}],OffsetFrequency=[{3}]\"", bandwidths, filters, functions, offsets));
            sa.Send(":INIT:IMM");
            byte[] data = sa.QueryBlock("CALC:FPOW:POW1:READ?", 0);
            result.ParseFcpResult(data, false, centerFrequency);
            if (analyzer != null)
            {
                // The fast power results are at the analyzer input: refer them to the PA output.
                result.TotalCarrierPower += analyzer.LossOut;
                result.ChannelResult[0].ChannelAbsolutePower += analyzer.LossOut;
                // Offsets are corrected only up to n and only as far as the result has entries, so
                // a shorter Offset array is not overrun.
                for (int i = 0; i < n && i < result.Offset.Length; i++)
                {
                    result.Offset[i].LowerOffsetAbsolutePower += analyzer.LossOut;
                    result.Offset[i].UpperOffsetAbsolutePower += analyzer.LossOut;
                }
            }
        }

        private static string Format(double value)
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the PC's locale,
            // which the lists sent to the analyzer rely on.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string text)
        {
            // Empty entries are dropped, so an empty reply gives an empty array; an entry that is
            // not a number makes double.Parse throw.
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
