/*
 * Reduces the peak-to-average power ratio of a complex waveform with one of three algorithms
 * chosen by the model, and records PAPR, average power and EVM change before and after. The
 * factory methods build the engine from the application's models, using SampleRate ×
 * ResamplingRatio as the sampling frequency. Call Run before reading ActiveWaveform or the
 * metrics. When CFR is disabled, the waveform passes through unchanged and the after-values equal
 * the before-values.
 */
using System;
using System.Collections.Generic;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    class CrestFactorReductionEngine
    {
        CrestFactorReductionModel m_CfrModel;
        PeakWindowingAlgNew m_PeakWindow;
        ClippingFilterring m_ClippingFilterring;
        PeakCancellation m_PeakCancellation;
        Log m_Log;
        double m_SamplingFrequency;
        bool m_IsBurst;

        /// <summary>
        /// The burst flag comes from the waveform's BurstShapeMask and later decides the last
        /// argument passed to the clipping-filter designer.
        /// </summary>
        public static CrestFactorReductionEngine CreateCrestFactorReductionEngine(PATestApplication m_Application)
        {
            return new CrestFactorReductionEngine(m_Application.CrestFactorReductionModel,
                 m_Application.WaveformModel.SampleRate * m_Application.WaveformModel.ResamplingRatio,
                 m_Application.WaveformModel.BurstShapeMask, m_Application.Log);
        }

        /// <summary>
        /// Same as CreateCrestFactorReductionEngine, except the burst flag is always false.
        /// </summary>
        public static CrestFactorReductionEngine CreateCrestFactorReductionEngineForApi(PATestApplication m_Application)
        {
            return new CrestFactorReductionEngine(m_Application.CrestFactorReductionModel,
                 m_Application.WaveformModel.SampleRate * m_Application.WaveformModel.ResamplingRatio,
                 false, m_Application.Log);
        }

        public CrestFactorReductionEngine(CrestFactorReductionModel model, double sampleFrequency, bool isBurst, Log log)
        {
            m_CfrModel = model;
            m_SamplingFrequency = sampleFrequency;
            m_IsBurst = isBurst;
            m_Log = log;
            m_PeakWindow = new PeakWindowingAlgNew();
            m_ClippingFilterring = new ClippingFilterring(log);
            m_PeakCancellation = new PeakCancellation(log);
        }

        Complex[] m_ActiveWaveform = null;

        public Complex[] ActiveWaveform
        {
            get { return m_ActiveWaveform; }
            set { m_ActiveWaveform = value; }
        }

        /// <summary>
        /// -100 is the starting value of every metric until Run first overwrites it.
        /// </summary>
        double m_DeltaEvm = -100.0;

        public double DeltaEvm
        {
            get { return m_DeltaEvm; }
            set { m_DeltaEvm = value; }
        }

        double m_AverageBeforeCFR = -100.0;

        public double AverageBeforeCFR
        {
            get { return m_AverageBeforeCFR; }
            set { m_AverageBeforeCFR = value; }
        }

        double m_PaprBeforeCFR = -100.0;

        public double PaprBeforeCFR
        {
            get { return m_PaprBeforeCFR; }
            set { m_PaprBeforeCFR = value; }
        }

        double m_AverageAfterCFR = -100.0;

        public double AverageAfterCFR
        {
            get { return m_AverageAfterCFR; }
            set { m_AverageAfterCFR = value; }
        }

        double m_PaprAfterCFR = -100.0;

        public double PaprAfterCFR
        {
            get { return m_PaprAfterCFR; }
            set { m_PaprAfterCFR = value; }
        }       

        
        public void Run(Complex[] waveform, byte[] marker = null)
        {
            // Fills the before-CFR PAPR and average fields through out parameters, using the
            // marker array alongside the samples.
            StaticMethods.CalculatePAPR(waveform, marker, out m_PaprBeforeCFR, out m_AverageBeforeCFR);
            // DeltaEvm is reset each run and stays -100 when CFR is disabled.
            m_DeltaEvm = -100.0;
            // The after-values start as copies of the before-values, so they remain valid if no
            // processing is done.
            m_AverageAfterCFR = m_AverageBeforeCFR;
            m_PaprAfterCFR = m_PaprBeforeCFR;

            if (m_CfrModel.Enabled)
            {
                if (m_CfrModel.CfrAlgorithm == CfrAlgorithmEnum.PeakWindowing)
                {
                    // Peak windowing is re-initialised on every run with the current model
                    // settings and the waveform length.
                    m_PeakWindow.Initialize(m_CfrModel.TargetPapr, m_CfrModel.Beta, m_CfrModel.MaxWindowLength, m_CfrModel.MaxIteration, waveform.Length);
                    m_ActiveWaveform = m_PeakWindow.Run(waveform, marker);
                }
                else if (m_CfrModel.CfrAlgorithm == CfrAlgorithmEnum.ClippingFiltering)
                {
                    // The filter is rebuilt on each run from the filter model and the sampling
                    // frequency, with !m_IsBurst as its final argument.
                    ComplexFilter cfr = ParksMcClellanLowPassFilterDesigner.CreateFilter(m_CfrModel.FilterModel.PassFrequency,
                          m_CfrModel.FilterModel.StopFrequency, m_CfrModel.FilterModel.PassRipple,
                            m_CfrModel.FilterModel.StopRipple, m_SamplingFrequency,
                            m_CfrModel.FilterModel.MaximumOrder, !m_IsBurst);
                    m_ActiveWaveform = m_ClippingFilterring.Run(m_CfrModel.MaxIteration, m_CfrModel.TargetPapr, waveform, marker, true, cfr);
                }
                else if (m_CfrModel.CfrAlgorithm == CfrAlgorithmEnum.PeakCancellation)
                {
                    List<FrequencyFilterPoint> fList = new List<FrequencyFilterPoint>();
                    double freq = 0.0;
                    double amp = 0.0;
                    foreach (FrequencyPoint pointTemp in m_CfrModel.FrequencyMaskFilter.Items)
                    {
                        // Converts the mask frequency to cycles per sample by scaling it by 1e6
                        // and dividing by the sampling frequency, e.g. 10 at 100e6 gives 0.1.
                        freq = pointTemp.Frequency * 1000000d / m_SamplingFrequency;
                        // Amplitudes at or below -100 dB become exactly zero gain instead of a
                        // tiny linear value.
                        if (pointTemp.Amplitude <= -100.0)
                        {
                            amp = 0.0;
                        }
                        else
                        {
                            // Converts dB to a linear amplitude ratio, e.g. -6 dB gives about
                            // 0.501.
                            amp = Math.Pow(10.0, pointTemp.Amplitude / 20.0);
                        }
                        fList.Add(new FrequencyFilterPoint(freq, amp));
                    }
                    // Appends a zero-gain point at 0.5 cycles per sample, the Nyquist limit, so
                    // the mask always ends there.
                    fList.Add(new FrequencyFilterPoint(0.5, 0.0));
                    // CancellingPercent is passed as a fraction, e.g. 80 becomes 0.8.
                    m_ActiveWaveform = m_PeakCancellation.Run(m_CfrModel.MaxIteration, m_CfrModel.TargetPapr,
                        waveform, marker, true, fList, m_SamplingFrequency, m_CfrModel.CancellingPercent / 100.0, 
                        m_CfrModel.BlockSize);
                }
                StaticMethods.CalculatePAPR(m_ActiveWaveform, marker, out m_PaprAfterCFR, out m_AverageAfterCFR);
                // Compares the original waveform with the processed one, passing 0 as the third
                // argument.
                m_DeltaEvm = StaticMethods.CalculateDeltaEvm(waveform, m_ActiveWaveform, 0);
            }
            else
            {
                m_ActiveWaveform = waveform;
            }
        }

    }
}
