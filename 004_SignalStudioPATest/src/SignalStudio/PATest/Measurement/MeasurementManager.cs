/*
 * Holds one PA test's captured IQ slices and its measurement results, and publishes those results
 * to the application for display. Update*IQ methods store the reference baseband and the non-DPD
 * and final-DPD captures. The AM methods turn a stored capture plus the baseband into AM/AM, AM/PM
 * and ΔEVM arrays. ACP and EVM measurements run through an instrument connection.
 * ReportMeasureResult then copies whatever is flagged new into the application's result objects
 * and clears the flags, so the baseband and the matching capture must be updated before any AM
 * measurement and a report must follow each measurement round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SignalStudio.Engine;
using SignalStudio.PATest.Measurement.ACP;
using SignalStudio.PATest.Measurement.ChannelPower;
using SignalStudio.PATest.Measurement.EVM;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Measurement
{
    public class MeasurementManager
    {
        /// <summary>
        /// Non-DPD results: the ACP part is written by MeasureNoneDpdACP and MeasureSimpleACP, the
        /// AM part by MeasureNoneDpdAM, and ReportMeasureResult reads both.
        /// </summary>
        private MeasurmentResult m_NoneDpdResult = new MeasurmentResult();
        private MeasurmentResult m_FinalDpdResult = new MeasurmentResult();

        /// <summary>
        /// The WithoutCFR results are filled only by the WithoutCFR methods and exposed through
        /// properties; ReportMeasureResult never copies them to the application.
        /// </summary>
        private MeasurmentResult m_NoneDpdResultWithoutCFR = new MeasurmentResult();

        private MeasurmentResult m_FinalDpdResultWithoutCFR = new MeasurmentResult();

        /// <summary>
        /// EVM-versus-power trace: MeasureEvm and DisplayDeltaEvm append points to it, and
        /// ReportMeasureResult hands its trace data to the application.
        /// </summary>
        private readonly DynamicEvmMeasurementResult m_DynamicEvmMeasurementResult = new DynamicEvmMeasurementResult();

        private PATestApplication m_App = null;

        /// <summary>
        /// Reference IQ set by UpdateBaseBandIQ; when the whole input array is requested, this is
        /// the caller's own array, not a slice of it.
        /// </summary>
        Complex[] m_Baseband;
        Complex[] m_NoneDpd;

        Complex[] m_FinalDpd;

        public MeasurementManager(PATestApplication app)
        {
            m_App = app;
        }

        /// <summary>
        /// Destination validity follows source validity on every call, but data is copied only
        /// while the source's IsNew flag is set; clearing IsNew afterwards means a repeated report
        /// does not copy or re-flag the same result twice.
        /// </summary>
        public void ReportMeasureResult()
        {
            //报告非DPD测试结果
            MeasurmentResult srcResult = m_NoneDpdResult;
            MeasurmentResult toDestResult = m_App.NoneDpdMeasureResult;
            if (null != toDestResult && null != srcResult)
            {
                toDestResult.IsResultsValid = true;
                if(null==toDestResult.AcpResult)
                {
                    toDestResult.AcpResult = new SignalStudio.PATest.Measurement.ACP.AcpMeasurmentResult();
                }
                if (null != srcResult.AcpResult && srcResult.AcpResult.IsResultsValid)
                {
                    toDestResult.AcpResult.IsResultsValid = true;
                    if (null != srcResult.AcpResult && srcResult.AcpResult.IsNew)
                    {
                        toDestResult.AcpResult.Copy(srcResult.AcpResult);
                        // PeakPower is carried over only together with a new ACP result.
                        toDestResult.PeakPower = srcResult.PeakPower;
                        srcResult.AcpResult.IsNew = false;
                        m_App.MeasurementModel.AcpNoneDpdTraceValid = true;
                    }
                }
                else
                {
                    toDestResult.AcpResult.IsResultsValid = false;
                }

                if (toDestResult.AmResult == null)
                {
                    toDestResult.AmResult = new AmamAmpmDeltaEvmResult();
                }
                if (null != srcResult.AmResult && srcResult.AmResult.IsResultsValid)
                {
                    toDestResult.AmResult.IsResultsValid = true;
                    if (null != srcResult.AmResult && srcResult.AmResult.IsNew)
                    {
                        // The AM/AM and AM/PM trace flags are set false before the copy and true
                        // after it, so the model does not show these traces as valid while the
                        // destination is being overwritten.
                        m_App.MeasurementModel.AmamNoneDpdTraceValid = false;
                        m_App.MeasurementModel.AmpmNoneDpdTraceValid = false;
                        toDestResult.AmResult.Copy(srcResult.AmResult);
                        srcResult.AmResult.IsNew = false;
                        m_App.MeasurementModel.AmamNoneDpdTraceValid = true;
                        m_App.MeasurementModel.AmpmNoneDpdTraceValid = true;
                    }
                }
                else
                {
                    toDestResult.AmResult.IsResultsValid = false;
                }
            }
            else
            {
                toDestResult.IsResultsValid = false;
            }

            //报告DPD测试结果
            srcResult = m_FinalDpdResult;
            toDestResult = m_App.FinalDpdMeasureResult;
            if (null != toDestResult && null != srcResult)
            {
                toDestResult.IsResultsValid = true;

                if(null==toDestResult.AcpResult)
                {
                    toDestResult.AcpResult = new SignalStudio.PATest.Measurement.ACP.AcpMeasurmentResult();
                }
                if (null != srcResult.AcpResult && srcResult.AcpResult.IsResultsValid)
                {
                    toDestResult.AcpResult.IsResultsValid = true;
                    if (null != srcResult.AcpResult && srcResult.AcpResult.IsNew)
                    {
                        toDestResult.AcpResult.Copy(srcResult.AcpResult);
                        toDestResult.PeakPower = srcResult.PeakPower;
                        srcResult.AcpResult.IsNew = false;
                        m_App.MeasurementModel.AcpFinalDpdTraceValid = true;
                    }
                }
                else
                {
                    toDestResult.AcpResult.IsResultsValid = false;
                }

                if (toDestResult.AmResult == null)
                {
                    toDestResult.AmResult = new AmamAmpmDeltaEvmResult();
                }
                if (null != srcResult.AmResult && srcResult.AmResult.IsResultsValid)
                {
                    toDestResult.AmResult.IsResultsValid = true;
                    if (null != srcResult.AmResult && srcResult.AmResult.IsNew)
                    {
                        m_App.MeasurementModel.AmamFinalDpdTraceValid = false;
                        m_App.MeasurementModel.AmpmFinalDpdTraceValid = false;
                        toDestResult.AmResult.Copy(srcResult.AmResult);
                        srcResult.AmResult.IsNew = false;
                        m_App.MeasurementModel.AmamFinalDpdTraceValid = true;
                        m_App.MeasurementModel.AmpmFinalDpdTraceValid = true;
                    }
                }
                else
                {
                    toDestResult.AmResult.IsResultsValid = false;
                }
            }
            else
            {
                toDestResult.IsResultsValid = false;
            }

            //报告EVM Vs Power结果
            DynamicEvmMeasurementResult evmMeasurementResult = m_DynamicEvmMeasurementResult;
            DynamicEvmMeasurementResult evmMeasurementDest = m_App.DynamicEvmMeasurementResult;
            if (null != evmMeasurementResult && null != evmMeasurementDest)
            {
                if (null != evmMeasurementResult.TraceData && evmMeasurementResult.IsResultsValid)
                {
                    if (evmMeasurementResult.IsNew)
                    {
                        evmMeasurementDest.IsResultsValid = true;
                        // EvmNewDataAppended goes false around the assignment and back to true,
                        // the same guard pattern as the AM trace flags.
                        m_App.MeasurementModel.EvmNewDataAppended = false;
                        evmMeasurementDest.TraceData = evmMeasurementResult.TraceData;
                        evmMeasurementResult.IsNew = false;
                        m_App.MeasurementModel.EvmNewDataAppended = true;
                        m_App.MeasurementModel.EvmTraceValid = true;
                    }
                }
                else
                {
                    evmMeasurementDest.IsResultsValid = false;
                }
            }
            else
            {
                evmMeasurementDest.IsResultsValid = false;
            }
        }

        public MeasurmentResult NoneDpdMeasureResult
        {
            get
            {
                return m_NoneDpdResult;
            }
        }

        public MeasurmentResult FinalDpdMeasureResult
        {
            get
            {
                return m_FinalDpdResult;
            }
        }

        public MeasurmentResult NoneDpdMeasureResultWithoutCFR
        {
            get
            {
                return m_NoneDpdResultWithoutCFR;
            }
        }

        public MeasurmentResult FinalDpdMeasureResultWithoutCFR
        {
            get
            {
                return m_FinalDpdResultWithoutCFR;
            }
        }
        
        public DynamicEvmMeasurementResult DynamicEvmMeasurementResult
        {
            get
            {
                return m_DynamicEvmMeasurementResult;
            }
        }

        public PowerAjustResult SignalPowerAdjust(double[] iRef,double[] qRef,double[] iSig,double[] qSig)
        {
            // Each I/Q pair must be non-null, non-empty and of equal length; the two pairs may
            // differ in length.
            if (null==iRef || null==qRef || qRef.Length<=0
                ||iRef.Length!=qRef.Length
                || null==iSig || null==qSig || qSig.Length <= 0
                || iSig.Length != qSig.Length)
            {
                throw new ArgumentNullException("Invalide Parameter in MeasurementManager.SignalPowerAdjust");
            }
            PowerAjustResult retResult = new PowerAjustResult();
			double sigAmpSum = 0;
            double refAmpSum = 0;
            // Only the overlapping samples are averaged and returned, so the output length is the
            // shorter of the two inputs.
            int minSampleCount = Math.Min(iRef.Length, iSig.Length);
            for (int i = 0; i < minSampleCount; i++)
            {
                sigAmpSum += Math.Sqrt(iSig[i]*iSig[i]+qSig[i]*qSig[i]);
                refAmpSum += Math.Sqrt(iRef[i] * iRef[i] + qRef[i] * qRef[i]);
                
            }
            sigAmpSum = sigAmpSum / minSampleCount;
            refAmpSum = refAmpSum / minSampleCount;

            double[] sigIData = new double[minSampleCount];
            double[] sigQData = new double[minSampleCount];

            // The proportion is a ratio of mean magnitudes, so it is an amplitude factor; its
            // square is the power factor.
            double powerProportion = refAmpSum / sigAmpSum;
            for (int i = 0; i < minSampleCount; i++)
			{
                 sigIData[i] = iSig[i] * powerProportion;
                 sigQData[i] = qSig[i] * powerProportion;
			}
            retResult.IsResultsValid = true;
            retResult.Proportion = powerProportion;
            retResult.iPowerAdjuestedSig = sigIData;
            retResult.qPowerAdjuestedSig = sigQData;
            return retResult;
        }

        /// <summary>
        /// The native CaculateAPM call fills per-sample signal power, reference power, their ratio,
        /// phase and one ΔEVM value, and returns 0 on success. With correctRefPhase, iqRef is
        /// rotated in place by the negative mean phase and the call is repeated, so the caller's
        /// array holds rotated values afterwards. The PA output loss compensation is then added to
        /// both power arrays.
        /// </summary>
        public AmamAmpmDeltaEvmResult CaculateSyncedMeasurement(int validSampleCount, bool correctRefPhase,  Complex[] iqSig, ref Complex[] iqRef, double amplitudeGain)
        {
            if (null == iqRef || iqRef.Length <= 0 || null == iqSig || iqSig.Length <= 0)
            {
                throw new ArgumentNullException("iqRef", "Invalide Parameter in MeasurementManager.CaculateAMPM");
            }
            // validSampleCount is checked against iqSig only; iqRef must also hold at least that
            // many samples for the native call and the rotation loop.
            if (validSampleCount <= 0 || validSampleCount > iqSig.Length)
            {
                throw new ArgumentException("validSampleCount", "Invalide Parameter validSampleCount in MeasurementManager.CaculateAMPM");
            }

            double[] powerRef;
            double[] phase;

            double[] powerSigOverPowerRef = new double[validSampleCount];
            phase = new double[validSampleCount];
            powerRef = new double[validSampleCount];

            double[] powerSig = new double[validSampleCount];

            double deltaEVM = -1;

            int retCode = MeasNativeMethods.CaculateAPM(validSampleCount, iqSig, iqRef, powerSig, powerRef, powerSigOverPowerRef, phase, ref deltaEVM);

            if (retCode == 0)
            {
                if (correctRefPhase)
                {
                    double sumPhase = 0.0;
                    //均值消相位噪声
                    for (int i = 0; i < phase.Length; i++)
                    {
                        sumPhase += phase[i];
                    }

                    // The phases are in degrees, so the mean is converted to radians. Example: a
                    // mean of 10° rotates every reference sample by -10°, using cos = 0.985 and
                    // sin = -0.174.
                    sumPhase = sumPhase / phase.Length;

                    double avgPhase = sumPhase * Math.PI / 180;
                    double avgCos = Math.Cos(-avgPhase);
                    double avgSin = Math.Sin(-avgPhase);

                    double temp1 = 0.0;
                    double temp2 = 0.0;
                    for (int i = 0; i < validSampleCount; i++)
                    {
                        // Complex rotation: (re·cos − im·sin, re·sin + im·cos), which turns each
                        // sample by the same angle without changing its magnitude.
                        temp1 = iqRef[i].Real * avgCos - iqRef[i].Imaginary * avgSin;
                        temp2 = iqRef[i].Real * avgSin + iqRef[i].Imaginary * avgCos;
                        iqRef[i].Real = temp1;
                        iqRef[i].Imaginary = temp2;
                    }

                    // ΔEVM is reset before the second call, and every output array is refilled
                    // from the phase-corrected reference.
                    deltaEVM = -1;
                    retCode = MeasNativeMethods.CaculateAPM(validSampleCount, iqSig, iqRef, powerSig, powerRef, powerSigOverPowerRef, phase, ref deltaEVM);
                }
            }

            // Example: amplitudeGain 2 gives 20·log10(2) = 6.021 dB; with LossOut 1.5 the offset
            // is 7.521 dB, added to every signal power and every power ratio.
            double outLossCompensation = 20*Math.Log10(amplitudeGain) + m_App.PAModel.LossOut;

            m_App.Log.WriteLine(String.Format("  PA output amplitude / PA input amplitude is {0:F3} dB", outLossCompensation));

            for (int i = 0; i < powerSig.Length; i++)
            {
                powerSig[i] += outLossCompensation;
            }
            for (int i = 0; i < powerSigOverPowerRef.Length; i++)
            {
                powerSigOverPowerRef[i] += outLossCompensation;
            }

            AmamAmpmDeltaEvmResult retResult = new AmamAmpmDeltaEvmResult();
            // On a nonzero return code the result is marked invalid and none of the arrays are
            // attached, though the power arrays were still offset.
            retResult.IsResultsValid = (retCode == 0);            
            if(retCode == 0)
            {
                // Phases at or above 180° are moved down by 360, so 270 becomes -90 and values in
                // [0, 360) end up in [-180, 180).
                for (int i = 0; i < phase.Length; i++)
                {
                    if(phase[i]>=180.0)
                    {
                        phase[i] = phase[i] - 360;
                    }
                }

                retResult.Phase = phase;
                retResult.PowerRef = powerRef;
                retResult.PowerSigOverPowerRef = powerSigOverPowerRef;
                retResult.PowerSig = powerSig;
                retResult.DeltaEvm = deltaEVM;
                // ΔEVM is a fraction and is logged as a percent: 0.012 is written as 1.200 %.
                m_App.Log.WriteLine(String.Format("  ΔEVM is {0:F3} %", retResult.DeltaEvm*100));
            }
            return retResult;
        }
        public void UpdateBaseBandIQ(Complex[] data, int start, int length)
		{
            // The slice must lie inside data. Example: with a length of 100, start 20 and length
            // 80 pass, while start 20 and length 81 throw.
            if (null == data || data.Length <= 0 || start < 0 || length <= 0 || start+length > data.Length)
            {
                throw new ArgumentNullException("data", "Invalide Parameter in MeasurementManager.UpdateBaseBandIQ");
            }
            m_Baseband = SubArray(data, start, length);
		}

        /// <summary>
        /// Update NoneDpd IQ data.
        /// </summary>
        public void UpdateNoneDpdIQ(Complex[] data, int start, int length)
        {
            if (null == data || data.Length <= 0 || start < 0 || length <= 0 || start + length > data.Length)
            {
                throw new ArgumentNullException("data", "Invalide Parameter in MeasurementManager.UpdateNoneDpdIQ");
            }
            m_NoneDpd = SubArray(data, start, length);
        }

        public void UpdateFinalDpdIQ(Complex[] data, int start, int length)
        {
            if (null == data || data.Length <= 0 || start<0 || length <= 0 || start + length > data.Length)
            {
                throw new ArgumentNullException("Invalide Parameter in MeasurementManager.UpdateFinalDpdIQ");
            }
            m_FinalDpd = SubArray(data, start, length);
        }

        /// <summary>
        /// 截取数组
        /// </summary>
        /// <param name="data">原始数组</param>
        /// <param name="start">起始位置</param>
        /// <param name="length">长度</param>
        private static Complex[] SubArray(Complex[] data, int start, int length)
        {
            // A request for the whole array returns the same instance, so later changes the caller
            // makes to it also reach the stored slice.
            Complex[] retArray = null;
            if (0 == start && length == data.Length)
            {
                retArray = data;
            }
            else
            {
                retArray = Function.SubArray(data, start, length);
            }
            return retArray;
        }

        /// <summary>
        /// A new AcpMeasurement is created on each call; result is passed by ref, so the
        /// measurement may replace the object stored in the caller's field.
        /// </summary>
        public bool MeasureAcp(Connection connection, ref SignalStudio.PATest.Measurement.ACP.AcpMeasurmentResult result, bool doAutoRange)
        {
            AcpMeasurement meas = new AcpMeasurement(m_App);
            return meas.MeasurementAcp(connection, ref result, doAutoRange);
        }

        /// <summary>
        /// 测量DPD ACP，并更新GUI显示的内容
        /// </summary>
        public void MeasureFinalDpdACP(Connection connection, bool doAutoRange, bool updateGUI = true)
        {
            // AcpResult is passed by ref, which the language allows only because it is a field, so
            // the measurement writes straight into m_FinalDpdResult.
            this.MeasureAcp(connection, ref m_FinalDpdResult.AcpResult, doAutoRange);
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }

        /// <summary>
        /// 测量非DPD ACP，并更新GUI显示的内容
        /// </summary>
        public void MeasureNoneDpdACP(Connection connection, bool updateGUI = true)
        {
            // Non-DPD ACP always runs with auto-ranging on; only the final-DPD variant lets the
            // caller choose.
            this.MeasureAcp(connection, ref m_NoneDpdResult.AcpResult, true);
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }

        /// <summary>
        /// 简单快速测量ACP
        /// </summary>
        public void MeasureSimpleACP(bool bFirst, SignalAnalyzer sa, bool updateGUI = true)
        {
            AcpMeasurement measure = new AcpMeasurement(m_App);
            // The fast ACP writes into the non-DPD ACP result, the same slot MeasureNoneDpdACP
            // fills.
            measure.MeasureFastACP(bFirst, updateGUI, sa, ref m_NoneDpdResult.AcpResult);
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }

        /// <summary>
        /// 测量AM
        /// </summary>
        /// <param name="iqSig">仪器捕获数据</param>
        /// <param name="iqRef">基带数据</param>
        /// <param name="result">测试结果</param>
        /// <param name="amplitudeGain">测量功率增益</param>
        /// <param name="rawSyncSearchLength">AM/AM&AM/PM搜索的长度</param>
        /// <param name="measureSem">是否测试Spectrum Emission Mask</param>
        private MeasurmentResult MeasureAM(Complex[] iqSig, Complex[] iqRef, double amplitudeGain, ref MeasurmentResult result, int rawSyncSearchLength = 8000, bool measureSem = false)
        {
            // Amplitude compensation may replace iqSig, which is passed by ref, before the synced
            // calculation runs. The calculation runs over the shorter of the two arrays and
            // without reference phase correction. The result is written through the ref parameter
            // and also returned.
            if (null == iqRef || iqRef.Length <= 0)
            {
                throw new ArgumentNullException("iqRef", "Invalide Parameter in MeasurementManager.MeasureAM");
            }

            AmplitudeCompensation.Run(ref iqSig, iqRef);

            int validSampleCount = Math.Min(iqRef.Length, iqSig.Length);

            AmamAmpmDeltaEvmResult tempResult = this.CaculateSyncedMeasurement(validSampleCount, false, iqSig, ref iqRef, amplitudeGain);
            
            result.AmResult = tempResult;
            result.IsResultsValid = true;

            return result;
        }

        /// <summary>
        /// 测量，并更新GUI显示的内容
        /// </summary>
        public void MeasureFinalDpdAM(double amplitudeGain, bool updateGUI = true)
        {
            // m_Baseband must already be set because its length is read here; the capture for this
            // variant must be set by UpdateFinalDpdIQ.
            this.MeasureAM(m_FinalDpd, m_Baseband, amplitudeGain, ref m_FinalDpdResult, Math.Min(8000,m_Baseband.Length));
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }            
        }

        public void MeasureFinalDpdAMWithoutCFR(double amplitudeGain)
        {
            // The WithoutCFR variants store into their own result fields and never refresh the
            // GUI.
            this.MeasureAM(m_FinalDpd, m_Baseband, amplitudeGain, ref m_FinalDpdResultWithoutCFR, Math.Min(8000, m_Baseband.Length));      
        }


        /// <summary>
        /// 非DPD测量，并更新GUI显示的内容
        /// </summary>
        public void MeasureNoneDpdAM(double amplitudeGain , bool updateGUI = true)
        {
            this.MeasureAM(m_NoneDpd, m_Baseband, amplitudeGain, ref m_NoneDpdResult, Math.Min(8000, m_Baseband.Length));
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }

        public void MeasureNoneDpdAMWithoutCFR(double amplitudeGain)
        {
             this.MeasureAM(m_NoneDpd, m_Baseband, amplitudeGain, ref m_NoneDpdResultWithoutCFR, Math.Min(8000, m_Baseband.Length)); 
        }

        /// <summary>
        /// isFirst clears the trace before measuring. Each successful measurement appends one point
        /// at paInputPower and sets IsNew, so the next ReportMeasureResult publishes it. isLast
        /// marks the sweep finished. On failure a NotSupportedException carries errorInfo, or a
        /// generic message when errorInfo is empty, and the isLast and GUI steps are skipped.
        /// </summary>
        public void MeasureEvm(Connection connection, double paInputPower,double equalizedChannelPower = -999, bool isFirst = false, bool isLast = false, bool updateGUI = true)
        {
            if (isFirst)
            {
                this.DynamicEvmMeasurementResult.ClearTraceData();
            }

            EvmMeasurement meas = new EvmMeasurement(m_App, m_App.MeasurementModel);
            EvmMeasurementResult result = new EvmMeasurementResult();
            string errorInfo = string.Empty;
            if (meas.MeasurementEvm(connection, isFirst, isLast, ref result,ref errorInfo))
            {
                this.DynamicEvmMeasurementResult.AppendTraceData(result, paInputPower);
                this.DynamicEvmMeasurementResult.IsNew = true;
            }
            else
            {
                if (string.IsNullOrEmpty(errorInfo))
                {
                    throw new NotSupportedException("Measurement EVM has unknow error.");
                }
                else
                {
                    throw new NotSupportedException(errorInfo);
                }
            }
            
            if(isLast)
            {
                this.DynamicEvmMeasurementResult.IsFinished = true;
            }
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }
        /// <summary>
        /// Appends a point that uses the given ΔEVM as its RMS EVM instead of measuring EVM.
        /// Passing the default channel power of -999 makes it measure channel power over the
        /// connection first; any other value is used as given.
        /// </summary>
        public void DisplayDeltaEvm(Connection connection, double paInputPower, double deltaEVM, double equalizedChannelPower = -999,bool isFirst = false, bool isLast = false, bool updateGUI = true)
        {
            if (isFirst)
            {
                this.DynamicEvmMeasurementResult.ClearTraceData();
            }

            EvmMeasurementResult result = new EvmMeasurementResult();
            string errorInfo = string.Empty;
            if (equalizedChannelPower == -999)
            {
                ChannelPowerMeasurement cpMeasurement = new ChannelPowerMeasurement(this.m_App);
                cpMeasurement.Run(connection);
                equalizedChannelPower = cpMeasurement.Result;
            }
            result.RMS_EVM_Avg = deltaEVM;
            result.Avg_Burst_Power_Avg = equalizedChannelPower;
            this.DynamicEvmMeasurementResult.AppendTraceData(result, paInputPower);
            this.DynamicEvmMeasurementResult.IsNew = true;

            if (isLast)
            {
                this.DynamicEvmMeasurementResult.IsFinished = true;
            }
            if (updateGUI)
            {
                m_App.UpdateMeasureResult();
            }
        }
        /// <summary>
        /// Measure EVM
        /// </summary>
        public EvmMeasurementResult MeasureEvm(Connection connection, MeasurementModel model)
        {
            EvmMeasurement meas = new EvmMeasurement(m_App, model);
            EvmMeasurementResult result = new EvmMeasurementResult();
            string errorInfo = string.Empty;
            if (meas.MeasurementEvm(connection, true, true, ref result, ref errorInfo))
            {
                return result;
            }
            else
            {
                if(string.IsNullOrEmpty(errorInfo))
                {
                    throw new NotSupportedException("Measurement EVM has unknow error.");
                }
                else
                {
                    throw new NotSupportedException(errorInfo);
                }
            }
        }

        /// <summary>
        /// 用于AIV反馈的时候计算偏差值
        /// </summary>
        public double MeasureDeviation(double start, double stop, double[] refData, double[] sigData)
        {
            List<double> listRef = new List<double>();
            List<double> listWave = new List<double>();
            double maxRef = refData.Max();
            double maxData = sigData.Max();
            int sampleCount = Math.Min(refData.Length, sigData.Length);
            for (int i = 0; i < sampleCount; i++)
            {
                listRef.Add(refData[i] / maxRef);
                listWave.Add(sigData[i] / maxData);
            }

            double fResult = 0;
            double sigma = 0;
            int count = listRef.Count();
            List<double> devList = new List<double>();
            for (int i = 0; i < count; i++)
            {
                if (listRef[i] >= start && listRef[i] <= stop)
                {
                    devList.Add(listWave[i] - listRef[i]);
                }
            }
            // An empty selection makes Average throw InvalidOperationException, as do Max calls on
            // empty inputs.
            fResult = devList.Average();
            for (int i = 0; i < devList.Count; i++)
            {
                sigma += Math.Pow(devList[i] - fResult, 2);
            }
            return Math.Sqrt(sigma / devList.Count);
        }
    }
}
