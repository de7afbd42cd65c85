/*
 * Steps the PA drive from the model's maximum power down to its minimum and measures at each step,
 * optionally with digital predistortion. Run sets the generator amplitude for each step and plays
 * the waveform on the first step, holding levels with PowerServo when servoing is on. At each step
 * it decides whether to run a DPD search, keep the current DPD waveform or fall back to the
 * waveform without DPD. The measurement then comes either from the DPD search's own results
 * through GetDeltaEvmFromDpd or from a PerformMeasurementsAmamAcp pass, and is shown through the
 * MeasurementManager. The mode flags are read once at the start of Run.
 */
using System.Threading;
using System;
using Newtonsoft.Json;

using SignalStudio.PATest.Models;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Measurement.ChannelPower;
using SignalStudio.Hardware;

namespace SignalStudio.PATest.Engine
{
    public class PowerSweep
    {
        private PATestApplication m_Application = null;

        private WaveformCapture m_WaveformCapture = null;
        private WaveformGenerator m_WaveformGenerator = null;


        private PerformMeasurementsAmamAcp m_Measurements = null;

        public PowerSweep(PATestApplication app, WaveformCapture wc, WaveformGenerator wg)
        {
            m_Application = app;
            m_WaveformCapture = wc;
            m_WaveformGenerator = wg;

            m_Measurements = new PerformMeasurementsAmamAcp(app, wc, wg);

        }

