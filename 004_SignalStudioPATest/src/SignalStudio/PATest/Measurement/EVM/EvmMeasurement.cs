/*
 * Takes one EVM reading from a signal analyzer over SCPI for a WLAN or LTE FDD waveform and parses
 * the reply into an EvmMeasurementResult. Callers make a sequence of MeasurementEvm calls. The
 * isFirst call resets the analyzer, selects and configures the demodulation application and
 * trigger, and resets the static state. Every call then applies output-loss correction, ranges the
 * input, reads and parses the result, and retries once on invalid values. The isLast call restores
 * continuous sweep if it was on at the start. The three static fields carry this state between
 * calls and are shared by every instance.
 */
using System;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Measurement.EVM
{
    public class EvmMeasurement
    {
        /// <summary>
        /// Retry limit for BadEVMConfig: once the count of consecutive invalid readings exceeds it,
        /// MeasurementEvm stops retrying.
        /// </summary>
        private const int BadEVMConfigMaxCount = 3;

        private PATestApplication m_Application;

        private MeasurementModel m_Measurement;

        /// <summary>
        /// Whether the analyzer was in continuous sweep when the sequence began, so that the isLast
        /// call can turn it back on.
        /// </summary>
        private static bool isContinue = false;

        /// <summary>
        /// Specifies the current instrument support the optimized configuration command or not.
        /// </summary>
        private static bool canuseOptimizeEVM = false;

        /// <summary>
        /// Counts consecutive calls whose reading came back invalid; reset by the isFirst call and
        /// by any valid reading.
        /// </summary>
        private static int BadEVMConfig = 0; 

        public EvmMeasurement(PATestApplication app, MeasurementModel model)
        {
            m_Application = app;
            // A null model falls back to the application's current measurement model.
            m_Measurement = (model == null) ? app.MeasurementModel : model;
        }

        /// <param name="connection"></param>
        /// <param name="isFirst">The first time configure measureEVM, should do super more works.</param>
        /// <param name="isLast">The last time configure measureEVM, should do some finish work.</param>
        public bool MeasurementEvm(Connection connection, bool isFirst, bool isLast, 
            ref EvmMeasurementResult result, ref string errorMessage)
        {            
            // Cleared up front, so every true return leaves an empty message.
            errorMessage = string.Empty;

            var captureModel = m_Application.CaptureManager.CurrentModel;

            SignalAnalyzer sa = connection.SA;

            // Formats other than Wlan and LteFdd map to an empty string and fail here before any
            // command is sent, so only those two reach the configuration below.
            string strFormat = WaveformFormat2String(m_Measurement.WaveformFormat);
            if (string.IsNullOrEmpty(strFormat))
            {
                errorMessage = string.Format("Dynamic-EVM setting Format is invalid.");
                return false;
            }

            #region Select EVM App

            // merge N9078A and N9080B
            if (strFormat.ToUpper().Trim() == "LTEAFDD")
            {
                // The instrument application is selected as "LTE", and the read-back check below
                // compares against that same name.
                strFormat = "LTE";
            }

            sa.Send(@"INST:SEL " + strFormat);
            string strForamtSelected = sa.Query(@"INST:SEL?");
            // Case-insensitive comparison of the selected application; a mismatch means it could
            // not be selected, and the error quotes the option name from WaveformFormat2SAOption.
            if (string.Compare(strForamtSelected, strFormat, true) != 0)
            {
                string optionNeeded = WaveformFormat2SAOption(m_Measurement.WaveformFormat);

                errorMessage = string.Format(
                    @"{0} application is not available on signal analyzer. Option {1} is missing.",
                    strFormat, optionNeeded);

                return false;
            }

            #endregion

            if (isFirst)
            {
                #region Init and Configure

                // reset
                sa.Send("*RST");
                // *OPC? answers "1" once pending operations, here the reset, are complete; any
                // other reply aborts the sequence.
                string strOPC = sa.Query("*OPC?");
                if (strOPC != "1")
                {
                    WaveformFormat2SAOption(m_Measurement.WaveformFormat); 
                    errorMessage = string.Format("Signal Analyzer hang up for unknow reason.");
                    return false;
                }

                // config
                sa.Send("CONF:EVM"); 

                // turn off contin
                isContinue = false;
                // These static fields are reset only here, so a sequence has to start with an
                // isFirst call for the optimize flag and the retry counter to match this analyzer.
                canuseOptimizeEVM = false;
                BadEVMConfig= 0;
                string strCon = sa.Query(@":INIT:CONT?");
                isContinue = false;
                // A reply of "1" or "ON" means continuous sweep was on; it is recorded before
                // being switched off so the isLast call can restore it.
                if (string.Compare(strCon, "1", true) == 0 ||
                    string.Compare(strCon, "ON", true) == 0)
                {
                    isContinue = true;
                }

                // With continuous sweep off, acquisitions happen only on the INIT and READ
                // commands sent later.
                sa.Send(@":INIT:CONT OFF");
                
                sa.SendNumber(@"FREQ:CENT", captureModel.Frequency);

                if (m_Measurement.WaveformFormat == WaveformFormat.Wlan)
                {
                    if (!ConfigWlan(m_Measurement, sa, ref errorMessage))
                    {
                        return false;
                    }
                }
                else if (m_Measurement.WaveformFormat == WaveformFormat.LteFdd)
                {
                    if (!ConfigLte(m_Measurement, sa, ref errorMessage))
                    {
                        return false;
                    }
                    // Sent after ConfigLte, which turns averaging on, so LTE averaging ends up
                    // off.
                    sa.Send(@"[:SENSe]:EVM:AVERage[:STATe] OFF");
                }

                // trigger config
                sa.Send(":TRIGger:EVM:SOURce " + captureModel.TriggerSource);

                // The delay command path embeds the trigger source name, e.g. source EXT1 gives
                // ":TRIGger[:SEQuence]:EXT1:DELay".
                sa.SendNumber(":TRIGger[:SEQuence]:" + captureModel.TriggerSource + ":DELay",
                          captureModel.TriggerDelay);

                // The current capture model must be an SACaptureModel; otherwise the as-cast
                // yields null and the next line throws.
                SACaptureModel capturemodel = m_Application.CaptureManager.CurrentModel as SACaptureModel;

                SignalAnalyzerModel samodel = capturemodel.SignalAnalyzerModel;

                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                sa.Send("TRIG:EXT1:LEV " + samodel.TriggerLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));

                #endregion
            }

            // loss correction
            if (m_Measurement.WaveformFormat == WaveformFormat.Wlan)
            {
                // Applied on every call, not only the first, as a gain of minus LossOut, e.g. a
                // LossOut of 2.5 sends -2.5. For LTE, the direction chooses between the MS and the
                // BTS correction.
                sa.SendNumber("CORR:SA:GAIN ", -m_Application.PAModel.LossOut);
            }
            else if (m_Measurement.WaveformFormat == WaveformFormat.LteFdd)
            {
                if (m_Measurement.LteDirection == LteDirection.Uplink)
                {
                    sa.SendNumber("CORR:MS:GAIN ", -m_Application.PAModel.LossOut);
                }
                else
                {
                    sa.SendNumber("CORR:BTS:GAIN ", -m_Application.PAModel.LossOut);
                }
            }

            // Waits for the configuration and correction commands to finish before ranging starts.
            string strOPC1 = sa.Query("*OPC?");
            if (strOPC1 != "1")
            {
                WaveformFormat2SAOption(m_Measurement.WaveformFormat);
                errorMessage = string.Format("Signal Analyzer hang up for unknow reason.");
                return false;
            }


            // auto level & optimize
            if (canuseOptimizeEVM)
            {
                // Used only when ConfigWlan found suitable firmware and options on this analyzer;
                // otherwise the code ranges the input itself.
                sa.Send(":EVM:OPTimize");
            }
            else
            {
                // res is true when the input is still over range after ranging. The warnings then
                // log the reference power and the analyzer's attenuation, preamp and IF gain
                // state.
                bool res = false;
                if (m_Measurement.WaveformFormat == WaveformFormat.Wlan)
                {
                    res = sa.AutoRange(captureModel.RefPower, ":INITiate:EVM");
                }
                else if (m_Measurement.WaveformFormat == WaveformFormat.LteFdd)
                {
                    res = AutoRangeLTE(captureModel.RefPower, sa);
                }

                if (res)
                {
                    m_Application.Log.Warning("[EVM OVERRANGE] PeakPower  {0}", captureModel.RefPower);
                    // result has not been parsed yet in this call, so this logs whatever
                    // RMS_EVM_Avg it already held.
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] RMS_EVM_Avg                  {0}", result.RMS_EVM_Avg);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] ElectronicAttenuationEnabled {0}", sa.ElectronicAttenuationEnabled);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] ElectronicAttenuation        {0}", sa.ElectronicAttenuation);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] MechanicalAttenuation        {0}", sa.MechanicalAttenuation);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] PreamplifierEnabled          {0}", sa.PreamplifierEnabled);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] Preamplifier                 {0}", sa.Preamplifier);
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] EVM-IF-GAIN-AUTO             {0}", sa.Query(@"[:SENSe]:EVM:IF:GAIN:AUTO[:STATe]?"));
                    m_Application.Log.Warning("[EVM OVERRANGE-Analyser Status] EVM-IF-GAIN                  {0}", sa.Query(@"[:SENSe]:EVM:IF:GAIN[:STATe]?"));
                }
            }

            // read result
            string formatDataAsked = sa.Query(@":FORMat:DATA?");

            // ParseResult splits the reply on commas and parses decimal numbers, so the ASCII data
            // format is set whenever the analyzer reports a different one.
            if (formatDataAsked != "ASC,8")
            {
                sa.Send(@":FORMat:DATA ASC,8");
            }

            string resultAll = string.Empty;

            // FETCh returns the results of the last acquisition, while READ starts a new
            // acquisition and waits for it; WLAN in auto reference-power mode takes the FETCh
            // path.
            if (captureModel.RefPowerMode == AutoManual.Auto &&
                m_Measurement.WaveformFormat == WaveformFormat.Wlan)
            {
                resultAll = sa.Query(@"FETCh:EVM1?");
            }
            else
            {
                resultAll = sa.Query(@"READ:EVM1?");
            }
            // ParseResult throws on an empty or too-short reply, and the exception passes out of
            // this method to the caller.
            result.ParseResult(resultAll,
                                m_Measurement.WaveformFormat,
                                m_Measurement.LteDirection);

            // retry once, already done autoranged.
            if (result.Avg_Burst_Power_Avg == -999
                || result.RMS_EVM_Avg == -999)
            {
                // Each retry raises BadEVMConfig by one, so the fifth consecutive bad call finds
                // it at 4 and returns true with the -999 values and no retry. This return also
                // skips the continuous-sweep restore below.
                if (BadEVMConfig > BadEVMConfigMaxCount)
                {
                    return true;
                }

                BadEVMConfig++;

                // One fresh acquisition and fetch; the retried result is kept even if it is still
                // invalid.
                sa.Send(":INITiate:EVM");
                resultAll = sa.Query(@"FETCh:EVM1?");
                result.ParseResult(resultAll,
                                     m_Measurement.WaveformFormat,
                                     m_Measurement.LteDirection);
            }
            else
            {
                // A good reading resets the counter, so the limit counts only consecutive
                // failures.
                BadEVMConfig = 0;
            }

            if (isLast && isContinue)
            {
                // Restores continuous sweep only on the last call, and only if it was on when the
                // isFirst call ran.
                sa.Send(@":INIT:CONT ON");
            }

            return true;
        }

        /// <summary>
        /// Applies the radio standard, equalizer training, guard interval, IF gain and symbol
        /// adjust settings with read-back checks, then decides from firmware and options whether
        /// the optimize command may be used.
        /// </summary>
        private bool ConfigWlan(MeasurementModel measureModel, SignalAnalyzer sa, ref string errorMessage)
        {
            string strRadioStd = WlanRadioStd2String(measureModel.WlanRadioStd);
            string strGInterval = WlanGuardInterval2String(measureModel.WlanGuardInterval);
            string strTransmode = WlanEqualizerTraining2String(measureModel.WlanEqualizerTraining);

            // Any setting outside the mapped enum values yields an empty string and fails before
            // anything is sent.
            if (string.IsNullOrEmpty(strRadioStd)
                || string.IsNullOrEmpty(strGInterval)
                || string.IsNullOrEmpty(strTransmode))
            {
                errorMessage = string.Format("Dynamic-EVM setting Radio-Std/Guard-Interval/Equalizer-Training is invalid.");
                return false;
            }

            sa.Send(@":RAD:STAN " + strRadioStd);
            string strRadStan = sa.Query(@":RAD:STAN?");

            if (string.Compare(strRadStan, strRadioStd, true) != 0)
            {
                string optionNeeded = WaveformFormat2SAOption(measureModel.WaveformFormat);
                errorMessage = string.Format(
                    @"{0} is not available on Signal Analyzer. Option {1} may needed.",
                    "WLAN", optionNeeded);

                return false;
            }

            sa.Send(@":CALCulate:EVM:EQUalizer:TMODe " + strTransmode);
            string strSATrans = sa.Query(@":CALCulate:EVM:EQUalizer:TMODe?");
            
            // Accepts a reply that is a prefix of the sent text, e.g. "SEQ" for "SEQuence"; the
            // check is case-sensitive, and an empty reply also passes.
            if (!strTransmode.StartsWith(strSATrans))
            {
                errorMessage = string.Format("Equalizer Training can not set to Signal Analyzer.");
                return false;
            }

            // The path embeds the radio standard, e.g. N20 with GuardInterval_1_4 gives
            // "[:SENSe]:DEMod[:WLAN]:N20:GINTerval R1B4".
            sa.Send(@"[:SENSe]:DEMod[:WLAN]:" + strRadioStd + ":GINTerval " + strGInterval);
            sa.Send("[:SENSe]:EVM:IF:GAIN:AUTO[:STATe] OFF");
            sa.Send("[:SENSe]:EVM:IF:GAIN[:STATe] OFF");
            sa.Send("CALCulate:EVM:SYMBol:ADJust:AUTO ON");


            if( !sa.HardwareResource.Connected )
            {
                // Refreshes the hardware resource when it reports no connection, before the
                // firmware and option queries below.
                sa.HardwareResource.UpdateConnection( sa );
            }

            if (measureModel.WaveformFormat == WaveformFormat.Wlan)
            {
                string firmwareVersion = sa.GetFirmwareRevision();

                // True when the analyzer reports any one of the listed option codes.
                bool hasB40 = sa.HardwareResource.HasAny(
                    new string[] { "B40",
                                    "B85",
                                    "B1A",
                                    "B1X",
                                    "B1Y",
                                    "B2X",
                                    "B5X"});

                if (!string.IsNullOrEmpty(firmwareVersion))
                {
                    string[] firmwares = firmwareVersion.Split(new char[] { '.' });
                    // The revision must split on '.' into exactly three fields, with the last two
                    // at least two characters long; otherwise the optimize flag stays false.
                    if (firmwares != null && firmwares.Length == 3 &&
                        !string.IsNullOrEmpty(firmwares[1]) &&
                         !string.IsNullOrEmpty(firmwares[2]) &&
                         firmwares[1].Length >= 2 &&
                         firmwares[2].Length >= 2)
                    {
                        int intHigh = 0;
                        int intLow = 0;
                        // The middle field must parse to at least 14, and the first two characters
                        // of the last field must parse to at least 1.
                        if (int.TryParse(firmwares[1], out intHigh)
                            && int.TryParse(firmwares[2].Substring(0, 2), out intLow)
                            && intHigh >= 14 && intLow >= 1)
                        {
                            // The only place the flag becomes true, and then only when a listed
                            // option is present.
                            canuseOptimizeEVM = hasB40;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the LTE direction and preset bandwidth with read-back checks, then turns EVM
        /// averaging on; LTE always leaves the optimize flag false.
        /// </summary>
        private bool ConfigLte(MeasurementModel measureModel, SignalAnalyzer sa, ref string errorMessage)
        {
            string strDirection = LteDirection2String(measureModel.LteDirection);
            string strLtePreset = LteRadioStd2String(measureModel.LtePresetRadioStd);
            if (string.IsNullOrEmpty(strLtePreset)
                || string.IsNullOrEmpty(strDirection))
            {
                errorMessage = string.Format("Dynamic-EVM setting Present Radio-Std/Direction is invalid.");
                return false;
            }

            sa.Send(@":RAD:STAN:DIR " + strDirection);
            string strRadStan = sa.Query(@":RAD:STAN:DIR?");
            
            // The direction reply is compared case-insensitively; the preset reply below uses a
            // case-sensitive prefix check instead.
            if (string.Compare(strRadStan, strDirection, true) != 0)
            {
                string optionNeeded = WaveformFormat2SAOption(measureModel.WaveformFormat);
                errorMessage = string.Format(
                    @"{0} is not available on Signal Analyzer. Option {1} may needed.",
                    "LTE", optionNeeded);
                return false;
            }

            sa.Send(@":RAD:STAN:PRES " + strLtePreset);
            string strSAPreset = sa.Query(@":RAD:STAN:PRES?");
            
            if (!strLtePreset.StartsWith(strSAPreset))
            {
                errorMessage = string.Format("Lte Preset Radio Std can not set to Signal Analyzer.");
                return false;
            }

            sa.Send(@"[:SENSe]:EVM:AVER[:STATe] ON");

            if (!sa.HardwareResource.Connected)
            {
                sa.HardwareResource.UpdateConnection(sa);
            }

            // LTE can not use optimized config.
            canuseOptimizeEVM = false;

            return true;
        }

        /// <summary>
        /// Each *2String helper returns the instrument parameter text for an enum value and an
        /// empty string for anything else, which the callers treat as an invalid setting.
        /// </summary>
        private string LteDirection2String(LteDirection dir)
        {
            switch (dir)
            {
                case LteDirection.Uplink:
                    return "ULIN";
                case LteDirection.Downlink:
                    return "DLIN";
                default:
                    return string.Empty;
            }
        }

        private string LteRadioStd2String(LtePresetRadioStd std)
        {
            switch (std)
            {
                case LtePresetRadioStd.Bandwidth1M4:
                    return "B1M4";
                case LtePresetRadioStd.Bandwidth3M:
                    return "B3M";
                case LtePresetRadioStd.Bandwidth5M:
                    return "B5M";
                case LtePresetRadioStd.Bandwidth10M:
                    return "B10M";
                case LtePresetRadioStd.Bandwidth15M:
                    return "B15M";
                case LtePresetRadioStd.Bandwidth20M:
                    return "B20M";
                default:
                    return string.Empty;
            }
        }

        private string WlanRadioStd2String(WlanRadioStd std)
        {
            switch (std)
            {
                case WlanRadioStd.WLAN_AG_OFDM:
                    return "AG";
                case WlanRadioStd.WLAN_N_20MHz:
                    return "N20";
                case WlanRadioStd.WLAN_N_40MHz:
                    return "N40";
                case WlanRadioStd.WLAN_AC_20MHz:
                    return "AC20";
                case WlanRadioStd.WLAN_AC_40MHz:
                    return "AC40";
                case WlanRadioStd.WLAN_AC_80MHz:
                    return "AC80";
                case WlanRadioStd.WLAN_AC_160MHz:
                    return "AC160";
                default:
                    return string.Empty;
            }
        }

        private string WlanGuardInterval2String(WlanGuardInterval gi)
        {
            switch (gi)
            {
                case WlanGuardInterval.GuardInterval_1_4:
                    return "R1B4";
                case WlanGuardInterval.GuardInterval_1_8:
                    return "R1B8";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Supplies the option name quoted in error messages when an application or standard cannot
        /// be selected.
        /// </summary>
        private string WaveformFormat2SAOption(WaveformFormat fmt)
        {
            switch (fmt)
            {
                case WaveformFormat.Wlan:
                    return "N9077A";
                case WaveformFormat.LteFdd:
                    return "N9080B";
                default:
                    return string.Empty;
            }
        }

        private string WaveformFormat2String(WaveformFormat fmt)
        {
            switch (fmt)
            {
                case WaveformFormat.Wlan:
                    return "WLAN";
                case WaveformFormat.LteFdd:
                    return "LTEAFDD";
                default:
                    return string.Empty;
            }
        }

        private string WlanEqualizerTraining2String(WlanEqualizerTraining et)
        {
            switch (et)
            {
                case WlanEqualizerTraining.PreambleOnly:
                    return "SEQuence";
                case WlanEqualizerTraining.PreamblePilotsData:
                    return "SDATa";
                default:
                    return string.Empty;
            }

        }

        /// <summary>
        /// Raises the range by 3 on each retry and returns true if the input is still over range
        /// after the last try, e.g. a refPower of 10 tries 10, 13, 16, 19, 22 and 25.
        /// </summary>
        private bool AutoRangeLTE(int refPower, SignalAnalyzer sa)
        {
            int peakPowerValue = refPower;
            int tryCount = 0;

            bool needAutoRanging = AdjustRangeLTE(peakPowerValue, sa);
            // Try with a slightly higher Peak Power a max of five times if we are over range
            while (needAutoRanging && tryCount < 5)
            {
                tryCount++;

                peakPowerValue = peakPowerValue + 3;

                needAutoRanging = AdjustRangeLTE(peakPowerValue, sa);
            }

            return needAutoRanging;
        }

        /// <summary>
        /// Sets the input range, then reads the questionable integrity condition register;
        /// int.Parse throws if the reply is not an integer.
        /// </summary>
        private bool AdjustRangeLTE(int refPower, SignalAnalyzer sa)
        {
            bool needAutoRanging = false;

            sa.Send(string.Format(":POW:RANG {0}", refPower));
            sa.Send("*OPC?");
            string queryReturn = sa.Query(":STATus:QUEStionable:INTegrity:CONDition?");

            // Only check bit 4;
            int tempQueryReturnValue = int.Parse(queryReturn);

            // E.g. a reply of 18 has the 16 bit set, so ranging is still needed; a reply of 3 does
            // not.
            needAutoRanging = (tempQueryReturnValue & 0x10) > 0;

            return needAutoRanging;
        }
    }
}
