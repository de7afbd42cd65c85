/*
 * Builds a pulsed I/Q test waveform for a power-amplifier test and plays it on the selected
 * playback instrument: an RF signal generator, an AWG with an upconverter, or an AWG alone.
 * Generate takes the processed waveform and marker from IQProcessedWaveformEngine and may
 * circular-shift them. It then derives an RF-blanking marker, runs crest factor reduction, scales
 * the peak magnitude to 1 and, with burst shaping on, builds zero-valued lead, lag and idle
 * segments. WaveformDownload uses the marker and segments left in the fields, so Generate must run
 * first; it aligns power, clips the amplitude and plays either one waveform or a sequence.
 * PlayWaveform chains both steps with cancellation checks, while SelectWaveformWoDPD and SetPower
 * reuse what an earlier download left on the instrument and in the fields.
 */
using System;
using System.Globalization;
using System.Linq;
using SignalStudio.PATest.Models;
using SignalStudio.Engine;
using System.Threading;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Holds the waveform and marker arrays shared between generation and download. Each public
    /// array property returns the stored reference itself, so a caller that changes an element
    /// changes the state used by later downloads.
    /// </summary>
    public class WaveformGenerator
    {
        /// <summary>
        /// Every step reads the waveform, CFR, DPD, PA and signal generator models, the storage,
        /// the log and the playback manager through this application object.
        /// </summary>
        private PATestApplication m_Application;

        /// <summary>
        /// Copied from the processed-waveform engine in Generate and passed to each SmallWaveform64
        /// built for download.
        /// </summary>
        public ushort PsgHardwareOptimization { get; set; }
        /// <summary>
        /// Number of samples in one off-idle block; a long idle interval is split into m_Nseg
        /// blocks of this size, and the remainder is appended to the lag segment.
        /// </summary>
        private const int BlockSize = 10000;
        /// <summary>
        /// Lead and lag segments shorter than this many samples are not downloaded as their own
        /// sequence segments; SequenceProcessing merges them into the main waveform instead.
        /// </summary>
        private const int MinSegmentLength = 60;
        /// <summary>
        /// Largest repetition count used for one off-idle entry in the sequence command.
        /// </summary>
        private const int MaxRepetitionNum = 65535;
        private const int MaxWaveformName = 15;
        /// <summary>
        /// Gets the application class to provide a delegate to the shared data
        /// </summary>
        public PATestApplication App
        {
            get { return m_Application; }
        }

        /// <summary>
        /// Only stores the application; nothing is generated until Generate runs.
        /// </summary>
        public WaveformGenerator(PATestApplication app)
        {
            m_Application= app;
        }

        /// <summary>
        /// Set from local settings in Generate, falling back to the current directory, and handed
        /// to the processed-waveform engine.
        /// </summary>
        private string m_DumpFileDirectory;

        /// <summary>
        /// Scratch buffers shared by SequenceProcessing and SequenceProcessingForM8190. They are
        /// reused across calls and reallocated only when the required length changes, so their
        /// contents belong to the latest download.
        /// </summary>
        private Complex[] m_TempWaveform;
        private byte[] m_TempMarker;

        /// <summary>
        /// Count of whole BlockSize idle blocks. ConstructBurstAndMask sets it, and
        /// SequenceProcessing reads it to decide whether an off-idle segment exists and how often
        /// it repeats.
        /// </summary>
        private int m_Nseg;

        /// <summary>
        /// Sample rate times resampling ratio, computed in Generate; ConstructBurstAndMask and
        /// SequenceProcessingForM8190 multiply interval times by it to get sample counts.
        /// </summary>
        private double m_SamplingFrequency;
        /// <summary>
        /// Gets or sets the sample rate of ActiveWaveform.
        /// </summary>
        public double SamplingFrequency
        {
            get { return m_SamplingFrequency; }
            set { m_SamplingFrequency = value; }
        }

        private Complex[] m_ActiveWaveform;
        /// <summary>
        /// Suffix appended to the waveform name to name the sequence on the signal generator;
        /// SelectWaveformWoDPD appends the same suffix to find that sequence again.
        /// </summary>
        private String SEQ = "_SEQ";
        /// <summary>
        /// Gets or sets the waveform that's ready to play.
        /// </summary>
        public Complex[] ActiveWaveform
        {
            get { return m_ActiveWaveform; }
            set { m_ActiveWaveform = value; }
        }

        /// <summary>
        /// Set during download or selection; on the AwgAndUpConverter path it holds the waveform
        /// before oversampling, not the oversampled copy that was sent.
        /// </summary>
        protected Complex[] m_PlayedWaveform;
        /// <summary>
        /// Gets or sets the waveform that's played by PaTest for measurement or DPD correction.
        /// </summary>
        public Complex[] PlayedWaveform
        {
            get { return m_PlayedWaveform; }
            set { m_PlayedWaveform = value; }
        }

        private String m_PlayedWaveformName;
        /// <summary>
        /// Gets or sets the waveform's name on db file that's played by PaTest for measurement or DPD correction.
        /// </summary>
        public String PlayedWaveformName
        {
            get { return m_PlayedWaveformName; }
            set { m_PlayedWaveformName = value; }
        }

        /// <summary>
        /// Generate sizes it to match ActiveMarker, and BuildRfBlankingMarker fills it with one 0
        /// or 1 per sample; CFR receives it and it is published as PulseMarker.
        /// </summary>
        private byte[] m_RFBlankingMarker;
        /// <summary>
        /// Gets or sets the marker with the fitting width of each pulse.
        /// </summary>
        public byte[] RFBlankingMarker
        {
            get { return m_RFBlankingMarker; }
            set { m_RFBlankingMarker = value; }
        }

        private Complex[] m_ActiveWaveformWithoutCFR;
        /// <summary>
        /// Gets or sets the active waveform before crest factor reduction.
        /// </summary>
        public Complex[] ActiveWaveformWithoutCFR
        {
            get { return m_ActiveWaveformWithoutCFR; }
            set { m_ActiveWaveformWithoutCFR = value; }
        }

        /// <summary>
        /// Burst segments, built by ConstructBurstAndMask for the signal generator or rebuilt by
        /// SequenceProcessingForM8190 for the AWG; every I/Q sample in them is zero, and only their
        /// markers carry information.
        /// </summary>
        private Complex[] m_LeadIdleWaveform;
        private Complex[] m_LagIdleWaveform;
        private Complex[] m_OffIdleWaveform;

        public Complex[] LeadIdleWaveform
        {
            get { return m_LeadIdleWaveform; }
            set { m_LeadIdleWaveform = value; }
        }

        public Complex[] LagIdleWaveform
        {
            get { return m_LagIdleWaveform; }
            set { m_LagIdleWaveform = value; }
        }

        public Complex[] OffIdleWaveform
        {
            get { return m_OffIdleWaveform; }
            set { m_OffIdleWaveform = value; }
        }

        private byte[] m_ActiveMarker;
        /// <summary>
        /// Gets or sets the marker of the active waveform.
        /// </summary>
        public byte[] ActiveMarker
        {
            get { return m_ActiveMarker; }
            set { m_ActiveMarker = value; }
        }

        /// <summary>
        /// Lead markers carry the RF-control flag byte on every sample. Lag markers carry it only
        /// over the lag interval, and the appended idle remainder stays 0. Off-idle markers are all
        /// 0.
        /// </summary>
        private byte[] m_LeadIdleMarker;
        private byte[] m_LagIdleMarker;
        private byte[] m_OffIdleMarker;

        public byte[] LeadIdleMarker
        {
            get { return m_LeadIdleMarker; }
            set { m_LeadIdleMarker = value; }
        }

        public byte[] LagIdleMarker
        {
            get { return m_LagIdleMarker; }
            set { m_LagIdleMarker = value; }
        }

        public byte[] OffIdleMarker
        {
            get { return m_OffIdleMarker; }
            set { m_OffIdleMarker = value; }
        }

        /// <summary>
        /// Filled by AlignPower from the waveform actually sent, or copied from the active values
        /// in SelectWaveformWoDPD; its PAPR is what UpdateSARefPower receives.
        /// </summary>
        protected double m_PlayedWaveformPAPR;
        /// <summary>
        /// Gets or sets PAPR information of the played waveform.
        /// </summary>
        public double PlayedWaveformPAPR
        {
            get { return m_PlayedWaveformPAPR; }
            set { m_PlayedWaveformPAPR = value; }
        }

        protected double m_PlayedWaveformAverage;
        /// <summary>
        /// Gets or sets Average Power information of the played waveform.
        /// </summary>
        public double PlayedWaveformAverage
        {
            get { return m_PlayedWaveformAverage; }
            set { m_PlayedWaveformAverage = value; }
        }

        private double m_ActiveWaveformPAPR;
        /// <summary>
        /// Gets or sets PAPR information of the active waveform.
        /// </summary>
        public double ActiveWaveformPAPR
        {
            get { return m_ActiveWaveformPAPR; }
            set { m_ActiveWaveformPAPR = value; }
        }

        private double m_ActiveWaveformAverage;
        /// <summary>
        /// Gets or sets Average Power information of the active waveform.
        /// </summary>
        public double ActiveWaveformAverage
        {
            get { return m_ActiveWaveformAverage; }
            set { m_ActiveWaveformAverage = value; }
        }
        /// <summary>
        /// Taken from the waveform model in Generate; while it is still empty, SelectWaveformWoDPD
        /// refuses to select anything.
        /// </summary>
        private string m_WaveformName= string.Empty;
        public string WaveformName
        {
            get { return m_WaveformName; }
            set { m_WaveformName = value; }
        }
        /// <summary>
        /// Runs the whole generation chain and stores every result in fields; it returns true or
        /// throws. WaveformDownload and SelectWaveformWoDPD read the marker, sample rate and
        /// segments set here.
        /// </summary>
        public virtual bool Generate()
        {
            m_WaveformName = m_Application.WaveformModel.WaveformName;
            m_DumpFileDirectory = m_Application.Get<PATestLocalSettings>().Return(x => x.DumpFileDiretory, ".");
            // The effective rate after resampling: 100 MHz with a ratio of 2 gives 200 MHz, and
            // this rate later turns burst interval times into sample counts.
            m_SamplingFrequency = m_Application.WaveformModel.SampleRate * m_Application.WaveformModel.ResamplingRatio;

            // The engine's hardware optimization setting and marker are taken over before any
            // shifting is applied.
            IQProcessedWaveformEngine engine = IQProcessedWaveformEngine.CreateIQProcessedWaveformEngine(m_Application);
            engine.DumpFileDirectory = m_DumpFileDirectory;
            engine.Generate();
            PsgHardwareOptimization = engine.PsgHardwareOptimization;
            m_ActiveMarker = engine.ActiveMarker;
            Complex[] waveform = engine.ActiveWaveform;

            // Circular shift
            if (m_Application.WaveformModel.CircularShift != 0)
            {
                // Waveform and marker are shifted by the same amount so they stay aligned. The
                // marker is then rewritten by two SetBits calls: the first spans its full length
                // with value 0, the second its first 10 samples with value 1.
                waveform = waveform.Shift((int) m_Application.WaveformModel.CircularShift);
                m_ActiveMarker = m_ActiveMarker.Shift((int) m_Application.WaveformModel.CircularShift);
                m_ActiveMarker.SetBits(0, 0, m_ActiveMarker.Length, (byte) 0);
                m_ActiveMarker.SetBits(0, 0, 10, (byte) 1);
            }

            // The pre-CFR copy lives in its own buffer, reused when the length is unchanged, and
            // is published to storage as TraceBeforeCfr.
            if (m_ActiveWaveformWithoutCFR == null || m_ActiveWaveformWithoutCFR.Length != waveform.Length)
            {
                m_ActiveWaveformWithoutCFR = new Complex[waveform.Length];
            }
            Array.Copy(waveform, m_ActiveWaveformWithoutCFR, waveform.Length);

            // Resized to match ActiveMarker, because BuildRfBlankingMarker writes index by index
            // up to ActiveMarker.Length.
            if (m_RFBlankingMarker == null || m_RFBlankingMarker.Length != m_ActiveMarker.Length)
            {
                m_RFBlankingMarker = new byte[m_ActiveMarker.Length];
            }
            this.BuildRfBlankingMarker();
            
            // These entries are stored before DrawIQData runs. CfrState starts false and becomes
            // true, together with TraceAfterCfr, only when CFR is enabled.
            m_Application.Get<Storage>()["SampleRate"] = engine.SamplingFrequency;
            m_Application.Get<Storage>()["TraceBeforeCfr"] = m_ActiveWaveformWithoutCFR;
            m_Application.Get<Storage>()["PulseMarker"] = m_RFBlankingMarker;
            m_Application.Get<Storage>()["CfrState"] = false;

            m_Application.WaveformModel.DrawIQData();

            // The CFR engine's ActiveWaveform is taken as the active waveform even when CFR is
            // disabled, so the rest of the chain always reads the engine's output.
            CrestFactorReductionEngine cfrEngine = CrestFactorReductionEngine.CreateCrestFactorReductionEngine(m_Application);
            cfrEngine.Run(waveform, m_RFBlankingMarker);
            m_ActiveWaveform = cfrEngine.ActiveWaveform;

            if (m_Application.CrestFactorReductionModel.Enabled)
            {
                m_Application.Log.WriteLine("After CFR:");
                m_Application.Log.WriteLine(string.Format("  PAPR      : {0:F3} dB", cfrEngine.PaprAfterCFR));
                m_Application.Log.WriteLine(string.Format("  ΔEVM : {0:F3} %", cfrEngine.DeltaEvm));


                m_Application.Get<Storage>()["TraceAfterCfr"] = cfrEngine.ActiveWaveform;
                m_Application.Get<Storage>()["CfrState"] = true;

            }

            double maxMagnitude = m_ActiveWaveform.MaxMagnitude();
            if (maxMagnitude > 0)
            {
                for (int index = 0; index < m_ActiveWaveform.Length; index++)
                {
                    m_ActiveWaveform[index].Real /= maxMagnitude;
                    m_ActiveWaveform[index].Imaginary /= maxMagnitude;
                }
            }


            m_Application.Get<Storage>()["DeltaEvm"] = cfrEngine.DeltaEvm;
            m_Application.CrestFactorReductionModel.DrawCcdf();

            // Burst segments are built after normalization. A too-long idle interval makes
            // ConstructBurstAndMask throw, which aborts Generate before PAPR is computed.
            if (m_Application.WaveformModel.BurstShapeMask)
            {
                ConstructBurstAndMask();
            }
            // PAPR and average power are computed on the normalized waveform.
            StaticMethods.CalculatePAPR(m_ActiveWaveform, out m_ActiveWaveformPAPR, out m_ActiveWaveformAverage);


            // The measured PAPR is written back to the model only in Auto mode and only while DPD
            // is off.
            if (!m_Application.DigitalPredistortionModel.Enabled && m_Application.WaveformModel.PaprCalculation == AutoManual.Auto)
            {
                m_Application.WaveformModel.Papr = m_ActiveWaveformPAPR;
            }
                                
            return true;
        }

        /// <summary>
        /// Picks the first of the four marker channels mapped to RF blanking and extracts that
        /// channel's bit from each ActiveMarker byte, with marker 1 as bit 0. With Marker3Mapping
        /// set to RfBlanking, markerIndex is 2, and a marker byte 0x06 gives (0x06 &gt;&gt; 2)
        /// &amp; 1 = 1. When no channel is mapped, every sample gets 1. m_RFBlankingMarker must be
        /// at least as long as m_ActiveMarker.
        /// </summary>
        private void BuildRfBlankingMarker()
        {
            MarkerMappingEnum[] mappings = new MarkerMappingEnum[]
                                               {
                                                   this.App.WaveformModel.Marker1Mapping, this.App.WaveformModel.Marker2Mapping, 
                                                   this.App.WaveformModel.Marker3Mapping, this.App.WaveformModel.Marker4Mapping
                                               };
            int markerIndex = -1;
            for (int i = 0; i < mappings.Length; i++)
            {
                if (mappings[i] == MarkerMappingEnum.RfBlanking)
                {
                    markerIndex = i;
                    break;
                }
            }

            if (markerIndex >= 0)
            {
                for (int i = 0; i < m_ActiveMarker.Length; i++)
                {
                    m_RFBlankingMarker[i] = ((m_ActiveMarker[i] >> markerIndex) & 0x01) > 0 ? (byte)1 : (byte)0; 
                }
            }
            else
            {
                for (int i = 0; i < m_ActiveMarker.Length; i++)
                {
                    m_RFBlankingMarker[i] = 1;
                }
            }
        }

        /// <summary>
        /// Turns the lead, lag and idle times into even sample counts and builds the burst segments
        /// with their marker flags. Each count is truncated to an integer, then raised to even:
        /// 1050 stays 1050, while 1001 becomes 1002. The idle count is split into m_Nseg full
        /// BlockSize blocks, played as one repeated segment, and the remainder is appended to the
        /// lag segment. An idle of 25000 samples gives m_Nseg 2 and a 5000-sample remainder, so a
        /// lag of 200 makes a 5200-sample lag segment.
        /// </summary>
        private void ConstructBurstAndMask()
        {
            int lead = (int)(m_Application.WaveformModel.T1LeadInterval * m_SamplingFrequency);
            lead = lead + (lead % 2 == 0 ? 0 : 1);

            int lag = (int)(m_Application.WaveformModel.T3LagInterval * m_SamplingFrequency);
            lag = lag + (lag % 2 == 0 ? 0 : 1);

            int idle = (int)(m_Application.WaveformModel.T4IdleInterval * m_SamplingFrequency);
            idle = idle + (idle % 2 == 0 ? 0 : 1);

            int idleInterval = idle;

            m_Nseg = (int)Math.Floor(idleInterval / (double)BlockSize);
            int lastIdleWaveformSegmentLength = idleInterval - (BlockSize * m_Nseg);

            // From 16384 blocks on, that is an idle count of 163,840,000 samples or more, the
            // method throws before any buffer is touched.
            if (m_Nseg > 16383)
            {
                throw new ArgumentOutOfRangeException("The idle interval is too much long!");
            }

            // Bit mask of the marker channels mapped to RF control, marker 1 as bit 0 through
            // marker 4 as bit 3; mapping markers 1 and 3 gives 1 + 4 = 5.
            byte flags = 0;
            if (m_Application.WaveformModel.Marker1Mapping == MarkerMappingEnum.RfControl)
                flags += 1;
            if (m_Application.WaveformModel.Marker2Mapping == MarkerMappingEnum.RfControl)
                flags += 2;
            if (m_Application.WaveformModel.Marker3Mapping == MarkerMappingEnum.RfControl)
                flags += 4;
            if (m_Application.WaveformModel.Marker4Mapping == MarkerMappingEnum.RfControl)
                flags += 8;

            int lagIdleLength = lag + lastIdleWaveformSegmentLength;
            // Buffers are reused while their length still fits and reallocated otherwise; the
            // clears below reset reused ones.
            if (m_LeadIdleWaveform == null || m_LeadIdleWaveform.Length != lead)
            {
                m_LeadIdleWaveform = new Complex[lead];
            }

            if (m_LeadIdleMarker == null || m_LeadIdleMarker.Length != lead)
            {
                m_LeadIdleMarker = new byte[lead];
            }

            if (m_LagIdleWaveform == null || m_LagIdleWaveform.Length != lagIdleLength)
            {
                m_LagIdleWaveform = new Complex[lagIdleLength];
            }

            if (m_LagIdleMarker == null || m_LagIdleMarker.Length != lagIdleLength)
            {
                m_LagIdleMarker = new byte[lagIdleLength];
            }

            // The off-idle block is only created when at least one full block exists. Otherwise
            // the earlier arrays stay in place, but SequenceProcessing skips them because m_Nseg
            // is 0.
            if (m_Nseg > 0)
            {
                m_OffIdleWaveform = new Complex[BlockSize];
                m_OffIdleMarker = new byte[BlockSize];

                Array.Clear(m_OffIdleWaveform, 0, BlockSize);
                Array.Clear(m_OffIdleMarker, 0, BlockSize);
            }

            // Build default waveforms
            // Waveform is zeros
            Array.Clear(m_LeadIdleWaveform, 0, lead);
            Array.Clear(m_LagIdleWaveform, 0, lagIdleLength);
            // Markers are equal to flags

            Array.Clear(m_LeadIdleMarker, 0, lead);
            Array.Clear(m_LagIdleMarker, 0, lagIdleLength);

      
            for (int i = 0; i < lead; i++)
            {
                m_LeadIdleMarker[i] = flags;
            }

            // Only the first lag samples of the lag segment get the flags; the idle remainder
            // after them stays 0 from the clear.
            for (int i = 0; i < lag; i++)
            {
                m_LagIdleMarker[i] = flags;
            }
        }

        /// <summary>
        /// Sends a waveform to the current playback instrument and starts playback. The length must
        /// be even, and this is checked before any instrument work. The marker comes from
        /// m_ActiveMarker, so Generate must have produced a marker matching this waveform. The
        /// waveform is power-aligned and the amplitude clipped, then it is played either alone or,
        /// with burst shaping, as a sequence, and instrument errors are logged at the end.
        /// </summary>
        public virtual bool WaveformDownload(Connection connection, string waveformName, Complex[] waveform)
        {
            Complex[] playWaveform = waveform;
            byte[] playMarker = m_ActiveMarker;

            int waveformLength = waveform.Length;
            if (waveformLength % 2 != 0)
            {
                throw new InvalidOperationException("The waveform length should be even.");
            }

            
           // For the AWG-with-upconverter configuration, an enabled correction filter replaces
           // both the waveform and m_ActiveMarker with the calibration engine's output. A mismatch
           // between the playback sample clock and the calibration rate only logs a warning, and
           // the correction is still applied.
           if (this.App.PlaybackManager.CurrentModel.Name == "AwgAndUpConverter")
            {
                var awgModel = (AxieAwgModel) App.PlaybackManager.CurrentModel.GetSubModel<AxieAwgModel>();
                var cal = this.App.PlaybackManager.CurrentModel.CalibrationModel;
                if (cal.CorrectionFilterEnabled)
                {
                    if (App.PlaybackManager.CurrentModel.SampleClock != cal.SampleRate)
                    {
                        this.App.Log.Warning("The waveform sample rate after resampling dosen't match calibration sample rate. Please check waveform sample rate, resampling ratio or calibration sample rate.");
                    }                       
                    var calEngine = new Hardware.Calibration.Engine.CalibrationEngine(true, cal.FileName, cal.SampleRate, cal.SampleRate);
                    calEngine.Run(waveform, m_ActiveMarker);
                    waveform = calEngine.ActiveWaveform;
                    m_ActiveMarker = calEngine.Marker;

                    playWaveform = waveform;
                    playMarker = m_ActiveMarker;
                }

                // Oversampling goes through single-precision buffers: the input is copied to
                // ComplexF, resampled into a buffer oversamplingRatio times longer, and copied
                // back to Complex. With 1000 samples and a ratio of 4 the sent waveform has 4000
                // samples, and the marker is interpolated by the same ratio so it stays aligned.
                int oversamplingRatio = awgModel.OversamplingRatio;
                if (oversamplingRatio > 1)
                {
                    ComplexF[] playWaveformF = new ComplexF[waveformLength * oversamplingRatio];
                    ComplexF[] activeWaveformF = new ComplexF[waveformLength];
                    for (int i = 0; i < waveformLength; i++)
                    {
                        activeWaveformF[i].Real = (float) waveform[i].Real;
                        activeWaveformF[i].Imaginary = (float) waveform[i].Imaginary;
                    }

                    DspMethods.Resample(activeWaveformF, playWaveformF, -1);

                    playWaveform = new Complex[playWaveformF.Length];
                    for (int i = 0; i < playWaveformF.Length; i++)
                    {
                        playWaveform[i].Real = (float)playWaveformF[i].Real;
                        playWaveform[i].Imaginary = (float)playWaveformF[i].Imaginary;
                    }
                    
                    playMarker = DspMethods.InterpolateMarker(playMarker, (int) oversamplingRatio);
                }
                // On this path the recorded played waveform is the one before oversampling, while
                // the oversampled playWaveform is what gets sent.
                m_PlayedWaveform = waveform;
            }
            else
            {
                m_PlayedWaveform = playWaveform;
            }


           

            // PAPR and average power come from the waveform actually sent, and the amplitude is
            // clipped before any instrument receives settings.
            this.AlignPower(playWaveform);
            this.ClipPaMaxInputPowr();

            // The model is pushed to the signal generator first. With ALC off, power search is
            // switched on before the waveform is loaded, and a search runs once after ARB and RF
            // output are on.
            if (this.App.PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
            {
                var instSG = connection.SG;
                instSG.Send("*CLS");//Rev <= 7 might have a error after this command (preset), so it moves to the top of this function.

                // Don't use hardware Realtime Application in order to avoid PowerSearch failures.
                instSG.RealtimeApplicationEnabled = false;

                instSG.UpdateModelToInstrument(m_Application.SignalGeneratorModel);
                if (!m_Application.SignalGeneratorModel.AlcEnabled)
                {
                    instSG.Send(":SOURce:POWer:ALC:SEARch 1");
                    instSG.Query("*OPC?");
                }

                // Without burst shaping, a single waveform is played under the given name. With
                // burst shaping, the segments from ConstructBurstAndMask are combined into a
                // sequence, and SequenceProcessing records the sequence name as the played name.
                if (!m_Application.WaveformModel.BurstShapeMask)
                {
                    PlaySmallWaveform64(waveformName, playWaveform, playMarker, instSG);
                    m_PlayedWaveformName = waveformName;
                }
                else
                {
                    SequenceProcessing(waveformName, instSG, playWaveform, playMarker);
                }

                instSG.ArbEnabled = true;
                // If ARB still reads as off after being switched on, the error queue is read. An
                // error beginning with +703 is replaced by a settings-and-licenses message; any
                // other text is passed through in the exception.
                if (!instSG.ArbEnabled)
                {
                    string err = instSG.CheckErrorQueue();
                    string errMessage = err.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : err;

                    throw new InvalidInstrumentException(errMessage);
                }

                instSG.RFOutputEnabled = m_Application.SignalGeneratorModel.RFOutputEnabled;

                if (!m_Application.SignalGeneratorModel.AlcEnabled)
                {
                    instSG.DoPowerSearchOnce();
                }

                if (m_Application.SignalGeneratorModel.DCCalibrationEnabled)
                {
                    instSG.ExecuteDCCalibration();
                }
            }
            else if(this.App.PlaybackManager.CurrentModel.Name == "AwgAndUpConverter")
            {
                // The upconverter is aborted before either instrument receives new settings.
                var instAWG = connection.Get<AxieAwg>();

                var instConverter = connection.Get<Upconverter>();

                instConverter.Abort();

                instAWG.UpdateModelToInstrument(m_Application.SignalGeneratorModel.AxieAwgModel);
                instConverter.UpdateModelToInstrument(m_Application.SignalGeneratorModel.UpconverterModel);                

                if (!m_Application.WaveformModel.BurstShapeMask)
                {
                    PlaySmallWaveform64(waveformName, playWaveform, playMarker, instAWG);
                    m_PlayedWaveformName = waveformName;
                }
                else
                {
                    SequenceProcessingForM8190(waveformName, instAWG, playWaveform, playMarker);
                }

                if (instAWG.InstrumentCoupleState)
                {
                    // A coupled AWG starts both channels with one INIT command; an uncoupled one
                    // needs each channel started separately.
                    instAWG.Send(":INIT:IMM");
                }
                else
                {
                    instAWG.Send(":INIT:IMM1");
                    instAWG.Send(":INIT:IMM2");
                }
                instAWG.Query("*OPC?");

                if (m_Application.SignalGeneratorModel.AxieAwgModel.TriggerSource == AxieAwgTriggerSource.External)
                {
                    this.m_Application.Log.Warning("External trigger signal need to be activated, otherwise no ARB signal output");
                }
                instConverter.RFOutputEnabled = m_Application.SignalGeneratorModel.UpconverterModel.RFOutputEnabled;

                // A SmallWaveform64 with the played markers is built only to compute the RMS for
                // the upconverter power search; the routed pulse marker value minus one is passed
                // as the marker index.
                SmallWaveform64 waveform64 = new SmallWaveform64(playWaveform) { WaveformName = waveformName };
                SmallWaveform64 rmsWaveform = waveform64; //For Calculate RMS from MarkA(Marker 1)
                rmsWaveform.WriteMarkers(0, playMarker);

                if (m_Application.SignalGeneratorModel.UpconverterModel.RFOutputEnabled && !m_Application.SignalGeneratorModel.UpconverterModel.AlcEnabled)
                {
                    double rms = rmsWaveform.CalculateRms((int)m_Application.SignalGeneratorModel.MarkerRoutingPulse - 1);

                    if (ModelNumberInfo.IsEsgPsg(instConverter.HardwareResource.ModelNumber))
                    {
                        Thread.Sleep(1000);// For B: need wait until AWG stablized. otherwise get power level of 20dBm, FC can't help
                    }
                    // The power search uses the larger of the two AWG channel output amplitudes.
                    instConverter.DoPowerSearch(m_Application.SignalGeneratorModel.UpconverterModel,
                        rms,
                        Math.Max
                            (
                                m_Application.SignalGeneratorModel.AxieAwgModel.Channel1Model.OutputAmplitude,
                                m_Application.SignalGeneratorModel.AxieAwgModel.Channel2Model.OutputAmplitude
                            ));
                }

                if (m_Application.SignalGeneratorModel.UpconverterModel.DCCalibrationEnabled)
                {
                    instConverter.ExecuteDCCalibration(true);
                }
            }
            else if (this.App.PlaybackManager.CurrentModel.Name == "AxieAwg")
            {
                // The AWG-only path loads and starts the waveform but has no power search, RF
                // output or DC calibration step.
                var instAWG = connection.Get<AxieAwg>();
                instAWG.UpdateModelToInstrument(m_Application.SignalGeneratorModel.AxieAwgModel);

                if (!m_Application.WaveformModel.BurstShapeMask)
                {
                    PlaySmallWaveform64(waveformName, playWaveform, playMarker, instAWG);
                    m_PlayedWaveformName = waveformName;
                }
                else
                {
                    SequenceProcessingForM8190(waveformName, instAWG, playWaveform, playMarker);
                }

                if (instAWG.InstrumentCoupleState)
                {
                    instAWG.Send(":INIT:IMM");
                }
                else
                {
                    instAWG.Send(":INIT:IMM1");
                    instAWG.Send(":INIT:IMM2");
                }
            }
        

            // Instrument error queues are checked after every playback path.
            ErrorHandling(connection);
            return true;
        }

        /// <summary>
        /// Reads one SYST:ERR? entry per instrument and logs its message. The reply is split at
        /// commas and a leading '+' is stripped from the code, so +0,"No error" gives code 0 and
        /// nothing is logged. On the signal generator, code 628 is not logged itself: the next
        /// entry is read, its message logged if nonzero, and a Runtime Scaling hint added when that
        /// entry is 628 again. The branch is chosen by ConfigurationType rather than the playback
        /// model name used elsewhere.
        /// </summary>
        protected virtual void ErrorHandling(Connection connection)
        {
            if (m_Application.SignalGeneratorModel.ConfigurationType == "RFSignalGenerator")
            {
                var instSG = connection.SG;
                string[] syntErr = instSG.Query("SYST:ERR?").Split(new char[] { ',' });
                if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                {
                    if (syntErr[0].TrimStart(new char[] { '+' }) == "628")
                    {
                        syntErr = instSG.Query("SYST:ERR?").Split(new char[] { ',' });
                    }

                    if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                    {
                        m_Application.Log.Warning(syntErr[1]);
                    }


                    if (syntErr[0].TrimStart(new char[] { '+' }) == "628")
                    {
                        m_Application.Log.Warning(
                            "To get rid of the error, DAC Overrange, you can decrease SG's Runtime Scaling at the cost of SNR.");
                    }
                }

                bool autoRuntimeScaling = false;
                if (autoRuntimeScaling)
                {
                    while (syntErr[0].TrimStart(new char[] { '+' }) == "628")
                    {
                        syntErr = instSG.Query("SYST:ERR?").Split(new char[] { ',' });
                        if (syntErr[0].TrimStart(new char[] { '+' }) == "628")
                        {
                            m_Application.SignalGeneratorModel.RuntimeScaling -= 2.0;
                            instSG.RuntimeScaling = m_Application.SignalGeneratorModel.RuntimeScaling;
                            Thread.Sleep(1000);
                        }
                    }
                }
                
            }
            if (m_Application.SignalGeneratorModel.ConfigurationType == "AwgAndUpConverter")
            {
                var instUpConv = connection.Get<Upconverter>();
                string[] syntErr = instUpConv.Query("SYST:ERR?").Split(new char[] { ',' });
                if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                {
                    if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                    {
                        m_Application.Log.Warning("From " + instUpConv.InstrumentModelNumber + ": " + syntErr[1]);
                    }
                }

                var instAWG = connection.Get<AxieAwg>();
                // The AWG query timeout is raised to 60000 ms before its error queue is read.
                instAWG.TimeoutInMS = 60000;
                syntErr = instAWG.Query("SYST:ERR?").Split(new char[] { ',' });
                if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                {
                    if (syntErr[0].TrimStart(new char[] { '+' }) != "0")
                    {
                        m_Application.Log.Warning("From " + instAWG.InstrumentModelNumber + ": " + syntErr[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Caps the playback amplitude at the PA input power limit plus input loss and warns when
        /// it does so. With a 5 dBm limit and 2 dB loss, a requested 10 dBm becomes 7 dBm. Models
        /// without amplitude support are left alone.
        /// </summary>
        internal void ClipPaMaxInputPowr()
        {
            if (m_Application.PlaybackManager.CurrentModel.CanSupportAmplitude())
            {
                if (m_Application.PlaybackManager.CurrentModel.Amplitude > m_Application.PAModel.PAInputPowerLimit + m_Application.PAModel.LossIn)
                {
                    m_Application.PlaybackManager.CurrentModel.Amplitude = m_Application.PAModel.PAInputPowerLimit + m_Application.PAModel.LossIn;
                    m_Application.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
                    
                }
            }
        }

        /// <summary>
        /// With mirror spectrum enabled, a conjugated copy (Q negated) is sent, which flips the
        /// spectrum around the carrier; the caller's array stays unchanged. The player writes an
        /// output file, whose name is recorded in PlayedFile.
        /// </summary>
        private void PlaySmallWaveform64(string waveformName, Complex[] activeWaveform, byte[] marker, SignalGenerator sg)
        {
            Complex[] waveform = activeWaveform;
            if (this.App.PlaybackManager.CurrentModel.MirrorSpectrumEnabled)
            {
                waveform = new Complex[activeWaveform.Length];
                for (int i = 0; i < waveform.Length; i++)
                {
                    waveform[i].Real = activeWaveform[i].Real;
                    waveform[i].Imaginary = -activeWaveform[i].Imaginary;
                }
            }
            
            SmallWaveform64 waveform64 = new SmallWaveform64(waveform) { WaveformName = waveformName };
            waveform64.PsgHardwareOptimization = this.PsgHardwareOptimization;
            
            waveform64.WriteMarkers(0, marker);
            waveform64.SampleRate = this.App.PlaybackManager.CurrentModel.SampleClock;

            WaveformPlayer player = new WaveformPlayer(m_Application, sg, waveform64);
            player.Run(null);

            PlayedFile = waveform64.OutputFileName;
        }

        /// <summary>
        /// Packages the waveform the same way, but applies no mirror-spectrum handling and starts
        /// playback through RunEx with the instrument.
        /// </summary>
        private void PlaySmallWaveform64(string waveformName, Complex[] activeWaveform, byte[] marker,Instrument sg)
        {
            SmallWaveform64 waveform64 = new SmallWaveform64(activeWaveform) { WaveformName = waveformName};
            waveform64.PsgHardwareOptimization = this.PsgHardwareOptimization;
            
            waveform64.WriteMarkers(0, marker);
            waveform64.SampleRate = this.App.PlaybackManager.CurrentModel.SampleClock;
            WaveformPlayer player = new WaveformPlayer(m_Application, sg, waveform64);
            player.RunEx(sg);

            PlayedFile = waveform64.OutputFileName;
        }


        /// <summary>
        /// Output file name of the last SmallWaveform64 played.
        /// </summary>
        internal string PlayedFile { get; set; }



        /// <summary>
        /// Calculates PAPR and average power of the played waveform and updates the reference power.
        /// </summary>
        protected void AlignPower(Complex[] playedWaveform)
        {
            StaticMethods.CalculatePAPR(playedWaveform, out m_PlayedWaveformPAPR, out m_PlayedWaveformAverage);



            m_Application.Log.WriteLine(string.Format("PAPR of the I/Q signal is {0:F3} dB.", m_PlayedWaveformPAPR));
            m_Application.Log.WriteLine(string.Format("Average power of the I/Q signal is {0:F3} dB.", m_PlayedWaveformAverage));
            // The analyzer reference power is refreshed from the PAPR of the waveform being sent.
            m_Application.UpdateSARefPower(m_PlayedWaveformPAPR);
            if (!m_Application.MeasurementModel.Enabled)
            {
                var mode = m_Application.DigitalPredistortionModel.DpdMode;
            }
           
        }
        #region Waveform Download Implementation

        /// <summary>
        /// Builds and plays a signal generator sequence: an optional lead segment, the main
        /// waveform, an optional lag segment, then the off-idle block repeated m_Nseg times. It
        /// relies on the segment arrays and m_Nseg from ConstructBurstAndMask, so Generate with
        /// burst shaping must have run. A 40-sample lead and a 200-sample lag around a 1000-sample
        /// waveform give a 1040-sample main segment, a separate lag segment, and no lead segment.
        /// </summary>
        private void SequenceProcessing(string waveformName, SignalGenerator sg, Complex[] waveform, byte[] marker)
        {


            string lagWfmQuery = string.Empty;
            string leadWfmQuery = string.Empty;
            string idleWfmQuery = string.Empty;
            string playedArbName = string.Empty;
            string segName = string.Empty;

            // The main segment grows by the length of each short edge merged into it.
            int waveformLength = waveform.Length;
            // Check segment length, as some segments are too short.
            if (m_LeadIdleWaveform.Length < MinSegmentLength)
            {
                waveformLength += m_LeadIdleWaveform.Length;
            }
            if (m_LagIdleWaveform.Length < MinSegmentLength)
            {
                waveformLength += m_LagIdleWaveform.Length;
            }

            if (m_TempWaveform == null || m_TempWaveform.Length != waveformLength)
            {
                m_TempWaveform = new Complex[waveformLength];
            }
            if (m_TempMarker == null || m_TempMarker.Length != waveformLength)
            {
                m_TempMarker = new byte[waveformLength];
            }

            int validDataPointsLength = 0;
            // Copies go in the order lead, waveform, lag, with validDataPointsLength as the write
            // offset, which matches the length computed above.
            if (m_LeadIdleWaveform.Length < MinSegmentLength)
            {
                Array.Copy(m_LeadIdleWaveform, m_TempWaveform, m_LeadIdleWaveform.Length);
                Array.Copy(m_LeadIdleMarker, m_TempMarker, m_LeadIdleMarker.Length);
                validDataPointsLength += m_LeadIdleWaveform.Length;
            }            

            Array.Copy(waveform, 0, m_TempWaveform, validDataPointsLength, waveform.Length);
            Array.Copy(marker, 0, m_TempMarker, validDataPointsLength, marker.Length);
            
            validDataPointsLength += waveform.Length;

            if (m_LagIdleWaveform.Length < MinSegmentLength)
            {
                Array.Copy(m_LagIdleWaveform, 0, m_TempWaveform, validDataPointsLength, m_LagIdleWaveform.Length);
                Array.Copy(m_LagIdleMarker, 0, m_TempMarker, validDataPointsLength, m_LagIdleMarker.Length);
                validDataPointsLength += m_LagIdleWaveform.Length;
            }

          
            // Segment names append a digit to the base name: 1 for lead, 2 for lag, 3 for
            // off-idle. Each sequence entry reads "WFM1:name",count,All; the lead entry carries
            // the trailing separator, and later entries carry a leading one.
            if (m_LeadIdleWaveform.Length >= MinSegmentLength)
            {
                segName = waveformName + 1;
                sg.Download(m_LeadIdleWaveform, segName, false);
                sg.DownloadMarker(m_LeadIdleMarker, segName);

                leadWfmQuery = "\"WFM1:" + segName + "\"";
                leadWfmQuery += ",1,All, ";
            }
            bool play = false;
            double rms = 0.0, peak=0.0;
            if (play)
            {
                sg.Download(m_TempWaveform, waveformName, false);
                sg.DownloadMarker(m_TempMarker, waveformName);
            }
            else
            {
                // Mirror spectrum is applied in place by negating Q of the merged buffer; the
                // separately downloaded segments are all zeros and need no change. The player is
                // told not to select the waveform after download, and its RMS and peak feed the
                // sequence header.
                if (this.App.PlaybackManager.CurrentModel.MirrorSpectrumEnabled)
                {
                    for (int i = 0; i < m_TempWaveform.Length; i++)
                    {
                        m_TempWaveform[i].Imaginary = -m_TempWaveform[i].Imaginary;
                    }
                }
                SmallWaveform64 waveform64 = new SmallWaveform64(m_TempWaveform) { WaveformName = waveformName};
                waveform64.PsgHardwareOptimization = this.PsgHardwareOptimization;
                                
                waveform64.WriteMarkers(0, m_TempMarker);

                WaveformPlayer player = new WaveformPlayer(m_Application, sg, waveform64);
                player.SelectedAfterDownload = false;
                player.Run(null);

                PlayedFile = waveform64.OutputFileName;
                rms = waveform64.Rms;
                peak = waveform64.PeakValue;
            }

            playedArbName = "\"WFM1:" + waveformName + "\"";
            playedArbName += ",1,All";

            if (m_LagIdleWaveform.Length >= MinSegmentLength)
            {
                segName = waveformName + 2;
                sg.Download(m_LagIdleWaveform, segName, false);
                sg.DownloadMarker(m_LagIdleMarker, segName);

                lagWfmQuery = ", \"WFM1:" + segName + "\"";
                lagWfmQuery += ",1,All";
            }

            if (m_Nseg > 0)
            {
                segName = waveformName + 3;
                sg.Download(m_OffIdleWaveform, segName, false);
                sg.DownloadMarker(m_OffIdleMarker, segName);

                // The repetition count of the off-idle entry is m_Nseg: an idle of 25000 samples
                // repeats the 10000-sample block twice.
                if (m_Nseg < 65535)
                {
                    idleWfmQuery = ", \"WFM1:" + segName + "\"";
                    idleWfmQuery += "," + m_Nseg + ",All";
                }
                else
                {
                    int segNum = (int)Math.Floor(m_Nseg / 65535.0);
                    int remainderNum = m_Nseg % MaxRepetitionNum;
                    for (int i = 0; i < segNum; i++)
                    {
                        idleWfmQuery = ", \"WFM1:" + segName + "\"";
                        idleWfmQuery += "," + 65535 + ",All";
                    }

                    if (remainderNum != 0)
                    {
                        idleWfmQuery = ", \"WFM1:" + segName + "\"";
                        idleWfmQuery += "," + m_Nseg + ",All";
                    }

                }
            }


            // The sequence is named with the base name plus "_SEQ". It is written from the
            // collected entries, given a header, and then selected as the ARB waveform; ESG/PSG
            // models also get a 100 Hz ALC bandwidth.
            segName = waveformName + SEQ;

            sg.Send(":SOURce:RADio:ARB:SEQuence:MWAVeform \"" + segName + "\", " + leadWfmQuery + playedArbName + lagWfmQuery + idleWfmQuery);
            this.SetSequenceHeader(sg, segName,rms,peak);
            sg.Send(":SOURce:RADio:ARB:WAVeform \"SEQ:" + segName + "\"");
            if (ModelNumberInfo.IsEsgPsg(sg.HardwareResource.ModelNumber))
            {
                sg.Send(":POW:ALC:BAND 100HZ");
            }
            m_PlayedWaveformName = segName;
            
        }

        /// <summary>
        /// Builds one continuous waveform for the AWG instead of an instrument sequence: lead,
        /// waveform, lag, then off-idle. Each interval is converted at the rate times the
        /// oversampling ratio and truncated, without the even rounding or BlockSize split used for
        /// the signal generator. Lead and lag markers carry the RF-control flags, and the off-idle
        /// marker is 0. The segment fields are overwritten here, replacing what
        /// ConstructBurstAndMask built.
        /// </summary>
        private void SequenceProcessingForM8190(string waveformName, SignalGenerator sg, Complex[] waveform, byte[] marker)
        {
            var oversampleRatio = m_Application.SignalGeneratorModel.AxieAwgModel.OversamplingRatio;
            int leadLength = (int)(m_Application.WaveformModel.T1LeadInterval * m_SamplingFrequency * oversampleRatio);
            int lagLength = (int)(m_Application.WaveformModel.T3LagInterval * m_SamplingFrequency * oversampleRatio);
            int idleLength = (int)(m_Application.WaveformModel.T4IdleInterval * m_SamplingFrequency * oversampleRatio);

            byte flags = 0;
            if (m_Application.WaveformModel.Marker1Mapping == MarkerMappingEnum.RfControl)
                flags += 1;
            if (m_Application.WaveformModel.Marker2Mapping == MarkerMappingEnum.RfControl)
                flags += 2;
            if (m_Application.WaveformModel.Marker3Mapping == MarkerMappingEnum.RfControl)
                flags += 4;
            if (m_Application.WaveformModel.Marker4Mapping == MarkerMappingEnum.RfControl)
                flags += 8;

            // Initlize waveforms
            m_LeadIdleWaveform = new Complex[leadLength];
            m_LeadIdleMarker = new byte[leadLength];
            m_LagIdleWaveform = new Complex[lagLength];
            m_LagIdleMarker = new byte[lagLength];
            m_OffIdleWaveform = new Complex[idleLength];
            m_OffIdleMarker = new byte[idleLength];

            // Build default waveforms
            // Waveform is zeros
            Array.Clear(m_LeadIdleWaveform, 0, leadLength);
            Array.Clear(m_LagIdleWaveform, 0, lagLength);
            Array.Clear(m_LeadIdleMarker, 0, leadLength);
            Array.Clear(m_LagIdleMarker, 0, lagLength);
            Array.Clear(m_OffIdleWaveform, 0, idleLength);
            Array.Clear(m_OffIdleMarker, 0, idleLength);

            // Markers are equal to flags
            for (int i = 0; i < leadLength; i++)
            {
                m_LeadIdleMarker[i] = flags;
            }

            for (int i = 0; i < lagLength; i++)
            {
                m_LagIdleMarker[i] = flags;
            }

            for (int i = 0; i < idleLength; i++)
            {
                m_OffIdleMarker[i] = 0;
            }

            // Build full waveform

            int fullLength = waveform.Length;
                        
            fullLength += m_LeadIdleWaveform.Length;            
            fullLength += m_LagIdleWaveform.Length;            
            fullLength += m_OffIdleWaveform.Length; 

            // An odd total gets one extra sample at the end, which no copy below writes, so the
            // length stays even as WaveformDownload requires of its input.
            if (fullLength % 2 != 0)
            {
                fullLength++;                
            }

            if (m_TempWaveform == null || m_TempWaveform.Length != fullLength)
            {
                m_TempWaveform = new Complex[fullLength];
            }
            if (m_TempMarker == null || m_TempMarker.Length != fullLength)
            {
                m_TempMarker = new byte[fullLength];
            }

            int validDataPointsLength = 0;

            // Lead Edge
            Array.Copy(m_LeadIdleWaveform, m_TempWaveform, m_LeadIdleWaveform.Length);
            Array.Copy(m_LeadIdleMarker, m_TempMarker, m_LeadIdleMarker.Length);

            validDataPointsLength += m_LeadIdleWaveform.Length;

            // Wave
            Array.Copy(waveform, 0, m_TempWaveform, validDataPointsLength, waveform.Length);
            Array.Copy(marker, 0, m_TempMarker, validDataPointsLength, marker.Length);

            validDataPointsLength += waveform.Length;

            // Lag Edge
            Array.Copy(m_LagIdleWaveform, 0, m_TempWaveform, validDataPointsLength, m_LagIdleWaveform.Length);
            Array.Copy(m_LagIdleMarker, 0, m_TempMarker, validDataPointsLength, m_LagIdleMarker.Length);

            validDataPointsLength += m_LagIdleWaveform.Length;

            // Off Edge
            Array.Copy(m_OffIdleWaveform, 0, m_TempWaveform, validDataPointsLength, m_OffIdleWaveform.Length);
            Array.Copy(m_OffIdleMarker, 0, m_TempMarker, validDataPointsLength, m_OffIdleMarker.Length);
            validDataPointsLength += m_OffIdleWaveform.Length;

            // Played under the plain name without the sequence suffix, which is also the name
            // SelectWaveformWoDPD imports on the AWG path.
            PlaySmallWaveform64(waveformName, m_TempWaveform, m_TempMarker, sg);
            m_PlayedWaveformName = waveformName;
        }
        /// <summary>
        /// Writes the ARB header of the sequence. It holds the sample clock, runtime scaling,
        /// ALC-hold and pulse marker routing (M1 to M4 or NONE), the I/Q modulation attenuation,
        /// and the peak and RMS of the main segment. Numbers use the invariant culture, so decimals
        /// are written with '.' whatever the host locale.
        /// </summary>
        private void SetSequenceHeader(SignalGenerator sg, string playedArbName, double rms, double peak)
        {
            string attenuationCmdStr = "AUTO";
            // A reply of 1 from the AUTO query keeps AUTO; any other reply causes the current
            // manual attenuation value to be read and written instead.
            if (sg.QueryNumber(":RAD:ARB:IQ:MOD:ATT:AUTO?") != 1)
            {
                double attenuNum = sg.QueryNumber(":RAD:ARB:IQ:MOD:ATT?");
                attenuationCmdStr = attenuNum.ToString(NumberFormatInfo.InvariantInfo);
            }

            string ch1MarkerCmdStr = "NONE";

            switch (sg.MarkerRoutingAlcHold)
            {
                case MarkerRouting.Marker1:
                    ch1MarkerCmdStr = "M1";
                    break;
                case MarkerRouting.Marker2:
                    ch1MarkerCmdStr = "M2";
                    break;
                case MarkerRouting.Marker3:
                    ch1MarkerCmdStr = "M3";
                    break;
                case MarkerRouting.Marker4:
                    ch1MarkerCmdStr = "M4";
                    break;
                default:
                    ch1MarkerCmdStr = "NONE";
                    break;
            }


            string ch2MarkerCmdStr = "NONE";

            switch (sg.MarkerRoutingPulse)
            {
                case MarkerRouting.Marker1:
                    ch2MarkerCmdStr = "M1";
                    break;
                case MarkerRouting.Marker2:
                    ch2MarkerCmdStr = "M2";
                    break;
                case MarkerRouting.Marker3:
                    ch2MarkerCmdStr = "M3";
                    break;
                case MarkerRouting.Marker4:
                    ch2MarkerCmdStr = "M4";
                    break;
                default:
                    ch2MarkerCmdStr = "NONE";
                    break;
            }

            string description = "PA test waveform";
            string arbHeaderSetQuery = "RADio:ARB:HEAD:WRIT \"SEQ:" + playedArbName + "\",\"" + description + "\"," + sg.SampleClock.ToString(NumberFormatInfo.InvariantInfo) 
                + "," + sg.RuntimeScaling.ToString(NumberFormatInfo.InvariantInfo) + ",NONE," + ch1MarkerCmdStr + ",UNSP,"
                + ch2MarkerCmdStr + "," + attenuationCmdStr + ",UNSP,UNSP," + peak.ToString(NumberFormatInfo.InvariantInfo) + "," + rms.ToString(NumberFormatInfo.InvariantInfo);
            sg.Send(arbHeaderSetQuery);


        }

       



        #endregion
        #region Opearation
        /// <summary>
        /// Generates, then downloads under the model's waveform name, checking for cancellation
        /// between the steps and after them; a pending cancel throws OperationCanceledException.
        /// </summary>
        public virtual bool PlayWaveform(Connection connection)
        {
            m_Application.Log.WriteLine("Downloading...");
            this.Generate();

            this.ProgressAndAbort();
            this.WaveformDownload(connection, m_WaveformName, this.ActiveWaveform);            
            this.ProgressAndAbort();

            m_Application.Log.WriteLine("Downloading complete!");
            return true;
        }

        /// <summary>
        /// Throws OperationCanceledException when the application has a pending cancel request.
        /// </summary>
        private void ProgressAndAbort()
        {
            if (m_Application.CancellationPending)
            {
                throw new OperationCanceledException();
            }
        }

          /// <summary>
          /// Replays the last downloaded waveform by name without regenerating it. The played
          /// waveform and its power figures are reset to the active ones, and the analyzer
          /// reference power is updated, before the empty-name check can throw.
          /// </summary>
          public virtual bool SelectWaveformWoDPD(Connection connection)
        {
            m_PlayedWaveform = m_ActiveWaveform;
            m_PlayedWaveformAverage = this.m_ActiveWaveformAverage;
            m_PlayedWaveformPAPR = this.m_ActiveWaveformPAPR;
            m_Application.UpdateSARefPower(this.m_PlayedWaveformPAPR);
           
            if (string.IsNullOrEmpty(m_WaveformName))
            {
                throw new Exception("The waveform has never been downloaded yet.");
            }
            
            string arbName = m_WaveformName;

            // On the signal generator, the uppercased name is searched in the catalog of ARB
            // waveforms, or of sequences with burst shaping, before it is loaded; a missing name
            // throws. ARB is switched on if it is off, and a failure to enable it is reported as
            // in WaveformDownload.
            if (this.App.PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
            {
                string cmd = ":MMEMory:CATalog? \"ARBI:\"";
                string loadArbCmd = string.Format(@":RAD:ARB:WAV ""{0}""", arbName);
                if (m_Application.WaveformModel.BurstShapeMask)
                {
                    arbName += SEQ;
                    cmd = ":MMEMory:CATalog? \"SEQ\"";
                    loadArbCmd = ":SOURce:RADio:ARB:WAVeform \"SEQ:" + arbName + "\"";
                }

                var instSG = connection.SG;
                string ret = instSG.SendAndQuery(cmd);
                if (ret.Contains(arbName.ToUpper()))
                {
                    instSG.Send(loadArbCmd);
                }
                else
                {
                    throw new Exception(@"The waveform can't be selected because it doesn't exist in volatile memory of SG.");
                }

                if (!instSG.ArbEnabled)
                {
                    instSG.ArbEnabled = true;
                }
                if (!instSG.ArbEnabled)
                {
                    string err = instSG.CheckErrorQueue();
                    string errMessage = err.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : err;

                    throw new InvalidInstrumentException(errMessage);
                }
            }
            else if (this.App.PlaybackManager.CurrentModel.Name == "AwgAndUpConverter")
            {
                var instAWG = connection.Get<AxieAwg>();
                var instConverter = connection.Get<Upconverter>();
                instConverter.Abort();
                instAWG.Abort();

                instAWG.Send(":TRACe1:DELete:ALL");
                instAWG.Send(":TRACe2:DELete:ALL");

                this.App.PlaybackManager.CurrentModel.Prepare(connection);

                // The current-directory reply arrives in quotes, which are removed before the file
                // path is built.
                var dir = instAWG.Query(":MMEMory:CDIRectory?").Replace("\"", "");

                instAWG.Send($@":TRAC1:IQIM 1, ""{dir}\{arbName}"", LICensed, IONLY, ON, ALEN");
                instAWG.Send($@":TRAC2:IQIM 1, ""{dir}\{arbName}"", LICensed, QONLY, ON, ALEN");

                instAWG.Abort();

                instAWG.UpdateModelToInstrument(m_Application.SignalGeneratorModel.AxieAwgModel);
                instConverter.UpdateModelToInstrument(m_Application.SignalGeneratorModel.UpconverterModel);

                if (instAWG.InstrumentCoupleState)
                {
                    instAWG.Send(":INIT:IMM");
                }
                else
                {
                    instAWG.Send(":INIT:IMM1");
                    instAWG.Send(":INIT:IMM2");
                }

                instConverter.RFOutputEnabled = m_Application.SignalGeneratorModel.UpconverterModel.RFOutputEnabled;

                SmallWaveform64 waveform64 = new SmallWaveform64(m_PlayedWaveform) { WaveformName = arbName };
                SmallWaveform64 waveform = waveform64; //For Calculate RMS from MarkA(Marker 1)
                if (m_Application.SignalGeneratorModel.UpconverterModel.RFOutputEnabled && !m_Application.SignalGeneratorModel.UpconverterModel.AlcEnabled)
                {
                    double rms = waveform.CalculateRms(-1);
                    instConverter.DoPowerSearch(m_Application.SignalGeneratorModel.UpconverterModel,
                        rms,
                        Math.Max
                            (
                                m_Application.SignalGeneratorModel.AxieAwgModel.Channel1Model.OutputAmplitude,
                                m_Application.SignalGeneratorModel.AxieAwgModel.Channel2Model.OutputAmplitude
                            ));
                }

                if (m_Application.SignalGeneratorModel.UpconverterModel.DCCalibrationEnabled)
                {
                    instConverter.ExecuteDCCalibration(true);
                }           
                ErrorHandling(connection);
            }
            // The selected name becomes the played name; on the signal generator burst path it
            // includes the sequence suffix.
            m_PlayedWaveformName = arbName;
            
            return true;
        }

        /// <summary>
        /// Applies a new amplitude: it is clipped to the PA limit, sent through the playback model
        /// and also set directly on the signal generator or upconverter. The analyzer reference is
        /// then refreshed from the played PAPR. Models without amplitude support only get the
        /// reference update.
        /// </summary>
        public void SetPower(Connection connection)
        {
            this.ClipPaMaxInputPowr();
            if (m_Application.PlaybackManager.CurrentModel.CanSupportAmplitude())
            {
                m_Application.PlaybackManager.CurrentModel.SendAmplitude(connection);
                
                if (m_Application.PlaybackManager.CurrentModel.Name == "RFSignalGenerator")
                {
                    connection.SG.Amplitude = m_Application.PlaybackManager.CurrentModel.Amplitude;                    
                }
                else if(m_Application.PlaybackManager.CurrentModel.Name == "AwgAndUpConverter")
                {
                    connection.Get<Upconverter>().Amplitude = (m_Application.PlaybackManager.CurrentModel.Amplitude);                                        
                }
            }
            m_Application.UpdateSARefPower(this.m_PlayedWaveformPAPR);
        }
        #endregion
    }
}