        public void Run(Connection connection)
        {
            // the total number of points
            int maximumIterations = (int)(Math.Floor((m_Application.PAModel.PowerMax - m_Application.PAModel.PowerMin) / m_Application.PAModel.PowerStep)) + 1;
            double targetPower = m_Application.PAModel.PowerMax;

            DPD dpdSearch = new DPD(m_Application, m_WaveformGenerator, m_WaveformCapture);


            // The servo is limited to 10 iterations per call.
            PowerServo pwrServo = new PowerServo(m_Application, m_WaveformGenerator, 10);
            bool isPwrServoOk = true;

            double sweptPower = 0;

            bool isFirstSweep = true;

            
            // DPD
            bool isDpdEnabled = m_Application.DigitalPredistortionModel.Enabled;


            // DPD
            bool isExtractAndApplyMode = m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ExtractAndApply;

            // Set on the first step below MinPowerWithDpd; with a positive step the swept power
            // only falls, so the switch to the waveform without DPD happens once.
            bool isLowPowerRegion = false;

            bool isPaMode = m_Application.PAModel.PowerMode == PowerModeEnum.PAOutput;
            bool isPsEnabled = m_Application.PAModel.PowerServoState;
            // The servo is used only when power is defined at the PA output and servoing is
            // enabled.
            bool isPAServoEnabled = isPaMode && isPsEnabled;

            // True when intermediate results and measurement are both enabled; passed on as the
            // request for traces.
            bool isAfterflow = m_Application.MeasurementModel.IntermediateResults && m_Application.MeasurementModel.Enabled;

            bool isAfterflowEngineInvoked = false;

            bool isRawEvmMeasured = m_Application.MeasurementModel.WaveformFormat == WaveformFormat.Raw;


            // Stays -999 until a servo call reports a PA output.
            double powrOut = -999;

            double deltaEvm = -100;

            bool isDpdApplyCalled = false;



            for (int i = 0; i < maximumIterations; i++)
            {

                isFirstSweep = i == 0;


                sweptPower = targetPower - m_Application.PAModel.PowerStep * i;
                m_Application.Log.Info("Swept Power : " + sweptPower + "dBm");

                // In PA-output mode the swept value is the PA output target, so the PA gain is
                // subtracted; otherwise it is the PA input level, and LossIn is added in both
                // cases. For example, 30 dBm with LossIn 1 and PA gain 25 gives 6 dBm.
                m_Application.PlaybackManager.CurrentModel.Amplitude = sweptPower + m_Application.PAModel.LossIn - (isPaMode ? m_Application.PAModel.PAGain : 0);

                // Only the first step starts playback, and later steps only change the power;
                // without the servo a one-second pause is used instead.
                if (isFirstSweep)
                {
                    m_WaveformGenerator.PlayWaveform(connection);
                    if (isPAServoEnabled)
                    {
                        isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                // Both flags are recomputed at every step: isDpdApplyCalled means the DPD search
                // ran at this step, and isAfterflowEngineInvoked means the step is measured with
                // DPD.
                isDpdApplyCalled = false;
                isAfterflowEngineInvoked = false;


                if (isDpdEnabled)
                {
                    // isDpdEnabled == true
                    if (isExtractAndApplyMode)
                    {
                        // isDpdEnabled == true, isExtractAndApplyMode == true

                        if (isFirstSweep)
                        {
                            // On the first step the DPD search runs at maximum power regardless of
                            // MinPowerWithDpd.
                            dpdSearch.Run(connection);

                            isDpdApplyCalled = true;
                            isAfterflowEngineInvoked = true;

                        }
                        else
                        {
                            // Without ExtractDpdOnce, each step at or above MinPowerWithDpd
                            // re-extracts DPD. It starts from the waveform without DPD, after
                            // setting and servoing the power.
                            if (!m_Application.PAModel.ExtractDpdOnce)
                            {

                                if (sweptPower >= m_Application.PAModel.MinPowerWithDpd)
                                {

                                    // Extract DPD again at other power, like power back off or other power levels.
                                    // We use the default bsaeband waveform to do DPD extraction.

                                    m_WaveformGenerator.SelectWaveformWoDPD(connection);

                                    m_WaveformGenerator.SetPower(connection);

                                    if (isPAServoEnabled)
                                    {
                                        isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(1000);
                                    }

                                    dpdSearch.Run(connection);

                                    isDpdApplyCalled = true;
                                    isAfterflowEngineInvoked = true;

                                }
                                

                            }
                            else
                            {
                                // Extract DPD at the first power and then load it. (This way is faster.)
                                if (sweptPower >= m_Application.PAModel.MinPowerWithDpd)
                                {
                                    // With ExtractDpdOnce the waveform from the first extraction
                                    // stays loaded; only the power is set and servoed, and the
                                    // step is measured with DPD without a new search.
                                    m_WaveformGenerator.SetPower(connection);
                                    

                                    if (isPAServoEnabled)
                                    {
                                        isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                                    }

                                    isDpdApplyCalled = false;
                                    isAfterflowEngineInvoked = true;
                                }
                                

                            }


                            // This "if" MUST be listed the last, since it will iverride isAfterflowEngineInvoked to FALSE which is not expected when ExtractDpdOnce is FALSE.
                            if (sweptPower < m_Application.PAModel.MinPowerWithDpd)
                            {
                                // Selects the waveform without DPD only when entering the
                                // low-power region, and throws if that fails; steps below
                                // MinPowerWithDpd are measured without DPD.
                                if (!isLowPowerRegion)
                                {
                                    isPwrServoOk = m_WaveformGenerator.SelectWaveformWoDPD(connection);
                                    if (!isPwrServoOk)
                                    {
                                        throw new Exception("Fail to select waveform without DPD!");
                                    }
                                    isLowPowerRegion = true;
                                }
                                m_WaveformGenerator.SetPower(connection);


                                if (isPAServoEnabled)
                                {
                                    isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                                }

                                isDpdApplyCalled = false;
                                isAfterflowEngineInvoked = false;

                            }
                        }
                    }
                    else
                    {
                        // isDpdEnabled == true, isExtractAndApplyMode == false
                        if (isFirstSweep)
                        {
                            // Apply-only mode also runs the DPD search on the first step; later
                            // steps are measured with DPD only at or above MinPowerWithDpd.
                            dpdSearch.Run(connection);
                            isDpdApplyCalled = true;
                            isAfterflowEngineInvoked = true;
                        }
                        else
                        {
                            if (sweptPower < m_Application.PAModel.MinPowerWithDpd && !isLowPowerRegion)
                            {
                                isPwrServoOk = m_WaveformGenerator.SelectWaveformWoDPD(connection);
                                if (!isPwrServoOk)
                                {
                                    throw new Exception("Fail to select waveform without DPD!");
                                }
                                isLowPowerRegion = true;
                            }
                            m_WaveformGenerator.SetPower(connection);


                            if (isPAServoEnabled)
                            {
                                isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                            }

                            isDpdApplyCalled = false;
                            isAfterflowEngineInvoked = sweptPower >= m_Application.PAModel.MinPowerWithDpd;
                        }
                    }
                }
                else
                {
                    // isDpdEnabled == false
                    if (!isFirstSweep)
                    {
                        // Without DPD the first step has already played and servoed the waveform,
                        // so only later steps set the power.
                        m_WaveformGenerator.SetPower(connection);


                        if (isPAServoEnabled)
                        {
                            isPwrServoOk = pwrServo.Go(connection, sweptPower, ref powrOut);
                        }
                    }

                    isDpdApplyCalled = false;
                    isAfterflowEngineInvoked = false;
                }
                // DPD End


                if (m_Application.MeasurementModel.Enabled)
                {

                    // Generator amplitude minus LossIn, the PA input level reported with the
                    // result.
                    double adjustedPower = m_Application.PlaybackManager.CurrentModel.Amplitude - m_Application.PAModel.LossIn;

                    // When the DPD search ran at this step and traces were requested, its stored
                    // AM result is reused instead of capturing again.
                    if (isDpdApplyCalled && isAfterflow != false)
                    {
                        deltaEvm = GetDeltaEvmFromDpd(isRawEvmMeasured, isAfterflowEngineInvoked);
                    }
                    else
                    {
                        // The arguments map to withDPD, showTrace and showRawEvm; when neither
                        // traces nor raw EVM are requested, Run returns -100 without capturing.
                        m_Measurements.Run(connection, isAfterflowEngineInvoked, isAfterflow, isRawEvmMeasured);
                        deltaEvm = m_Measurements.DeltaEvm;
                    }

                    
                   

                    // Raw-format waveforms display the delta EVM, while other formats run a
                    // modulated EVM measurement; both receive flags for the first and last step.
                    if (isRawEvmMeasured)
                    {
                        m_Application.MeasurementManager.DisplayDeltaEvm(connection, adjustedPower, deltaEvm, powrOut, i == 0, i == maximumIterations - 1, true);
                    }
                    else    // Modulated EVM
                    {
                        m_Application.MeasurementManager.MeasureEvm(connection, adjustedPower, powrOut, i == 0, i == maximumIterations - 1, true);

                    }
                    
                }
            }



        }



        // This method is different from the method "MeasureDeltaEvmUsingSteadyStateRawEvm",
        // since it is used to return the DeltaEvm which is the EVM measured using raw captured signal.
        private double GetDeltaEvmFromDpd(bool isRawEvm, bool withDPD)
        {
            // For a non-raw format, -100 is returned without looking at any results.
            double result = -100;
            if (!isRawEvm)
            {
                // The EVM is not the raw EVM. DeltaEvm is not valid to be referred.
                return result;
            }

            // Measure.
            AmamAmpmDeltaEvmResult amMeasRslt = null;

            // A stored result is used only if its trace-valid flag, the overall result and the AM
            // result are all present and valid; otherwise the method throws.
            if (withDPD)
            {
                if (m_Application.MeasurementModel.AmamFinalDpdTraceValid && m_Application.FinalDpdMeasureResult != null &&
                    m_Application.FinalDpdMeasureResult.IsResultsValid && m_Application.FinalDpdMeasureResult.AmResult != null
                    && m_Application.FinalDpdMeasureResult.AmResult.IsResultsValid)
                {
                    amMeasRslt = m_Application.FinalDpdMeasureResult.AmResult;
                }


            }
            else
            {
                if (m_Application.MeasurementModel.AmamNoneDpdTraceValid && m_Application.NoneDpdMeasureResult != null &&
                    m_Application.NoneDpdMeasureResult.IsResultsValid && m_Application.NoneDpdMeasureResult.AmResult != null
                    && m_Application.NoneDpdMeasureResult.AmResult.IsResultsValid)
                {
                    amMeasRslt = m_Application.NoneDpdMeasureResult.AmResult;
                }

            }

            if (amMeasRslt != null)
            {
                result = amMeasRslt.DeltaEvm;

            }
            else
            {
                result = -100;
                throw new Exception("AMAM measurement fail!");
            }


            return result;

        }

		
    }
}
