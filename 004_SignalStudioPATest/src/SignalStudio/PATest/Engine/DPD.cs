/*
 * Runs one digital predistortion (DPD) pass on a power amplifier under test. Run sets the source
 * amplitude, plays the waveform and then chooses one path: a bypass measurement, iterative
 * memory-polynomial extraction, iterative LUT extraction, or applying stored coefficients or a
 * user LUT. Each path cuts a window of m_ProcessLength samples from a baseband waveform, starting
 * at m_TriggerDelay and wrapping at its end, and captures the PA output. It aligns the two through
 * Synchronization and pushes IQ charts and AM and ACP results into MeasurementManager. The step
 * fields carry data between these calls, so SaveBasebandInput must fill the source window before
 * any alignment. Progress runs between steps to refresh results and to stop the run on
 * cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using SignalStudio;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Engine;
using SignalStudio.PATest.Measurement.ACP;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Test engine that drives the generator and analyzer through one DPD run; Run is its only
    /// public entry point, and each private path leaves its results in the step fields, the public
    /// properties and the application's Storage.
    /// </summary>
    public class DPD : EngineBase
    {
        private const int BypassCaptureLength = 8196;
        /// <summary>
        /// Each IQ chart update passes OFFSET together with the array length minus 60, which is
        /// twice OFFSET, so the charted span leaves an equal margin at each end; read as start and
        /// count, a 1000-sample aligned trace is charted from index 30 for 940 samples.
        /// </summary>
        private const int OFFSET = 30;
        /// <summary>
        /// Application object whose models supply every setting read here and whose
        /// MeasurementManager receives every chart and measurement.
        /// </summary>
        private PATestApplication m_Application;

        /// <summary>
        /// Analyzer-side capture; each capture in this class first calls Initialize with the
        /// capture model's reference power and then sets NumberOfSamples to m_ProcessLength before
        /// Run.
        /// </summary>
        private WaveformCapture m_WaveformCapture;

        /// <summary>
        /// Source-side generator; its ActiveWaveform is the unpredistorted baseband waveform that
        /// every path predistorts or windows.
        /// </summary>
        private WaveformGenerator m_WaveformGenerator;

        /// <summary>
        /// DPD before CFR output from memory.
        /// </summary>
        private Complex[] WaveformBeforeCFR;

        /// <summary>
        /// Common delay, power alignment, gain-phase align method.
        /// </summary>
        private Synchronization m_Sync;

        /// <summary>
        /// Reference to the whole active waveform, set by SaveBasebandInput; the realtime branch of
        /// ApplyUserLUT downloads it when the original waveform was not played.
        /// </summary>
        private Complex[] m_Step1BBWaveform; // From PSG, used for Predistort
        private String m_WaveformName;
        /// <summary>
        /// PA output captured before DPD on the first iteration; on later extraction iterations the
        /// previous post-DPD capture is copied into this same buffer.
        /// </summary>
        private Complex[] m_Step2CapturedPASignal;
        /// <summary>
        /// Source window of exactly m_ProcessLength samples taken at m_TriggerDelay; it is the
        /// reference input for alignment and extraction, and in ExtractAndApply it is refilled from
        /// the predistorted waveform after the first iteration.
        /// </summary>
        private Complex[] m_Step1SourceSignal;
        /// <summary>
        /// Aligned PA output returned by Synchronization or by an extraction engine, paired index
        /// by index with m_Step2PAInputV.
        /// </summary>
        private Complex[] m_Step2PAOutputV;
        /// <summary>
        /// Aligned PA input matching m_Step2PAOutputV; Step5VerifyPDPResponse also uses it as the
        /// power reference for all three outputs it scales.
        /// </summary>
        private Complex[] m_Step2PAInputV;
        private Complex[] m_Step3Verify_PAInV;
        private Complex[] m_Step3PAInV;
        private Complex[] m_Step3PAOut;
        /// <summary>
        /// Waveform without DPD as reported by the memory engine in Step4ApplyDPD.
        /// </summary>
        private Complex[] m_Step4SignalSourceWoDPD;
        /// <summary>
        /// PA output captured after the predistorted waveform is downloaded; it must be at least
        /// m_ProcessLength samples long or the capture step throws.
        /// </summary>
        private Complex[] m_Step4DPDPA_CapturedSignal;
        /// <summary>
        /// Aligned post-DPD PA output; the final AM measurement and Step5VerifyPDPResponse read it.
        /// </summary>
        private Complex[] m_Step4PAOutputV;
        private Complex[] m_Step4PAInputV;
        private Complex[] m_Step5PAOutputV;

        /// <summary>
        /// Copy of the first iteration's source window, kept because m_Step1SourceSignal later
        /// holds predistorted samples; the final measurement in ExtractAndApply aligns against this
        /// copy.
        /// </summary>
        private Complex[] m_BBData;
        private Complex[] m_PAOutputWODPD;
        /// <summary>
        /// Gain correction reported by the memory engine, subtracted from the playback amplitude
        /// after each extraction.
        /// </summary>
        private double m_Gain2;
        private Complex[] m_DPDPAoutput;
        private Complex[] m_PAOutupt;
        /// <summary>
        /// Starts as the current directory and is replaced in the constructor by the local settings
        /// value.
        /// </summary>
        private String m_DumpFileDirectory = ".";
        /// <summary>
        /// Set once per Run; when false, the paths skip charts and measurements and the captures
        /// that only serve them.
        /// </summary>
        private bool m_ShowResults;

        private bool m_EnableDpd;
        /// <summary>
        /// Sample offset into the waveforms at which every window starts, kept in the range 0 to
        /// waveform length minus one by TriggerDelay.
        /// </summary>
        private int m_TriggerDelay;
        /// <summary>
        /// Number of samples in every capture and every window; all capture results shorter than
        /// this cause an exception.
        /// </summary>
        private int m_ProcessLength;
        /// <summary>
        /// Power at the PA input, playback amplitude minus input loss; it seeds every
        /// Synchronization.Initialize call and both extraction engines.
        /// </summary>
        private double m_PaInputPower;
        /// <summary>
        /// One NMSE value per extraction iteration, written by Step3DPDModelExtraction.
        /// </summary>
        private double[] m_NMSE;

        /// <summary>
        /// Takes the power back-off and threshold settings once, when m_Sync is built, so m_Sync
        /// does not see changes made to them after construction.
        /// </summary>
        public DPD(PATestApplication app, WaveformGenerator wg, WaveformCapture wc)
        {
            m_Application = app;
            m_WaveformCapture = wc;
            m_WaveformGenerator = wg;
            // Reads the dump directory from the local settings, with "." given to Return as the
            // fallback value.
            m_DumpFileDirectory = app.Get<PATestLocalSettings>().Return(x => x.DumpFileDiretory, ".");
            // The capture length is cast to int, so any fractional part is dropped.
            m_ProcessLength = (int)m_Application.CaptureManager.CurrentModel.CaptureLength;
            m_Sync = new Synchronization(m_Application.DigitalPredistortionModel.PowerBackOff,
                                         m_Application.DigitalPredistortionModel.Threshold);
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// Checks the DPD license on the instrument that matches the playback model, and only when
        /// DPD is enabled; it returns true on every path, so Run does not branch on the result.
        /// </summary>
        public override bool CheckLicense(Connection connection)
        {
            // RFSG required DPD license
            if (m_Application.PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
            {
                // In realtime mode the realtime license is checked instead of the plain DPD
                // license.
                string license = m_Application.ConfigurationModel.Mode == Mode.Realtime ? RealtimeEngine.realTimeLicense : ApplicationBase.dpdLicense;
                if (m_Application.DigitalPredistortionModel.Enabled)
                {

                    SignalGenerator instr = connection.SG;
                    instr.CheckInstalledLicensesReadyorNot(license);

                }
            }
            else if (m_Application.PlaybackManager.CurrentModel.Name == "AwgAndUpConverter" ||
                     m_Application.PlaybackManager.CurrentModel.Name == "AxieAwg" ||
                     m_Application.PlaybackManager.CurrentModel.Name == "AxieAwgDuc")
            {
                if (m_Application.DigitalPredistortionModel.Enabled)
                {
                    AxieAwg instr = connection.Get<AxieAwg>();
                    string t = instr.GetFirmwareRevision();
                    if (StaticMethods.CompareVersion(t, "5.1.0.0", false) >= 0)
                    {
                        instr.CheckInstalledLicensesReadyorNot(ApplicationBase.dpdLicense);
                    }
                }
            }
            return true;
        }

        public WaveformGenerator WaveformGenerator
        {
            get { return m_WaveformGenerator; }
        }

        /// <summary>
        /// Coefficients from the latest memory-polynomial iteration, stored under "DPD
        /// MemoryPolynomial" when the loop ends.
        /// </summary>
        public Complex[] DPDModelCoefficients { get; set; }

        public double[] LUTPower { get; set; }
        public double[] LUTGain { get; set; }
        public double[] LUTPhase { get; set; }

        public double[] NMSE
        {
            get { return m_NMSE; }
            set { m_NMSE = value; }
        }

        /// <summary>
        /// Exposes the latest predistorted waveform, which every DPD path replaces when it runs.
        /// </summary>
        public Complex[] WaveformWithDPD
        {
            get { return m_Step4SignalSourceWDPD; }
            set { m_Step4SignalSourceWDPD = value; }
        }

        private Complex[] m_Step4SignalSourceWDPD;

        /// <summary>
        /// Order matters: amplitude setup and playback come first, then m_PaInputPower and
        /// m_TriggerDelay, which every path uses to cut windows and initialize alignment.
        /// </summary>
        public override void Run(Connection connection)
        {
            CheckLicense(connection);

            // Adjust IQ Chart display order
            m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = false;
            m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false; ;
            // Flips the flag on every call, so consecutive runs alternate its value.
            m_Application.MeasurementModel.DeltaEVMBeforeCFR = !m_Application.MeasurementModel.DeltaEVMBeforeCFR;

            bool success = true;
            m_EnableDpd = m_Application.DigitalPredistortionModel.Enabled;
            // Results are shown only when measurement is enabled and either no power sweep runs or
            // intermediate results are requested; a sweep with intermediate results off gives
            // false.
            m_ShowResults = (!m_Application.PAModel.PowerSweepState || m_Application.MeasurementModel.IntermediateResults) && m_Application.MeasurementModel.Enabled;
            m_WaveformName = m_Application.WaveformModel.WaveformName;

            Progress();

            bool waveformPlayed = false;
            // Setup the SG
            if (!m_Application.PAModel.PowerSweepState)
            {
                double amplitude;
                // In PA input mode the source power is the wanted input power plus input loss;
                // otherwise it is worked back from the output: output 30 dBm, loss 1 dB and gain
                // 25 dB give 30 + 1 - 25 = 6 dBm.
                if (m_Application.PAModel.PowerMode == PowerModeEnum.PAInput)
                    // Avoiding ALC saturation
                    amplitude = m_Application.PAModel.InputPower + m_Application.PAModel.LossIn;
                else
                    amplitude = m_Application.PAModel.OutputPower + m_Application.PAModel.LossIn -
                                m_Application.PAModel.PAGain;
                m_Application.PlaybackManager.CurrentModel.Amplitude = amplitude;
                // ApplyOnly without a reference only generates the waveform and leaves
                // waveformPlayed false, which makes ApplyUserLUT in realtime mode download and
                // play instead of turning on hardware DPD.
                if (m_EnableDpd && m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ApplyOnly &&
                    !m_Application.DigitalPredistortionModel.Reference)
                {
                    m_WaveformGenerator.Generate();
                }
                else
                {
                    // Every other case plays the original waveform and may run the power servo
                    // before any capture.
                    m_WaveformGenerator.PlayWaveform(connection);
                    waveformPlayed = true;
                    //Settle Source Power
                    SettleSourcePower(connection);
                }
            }

            // Read after the servo may have changed the amplitude, so the PA input power reflects
            // the settled source.
            m_PaInputPower = m_Application.PlaybackManager.CurrentModel.Amplitude - m_Application.PAModel.LossIn;

            TriggerDelay();

            // The "as" cast yields null when the entry is absent or not a Complex array; the CFR
            // branches read its Length, so they need it present.
            WaveformBeforeCFR = m_Application.Get<Storage>()["TraceBeforeCfr"] as Complex[];
            Progress();
            if (m_EnableDpd)
            {
                // Extract mode runs an iterative extraction: LUT model type goes to the LUT
                // engine, every other type to the memory engine.
                if (m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.Extract)
                {
                    if (m_Application.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.Lut)
                    {
                        success = LutExtractAndApply(connection);
                    }
                    else
                    {
                        success = ExtractAndApply(connection);
                    }
                }
                else
                {
                    // Non-extract modes: ApplyOnly with a MemPoly or Volterra model applies
                    // coefficients from a file; every other combination applies the selected user
                    // LUT.
                    if (m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ApplyOnly &&
                        ((m_Application.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.MemPoly) ||
                         (m_Application.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.Volterra)))
                    {
                        success = ApplyCoefficient(connection);
                    }
                    else
                    {
                        success = ApplyUserLUT(connection, waveformPlayed);
                    }
                }
            }
            else
            {
                success = ByPassDPD(connection);
            }

            // A failed path returns before the final Progress call, so the results are not
            // refreshed a last time.
            if (!success)
            {
                return;
            }

            Progress();
        }

        /// <summary>
        /// Derives the window start from two delays; both are zero here, so the floor gives 0 and
        /// the result is 0. The modulo needs a non-empty active waveform and maps a negative delay
        /// into range: -5 with length 100 gives -5 % 100 = -5, then -5 + 100 = 95.
        /// </summary>
        private void TriggerDelay()
        {
            double delayDue2CFR = 0;

            double delayOfMC = 0;

            m_TriggerDelay = (int)Math.Floor((delayOfMC + delayDue2CFR) * m_WaveformGenerator.SamplingFrequency);

            int waveformLength =
                m_WaveformGenerator.ActiveWaveform.Length;
            m_TriggerDelay = m_TriggerDelay%(waveformLength);
            if (m_TriggerDelay < 0)
            {
                m_TriggerDelay = m_TriggerDelay + waveformLength;
            }
        }

        /// <summary>
        /// The servo runs only in PA output mode with the servo enabled, aiming at the target
        /// output power; otherwise the method returns true without touching the source.
        /// </summary>
        private bool SettleSourcePower(Connection connection)
        {
            bool powerServoScceeded = true;
            bool powerMode = m_Application.PAModel.PowerMode == PowerModeEnum.PAOutput;
            bool powerServoState = m_Application.PAModel.PowerServoState;
            if (powerMode && powerServoState)
            {
                // Power Servo
                PowerServo servo = new PowerServo(m_Application, m_WaveformGenerator, 10);
                double outputPower = 999;
                powerServoScceeded = servo.Go(connection, m_Application.PAModel.OutputPower, ref outputPower);
            }
            return powerServoScceeded;
        }

        /// <summary>
        /// Called at every step boundary: it refreshes the displayed results, logs the message, and
        /// throws OperationCanceledException when cancellation is pending, which leaves Run at that
        /// point.
        /// </summary>
        private void Progress(string format = "", params object[] args)
        {
            m_Application.UpdateMeasureResult();
            Log.Info(format, args);
            if (m_Application.CancellationPending)
            {
                throw new OperationCanceledException();
            }
        }

        #region Memory Polynomial Extract and Apply

        /// <summary>
        /// Iterative memory-polynomial DPD. The first iteration windows the original waveform and
        /// captures the PA. Later iterations window the previous predistorted waveform and reuse
        /// the previous post-DPD capture. Each iteration extracts, records NMSE, downloads the new
        /// predistorted waveform and captures again unless it is the last iteration without
        /// results.
        /// </summary>
        private bool ExtractAndApply(Connection connection)
        {
            bool success;
            Complex[] bbWaveformBeforeCfr = new Complex[m_ProcessLength];
            int numberOfIteration = m_Application.DigitalPredistortionModel.NumberOfIteration;
            // Reallocated only when the iteration count changes; each iteration then writes its
            // own slot.
            if (m_NMSE == null || m_NMSE.Length != numberOfIteration)
                m_NMSE = new double[numberOfIteration];
            DPDMemoryModelExtrationAndApplyEngine dpdMemoryEngine =
                new DPDMemoryModelExtrationAndApplyEngine(m_Application.DigitalPredistortionModel, m_PaInputPower);

            for (int iterat = 0; iterat < numberOfIteration; ++iterat)
            {
                m_Application.Log.WriteLine(TraceLevel.Verbose, "DPD model extraction. Iteration " + iterat);

                if (iterat == 0)
                {
                    success = SaveBasebandInput(connection, m_ProcessLength);
                    if (!success) break;

                    success = Step2CapturePAResponse(connection);
                    if (!success) break;
                }
                else
                {
                    // The previous predistorted waveform may differ in length from the active one,
                    // so the wrap uses its own length.
                    int lastWaveformLength = m_Step4SignalSourceWDPD.Length;
                    for (int h = 0; h < m_ProcessLength; h++)
                    {
                        m_Step1SourceSignal[h].Real = m_Step4SignalSourceWDPD[(m_TriggerDelay + h) % lastWaveformLength].Real;
                        m_Step1SourceSignal[h].Imaginary = m_Step4SignalSourceWDPD[(m_TriggerDelay + h) % lastWaveformLength].Imaginary;
                    }

                    // Later iterations rely on the capture made by Step4ApplyDPD; that capture
                    // always happens on non-final iterations, so it is present here. The copy
                    // fills the existing buffer instead of replacing it.
                    Array.Copy(m_Step4DPDPA_CapturedSignal, m_Step2CapturedPASignal, m_Step4DPDPA_CapturedSignal.Length);
                }

                Progress();
                // With CFR on, the first iteration also aligns the pre-CFR waveform with the PA
                // capture for the without-CFR charts; later iterations leave those results as they
                // are.
                if (m_Application.CrestFactorReductionModel.Enabled)
                {
                    Complex[] alignedInput = null;
                    Complex[] alignedOutput = null;
                    if (iterat == 0)
                    {
                        int bwvfmLength = WaveformBeforeCFR.Length;
                        for (int h = 0; h < m_ProcessLength; h++)
                        {
                            bbWaveformBeforeCfr[h].Real = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Real;
                            bbWaveformBeforeCfr[h].Imaginary = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
                        }

                        m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                        m_Sync.Run(bbWaveformBeforeCfr, m_Step2CapturedPASignal, out alignedInput, out alignedOutput);
                        m_Application.MeasurementManager.UpdateBaseBandIQ(alignedInput, OFFSET, alignedInput.Length - 60);
                        m_Application.MeasurementManager.UpdateNoneDpdIQ(alignedOutput, OFFSET, alignedOutput.Length - 60);
                        m_Application.MeasurementManager.MeasureNoneDpdAMWithoutCFR(m_Sync.AmplitudeGain);
                        m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = true;
                    }
                }
                else
                {
                    m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = false;
                }

                Progress();

                m_Application.Log.WriteLine(TraceLevel.Info, "Start DPD model extraction and predistortion");

                // Extraction and predistortion use the full active waveform, the source window and
                // the capture; the engine's outputs are then read field by field.
                dpdMemoryEngine.Run(m_WaveformGenerator.ActiveWaveform, m_Step1SourceSignal, m_Step2CapturedPASignal);

                m_Application.Log.WriteLine(TraceLevel.Info, "End DPD model extraction and predistortion");

                m_Step2PAInputV = dpdMemoryEngine.Step2PAInputV;
                m_Step2PAOutputV = dpdMemoryEngine.Step2PAOutputV;

                // The first iteration snapshots the source window into m_BBData before later
                // iterations overwrite it, and records the baseline without DPD when results are
                // shown.
                if (iterat == 0)
                {
                    //measure original waveform performance for comparison
                    StoreOriginalPAinputPAoutput();
                    if (m_ShowResults)
                    {
                        m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step2PAInputV, OFFSET, m_Step2PAInputV.Length - 60);
                        m_Application.MeasurementManager.UpdateNoneDpdIQ(m_Step2PAOutputV, OFFSET, m_Step2PAOutputV.Length - 60);
                        m_Application.MeasurementManager.MeasureNoneDpdAM(dpdMemoryEngine.Sync.AmplitudeGain, true);
                        // Peak power at the PA output is the analyzer's IQ peak plus the output
                        // loss.
                        m_Application.MeasurementManager.NoneDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                        m_Application.MeasurementManager.MeasureNoneDpdACP(connection, true);
                        PrintLogAcpResults(m_Application.MeasurementManager.NoneDpdMeasureResult.AcpResult);
                    }
                }
                Progress();

                Step3DPDModelExtraction(iterat, dpdMemoryEngine);

                Progress();

                // Only the last iteration passes true, which lets Step4ApplyDPD skip its capture
                // when no results are shown.
                success = Step4ApplyDPD(iterat == numberOfIteration - 1, dpdMemoryEngine, connection);
                if (!success) return false;

                Progress();

                // Measures the PA after DPD against m_BBData, the original window from the first
                // iteration, so each iteration is compared with the same unpredistorted input.
                if (m_ShowResults)
                {
                    if (m_Application.CrestFactorReductionModel.Enabled)
                    {
                        Complex[] alignedInput = null;
                        Complex[] alignedOutput = null;
                        int bwvfmLength = WaveformBeforeCFR.Length;
                        for (int h = 0; h < m_ProcessLength; h++)
                        {
                            bbWaveformBeforeCfr[h].Real = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Real;
                            bbWaveformBeforeCfr[h].Imaginary = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
                        }
                        m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                        m_Sync.Run(bbWaveformBeforeCfr, m_Step4DPDPA_CapturedSignal, out alignedInput, out alignedOutput);
                        m_Application.MeasurementManager.UpdateBaseBandIQ(alignedInput, OFFSET, alignedInput.Length - 60);
                        m_Application.MeasurementManager.UpdateFinalDpdIQ(alignedOutput, OFFSET, alignedOutput.Length - 60);
                        m_Application.MeasurementManager.MeasureFinalDpdAMWithoutCFR(m_Sync.AmplitudeGain);
                        m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = true;
                    }
                    else
                    {
                        m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false;
                    }
                    m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                    m_Sync.Run(m_BBData, m_Step4DPDPA_CapturedSignal, out m_Step4PAInputV, out m_Step4PAOutputV);

                    m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step4PAInputV, OFFSET, m_Step4PAInputV.Length - 60);
                    m_Application.MeasurementManager.UpdateFinalDpdIQ(m_Step4PAOutputV, OFFSET, m_Step4PAOutputV.Length - 60);
                    m_Application.MeasurementManager.MeasureFinalDpdAM(m_Sync.AmplitudeGain, true);
                    m_Application.MeasurementManager.FinalDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                    m_Application.MeasurementManager.MeasureFinalDpdACP(connection, false, true);
                    PrintLogAcpResults(m_Application.MeasurementManager.FinalDpdMeasureResult.AcpResult);
                }
                Progress();
            }

            // The final coefficients and the model settings needed to reuse them are stored under
            // fixed keys once the loop ends.
            m_Application.Get<Storage>()["DPD MemoryPolynomial"] = DPDModelCoefficients;
            m_Application.Get<Storage>()["DPD_ModelType"] = m_Application.DigitalPredistortionModel.PAModelType;
            m_Application.Get<Storage>()["DPD_Scale"] = dpdMemoryEngine.Scalefactor;
            m_Application.Get<Storage>()["DPD_MemoryOrder"] = m_Application.DigitalPredistortionModel.MemoryOrder;
            m_Application.Get<Storage>()["DPD_NonlinearOrder"] = m_Application.DigitalPredistortionModel.NonlinearOrder;
            m_Application.Get<Storage>()["DPD_OddOrderOnly"] = m_Application.DigitalPredistortionModel.OddOrdersOnly;
            m_Application.Get<Storage>()["DPD_CrossTermOrder"] = m_Application.DigitalPredistortionModel.CrossTermOrder;
            return true;
        }

        #endregion Memory Polynomial Extract and Apply

        #region ByPass DPD algorithm

        /// <summary>
        /// Measures the PA without predistortion; with results off it returns true at once, without
        /// windowing or capturing.
        /// </summary>
        private bool ByPassDPD(Connection connection)
        {
            if (!m_ShowResults)
            {
                return true;
            }

            SaveBasebandInput(connection, m_ProcessLength);

            Progress();

            // A disconnected analyzer ends the path with false after a warning, so Run skips its
            // final Progress.
            if (!m_Application.CaptureManager.CurrentModel.IsConnected)
            {
                m_Application.Log.WriteLine(TraceLevel.Warning, "The signal analyzer is not connected.");
                return false;
            }

            m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
            m_WaveformCapture.NumberOfSamples = m_ProcessLength;
            m_WaveformCapture.Run(connection);

            m_Step2CapturedPASignal = m_WaveformCapture.Output;

            // With CFR on, the pre-CFR waveform is windowed at the same trigger delay and aligned
            // with the capture to fill the without-CFR baseline.
            if (m_Application.CrestFactorReductionModel.Enabled)
            {
                Complex[] bbWaveformBeforeCfr = new Complex[m_ProcessLength];
                Complex[] alignedInput = null;
                Complex[] alignedOutput = null;
                int bwvfmLength = WaveformBeforeCFR.Length;
                for (int h = 0; h < m_ProcessLength; h++)
                {
                    bbWaveformBeforeCfr[h].Real = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Real;
                    bbWaveformBeforeCfr[h].Imaginary = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
                }
                m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                m_Sync.Run(bbWaveformBeforeCfr, m_Step2CapturedPASignal, out alignedInput, out alignedOutput);
                m_Application.MeasurementManager.UpdateBaseBandIQ(alignedInput, OFFSET, alignedInput.Length - 60);
                m_Application.MeasurementManager.UpdateNoneDpdIQ(alignedOutput, OFFSET, alignedOutput.Length - 60);
                m_Application.MeasurementManager.MeasureNoneDpdAMWithoutCFR(m_Sync.AmplitudeGain);
                m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = true;
            }
            else
            {
                m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = false;
            }

            Progress();
            m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);

            // If coarse sync fails, the error is logged and ACP is still measured and logged from
            // the capture before returning false.
            try
            {
                m_Sync.Run(m_Step1SourceSignal, m_Step2CapturedPASignal, out m_Step2PAInputV, out m_Step2PAOutputV);
            }
            catch (CoarseSyncFailException ex)
            {
                m_Application.Log.Error(ex);

                m_Application.MeasurementManager.MeasureNoneDpdACP(connection, true);
                PrintLogAcpResults(m_Application.MeasurementManager.NoneDpdMeasureResult.AcpResult);
                return false;
            }

            m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step2PAInputV, OFFSET, m_Step2PAInputV.Length - 60);
            m_Application.MeasurementManager.UpdateNoneDpdIQ(m_Step2PAOutputV, OFFSET, m_Step2PAOutputV.Length - 60);
            m_Application.MeasurementManager.MeasureNoneDpdAM(m_Sync.AmplitudeGain, true);
            m_Application.MeasurementManager.NoneDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
            m_Application.MeasurementManager.MeasureNoneDpdACP(connection, true);
            PrintLogAcpResults(m_Application.MeasurementManager.NoneDpdMeasureResult.AcpResult);

            Progress();
            return true;
        }
        #endregion ByPass DPD algorithm

        #region Apply Coefficient DPD algorithm

        /// <summary>
        /// Applies coefficients read from a Volterra or memory-polynomial file to the active
        /// waveform, downloads the result and, when results are shown, measures the PA against the
        /// unpredistorted window.
        /// </summary>
        private bool ApplyCoefficient(Connection connection)
        {
            m_Application.Log.WriteLine(TraceLevel.Verbose,"Apply Coefficient.");
            bool success = true;

            // With a reference requested and measurement on, the bypass path records the baseline
            // (it windows the source itself) and success becomes false. success later fills the
            // argument slot of MeasureFinalDpdACP that LutExtractAndApply fills with
            // updateIQChart, which that method clears once baseline charts are drawn.
            if (m_Application.DigitalPredistortionModel.Reference && m_Application.MeasurementModel.Enabled)
            {
                ByPassDPD(connection);
                success = false;
            }
            else
            {
                SaveBasebandInput(connection, m_ProcessLength);
            }
            Progress();

            DpdMemoryModelApplyEngine dpdEngine = new DpdMemoryModelApplyEngine();
            // Run reaches this method only for ApplyOnly with a Volterra or MemPoly model, so
            // exactly one of the two blocks initializes dpdEngine.
            if ((m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ApplyOnly) &&
                (m_Application.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.Volterra))
            {
                // The file text is loaded into the table model first; the coefficients are then
                // copied from the model's items in their stored order.
                ReadCoefficientFileVolterra();
                VolterraSeriesTableModel volModel            =               m_Application.DigitalPredistortionModel.VolterraSeriesTableModel              ;
                Complex[]                coefficients          = new        Complex[volModel.Items.Count];

                int i = 0;
                foreach (CoefficientModel cm in volModel.Items)
                {
                    coefficients[i++] = new Complex() { Real = cm.Real, Imaginary = cm.Imaginary };
                }

                dpdEngine.Initialize(volModel.PAModelType, volModel.Scale, volModel.MemoryOrder,
                    volModel.NonlinearOrder, volModel.CrossTermOrder,
                    volModel.OddOrdersOnly, coefficients);    
            }

            if ((m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ApplyOnly) &&
                (m_Application.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.MemPoly))
            {
                ReadCoefficientFileMemoryPolynomial();
                MemoryPolynomialTableModel memModel = m_Application.DigitalPredistortionModel.MemoryPolynomialTableModel;
                Complex[] coefficients = new Complex[memModel.Items.Count];

                int i = 0;
                foreach (CoefficientModel cm in memModel.Items)
                {
                    coefficients[i++] = new Complex() { Real = cm.Real, Imaginary = cm.Imaginary };
                }

                dpdEngine.Initialize(memModel.PAModelType, memModel.Scale, memModel.MemoryOrder,
                    memModel.NonlinearOrder, memModel.CrossTermOrder,
                    memModel.OddOrdersOnly, coefficients);
            }
            Progress();
            // Predistorts the whole active waveform, not just the window.
            m_Step4SignalSourceWDPD = dpdEngine.Predistort(m_WaveformGenerator.ActiveWaveform);
            Progress();
            // A failed download ends the path with false before any capture.
            bool downloaded = m_WaveformGenerator.WaveformDownload(connection, m_WaveformName + "_DPD", m_Step4SignalSourceWDPD);

             if (!downloaded)
                return false;

            if (m_ShowResults)
            {
                m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
                m_WaveformCapture.NumberOfSamples = m_ProcessLength;
                m_WaveformCapture.Run(connection);
                m_Step4DPDPA_CapturedSignal = m_WaveformCapture.Output;

                // A capture shorter than the window would leave the alignment without enough
                // samples, so it throws.
                if (m_Step4DPDPA_CapturedSignal.Length < m_ProcessLength)
                {
                    throw new InvalidOperationException(String.Format("The length of captured m_Step4DPDPA_CapturedSignal is not long enough. It should be greater than the Number of Input Samples!"));
                }

                if (m_Application.CrestFactorReductionModel.Enabled)
                {
                    Complex[] bbWaveformBeforeCfr = new Complex[m_ProcessLength];
                    Complex[] alignedInput = null;
                    Complex[] alignedOutput = null;
                    int bwvfmLength = WaveformBeforeCFR.Length;
                    for (int h = 0; h < m_ProcessLength; h++)
                    {
                        bbWaveformBeforeCfr[h].Real = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Real;
                        bbWaveformBeforeCfr[h].Imaginary = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
                    }
                    m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                    m_Sync.Run(bbWaveformBeforeCfr, m_Step4DPDPA_CapturedSignal, out alignedInput, out alignedOutput);
                    m_Application.MeasurementManager.UpdateBaseBandIQ(alignedInput, OFFSET, alignedInput.Length - 60);
                    m_Application.MeasurementManager.UpdateFinalDpdIQ(alignedOutput, OFFSET, alignedOutput.Length - 60);
                    m_Application.MeasurementManager.MeasureFinalDpdAMWithoutCFR(m_Sync.AmplitudeGain);
                    m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = true;
                }
                else
                {
                    m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false;
                }

                Progress();
                m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                // m_Step1SourceSignal still holds the window of the original waveform here, so the
                // post-DPD output is compared with the unpredistorted input.
                m_Sync.Run(m_Step1SourceSignal, m_Step4DPDPA_CapturedSignal, out m_Step4PAInputV, out m_Step4PAOutputV);
                m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step4PAInputV, OFFSET, m_Step4PAInputV.Length - 60);
                m_Application.MeasurementManager.UpdateFinalDpdIQ(m_Step4PAOutputV, OFFSET, m_Step4PAOutputV.Length - 60);
                m_Application.MeasurementManager.MeasureFinalDpdAM(m_Sync.AmplitudeGain, true);
                m_Application.MeasurementManager.FinalDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                m_Application.MeasurementManager.MeasureFinalDpdACP(connection, success, true);
                PrintLogAcpResults(m_Application.MeasurementManager.FinalDpdMeasureResult.AcpResult);
            }

            return true;
        }

        /// <summary>
        /// Loads the Volterra coefficient file into the table model. An empty profile path throws
        /// at once. Any failure inside the try, including an empty model Text after loading, is
        /// rethrown as InvalidFileException with the same message.
        /// </summary>
        private void ReadCoefficientFileVolterra()
        {
            if (String.IsNullOrEmpty(m_Application.DigitalPredistortionModel.VolterraSeriesProfile))
            {
                throw new InvalidFileException("Coefficient File is empty!");
            }
            try
            {
                string text = Tools.ReadAllText(m_Application.DigitalPredistortionModel.VolterraSeriesProfile);
                m_Application.DigitalPredistortionModel.VolterraSeriesTableModel.Text = text;
                if (String.IsNullOrEmpty(m_Application.DigitalPredistortionModel.VolterraSeriesTableModel.Text))
                {
                    throw new InvalidFileException(String.Format("{0} is not a valid Volterra Series coefficient file.", m_Application.DigitalPredistortionModel.VolterraSeriesProfile));
                }
            }
            catch
            {
                throw new InvalidFileException(String.Format("{0} is not a valid Volterra Series coefficient file.", m_Application.DigitalPredistortionModel.VolterraSeriesProfile));
            }
        }

        /// <summary>
        /// Loads the memory-polynomial coefficient file in the same way as the Volterra reader,
        /// with the same empty-path check and the same single message for every read or load
        /// failure.
        /// </summary>
        private void ReadCoefficientFileMemoryPolynomial()
        {
            if (String.IsNullOrEmpty(m_Application.DigitalPredistortionModel.MemoryPolynomialProfile))
            {
                throw new InvalidFileException("Coefficient File is empty!");
            }
            try
            {
                string text = Tools.ReadAllText(m_Application.DigitalPredistortionModel.MemoryPolynomialProfile);
                m_Application.DigitalPredistortionModel.MemoryPolynomialTableModel.Text = text;
                if (String.IsNullOrEmpty(m_Application.DigitalPredistortionModel.MemoryPolynomialTableModel.Text))
                {
                    throw new InvalidFileException(String.Format("{0} is not a valid Memory Polynomial coefficient file.", m_Application.DigitalPredistortionModel.MemoryPolynomialProfile));
                }
            }
            catch
            {
                throw new InvalidFileException(String.Format("{0} is not a valid Memory Polynomial coefficient file.", m_Application.DigitalPredistortionModel.MemoryPolynomialProfile));
            }
        }
        #endregion Apply Coefficient DPD algorithm

        #region LUT DPD algorithm

        /// <summary>
        /// Applies the selected user LUT. With a reference requested it first runs the bypass
        /// baseline. It then predistorts in software, sends the result to the source and, when
        /// results are shown, measures the PA against the unpredistorted window.
        /// </summary>
        private bool ApplyUserLUT(Connection connection, bool originalWaveformPlayed)
        {
            m_Application.Log.WriteLine(TraceLevel.Verbose, "Apply LUT.");
            bool success = true;

            if (m_Application.DigitalPredistortionModel.Reference && m_Application.MeasurementModel.Enabled)
            {
                ByPassDPD(connection);
                success = false;
            }
            else
            {
                SaveBasebandInput(connection, m_ProcessLength);
            }

            Progress();
            double amplitudeOutput = m_Application.PlaybackManager.CurrentModel.Amplitude;
            // The LUT is applied at the PA input power, computed from the current playback
            // amplitude as in Run.
            double power = amplitudeOutput - m_Application.PAModel.LossIn;

            DpdIQLutApplicationAlg ampm =
                new DpdIQLutApplicationAlg();
            // AM/AM and AM/PM tables come from the LUT at SelectedLutIndex, so that index must be
            // valid for IQLookUpTableModels.
            m_Step4SignalSourceWDPD = ampm.Apply(m_WaveformGenerator.ActiveWaveform,
                m_Application.DigitalPredistortionModel.IQLookUpTableModels[
                    m_Application.DigitalPredistortionModel.SelectedLutIndex].AmAm,
                m_Application.DigitalPredistortionModel.IQLookUpTableModels[
                    m_Application.DigitalPredistortionModel.SelectedLutIndex].AmPm,
                m_Application.DigitalPredistortionModel.LutApplyMode,
                m_Application.DigitalPredistortionModel.LutType,
                power);

            Progress();

            // Realtime mode needs the generator to be a RealtimeWaveformGenerator, because the
            // "as" cast gives null otherwise.
            if (m_Application.ConfigurationModel.Mode == Mode.Realtime)
            {
                RealtimeWaveformGenerator generator = m_WaveformGenerator as RealtimeWaveformGenerator;
                // If the original waveform is already playing, hardware DPD is turned on with the
                // selected LUT; otherwise the whole original waveform (m_Step1BBWaveform, not the
                // software result) is downloaded and played under the "_DPD" name.
                if (originalWaveformPlayed)
                {
                    generator.TurnOnDpd(connection, m_Application.DigitalPredistortionModel.GetSelectedLutModel());
                }
                else
                {
                    generator.DownloadAndPlay(connection, m_WaveformName + "_DPD", m_Step1BBWaveform, false);
                }
            }
            else
                m_WaveformGenerator.WaveformDownload(connection, m_WaveformName + "_DPD", m_Step4SignalSourceWDPD);

            if (m_ShowResults)
            {
                m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
                m_WaveformCapture.NumberOfSamples = m_ProcessLength;
                m_WaveformCapture.Run(connection);
                m_Step4DPDPA_CapturedSignal = m_WaveformCapture.Output;

                if (m_Step4DPDPA_CapturedSignal.Length < m_ProcessLength)
                {
                    throw new InvalidOperationException(String.Format("The length of captured m_Step4DPDPA_CapturedSignal is not long enough. It should be greater than the Number of Input Samples!"));
                }

                if (m_Application.CrestFactorReductionModel.Enabled)
                {
                    Complex[] bbWaveformBeforeCfr = new Complex[m_ProcessLength];
                    Complex[] alignedInput = null;
                    Complex[] alignedOutput = null;
                    int bwvfmLength = WaveformBeforeCFR.Length;
                    for (int h = 0; h < m_ProcessLength; h++)
                    {
                        bbWaveformBeforeCfr[h].Real = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Real;
                        bbWaveformBeforeCfr[h].Imaginary = WaveformBeforeCFR[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
                    }
                    m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                    m_Sync.Run(bbWaveformBeforeCfr, m_Step4DPDPA_CapturedSignal, out alignedInput, out alignedOutput);
                    m_Application.MeasurementManager.UpdateBaseBandIQ(alignedInput, OFFSET, alignedInput.Length - 60);
                    m_Application.MeasurementManager.UpdateFinalDpdIQ(alignedOutput, OFFSET, alignedOutput.Length - 60);
                    m_Application.MeasurementManager.MeasureFinalDpdAMWithoutCFR(m_Sync.AmplitudeGain);
                    m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = true;
                }
                else
                {
                    m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false;
                }

                Progress();
                m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                m_Sync.Run(m_Step1SourceSignal, m_Step4DPDPA_CapturedSignal, out m_Step4PAInputV, out m_Step4PAOutputV);
                m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step4PAInputV, OFFSET, m_Step4PAInputV.Length - 60);
                m_Application.MeasurementManager.UpdateFinalDpdIQ(m_Step4PAOutputV, OFFSET, m_Step4PAOutputV.Length - 60);
                m_Application.MeasurementManager.MeasureFinalDpdAM(m_Sync.AmplitudeGain, true);
                m_Application.MeasurementManager.FinalDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                m_Application.MeasurementManager.MeasureFinalDpdACP(connection, success, true);
                PrintLogAcpResults(m_Application.MeasurementManager.FinalDpdMeasureResult.AcpResult);
            }

            return true;
        }

        /// <summary>
        /// Iterative LUT DPD. The AM/AM and AM/PM mappings pass by ref into the engine each
        /// iteration, so each run builds on the previous mappings, and the final ones are stored.
        /// Unlike the memory path, m_Step1SourceSignal stays the first iteration's window. Only the
        /// capture is replaced on later iterations.
        /// </summary>
        private bool LutExtractAndApply(Connection connection)
        {
            bool success;
            int numberOfIteration = m_Application.DigitalPredistortionModel.NumberOfIteration;
            if (m_NMSE == null || m_NMSE.Length != numberOfIteration)
                m_NMSE = new double[numberOfIteration];
            DPDLutExtractAndApplyEngine dPDLutExtractAndApplyEngine =
                new DPDLutExtractAndApplyEngine(m_Application.DigitalPredistortionModel, m_PaInputPower);
            ModelCollection<AmamMapping> amamMappings = null;
            ModelCollection<AmpmMapping> ampmMappings = null;
            
            for (int iteration = 0; iteration < numberOfIteration; ++iteration)
            {
                m_Application.Log.WriteLine(TraceLevel.Verbose, "LUT DPD model extraction. Iteration " + iteration);
                bool updateIQChart = true;
                if (iteration == 0)
                {
                    success = SaveBasebandInput(connection, m_ProcessLength);
                    if (!success) break;

                    success = Step2CapturePAResponse(connection);
                    if (!success) break;
                }
                else
                {
                    // Later iterations reuse the post-DPD capture, which is always made on
                    // non-final iterations.
                    Array.Copy(m_Step4DPDPA_CapturedSignal, m_Step2CapturedPASignal, m_Step4DPDPA_CapturedSignal.Length);
                }
                
                if (m_Application.CrestFactorReductionModel.Enabled)
                {
                    // SyncOnly overwrites the engine's Step2 fields with the pre-CFR alignment,
                    // which the charts read right away; the engine's Run then replaces them.
                    dPDLutExtractAndApplyEngine.SyncOnly(WaveformBeforeCFR, m_Step2CapturedPASignal, m_TriggerDelay);
                    m_Application.MeasurementManager.UpdateBaseBandIQ(dPDLutExtractAndApplyEngine.Step2PAInputV, OFFSET,
                                                                      dPDLutExtractAndApplyEngine.Step2PAInputV.Length - 60);
                    m_Application.MeasurementManager.UpdateNoneDpdIQ(dPDLutExtractAndApplyEngine.Step2PAOutputV, OFFSET,
                                                                     dPDLutExtractAndApplyEngine.Step2PAOutputV.Length - 60);
                    m_Application.MeasurementManager.MeasureNoneDpdAMWithoutCFR(dPDLutExtractAndApplyEngine.Sync.AmplitudeGain);
                    m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = true;
                }
                else
                {
                    m_Application.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = false;
                }

                Progress();

            // The last argument is true only when a single iteration is requested.
            dPDLutExtractAndApplyEngine.Run(m_WaveformGenerator.ActiveWaveform, m_Step1SourceSignal, m_Step2CapturedPASignal,
                                            ref amamMappings, ref ampmMappings, numberOfIteration == 1);
                m_Step2PAInputV = dPDLutExtractAndApplyEngine.Step2PAInputV;
                m_Step2PAOutputV = dPDLutExtractAndApplyEngine.Step2PAOutputV;

                // The baseline without DPD is recorded once, on the first iteration, and
                // updateIQChart is cleared so the final ACP call for that iteration passes false.
                if ((iteration == 0 && m_ShowResults))
                {
                    m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step2PAInputV, OFFSET, m_Step2PAInputV.Length - 60);
                    m_Application.MeasurementManager.UpdateNoneDpdIQ(m_Step2PAOutputV, OFFSET, m_Step2PAOutputV.Length - 60);
                    m_Application.MeasurementManager.MeasureNoneDpdAM(dPDLutExtractAndApplyEngine.Sync.AmplitudeGain, true);
                    m_Application.MeasurementManager.NoneDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                    m_Application.MeasurementManager.MeasureNoneDpdACP(connection, true);
                    PrintLogAcpResults(m_Application.MeasurementManager.NoneDpdMeasureResult.AcpResult);
                    updateIQChart = false;
                }

                Progress();

                m_Step4SignalSourceWDPD = dPDLutExtractAndApplyEngine.Step4SignalSourceWDPD;
                // Realtime mode turns on hardware DPD with the selected LUT instead of
                // downloading; otherwise the predistorted waveform is downloaded under the fixed
                // name "DPD".
                if (m_Application.ConfigurationModel.Mode == Mode.Realtime)
                {
                    RealtimeWaveformGenerator generator = m_WaveformGenerator as RealtimeWaveformGenerator;
                    generator.TurnOnDpd(connection, m_Application.DigitalPredistortionModel.GetSelectedLutModel());
                }
                else
                    m_WaveformGenerator.WaveformDownload(connection, "DPD", m_Step4SignalSourceWDPD);
                // The capture is needed either for results or as input to the next iteration; only
                // the last iteration without results skips it.
                if (m_ShowResults || iteration != numberOfIteration - 1)
                {
                    m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
                    m_WaveformCapture.NumberOfSamples = m_ProcessLength;
                    m_WaveformCapture.Run(connection);
                    m_Step4DPDPA_CapturedSignal = m_WaveformCapture.Output;
                    if (m_Step4DPDPA_CapturedSignal.Length < m_ProcessLength)
                    {
                        throw new InvalidOperationException(String.Format("The length of captured m_Step4DPDPA_CapturedSignal is not long enough. It should be greater than the Number of Input Samples!"));
                    }
                    Progress();
                }

                if (m_ShowResults)
                {
                    if (m_Application.CrestFactorReductionModel.Enabled)
                    {
                        // The engine's Step2 fields now describe the pre-CFR waveform aligned with
                        // the post-DPD capture, so they feed the final without-CFR charts.
                        dPDLutExtractAndApplyEngine.SyncOnly(WaveformBeforeCFR, m_Step4DPDPA_CapturedSignal, m_TriggerDelay);
                        m_Application.MeasurementManager.UpdateBaseBandIQ(dPDLutExtractAndApplyEngine.Step2PAInputV, OFFSET,
                                                                          dPDLutExtractAndApplyEngine.Step2PAInputV.Length - 60);
                        m_Application.MeasurementManager.UpdateFinalDpdIQ(dPDLutExtractAndApplyEngine.Step2PAOutputV, OFFSET,
                                                                         dPDLutExtractAndApplyEngine.Step2PAOutputV.Length - 60);
                        m_Application.MeasurementManager.MeasureFinalDpdAMWithoutCFR(dPDLutExtractAndApplyEngine.Sync.AmplitudeGain);
                        m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = true;
                    }
                    else
                    {
                        m_Application.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false;
                    }

                    m_Sync.Initialize(m_ProcessLength, 0, m_PaInputPower);
                    // The reference is the first iteration's window, so the post-DPD output is
                    // always compared with the unpredistorted input.
                    m_Sync.Run(m_Step1SourceSignal, m_Step4DPDPA_CapturedSignal, out m_Step4PAInputV, out m_Step4PAOutputV);

                    m_Application.MeasurementManager.UpdateBaseBandIQ(m_Step4PAInputV, OFFSET, m_Step4PAInputV.Length - 60);
                    m_Application.MeasurementManager.UpdateFinalDpdIQ(m_Step4PAOutputV, OFFSET, m_Step4PAOutputV.Length - 60);
                    m_Application.MeasurementManager.FinalDpdMeasureResult.PeakPower = m_WaveformCapture.IQMeasurePeakPower + m_Application.PAModel.LossOut;
                    m_Application.MeasurementManager.MeasureFinalDpdAM(m_Sync.AmplitudeGain, true);
                    m_Application.MeasurementManager.MeasureFinalDpdACP(connection, updateIQChart, true);
                    PrintLogAcpResults(m_Application.MeasurementManager.FinalDpdMeasureResult.AcpResult);
                }

                Progress();
            }

            // The mappings from the last iteration are stored; with zero iterations both stay
            // null.
            m_Application.Get<Storage>()["DPD AM LUT"] = amamMappings;
            m_Application.Get<Storage>()["DPD PM LUT"] = ampmMappings;

            return true;
        }

        #endregion LUT DPD algorithm

        #region Private methods

        /// <summary>
        /// Logs total carrier power and the first offset's lower and upper relative powers, so the
        /// result needs at least one Offset entry.
        /// </summary>
        private void PrintLogAcpResults(Measurement.ACP.AcpMeasurmentResult result)
        {
            m_Application.Log.WriteLine(TraceLevel.Info, "  In-Channel Power is " + result.TotalCarrierPower + " dBm");
            m_Application.Log.WriteLine(TraceLevel.Info, "  1st Lower Alt Channel Power is " + result.Offset[0].LowerOffsetRelativePower + " dB");
            m_Application.Log.WriteLine(TraceLevel.Info, "  1st Upper Alt Channel Power is " + result.Offset[0].UpperOffsetRelativePower + " dB");
        }

        /// <summary>
        /// Keeps the current source window in m_BBData, reallocating only when the length changes,
        /// so later changes to m_Step1SourceSignal do not reach it.
        /// </summary>
        private void StoreOriginalPAinputPAoutput()
        {
            int bwvfmLength = m_Step1SourceSignal.Length;
            if (m_BBData == null || m_BBData.Length != bwvfmLength)
                m_BBData = new Complex[bwvfmLength];
            Array.Copy(m_Step1SourceSignal, m_BBData, bwvfmLength);
        }

        /// <summary>
        /// Cuts a circular window of the given length from the active waveform starting at
        /// m_TriggerDelay, so TriggerDelay must run first. With 1000 samples, delay 990 and h = 15,
        /// the index is 1005 % 1000 = 5. The buffer is reused when its length matches, and the
        /// method returns true on every path.
        /// </summary>
        private bool SaveBasebandInput(Connection connection, int length)
        {
            //Save base band waveform
            m_Step1BBWaveform = m_WaveformGenerator.ActiveWaveform;
            if (m_Application.DigitalPredistortionModel.DpdMode == DpdModeEnum.Extract)
            {
                m_Step1BBWaveform = m_WaveformGenerator.ActiveWaveform;
            }

            // Define the wavefrom used for DPD which is aligned with CFR.
            int bwvfmLength = m_Step1BBWaveform.Length;
            if (m_Step1SourceSignal == null || m_Step1SourceSignal.Length != length)
                m_Step1SourceSignal = new Complex[length];
            for (int h = 0; h < length; h++)
            {
                m_Step1SourceSignal[h].Real = m_Step1BBWaveform[(m_TriggerDelay + h) % bwvfmLength].Real;
                m_Step1SourceSignal[h].Imaginary = m_Step1BBWaveform[(m_TriggerDelay + h) % bwvfmLength].Imaginary;
            }

            return true;
        }
        #endregion Private methods
        /// <summary>
        /// Captures m_ProcessLength samples of the PA output before DPD and throws if the analyzer
        /// returns fewer; otherwise it returns true.
        /// </summary>
        private bool Step2CapturePAResponse(Connection connection)
        {
            m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
            m_WaveformCapture.NumberOfSamples = m_ProcessLength;
            m_WaveformCapture.Run(connection);

            m_Step2CapturedPASignal = m_WaveformCapture.Output;
            if (m_Step2CapturedPASignal.Length < m_ProcessLength)
            {
                throw new InvalidOperationException(String.Format("The length of captured signal is not long enough. It should be greater than the Number of Input Samples!"));
            }

            return true;
        }

        /// <summary>
        /// Copies the engine's coefficients and step traces into the fields and records this
        /// iteration's NMSE, logged in dB with three decimals; iterat must lie inside m_NMSE, which
        /// ExtractAndApply sizes to the iteration count.
        /// </summary>
        private void Step3DPDModelExtraction(int iterat, DPDMemoryModelExtrationAndApplyEngine dpdMemoryEngine)
        {
            DPDModelCoefficients = dpdMemoryEngine.Coefficients;
            m_Step3PAInV = dpdMemoryEngine.Step3PAInV;
            m_Step3PAOut = dpdMemoryEngine.Step3PAOut;
            m_Step3Verify_PAInV = dpdMemoryEngine.Step3Verify_PAInV;

            m_NMSE[iterat] = dpdMemoryEngine.NMSE;
            m_Application.Log.WriteLine(String.Format("NMSE of iteration {0} is {1:F3} dB.", iterat, m_NMSE[iterat]));
        }

        /// <summary>
        /// Takes the predistorted waveform and Gain2 from the engine and lowers the amplitude by
        /// Gain2 when the source supports it: 6 dBm with Gain2 = 1.5 becomes 4.5 dBm. It then
        /// downloads the waveform and captures when results are shown or iterations remain.
        /// </summary>
        private bool Step4ApplyDPD(bool isLastIterration, DPDMemoryModelExtrationAndApplyEngine dpdMemoryEngine, Connection connection)
        {
            bool success = true;

            m_Step4SignalSourceWoDPD = dpdMemoryEngine.Step4SignalSourceWoDPD;
            m_Step4SignalSourceWDPD = dpdMemoryEngine.Step4SignalSourceWDPD;
            m_Gain2 = dpdMemoryEngine.Gain2;
            
            // Only update PSG amplitude if we can support amplitude
            if (m_Application.PlaybackManager.CurrentModel.CanSupportAmplitude())
            {
                m_Application.PlaybackManager.CurrentModel.Amplitude = m_Application.PlaybackManager.CurrentModel.Amplitude - m_Gain2;
            }

            m_WaveformGenerator.WaveformDownload(connection, m_WaveformName + "_DPD", m_Step4SignalSourceWDPD);

            if (m_ShowResults || !isLastIterration)
            {
                m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
                m_WaveformCapture.NumberOfSamples = m_ProcessLength;
                m_WaveformCapture.Run(connection);
                m_Step4DPDPA_CapturedSignal = m_WaveformCapture.Output;
                if (m_Step4DPDPA_CapturedSignal.Length < m_ProcessLength)
                {
                    throw new InvalidOperationException(String.Format("The length of captured m_Step4DPDPA_CapturedSignal is not long enough. It should be greater than the Number of Input Samples!"));
                }
            }
            return success;
        }

        /// <summary>
        /// With power back-off it replays the source window under the original name and captures
        /// again. It then power-aligns up to three PA outputs (back-off, first capture, post-DPD)
        /// against m_Step2PAInputV using the threshold and scales each by its gain. The back-off
        /// step needs m_Step4PAOutputV filled by a measurement.
        /// </summary>
        private bool Step5VerifyPDPResponse(Connection connection)
        {
            bool success = true;
            if (m_Application.DigitalPredistortionModel.PowerBackOff)
            {
                success = m_WaveformGenerator.WaveformDownload(connection, m_WaveformName, m_Step1SourceSignal);
                if (!success) return false;

                m_WaveformCapture.Initialize(m_Application.CaptureManager.CurrentModel.RefPower);
                m_WaveformCapture.NumberOfSamples = m_ProcessLength;
                m_WaveformCapture.Run(connection);
                m_Step5PAOutputV = m_WaveformCapture.Output;

                if (!success) return false;
            }
            double threshold = m_Application.DigitalPredistortionModel.Threshold;
            Complex[] bbWaveformWithoutCFR = m_Step2PAInputV;

            double gainPAoutput;
            if (m_Application.DigitalPredistortionModel.PowerBackOff)
            {
                gainPAoutput = StaticMethods.PowerAlignment(m_Step5PAOutputV, bbWaveformWithoutCFR, false, threshold);
                m_PAOutputWODPD = StaticMethods.Amplify(m_Step5PAOutputV, gainPAoutput, m_Step5PAOutputV.Length);
            }

            double gainCapturedSignal = StaticMethods.PowerAlignment(m_Step2PAOutputV, bbWaveformWithoutCFR, false, threshold);
            m_PAOutupt = StaticMethods.Amplify(m_Step2PAOutputV, gainCapturedSignal, m_Step2PAOutputV.Length);

            double optputGain2 = StaticMethods.PowerAlignment(m_Step4PAOutputV, bbWaveformWithoutCFR, false, threshold);
            m_DPDPAoutput = StaticMethods.Amplify(m_Step4PAOutputV, optputGain2, m_Step4PAOutputV.Length);
            return true;
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol;
        /// it skips null or empty signals and logs PAPR and average power.
        /// </summary>
        [Conditional("DEBUG")]
        void SignalStatisticsDebug(Complex[] signal)
        {
            if (signal == null || signal.Length == 0)
                return;

            double papr;
            double average;
            StaticMethods.CalculatePAPR(signal, out papr, out average);
            m_Application.Log.Info("PAPR = {0}, Average = {1}", papr, average);
        }
    }
}
