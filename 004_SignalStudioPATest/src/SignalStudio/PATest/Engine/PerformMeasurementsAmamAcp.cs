/*
 * Runs one capture-and-measure pass of the PA output and reports a delta EVM. Run captures the
 * analyzer signal and aligns it to the played waveform through Synchronization. It then either
 * hands the aligned PA input and output to the application's MeasurementManager for AM-AM, AM-PM
 * and ACP traces, or computes a raw delta EVM directly. The result stays in DeltaEvm, where -100
 * marks no valid value; PowerSweep reads it after each Run.
 */
using System;
using SignalStudio.PATest.Models;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Measurement.ChannelPower;
using SignalStudio.Hardware;

namespace SignalStudio.PATest.Engine
{
    public class PerformMeasurementsAmamAcp
    {
        private PATestApplication m_Application = null;

        private WaveformCapture m_WaveformCapture = null;
        private WaveformGenerator m_WaveformGenerator = null;

        private Complex[] m_SourceSignal = null;
        private Complex[] m_CapturedPASignal = null;

        private Complex[] m_PAInputV = null;
        private Complex[] m_PAOutputV = null;

        /// <summary>
        /// -100 is the value set whenever no measurement produced a delta EVM.
        /// </summary>
        private double m_DeltaEvm=-100;
        public double DeltaEvm
        {
            get
            {
                return m_DeltaEvm;

            }
            set
            {
                m_DeltaEvm = value;
            }
        }

        private Synchronization m_Sync = null;


        public PerformMeasurementsAmamAcp(PATestApplication app, WaveformCapture wc, WaveformGenerator wg)
        {
            m_Application = app;
            m_WaveformCapture = wc;
            m_WaveformGenerator = wg;
            // The synchronizer is configured once, here, from the DPD model's power back-off and
            // threshold.
            m_Sync = new Synchronization(app.DigitalPredistortionModel.PowerBackOff, app.DigitalPredistortionModel.Threshold);


        }

        // In this method, we only make ONE measurement (no retry at all)
        public bool Run(Connection connection, bool withDPD, bool showTrace, bool showRawEvm)
        {
            // When neither traces nor raw EVM are requested, nothing is captured and true is
            // returned.
            if(!showTrace && !showRawEvm)
            {
                m_DeltaEvm = -100;
                return true;
            }
            // A disconnected analyzer returns false without throwing; a missing played waveform
            // throws instead.
            if (!m_Application.CaptureManager.CurrentModel.IsConnected)
            {
                m_Application.Log.Warning("The signal analyzer is not connected.");
                return false;
            }

            if (m_WaveformGenerator.PlayedWaveform == null || m_WaveformGenerator.PlayedWaveform.Length == 0)
            {
                throw new ArgumentNullException();
            }

            m_SourceSignal = m_WaveformGenerator.PlayedWaveform;

            int captureLen = (int)m_Application.CaptureManager.CurrentModel.CaptureLength;

            // Set the capture length
            m_WaveformCapture.NumberOfSamples = captureLen;

            // Do capture PA output signal.
            m_WaveformCapture.Run(connection);

            // Get PA output signal
            m_CapturedPASignal = m_WaveformCapture.Output;

            // Expected PA input level, generator amplitude minus input loss, given to the
            // synchronizer.
            double waveformLevel = m_Application.PlaybackManager.CurrentModel.Amplitude - m_Application.PAModel.LossIn;

            // Sync
            m_Sync.Initialize(captureLen, 0, waveformLevel);         
            // Fills m_PAInputV and m_PAOutputV with the aligned input and output used by every
            // measurement below.
            m_Sync.Run(m_SourceSignal, m_CapturedPASignal, out m_PAInputV, out m_PAOutputV);

            if (showTrace)
            {
                // Measure.
                AmamAmpmDeltaEvmResult amMeasRslt = null;

                if (withDPD)
                {
                    // Marks the traces of the other DPD state invalid before loading and measuring
                    // this state's IQ; the else branch does the reverse.
                    m_Application.MeasurementModel.AcpNoneDpdTraceValid = false;
                    m_Application.MeasurementModel.AmamNoneDpdTraceValid = false;
                    m_Application.MeasurementModel.AmpmNoneDpdTraceValid = false;

                    m_Application.MeasurementManager.UpdateBaseBandIQ(m_PAInputV, 0, m_PAInputV.Length);

                    m_Application.MeasurementManager.UpdateFinalDpdIQ(m_PAOutputV, 0, m_PAOutputV.Length);

                    // The AM measurement receives the amplitude gain found during synchronization.
                    m_Application.MeasurementManager.MeasureFinalDpdAM(m_Sync.AmplitudeGain, true);
                    
                    m_Application.MeasurementManager.MeasureFinalDpdACP(connection, true, true);

                    amMeasRslt = m_Application.FinalDpdMeasureResult.AmResult;


                }
                else
                {
                    m_Application.MeasurementModel.AcpFinalDpdTraceValid = false;
                    m_Application.MeasurementModel.AmamFinalDpdTraceValid = false;
                    m_Application.MeasurementModel.AmpmFinalDpdTraceValid = false;

                    m_Application.MeasurementManager.UpdateBaseBandIQ(m_PAInputV, 0, m_PAInputV.Length);

                    m_Application.MeasurementManager.UpdateNoneDpdIQ(m_PAOutputV, 0, m_PAOutputV.Length);

                    m_Application.MeasurementManager.MeasureNoneDpdAM(m_Sync.AmplitudeGain, true);

                    // Measure original
                    m_Application.MeasurementManager.MeasureNoneDpdACP(connection, true);

                    amMeasRslt = m_Application.NoneDpdMeasureResult.AmResult;


                }

                // A null AM result sets the sentinel and throws, so a traced run yields either a
                // value or an exception.
                if (amMeasRslt != null)
                {
                    m_DeltaEvm = amMeasRslt.DeltaEvm;

                }
                else
                {
                    m_DeltaEvm = -100;
                    throw new Exception("AMAM measurement fail!");
                }
            }
            else
            {
                // Raw-EVM-only path: the delta EVM is computed straight from the aligned signals
                // and divided by 100, and no traces are updated.
                m_DeltaEvm = StaticMethods.CalculateDeltaEvm(m_PAInputV, m_PAOutputV, 0) / 100;
            }

            return true;
        }

    }
}
