/*
 * Measures adjacent channel power (ACP) for a PA test and fills an AcpMeasurmentResult with
 * channel and offset powers plus the spectrum trace. Run calls MeasurementAcp, which first tries
 * the current capture model's Acp engine. If no early return happens, it branches on the capture
 * model's name. For "RFSignalAnalyzer" it drives the analyzer over SCPI, with a one-shot
 * fast-power definition (MeasureByFcpOnce) or a swept ACP measurement (MeasureBySweep). For two
 * driver-based model names it uses ISignalAnalyzer.CalculateACP. MeasureFastACP is a separate path
 * that configures the analyzer once when bFirst is set and then only re-triggers and fetches. All
 * paths read the application's capture, measurement, waveform and PA models at call time, and they
 * leave analyzer settings such as timeout and reference level offset changed.
 */
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SignalStudio.PATest.Measurement.ACP
{
    /// <summary>
    /// ACP measurement engine built on EngineBase; it holds no measurement state of its own besides
    /// the application reference.
    /// </summary>
    public class AcpMeasurement : EngineBase
    {
        /// <summary>
        /// Application reference from which every method re-reads the current capture, measurement,
        /// waveform and PA models, so model changes take effect on the next call.
        /// </summary>
        PATestApplication m_Application;

        /// <summary>
        /// Passes the application to the base engine and keeps its own typed reference for model
        /// access.
        /// </summary>
        public AcpMeasurement(PATestApplication app)
            : base(app)
        {
            m_Application = app;
        }

        /// <summary>
        /// Swept ACP on a signal analyzer, split into setup and repeat. With bFirst true it puts
        /// the analyzer into single-sweep ACP mode from the current models and auto-ranges. Every
        /// call then triggers one acquisition and parses the fetched strings into result. Later
        /// calls with bFirst false rely on the analyzer still holding the earlier setup. Returns
        /// false only when first-call setup finds no ACP settings or capture model.
        /// </summary>
        public bool MeasureFastACP(bool bFirst, bool updateGUI, SignalAnalyzer sa, ref AcpMeasurmentResult result)
        {

            if (bFirst)
            {
                CaptureModel captureModel = m_Application.CaptureManager.CurrentModel;
                MeasurementModel measurementModel = m_Application.MeasurementModel;
                WaveformModel waveformModel = m_Application.WaveformModel;
                AcpMeasurmentSetting acpModel = measurementModel?.AcpSettings;
                // Returns before any command is sent, so a failed first call leaves the analyzer
                // untouched.
                if (acpModel == null || captureModel == null)
                {
                    return false;
                }

                sa.Send("INST:SEL SA");
                sa.Send("CONF:ACP");
                sa.Send("ACP:BAND:AUTO 1");
                sa.Send("TRIG:ACP:SOUR " + captureModel.TriggerSource);
                // The PA model's output loss is applied as the analyzer's reference level offset
                // and remains set after this method returns.
                sa.RefLevelOffset = m_Application.PAModel.LossOut;
                sa.SendNumber("FREQ:CENT", captureModel.Frequency);
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:WIDTh", measurementModel.CarrierSpacing);
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:BANDwidth", measurementModel.MeasureNoiseBandwidth);

                // The offset state, frequency and bandwidth lists come from the same settings
                // object and are sent as three separate lists, so their entries correspond by
                // position.
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:STATe " + acpModel.GetOffsetStates());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST[:FREQuency] " + acpModel.GetOffsetFreq());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:BANDwidth " + acpModel.GetOffsetBWs());

                // Single-sweep mode makes each :INITiate:ACP below produce exactly one
                // acquisition.
                sa.Send(":INIT:CONT OFF");
                // if the waveform add the burst shape mask, it must use EGATE to switch the on/off signal
                bool bOverRange = false;
                // With a burst shape mask the sweep is gated on the trigger source: averaging off,
                // gate delay equal to the trigger delay, and gate length equal to the waveform's
                // T2 interval.
                if (waveformModel != null && waveformModel.BurstShapeMask == true)
                {
                    sa.Send("[:SENSe]:ACPower:AVERage[:STATe] OFF");
                    sa.Send(":TRIGger:ACP:SOURce " + captureModel.TriggerSource);
                    sa.SendNumber(":TRIGger[:SEQuence]:" + captureModel.TriggerSource + ":DELay", captureModel.TriggerDelay);
                    sa.Send("SWE:EGAT ON");
                    sa.Send("SWEep:EGATe:SOURce " + captureModel.TriggerSource);
                    sa.SendNumber("SWE:EGAT:DELay", captureModel.TriggerDelay);
                    sa.SendNumber("SWE:EGAT:LENG ", waveformModel.T2WaveformInterval);

                    // The timeout is raised to 20000 ms for the gated measurement and the
                    // auto-range that follows, and it is not restored afterwards.
                    sa.TimeoutInMS = 20000;
                    sa.SendNumber("SWE:EGAT:VIEW:STAR ", 0);

                    // The gated case passes an empty command to AutoRange, while the ungated case
                    // passes ":INITiate:ACP". A true return means over-range.
                    bOverRange = sa.AutoRange(captureModel.RefPower, String.Empty);
                }
                else
                {
                    sa.Send("SWE:EGAT OFF");

                    bOverRange = sa.AutoRange(captureModel.RefPower, ":INITiate:ACP");
                }
                // Over-range only logs the peak power and the analyzer's attenuation and
                // preamplifier state. The measurement still runs and returns true.
                if (bOverRange)
                {
                    Log.Warning("[ACP OVERRANGE] PeakPower  {0}", captureModel.RefPower);
                    Log.Warning("[ACP OVERRANGE-Analyser Status] ElectronicAttenuationEnabled {0}", sa.ElectronicAttenuationEnabled);
                    Log.Warning("[ACP OVERRANGE-Analyser Status] ElectronicAttenuation        {0}", sa.ElectronicAttenuation);
                    Log.Warning("[ACP OVERRANGE-Analyser Status] MechanicalAttenuation        {0}", sa.MechanicalAttenuation);
                    Log.Warning("[ACP OVERRANGE-Analyser Status] PreamplifierEnabled          {0}", sa.PreamplifierEnabled);
                    Log.Warning("[ACP OVERRANGE-Analyser Status] Preamplifier                 {0}", sa.Preamplifier);
                }


            }

            // Runs on every call, including after first-call setup.
            sa.Send(":INITiate:ACP");

            // ACP1, ACP2, ACP3 and ACP7 are always fetched. ACP4 (spectrum) is fetched only for
            // GUI updates, otherwise ParseResult gets an empty string for it.
            string upperOffset1Str = sa.Query("FETCh:ACP1?");
            string upperOffset2Str = sa.Query("FETCh:ACP2?");
            string lowerOffset1Str = sa.Query("FETCh:ACP3?");
            string powerSpectrumStr = updateGUI ? sa.Query("FETCh:ACP4?") : string.Empty;
            string channelPowerStr = sa.Query("FETCh:ACP7?");


            // Span, reference level, center frequency and bandwidths are read back from the
            // analyzer, so the result reports what the analyzer actually used, including
            // auto-coupled bandwidths.
            double span = sa.QueryNumber("[:SENSe]:ACPower:FREQuency:SPAN?");
            double refPower = sa.QueryNumber("DISPlay:ACPower:VIEW:WINDow:TRACe:Y:RLEV?");
            double centerFrequency = sa.QueryNumber("FREQ:CENT?");
            double rbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth[:RESolution]?");
            double vbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth:VIDeo?");
            double sweepTime = sa.QueryNumber("[:SENSe]:ACPower:SWEep:TIME?");

            result.ParseResult(upperOffset1Str, upperOffset2Str, lowerOffset1Str, powerSpectrumStr, channelPowerStr, centerFrequency, span, refPower, rbw, vbw, sweepTime);


            return true;
        }

        /// <summary>
        /// Default entry point. It always auto-ranges and writes into the application's non-DPD
        /// result object by reference, so that result is updated in place or replaced.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            MeasurementAcp(connection, ref m_Application.MeasurementManager.NoneDpdMeasureResult.AcpResult, true);
        }

        /// <summary>
        /// Main ACP path. Returns false without measuring when there are no ACP settings. An Acp
        /// engine on the capture model is tried first and returns early unless it is the VXT2Acp
        /// type. Otherwise the capture model name picks the instrument path. The final value is
        /// true only when result is non-null and marked valid.
        /// </summary>
        public bool MeasurementAcp(Connection connection, ref AcpMeasurmentResult result, bool doAutoRange)
        {

            CaptureModel captureModel = m_Application.CaptureManager.CurrentModel;
            MeasurementModel measurementModel = m_Application.MeasurementModel;
            WaveformModel waveformModel = m_Application.WaveformModel;
            AcpMeasurmentSetting acpModel = measurementModel?.AcpSettings;
            if (acpModel == null)
            {
                return false;
            }

            #region Multi cores measurement
            #region vector signal generator measurement
            // Same current capture model as captureModel above, read again under a second name.
            CaptureModel captModel = m_Application.CaptureManager.CurrentModel;

            // GetEngine yields null when the capture model offers no Acp engine; execution then
            // falls through to the name-based branches.
            Acp cpu = captModel.GetEngine<Acp>();
            if (cpu != null)
            {
                // The reference channel sits at offset 0 with the noise bandwidth. Adjacent
                // channel i sits at (i+1)·FreqOffset with IntegBW, so FreqOffset 5e6 with 2
                // channels gives offsets 5e6 and 10e6.
                cpu.ReferenceBW = measurementModel.MeasureNoiseBandwidth;
                cpu.ReferenceOffset = 0;
                cpu.AdjacentChannels.Clear();
                for (int i = 0; i < measurementModel.AdjacentChannelCount; i++)
                {
                    cpu.AdjacentChannels.Add(new AdjacentChannel()
                    {
                        BW = measurementModel.IntegBW,
                        Offset = (i + 1) * measurementModel.FreqOffset,
                    });
                }

                cpu.Run(connection);

                // The engine type named VXT2Acp returns SCPI-style result strings in
                // ExtendedResults. Every other engine returns a numeric interleaved trace and
                // per-channel ratios.
                if (cpu.GetType().Name != "VXT2Acp")
                {
                    // Span is the sample rate divided by 1.28, so a 128e6 sample rate gives a
                    // 100e6 span.
                    double span = m_Application.CaptureManager.CurrentModel.SampleRate / 1.28;
                    // Get spectrum trace
                    double[] spectrumTrace = cpu.Result.Trace;
                    // The engine trace is interleaved frequency/value pairs, so the point count is
                    // half its length and an odd trailing element is dropped. Each frequency is
                    // shifted so the span starts at 0: with center 1e9 and span 100e6, a point at
                    // 0.99e9 maps to 40e6.
                    SpectrumPoint[] trace = new SpectrumPoint[spectrumTrace.Length / 2];
                    for (int i = 0; i < trace.Length; i++)
                    {
                        trace[i].Index = spectrumTrace[2 * i] - captureModel.Frequency + span / 2;
                        trace[i].Value = spectrumTrace[2 * i + 1];
                    }
                    result.SpectrumTrace.TraceData = trace;
                    result.SpectrumTrace.ValidTrace = true;
                    result.IsResultsValid = true;
                    result.IsNew = true;
                    result.Span = m_Application.CaptureManager.CurrentModel.SampleRate / 1.28;
                    // Get Power Measurement Results
                    result.TotalCarrierPower = cpu.Result.ReferencePower + m_Application.PAModel.LossOut;
                    result.CenterFreq = captureModel.Frequency;
                    // result.Offset and both ratio arrays must have at least AdjacentChannelCount
                    // entries.
                    for (int i = 0; i < measurementModel.AdjacentChannelCount; i++)
                    {
                        //absolute
                        result.Offset[i].LowerOffsetAbsolutePower = cpu.Result.LowerRatio[i] + cpu.Result.ReferencePower;
                        result.Offset[i].UpperOffsetAbsolutePower = cpu.Result.UpperRatio[i] + cpu.Result.ReferencePower;
                        //relative
                        result.Offset[i].LowerOffsetRelativePower = cpu.Result.LowerRatio[i];
                        result.Offset[i].UpperOffsetRelativePower = cpu.Result.UpperRatio[i];
                    }
                    // The early return skips the instrument-name branches entirely.
                    return true;
                }

                else
                {
                    // The extended result strings are parsed only when the engine reports a valid
                    // result, but validity is copied either way. This branch does not return, so
                    // the name checks below still run with result already filled.
                    ExtendedResults ers = cpu.Result.ExtendedResults;
                    if (cpu.IsResultValid)
                    {
                        result.ParseResult(ers.ACP_1_result, ers.ACP_2_result, ers.ACP_3_result, ers.ACP_4_result, ers.ACP_7_result, ers.ACP_CF_result, ers.ACP_Span_result, ers.ACP_Ref_result, ers.RBW, ers.VBW, ers.ST);

                    }
                    result.IsResultsValid = cpu.IsResultValid;
                };

            }

            #endregion

            #region signal analyzer measurement

            // This branch uses connection.SA directly, so connection must be non-null here even
            // though Run allows a null default.
            if (m_Application.CaptureManager.CurrentModel.Name == "RFSignalAnalyzer")
            {
                SignalAnalyzer sa = connection.SA;
                // Fast power needs both the user option and analyzer support. Otherwise fastBW
                // stays at double.MinValue and the sweep branch is taken.
                bool fastPower = measurementModel.FastPower && sa.SupportFastPower;
                double fastBW = double.MinValue;
                if (fastPower)
                {
                    fastBW = sa.FastPowerBandwidth;
                }
                // Bandwidth needed spans every offset on both sides plus one integration
                // bandwidth: FreqOffset 5e6, 2 channels and IntegBW 3.84e6 give 23.84e6.
                double bandwidthNeedTest = measurementModel.FreqOffset * measurementModel.AdjacentChannelCount * 2 + measurementModel.IntegBW;
                
                // Both warnings are informational. The choice of method is made only by the
                // condition further down.
                if (measurementModel.FastPower && fastPower == false)
                {
                    Log.Warning("Fast Power is not aviliable on Signal Analyzer.");
                }

                if (measurementModel.FastPower == true)
                {
                    if (fastPower == true && fastBW < bandwidthNeedTest)
                    {
                        Log.Warning("Fast Power is can't be used. Span is wider than 40MHz");
                    }
                        
                }

                    
                // Fast power is used only when its bandwidth covers the needed bandwidth;
                // otherwise a swept measurement runs. Either way result is replaced by a new
                // object, so the caller's ref variable points to it afterwards.
                if (fastPower == true && fastBW >= bandwidthNeedTest)
                {
                    result = MeasureByFcpOnce(sa, measurementModel, m_Application.CaptureManager.CurrentModel, waveformModel, doAutoRange);
                }
                else
                {
                    result = MeasureBySweep(sa, measurementModel, captureModel, waveformModel, doAutoRange);

                }
            }


            #endregion

            #region MXG/PSG

            else if (m_Application.CaptureManager.CurrentModel.Name == "M9391" || m_Application.CaptureManager.CurrentModel.Name == "M9393")
            {
                // Channel map from offset frequency to bandwidth, added from the most negative
                // offset through 0 to the most positive. Duplicate keys throw, for example
                // FreqOffset 0 with at least one adjacent channel.
                Dictionary<double, double> dctChannelsWidth = new Dictionary<double, double>();

                //Assign instr
                ISignalAnalyzer ise = captureModel.Driver as ISignalAnalyzer;
                // The capture driver is cast with as and used without a null check, so a driver
                // lacking ISignalAnalyzer fails here.
                ise.Frequency = captureModel.Frequency;
                ise.TriggerSource = captureModel.TriggerSource;
                ise.TriggerDelay = captureModel.TriggerDelay;

                for (int i = measurementModel.AdjacentChannelCount; i > 0; i--)
                    dctChannelsWidth.Add(-measurementModel.FreqOffset * i, measurementModel.IntegBW);

                dctChannelsWidth.Add(0, measurementModel.MeasureNoiseBandwidth);

                for (int i = 1; i <= measurementModel.AdjacentChannelCount; i++)
                    dctChannelsWidth.Add(measurementModel.FreqOffset * i, measurementModel.IntegBW);

                double fSpan = 0, fRBW = 0, fSweepTime = 0, fRefLevel = 0;
                Dictionary<double, double> dctTotalPow = new Dictionary<double, double>();
                // Spectrum buffer sized to the capture length and passed by ref, so the driver may
                // fill or replace it.
                double[] arrFFTSpectrum = new double[captureModel.CaptureLength];

                ise.CalculateACP(dctChannelsWidth, ref fSpan, ref fRBW, ref fSweepTime, ref fRefLevel, ref dctTotalPow, ref arrFFTSpectrum);

                int count = 0;
                // count ends as the enumeration position of the carrier entry (key 0). With 2
                // channels per side in ascending order that is 2. If no key 0 exists, count equals
                // the entry count and ChannelResult[0] keeps its previous power.
                foreach (KeyValuePair<double, double> pair in dctTotalPow)
                {
                    if (pair.Key == 0)
                    {
                        result.ChannelResult[0].channelAbsolutePower = pair.Value;
                        break;
                    }
                    count += 1;
                }
                result.TotalCarrierPower = result.ChannelResult[0].channelAbsolutePower + m_Application.PAModel.LossOut;

                // The array keeps dictionary enumeration order, and no sorting happens here. The
                // index arithmetic below needs the driver's dictionary to enumerate offsets in
                // ascending order around the carrier.
                KeyValuePair<double, double>[] sortedChannelArray = dctTotalPow.ToArray();
                //Update Results
                for (int i = 0; i < (sortedChannelArray.Length - 1) / 2; i++)
                {
                    result.Offset[i].LowerOffsetAbsolutePower = sortedChannelArray[count - (i + 1)].Value;
                    result.Offset[i].LowerOffsetRelativePower = sortedChannelArray[count - (i + 1)].Value - result.ChannelResult[0].channelAbsolutePower;
                    result.Offset[i].UpperOffsetAbsolutePower = sortedChannelArray[count + (i + 1)].Value;
                    result.Offset[i].UpperOffsetRelativePower = sortedChannelArray[count + (i + 1)].Value - result.ChannelResult[0].channelAbsolutePower;
                }

                // Span, reference level, RBW and sweep time come from the driver's ref outputs.
                // The center frequency is read back from the driver.
                result.Span = fSpan;
                result.Ref = fRefLevel;
                result.CenterFreq = ise.Frequency;
                result.RBW = fRBW;
                result.SweepTime = fSweepTime;

                //Modify Spectrum
                double[] fTimeSpectrum = new double[arrFFTSpectrum.Length];
                double fStartTime = 0;
                double fDataPointCount = arrFFTSpectrum.Length;
                double fDataWidth = fSpan / fDataPointCount;
                for (int i = 0; i < fDataPointCount; i++)
                {
                    fTimeSpectrum[i] = fStartTime + fDataWidth * i;
                }

                //Parse result
                result.SpectrumTrace.ParseResult(arrFFTSpectrum, fTimeSpectrum);

                // This path always marks the result valid and new, regardless of driver output.
                result.IsResultsValid = true;
                result.IsNew = true;
            }
            #endregion

            #region VXT

            else if (m_Application.CaptureManager.CurrentModel.Name == "VXT2")
            {

            }
            #endregion

            #endregion
            // A null result can only come from a caller passing null by ref without any branch
            // replacing it.
            return result != null && result.IsResultsValid;
        }

        /// <summary>
        /// One fast-power ACP measurement. It resets the analyzer's POW1 definition, sends
        /// acquisition, front-end, trigger and channel-list definitions, triggers once and reads
        /// the binary block result. The returned result is always new, and over-range is flagged
        /// from the error queue or the parsed result.
        /// </summary>
        private AcpMeasurmentResult MeasureByFcpOnce(SignalAnalyzer sa, MeasurementModel acpModel, CaptureModel captureModel, WaveformModel waveformModel, bool doAutoRange)
        {
            //Begin measurement
            AcpMeasurmentResult result1 = new AcpMeasurmentResult();
            // Range is adjusted to the capture model's reference power only when requested.
            if (doAutoRange)
            {
                sa.AdjustRange(captureModel.RefPower);
            }
            
            // Acquisition time is waveform length over sample rate, e.g. 1,000,000 samples at
            // 100e6 gives 0.01 s. It uses the application's waveform model, not the waveformModel
            // parameter.
            double waveformInterval = m_Application.WaveformModel.WaveformLength  / m_Application.WaveformModel.SampleRate;
           
            double centerFrequency = captureModel.Frequency;
            bool DCCoupled = false;
            string DetectorType = "RmsAverage";
            bool DoNoiseCorrection = false;
            bool DoSpurSuppression = false;
            string IFType = "B40M";
            bool IncludePowerSpectrum = acpModel.SpectrumState;


            //Default
            string AutoResolutionBWMode = "BestSpeed";
            double defaultBW = 0.22 * 1e6;

            // Front-end settings are copied from the analyzer's current state so the definition
            // matches it. The bypass flag is the inverse of "electronic attenuation enabled", and
            // the preamplifier mode is "Off" when the preamplifier is disabled.
            bool ElecAttBypass = !sa.ElectronicAttenuationEnabled;
            int ElecAttenuation = sa.ElectronicAttenuation;
            int IFGain = 0;
            int MechAttenuation = sa.MechanicalAttenuation;
            string PreAmpMode = sa.PreamplifierEnabled ? Preamplifier2String(sa.Preamplifier) : "Off";

            double TriggerDelay = m_Application.CaptureManager.CurrentModel.TriggerDelay;
            // With the fast-power flag set, an immediate trigger is sent as "Free" instead of
            // "IMM".
            string TriggerSource = TriggerSource2String(m_Application.CaptureManager.CurrentModel.TriggerSource, true);
            double MeasureNoiseBandwidth = acpModel.MeasureNoiseBandwidth;
            double IntegBW = acpModel.IntegBW;
            string FltType = "IBW";
            string FUNCmode = "BandPower";

            double IfFreq = acpModel.FreqOffset;
            // Each definition is a quoted comma-separated list of Name=value pairs, and boolean
            // values format as True or False.
            string syn12 = string.Format("\"AcquisitionTime={0},CenterFrequency={1},DCCoupled={2},DetectorType={3},DoNoiseCorrection={4},DoSpurSuppression={5},IFType={6},IncludePowerSpectrum={7}\"",
            waveformInterval, centerFrequency, DCCoupled,
            DetectorType, DoNoiseCorrection, DoSpurSuppression,
            IFType, IncludePowerSpectrum);


            string syn13 = string.Format("\"ElecAttBypass={0},ElecAttenuation={1},IFGain={2},MechAttenuation={3},PreAmpMode={4}\"",
                ElecAttBypass, ElecAttenuation, IFGain,
                MechAttenuation, PreAmpMode);

            string syn14 = string.Format("\"ResolutionBW={0},ResolutionBWMode={1}\"",
                defaultBW, AutoResolutionBWMode);

            string syn15 = string.Format("\"TriggerDelay={0},TriggerSource={1}\"",
                TriggerDelay, TriggerSource);


            // Clearing status first means the SYST:ERR? query below sees only errors raised by
            // this measurement.
            sa.Send("*CLS");
            // The POW1 definition is reset before the parts are sent, so settings from an earlier
            // definition do not carry over.
            sa.Send("CALC:FPOW:POW1:RES");
            sa.Send("CALC:FPOW:POW1:DEF " + syn12);
            sa.Send("CALC:FPOW:POW1:DEF " + syn13);
            sa.Send("CALC:FPOW:POW1:DEF " + syn15);

            string band = "";
            string defaultIfFreq = "";
            string FltTypestr = "";
            string FUNCmodestr = "";
            // Builds four parallel lists with 2N+1 entries for offsets -N..N. The carrier (i = 0)
            // gets the noise bandwidth and offset 0, and others get IntegBW and i·FreqOffset. No
            // separator follows the last entry. N=1 with 5e6 gives offsets "-5000000, 0, 5000000".
            for (int i = -acpModel.AdjacentChannelCount; i <= acpModel.AdjacentChannelCount; i++)
            {
                if (i != 0)
                {
                    band += IntegBW.ToString();
                    if (i != acpModel.AdjacentChannelCount)
                    {
                        band += ", ";
                    }

                    defaultIfFreq += i * IfFreq;
                    if (i != acpModel.AdjacentChannelCount)
                    {
                        defaultIfFreq += ", ";
                    }
                }
                else
                {
                    band += MeasureNoiseBandwidth.ToString();
                    if (i != acpModel.AdjacentChannelCount)
                    {
                        band += ", ";
                    }

                    defaultIfFreq += "0";
                    if (i != acpModel.AdjacentChannelCount)
                    {
                        defaultIfFreq += ", ";
                    }
                }
                FltTypestr += FltType;
                if (i != acpModel.AdjacentChannelCount)
                {
                    FltTypestr += ", ";
                }
                FUNCmodestr += FUNCmode;
                if (i != acpModel.AdjacentChannelCount)
                {
                    FUNCmodestr += ", ";
                }

            }
            string syn16 = string.Format("\"Bandwidth=[{0}],FilterType=[{1}],Function=[{2}],OffsetFrequency=[{3}]\"",
                band, FltTypestr, FUNCmodestr, defaultIfFreq);

            sa.Send("CALC:FPOW:POW1:DEF " + syn16);

            byte[] result = null;
            bool ADCOverRange = false;

            sa.Send(":INIT:IMM");

            // READ2? includes the power spectrum. The error-queue check for over-range runs only
            // on the READ? path.
            if (IncludePowerSpectrum)
            {
                result = sa.QueryBlock("CALC:FPOW:POW1:READ2?", 0);
            }
            else
            {
                result = sa.QueryBlock("CALC:FPOW:POW1:READ?", 0);
                string error = sa.SendAndQuery("SYST:ERR?");
                // An error entry beginning with -231 is treated as an ADC over-range.
                if (error.StartsWith("-231"))
                {
                    ADCOverRange = true;
                }
            }

            result1.ParseFcpResult(result, IncludePowerSpectrum, centerFrequency);
            if (ADCOverRange)
            {
                result1.AdcOverRange = ADCOverRange;
            }

            // The result's property is tested rather than the local flag, so an over-range
            // recorded by ParseFcpResult is logged as well.
            if (result1.AdcOverRange)
            {
                Log.Warning("[FCP OVERRANGE] PeakPower  {0}", captureModel.RefPower);

            }

            return result1;
        }

        /// <summary>
        /// Swept ACP on the analyzer. With no saved state register selected it configures ACP from
        /// the application's settings. Otherwise it recalls the register, checks it holds a
        /// single-carrier ACP setup, and copies that setup back into the settings. It then forces
        /// ASCII data, runs one sweep, fetches results and turns continuous sweep back on.
        /// </summary>
        private AcpMeasurmentResult MeasureBySweep(SignalAnalyzer sa, MeasurementModel acpModel, CaptureModel saModel, WaveformModel waveformModel, bool doAutoRange)
        {
            var result = new AcpMeasurmentResult();

            if (acpModel.SignalAnalyzerState == InstrumentStateRegister.None)
            {
                AcpMeasurmentSetting acpMeasurmentSetting = acpModel?.AcpSettings;
                // Returns an empty result, not marked valid, when no ACP settings exist.
                if (acpMeasurmentSetting == null || acpMeasurmentSetting == null)
                {
                    return result;
                }
                sa.Send("INST:SEL SA");
                string responseStr = sa.Query("CONF?");
                // CONF:ACP is sent only when the analyzer is not already in the ACP measurement.
                if (responseStr != "ACP")
                {
                    sa.Send("CONF:ACP");
                }

                sa.Send("ACP:BAND:AUTO 1");
                sa.RefLevelOffset = m_Application.PAModel.LossOut;

                sa.SendNumber("FREQ:CENT", saModel.Frequency);
                sa.Send(":ACPower:BANDwidth:SHAPe FLATtop");

                // Only the first carrier's spacing and measure bandwidth from the carrier setup
                // are sent.
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:WIDTh", acpMeasurmentSetting.CarrierSetup.Carriers[0].CarrierSpacing);
                sa.SendNumber("[:SENSe]:ACPower:CARRier:LIST:BANDwidth", acpMeasurmentSetting.CarrierSetup.Carriers[0].MeasureBandwidth);

                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:STATe " + acpMeasurmentSetting.GetOffsetStates());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST[:FREQuency] " + acpMeasurmentSetting.GetOffsetFreq());
                sa.Send("[:SENSe]:ACPower:OFFSet:LIST:BANDwidth " + acpMeasurmentSetting.GetOffsetBWs());

                sa.Send(":INIT:CONT OFF");
                // if the waveform add the burst shape mask, it must use EGATE to switch the on/off signal
                if (waveformModel.BurstShapeMask)
                {
                    // Gate delay is the trigger delay plus T1+T2+T3+T4 plus 5e-9, clamped at 0.
                    // Delay 0 with T1=1e-6, T2=10e-6, T3=1e-6 and T4=8e-6 gives 20.005e-6.
                    double triggerDelay = saModel.TriggerDelay + (waveformModel.T2WaveformInterval + waveformModel.T1LeadInterval + waveformModel.T3LagInterval + waveformModel.T4IdleInterval) + 5e-9;
                    if (triggerDelay < 0)
                    {
                        triggerDelay = 0;
                    }

                    // Gate length is 98% of T2 with a floor of 1e-7: T2=10e-6 gives 9.8e-6, while
                    // T2=5e-8 gives 1e-7.
                    double waveformInterval = waveformModel.T2WaveformInterval * 0.98;
                    if (waveformInterval < 1e-7)
                    {
                        waveformInterval = 1e-7;
                    }

                    sa.Send("[:SENSe]:ACPower:AVERage[:STATe] OFF");
                    sa.Send(":TRIGger:ACP:SOURce " + saModel.TriggerSource);
                    sa.SendNumber(":TRIGger[:SEQuence]:" + saModel.TriggerSource + ":DELay", saModel.TriggerDelay);


                    sa.Send("SWE:EGAT ON");
                    sa.Send("SWEep:EGATe:SOURce " + saModel.TriggerSource);
                    sa.SendNumber("SWE:EGAT:DELay", triggerDelay);
                    sa.SendNumber("SWE:EGAT:LENG ", waveformInterval);
                    sa.TimeoutInMS = 20000;
                    sa.SendNumber("SWE:EGAT:VIEW:STAR ", 0);

                    // *OPC? blocks until earlier commands complete, so range optimization runs on
                    // the finished setup.
                    if (doAutoRange)
                    {
                        sa.Query("*OPC?");
                        sa.Send(":POW:RF:RANG:OPT IMM");
                    }
                }
                else
                {
                    sa.Send("SWE:EGAT OFF");

                    if (doAutoRange)
                    {
                        sa.Query("*OPC?");
                        sa.Send(":POW:RF:RANG:OPT IMM");
                    }
                }
            }
            else
            {
                // Recalls the saved state register whose number is the enum's numeric value. Only
                // the center frequency, trigger and gate are then overridden.
                sa.Send("*RCL " + Convert.ToInt16(acpModel.SignalAnalyzerState).ToString());

                sa.SendNumber("FREQ:CENT", saModel.Frequency);
                if (waveformModel.BurstShapeMask)
                {
                    sa.Send(":TRIGger:ACP:SOURce " + saModel.TriggerSource);
                    sa.SendNumber(":TRIGger[:SEQuence]:" + saModel.TriggerSource + ":DELay", saModel.TriggerDelay);

                    double triggerDelay = saModel.TriggerDelay + (waveformModel.T2WaveformInterval + waveformModel.T1LeadInterval + waveformModel.T3LagInterval + waveformModel.T4IdleInterval) + 5e-9;
                    if (triggerDelay < 0)
                    {
                        triggerDelay = 0;
                    }

                    double waveformInterval = waveformModel.T2WaveformInterval * 0.98;
                    if (waveformInterval < 1e-7)
                    {
                        waveformInterval = 1e-7;
                    }

                    sa.Send("SWE:EGAT ON");
                    sa.Send("SWEep:EGATe:SOURce " + saModel.TriggerSource);
                    sa.SendNumber("SWE:EGAT:DELay", triggerDelay);
                    sa.SendNumber("SWE:EGAT:LENG ", waveformInterval);

                    sa.TimeoutInMS = 20000;
                    sa.SendNumber("SWE:EGAT:VIEW:STAR ", 0);
                }
                else
                {
                    sa.Send(":TRIGger:ACP:SOURce IMM");
                    sa.Send("SWE:EGAT OFF");
                }
                // A 200 ms pause follows the recall before the analyzer's configuration is
                // queried.
                Thread.Sleep(200);

                // A recalled state that is not an ACP measurement aborts with an exception rather
                // than a result.
                if (!sa.Query("CONFigure?").ToUpper().Contains("ACP"))
                {
                    throw new Exception("Recalled ACP setting is not ACP Measurement Mode,\n please press button Meas->ACP on front panel");
                }

                // A non-SA application or more than one carrier returns an empty, non-valid result
                // with a warning. Settings are not synchronized in that case.
                string currentApp = sa.Query("INSTrument:SELect?");
                if (currentApp.ToUpper() != "SA")
                {
                    Log.Warning("Recalled ACP setting is not Signal analyzer mode , here 7614B will not synchronize the disply with Signal Analyzer");
                    return result;
                }
                string carrierCount = sa.Query("ACP:CARR:COUN?");
                if (Convert.ToInt16(carrierCount) > 1)
                {
                    Log.Warning("Recalled ACP setting has more than 1 carriers, here 7614B will not synchronize the disply with Signal Analyzer");
                    return result;
                }
                AcpMeasurmentSetting acpMeasurmentSetting = acpModel?.AcpSettings;

                double carrierIntegrationBandwidth = 5e6;
                double carrierSpacing = 5e6;
                bool[] offsetStatus = new bool[AcpMeasurmentSetting.MaxOffsetCount];
                double[] offsetFrequency = new double[AcpMeasurmentSetting.MaxOffsetCount];
                double[] offsetBandWidth = new double[AcpMeasurmentSetting.MaxOffsetCount];
                OffsetSide[] offsetSide = new OffsetSide[AcpMeasurmentSetting.MaxOffsetCount];
                List<double> OffsetFrequence = new List<double>();
                List<double> OffsetBW = new List<double>();
                OffsetFrequence.Clear();
                OffsetBW.Clear();
                OffsetFreqDefine offsetFreqDefine = OffsetFreqDefine.CenterToCenter;
                int currentConfigWaveForm = 0;
                try
                {
                    carrierIntegrationBandwidth = Convert.ToDouble(sa.Query("ACP:CARR1:LIST:BAND?"));
                    carrierSpacing = Convert.ToDouble(sa.Query("ACP:CARR1:LIST:WIDT?"));

                    // The state, frequency, bandwidth and side lists are indexed together by
                    // position. More states than MaxOffsetCount, or shorter companion lists,
                    // throw, and the catch below wraps that.
                    string[] configWaveForm = sa.Query("ACP:OFFS1:LIST:STATE?").Split(new char[] { ',' });
                    string[] offeFreqTest = sa.Query("ACP:OFFS1:LIST?").Split(new char[] { ',' });
                    string[] offeBWTest = sa.Query("ACP:OFFS1:LIST:BAND?").Split(new char[] { ',' });
                    result.Ref = Convert.ToDouble(sa.Query("DISP:ACP:VIEW:WIND:TRAC:Y:RLEV?"));
                    result.Span = Convert.ToDouble(sa.Query("ACP:FREQ:SPAN?"));
                    string[] offsetSideStr = sa.Query("ACP:OFFS:LIST:SIDE?").Split(new char[] { ',' });

                    // An unrecognized offset type leaves the default center-to-center definition.
                    string offeFreqDefine = sa.Query("ACP:OFFS1:TYPE?");
                    switch (offeFreqDefine.ToUpper())
                    {
                        case "CTOC":
                            offsetFreqDefine = OffsetFreqDefine.CenterToCenter;
                            break;
                        case "CTOE":
                            offsetFreqDefine = OffsetFreqDefine.CenterToEdge;
                            break;
                        case "ETOC":
                            offsetFreqDefine = OffsetFreqDefine.EdgeToCenter;
                            break;
                        case "ETOE":
                            offsetFreqDefine = OffsetFreqDefine.EdgeToEdge;
                            break;
                    }

                    // currentConfigWaveForm ends as one plus the index of the last enabled offset:
                    // states "1,1,0,0,0,0" give 2. The frequency and bandwidth lists are then
                    // trimmed to that many entries.
                    int i = 0;
                    foreach (string status in configWaveForm)
                    {
                        offsetStatus[i] = status == "1" ? true : false;
                        if (offsetStatus[i])
                        {
                            currentConfigWaveForm = i + 1;
                        }
                        offsetFrequency[i] = Convert.ToDouble(offeFreqTest[i]);
                        offsetBandWidth[i] = Convert.ToDouble(offeBWTest[i]);

                        if (offsetSideStr[i].ToUpper() == "BOTH")
                        {
                            offsetSide[i] = OffsetSide.Both;
                        }
                        else if (offsetSideStr[i].ToUpper() == "POS")
                        {
                            offsetSide[i] = OffsetSide.Pos;
                        }
                        else if (offsetSideStr[i].ToUpper() == "NEG")
                        {
                            offsetSide[i] = OffsetSide.Neg;
                        }
                        i++;
                    }
                    OffsetFrequence.AddRange(offsetFrequency);
                    OffsetBW.AddRange(offsetBandWidth);

                    OffsetFrequence.RemoveRange(currentConfigWaveForm, OffsetFrequence.Count - currentConfigWaveForm);
                    OffsetBW.RemoveRange(currentConfigWaveForm, OffsetBW.Count - currentConfigWaveForm);
                }
                catch (Exception ME)
                {
                    // Any query or parse failure is rethrown with the original message appended.
                    throw new Exception("failed to get the user defined ACP setting from SA:" + ME.Message);
                }


                // The full offset arrays are configured as a single carrier. The application's
                // adjacent channel count is overwritten with the recalled count, which affects
                // later measurements.
                acpMeasurmentSetting.Configure(1, carrierIntegrationBandwidth, carrierSpacing, offsetStatus, offsetFrequency, offsetBandWidth, offsetFreqDefine, offsetSide);
                m_Application.MeasurementModel.AdjacentChannelCount = currentConfigWaveForm;
            }


            // ASCII output with 8 digits is forced before fetching when the format differs, and it
            // is not restored.
            string resultFormat = sa.Query(":FORMat:DATA?");
            if (resultFormat != "ASC,8")
            {
                sa.Send(":FORMat:DATA ASC,8");
            }

            sa.Send(":INITiate:ACP");



            string upperOffset1Str = sa.Query("FETCh:ACP1?");
            string upperOffset2Str = sa.Query("FETCh:ACP2?");
            string lowerOffset1Str = sa.Query("FETCh:ACP3?");
            // The spectrum is fetched only when the spectrum option is on; otherwise an empty
            // string goes to ParseResult.
            string powerSpectrumStr = acpModel.SpectrumState ? sa.Query("FETCh:ACP4?") : string.Empty;
            // Connection info is refreshed before the firmware check. ACP7 (channel power) is
            // fetched only when the firmware revision compares at or above "A.14", otherwise it is
            // left empty.
            sa.HardwareResource.UpdateConnection(sa);
            bool newACPAvaliable = StaticMethods.CompareVersion(sa.HardwareResource.FirmwareRevision, "A.14", true) >= 0;
            string channelPowerStr = newACPAvaliable ? sa.Query("FETCh:ACP7?") : string.Empty;

            double span = sa.QueryNumber("[:SENSe]:ACPower:FREQuency:SPAN?");
            double rbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth[:RESolution]?");
            double refPower = sa.QueryNumber("DISPlay:ACPower:VIEW:WINDow:TRACe:Y:RLEV?");
            double centerFrequency = sa.QueryNumber("FREQ:CENT?");
            double vbw = sa.QueryNumber("[:SENSe]:ACPower:BANDwidth:VIDeo?");
            double sweepTime = sa.QueryNumber("[:SENSe]:ACPower:SWEep:TIME?");

            result.ParseResult(upperOffset1Str, upperOffset2Str, lowerOffset1Str, powerSpectrumStr, channelPowerStr, centerFrequency, span, refPower, rbw, vbw, sweepTime);

            // Continuous sweep is switched back on after the fetch, so the analyzer keeps sweeping
            // once the method returns.
            sa.Send(":INIT:CONT ON");


            return result;

        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this logging helper exist only in DEBUG
        /// builds.
        /// </summary>
        [Conditional("DEBUG")]
        void DisplayLogDebug(SignalAnalyzer sa)
        {
            Log.Info("[ACP Status] ElectronicAttenuationEnabled {0}", sa.ElectronicAttenuationEnabled);
            Log.Info("[ACP Status] ElectronicAttenuation        {0}", sa.ElectronicAttenuation);
            Log.Info("[ACP Status] MechanicalAttenuation        {0}", sa.MechanicalAttenuation);
            Log.Info("[ACP Status] PreamplifierEnabled          {0}", sa.PreamplifierEnabled);
            Log.Info("[ACP Status] Preamplifier                 {0}", sa.Preamplifier);
        }


        /// <summary>
        /// Convert trigger to a string recognized by the SA.
        /// </summary>
        /// <param name="trigger">The trigger to convert.</param>
        /// <returns>The name of the analyzer's trigger.</returns>
        /// <remarks>If no external trigger, IMM.  If external trigger, then Ext1 or Ext2.</remarks>
        private string TriggerSource2String(SATriggerSource trigger, bool fastPower)
        {
            // Any trigger value not listed maps to an empty string.
            switch (trigger)
            {
                case SATriggerSource.External1:
                    return "Ext1";
                case SATriggerSource.External2:
                    return "Ext2";
                case SATriggerSource.Immediate:
                    return fastPower ? "Free" : "IMM";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Convert the preamplifier setting to a string recognized by the SA.
        /// </summary>
        /// <param name="preamplifier">The preamplifier setting to convert.</param>
        /// <returns>The name of the analyzer's perampilifier setting.</returns>
        private string Preamplifier2String(Preamplifier preamplifier)
        {
            // Any preamplifier value not listed maps to an empty string; callers use this only
            // when the preamplifier is enabled.
            switch (preamplifier)
            {
                case Preamplifier.Full:
                    return "Full";
                case Preamplifier.Low:
                    return "Low";
                case Preamplifier.Off:
                    return "Off";
                default:
                    return string.Empty;
            }
        }

    }
}
