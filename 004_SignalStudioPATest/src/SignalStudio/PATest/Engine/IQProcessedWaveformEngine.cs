/*
 * Loads an I/Q waveform from one of several sources: a WFM file on the PC or on a signal
 * generator, a user text, binary or MATLAB file, or a live MATLAB variable. It rebuilds the
 * four-bit marker trace from per-marker mapping settings, and can resample the waveform in the
 * frequency domain and low-pass filter it. The result is normalized to a unit peak, and its PAPR
 * and average are computed. Generate is the single entry point. A read step fills
 * m_OriginalWaveform and m_OriginalMarker. BuildMarkerTrace or MarkerBuilder then produces
 * m_OriginalNewMarker, and FilterAndUpsampling turns these into m_PostProcSignal and
 * m_UpSampledMarker, so the steps must run in that order. Callers read ActiveWaveform,
 * ActiveMarker, SamplingFrequency and the PAPR values only after Generate returns.
 */
using System;
using System.Linq;
using SignalStudio.PATest.Models;
using System.IO;
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio.Engine;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Process the input waveform.
    /// Output is active waveform, sample rate and marker trace.
    /// </summary>
    internal class IQProcessedWaveformEngine
    {
        /// <summary>
        /// Generate multiplies the original sample rate by this value to get SamplingFrequency. Any
        /// value other than 1 makes Generate resample in the frequency domain.
        /// </summary>
        private double m_ResamplingRatio;
        /// <summary>
        /// The configured input sample rate. It is also passed to the user-defined file reader and
        /// used to normalize m_Bandwidth.
        /// </summary>
        private double m_OrgSampleRate;
        /// <summary>
        /// Used only when resampling without the filter: Bandwidth divided by the original rate
        /// sets the bin where SmoothSpectrum starts tapering.
        /// </summary>
        private double m_Bandwidth;
        private string m_FileName;
        /// <summary>
        /// The exact sample count a PC WFM file must have. ReadWfmFile rejects a waveform or marker
        /// of any other length.
        /// </summary>
        private long m_WaveformLength;
        /// <summary>
        /// Lower bound checked only for text-file and MATLAB inputs. The factories pass 1000 when
        /// digital predistortion is enabled, otherwise 100.
        /// </summary>
        private long m_minWaveformLength;
        private WaveformType m_WaveformType;
        private WaveformLocation m_waveformLocation;
        private string m_instrumentAddress;
        private string m_instrumentFileName;
        private FilterModel m_FilterModel;
        private bool m_BurstShapeMask;
        /// <summary>
        /// Each marker's mapping selects the pass in BuildMarkerTrace that drives its bit: marker 1
        /// is 0x1, marker 2 is 0x2, marker 3 is 0x4 and marker 4 is 0x8.
        /// </summary>
        private MarkerMappingEnum m_Marker1Mapping;
        private MarkerMappingEnum m_Marker2Mapping;
        private MarkerMappingEnum m_Marker3Mapping;
        private MarkerMappingEnum m_Marker4Mapping;
        /// <summary>
        /// Used only when the matching mapping is Pattern. BuildBits accepts either a 0/1 string or
        /// a list of sample ranges.
        /// </summary>
        private string m_Marker1Bits;
        private string m_Marker2Bits;
        private string m_Marker3Bits;
        private string m_Marker4Bits;
        private FileTypeEnum m_fileType;
        private string m_OriginalWfmLicense = string.Empty;
        
        /// <summary>
        /// The waveform as read, before resampling or filtering. When Generate skips both steps,
        /// ActiveWaveform is this same array, so the peak normalization scales it in place.
        /// </summary>
        private Complex[] m_OriginalWaveform;
        /// <summary>
        /// Marker bytes as read from the source, one per sample, with bit k holding marker k+1.
        /// BuildMarkerTrace reads this array but never writes it.
        /// </summary>
        private byte[] m_OriginalMarker;
        /// <summary>
        /// The marker trace remapped to the configured mappings. This is the trace that goes into
        /// resampling, or out as ActiveMarker when no processing is done.
        /// </summary>
        private byte[] m_OriginalNewMarker;
        /// <summary>
        /// Output of FilterAndUpsampling. The buffer is reused across calls when its length already
        /// matches the resampled length.
        /// </summary>
        private Complex[] m_PostProcSignal;
        /// <summary>
        /// The marker trace at the resampled rate. When the ratio is 1 it is the same array as
        /// m_OriginalNewMarker.
        /// </summary>
        private byte[] m_UpSampledMarker;
        private Log m_Log;

        /// <summary>
        /// Must be set and started before Generate runs with a FromMatlab source. The factories
        /// assign it after construction through the object initializer.
        /// </summary>
        private MatlabServiceBase matlab;
        /// <summary>
        /// Name of the MATLAB variable read by ReadMatlabVariable. An empty name throws before
        /// anything is read.
        /// </summary>
        private string iqVariableName;

        /// <summary>
        /// Create IQProcessedWaveformEngine instance.
        /// </summary>
        /// <param name="m_Application">PATestApplication instance.</param>
        /// <returns>IQProcessedWaveformEngine instance.</returns>
        public static IQProcessedWaveformEngine CreateIQProcessedWaveformEngine(PATestApplication m_Application)
        {
            // Copies every setting from the application models. The minimum input length is 1000
            // samples with predistortion enabled, otherwise 100. Log, the MATLAB service and the
            // variable name are not constructor parameters, so the initializer sets them
            // immediately after construction.
            return new IQProcessedWaveformEngine(
                m_Application.WaveformModel.WaveformType,
                m_Application.WaveformModel.WaveformLocation,
                m_Application.SignalGeneratorModel.Address,
                m_Application.WaveformModel.InstrumentFileName,
                m_Application.WaveformModel.FileName,
                m_Application.WaveformModel.SampleRate,
                m_Application.WaveformModel.Bandwidth,
                m_Application.WaveformModel.WaveformLength,
                (m_Application.DigitalPredistortionModel.Enabled) ? 1000 : 100,
                m_Application.WaveformModel.ResamplingRatio,
                m_Application.WaveformModel.FilterModel,
                m_Application.WaveformModel.BurstShapeMask,
                m_Application.WaveformModel.Marker1Mapping,
                m_Application.WaveformModel.Marker2Mapping,
                m_Application.WaveformModel.Marker3Mapping,
                m_Application.WaveformModel.Marker4Mapping,
                m_Application.WaveformModel.Marker1Bits,
                m_Application.WaveformModel.Marker2Bits,
                m_Application.WaveformModel.Marker3Bits,
                m_Application.WaveformModel.Marker4Bits,
                m_Application.WaveformModel.FileType)
            {
                m_Log = m_Application.Log,
                matlab = m_Application.MatlabModel.Service(),
                iqVariableName = m_Application.WaveformModel.IQVariableName
            };
        }

        /// <summary>
        /// Create IQProcessedWaveformEngine instance.
        /// </summary>
        /// <param name="m_Application">PATestApplication instance.</param>
        /// <returns>IQProcessedWaveformEngine instance.</returns>
        public static IQProcessedWaveformEngine CreateIQProcessedWaveformEngineForApi(PATestApplication m_Application)
        {
            // Same as CreateIQProcessedWaveformEngine, except that the burst shape mask is forced
            // off and every PulseBlank marker mapping becomes Enable through Coerce. As a result,
            // the pulse blanking pass of BuildMarkerTrace finds no marker for engines built here.
            return new IQProcessedWaveformEngine(
                m_Application.WaveformModel.WaveformType,
                m_Application.WaveformModel.WaveformLocation,
                m_Application.SignalGeneratorModel.Address,
                m_Application.WaveformModel.InstrumentFileName,
                m_Application.WaveformModel.FileName,
                m_Application.WaveformModel.SampleRate,
                m_Application.WaveformModel.Bandwidth,
                m_Application.WaveformModel.WaveformLength,
                (m_Application.DigitalPredistortionModel.Enabled) ? 1000 : 100,
                m_Application.WaveformModel.ResamplingRatio,
                m_Application.WaveformModel.FilterModel,
                false,
                Coerce(m_Application.WaveformModel.Marker1Mapping),
                Coerce(m_Application.WaveformModel.Marker2Mapping),
                Coerce(m_Application.WaveformModel.Marker3Mapping),
                Coerce(m_Application.WaveformModel.Marker4Mapping),
                m_Application.WaveformModel.Marker1Bits,
                m_Application.WaveformModel.Marker2Bits,
                m_Application.WaveformModel.Marker3Bits,
                m_Application.WaveformModel.Marker4Bits,
                m_Application.WaveformModel.FileType)
            {
                m_Log = m_Application.Log,
                matlab = m_Application.MatlabModel.Service(),
                iqVariableName = m_Application.WaveformModel.IQVariableName
            };
        }

        /// <summary>
        /// Replace the pulse blanking mapping with the enable mapping.
        /// </summary>
        /// <param name="current">Input mapping.</param>
        /// <returns>Coerced mapping.</returns>
        static MarkerMappingEnum Coerce(MarkerMappingEnum current)
        {
            // Only PulseBlank is replaced; any other mapping is returned unchanged, for example
            // ALCHold stays ALCHold.
            return current == MarkerMappingEnum.PulseBlank ? MarkerMappingEnum.Enable : current;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="waveformType">Waveform type.</param>
        /// <param name="waveformLocation">Waveform location.</param>
        /// <param name="instrumentAddress">Signal generator address.</param>
        /// <param name="instrumentFileName">Signal generator wfm file.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="sampleRate">Sample rate.</param>
        /// <param name="bandWidth">Bandwidth.</param>
        /// <param name="waveformLength">Output length.</param>
        /// <param name="minWaveformLength">Minimum input length.</param>
        /// <param name="resamplingRatio">Resampling ratio.</param>
        /// <param name="filter">Filter setting.</param>
        /// <param name="burstShapeMask">Burst Shape Mask is enabled or not.</param>
        /// <param name="marker1Mapping">Marker 1 Mapping.</param>
        /// <param name="marker2Mapping">Marker 2 Mapping.</param>
        /// <param name="marker3Mapping">Marker 3 Mapping.</param>
        /// <param name="marker4Mapping">Marker 4 Mapping.</param>
        /// <param name="marker1Bits">Marker 1 Bit pattern.</param>
        /// <param name="marker2Bits">Marker 2 Bit pattern.</param>
        /// <param name="marker3Bits">Marker 3 Bit pattern.</param>
        /// <param name="marker4Bits">Marker 4 Bit pattern.</param>
        /// <param name="fileType">File Type.</param>
        public IQProcessedWaveformEngine(
            WaveformType waveformType,
            WaveformLocation waveformLocation,
            string instrumentAddress,
            string instrumentFileName,
            string fileName,
            double sampleRate,
            double bandWidth,
            long waveformLength,
            long minWaveformLength,
            double resamplingRatio,
            FilterModel filter,
            bool burstShapeMask,
            MarkerMappingEnum marker1Mapping,
            MarkerMappingEnum marker2Mapping,
            MarkerMappingEnum marker3Mapping,
            MarkerMappingEnum marker4Mapping,
            string marker1Bits,
            string marker2Bits,
            string marker3Bits,
            string marker4Bits,
            FileTypeEnum fileType)
        {
            // The constructor only stores settings. No file is opened and nothing is validated
            // until Generate runs.
            m_ResamplingRatio = resamplingRatio;
            m_OrgSampleRate = sampleRate;
            m_Bandwidth = bandWidth;
            m_FileName = fileName;
            m_WaveformType = waveformType;
            m_waveformLocation = waveformLocation;
            m_instrumentAddress = instrumentAddress;
            m_instrumentFileName = instrumentFileName;
            m_FilterModel = filter;
            m_BurstShapeMask = burstShapeMask;
            m_WaveformLength = waveformLength;
            m_minWaveformLength = minWaveformLength;
            m_Marker1Mapping = marker1Mapping;
            m_Marker2Mapping = marker2Mapping;
            m_Marker3Mapping = marker3Mapping;
            m_Marker4Mapping = marker4Mapping;
            m_Marker1Bits = marker1Bits;
            m_Marker2Bits = marker2Bits;
            m_Marker3Bits = marker3Bits;
            m_Marker4Bits = marker4Bits;
            m_fileType = fileType;
        }

        /// <summary>
        /// Dump File Directory.
        /// </summary>
        public string DumpFileDirectory { get; set; }

        /// <summary>
        /// Written by Generate as the original sample rate times the resampling ratio, and used as
        /// the design rate of the low-pass filter. It therefore describes ActiveWaveform rather
        /// than the input.
        /// </summary>
        private double m_SamplingFrequency;
        /// <summary>
        /// Active waveform sampling frequency.
        /// </summary>
        public double SamplingFrequency
        {
            get { return m_SamplingFrequency; }
            set { m_SamplingFrequency = value; }
        }

        /// <summary>
        /// Active waveform.
        /// </summary>
        private Complex[] m_ActiveWaveform;
        /// <summary>
        /// Set by Generate to either the processed signal or the original waveform, scaled so its
        /// largest magnitude is exactly 1.
        /// </summary>
        public Complex[] ActiveWaveform
        {
            get { return m_ActiveWaveform; }
            set { m_ActiveWaveform = value; }
        }
        /// <summary>
        /// Active marker trace.
        /// </summary>
        private byte[] m_ActiveMarker;
        /// <summary>
        /// One byte per sample of ActiveWaveform, with bits 0 to 3 carrying markers 1 to 4.
        /// </summary>
        public byte[] ActiveMarker
        {
            get { return m_ActiveMarker; }
            set { m_ActiveMarker = value; }
        }

        /// <summary>
        /// This value and m_ActiveWaveformAverage are filled by StaticMethods.CalculatePAPR from
        /// the normalized ActiveWaveform at the end of Generate.
        /// </summary>
        private double m_ActiveWaveformPAPR;

        public double ActiveWaveformPAPR
        {
            get { return m_ActiveWaveformPAPR; }
            set { m_ActiveWaveformPAPR = value; }
        }


        private double m_ActiveWaveformAverage;

        public double ActiveWaveformAverage
        {
            get { return m_ActiveWaveformAverage; }
            set { m_ActiveWaveformAverage = value; }
        }

        /// <summary>
        /// Get wfm license from original waveform.
        /// </summary>
        public string OriginalWfmLicense { get { return m_OriginalWfmLicense; } }

        /// <summary>
        /// PSG hardware optimization waveform tag.
        /// </summary>
        public UInt16 PsgHardwareOptimization { get; set; } 
        
        /// <summary>
        /// Generate an active waveform.
        /// </summary>
        /// <returns>Succeeded or not.</returns>
        public bool Generate()
        {
            // Failures surface as exceptions from the read steps; result stays true on every path
            // shown here.
            bool result = true;
            // Computed first so FilterAndUpsampling can design the filter at the output rate; for
            // example, 100 MHz times a ratio of 1.5 gives 150 MHz.
            m_SamplingFrequency = m_OrgSampleRate * m_ResamplingRatio;
            // A MATLAB source needs no file name; every other waveform type does.
            if (m_WaveformType != WaveformType.FromMatlab && string.IsNullOrEmpty(m_FileName))
            {
                throw new InvalidFileException("Please select a waveform file.");
            }

            // Each branch below fills m_OriginalWaveform and m_OriginalNewMarker, which the
            // processing step after the branches reads.
            if (m_WaveformType == WaveformType.Wfm)
            {
                if (m_waveformLocation == WaveformLocation.PC)
                {
                    if (!File.Exists(m_FileName))
                    {
                        throw new FileNotFoundException(m_FileName + " is not found.");
                    }
                    ReadWfmFile(m_FileName);
                }
                else
                {
                    // The file is read from the signal generator at the stored address, and
                    // MarkerBuilder derives the remapped markers from the four mappings and bit
                    // patterns. This path therefore uses neither BuildMarkerTrace nor the length
                    // checks of ReadWfmFile.
                    var r = new InstrumentFileReader(m_instrumentAddress, m_instrumentFileName, new SignalStudioFileReader(string.Empty)).Go().Output;
                    var markerBuilder = new MarkerBuilder(this.m_WaveformType, new MarkerMappingEnum[] { this.m_Marker1Mapping, this.m_Marker2Mapping, this.m_Marker3Mapping, this.m_Marker4Mapping }, new string[] { this.m_Marker1Bits, m_Marker2Bits, m_Marker3Bits, m_Marker4Bits });
                    markerBuilder.Input = r;
                    var wn = markerBuilder.Go().Output;

                    this.m_OriginalWaveform = r.IQArray();
                    this.m_OriginalMarker = r.MarkerArray();
                    this.m_OriginalNewMarker = wn.MarkerArray();
                    // License and hardware optimization tag come from the file read from the
                    // instrument.
                    this.m_OriginalWfmLicense = r.Feature;
                    this.PsgHardwareOptimization = r.PsgHardwareOptimization;
                }
            }
            else if (m_WaveformType == WaveformType.UserDefined && string.Equals(Path.GetExtension(m_FileName), ".wfm", StringComparison.OrdinalIgnoreCase))
            {
                //WFM written out in PC but still select the user-defined waveform type.
                if (!File.Exists(m_FileName))
                {
                    // A missing path falls back to the same file name resolved against the current
                    // working directory; if that file is also missing, the original path is
                    // reported as not found.
                    string tempName = Path.GetFullPath(Path.GetFileName(m_FileName));
                    if (File.Exists(tempName))
                    {
                        m_FileName = tempName;
                    }
                    else
                    {
                        throw new FileNotFoundException(m_FileName + " is not found.");
                    }
                }
                ReadWfmFile(m_FileName);
            }
            else if (m_WaveformType == WaveformType.TextFormat)
            {
                // The configured sample rate is handed to the reader along with the file name.
                ReadUserDefinedWaveform(m_FileName, m_OrgSampleRate);
            }
            else if (m_WaveformType == WaveformType.FromMatlab)
            {
                ReadMatlabVariable();
            }

            Complex[] active_ifc_input_wf;
            // Either an enabled filter or a ratio other than 1 sends the waveform through
            // FilterAndUpsampling; otherwise the original arrays are used as they are.
            if (m_FilterModel.Enabled || m_ResamplingRatio != 1)
            {
                FilterAndUpsampling();
                active_ifc_input_wf = m_PostProcSignal;
                m_ActiveMarker = m_UpSampledMarker;
            }
            else
            {
                active_ifc_input_wf = m_OriginalWaveform;
                // Nothing is copied here: ActiveWaveform and ActiveMarker become the original
                // arrays themselves.
                m_ActiveMarker = m_OriginalNewMarker;
            }

            m_ActiveWaveform = active_ifc_input_wf;
            // Dividing by the peak magnitude makes the largest sample exactly 1; for example, a
            // peak of 0.5 doubles every sample. An all-zero waveform has peak 0 and is left
            // unscaled, which avoids dividing by zero.
            double active_ifc_input_wf_peak = m_ActiveWaveform.MaxMagnitude();
            if (active_ifc_input_wf_peak > 0)
            {
                for (int i = 0; i < m_ActiveWaveform.Length; i++)
                {
                    m_ActiveWaveform[i].Real /= active_ifc_input_wf_peak;
                    m_ActiveWaveform[i].Imaginary /= active_ifc_input_wf_peak;
                }
            }

            // PAPR and average are computed on the normalized samples, after the scaling above.
            StaticMethods.CalculatePAPR(m_ActiveWaveform, out m_ActiveWaveformPAPR, out m_ActiveWaveformAverage);
            return result;
        }

        /// <summary>
        /// Read data from the variable which is shared by MATLAB through the MOT service.
        /// </summary>
        private void ReadMatlabVariable()
        {
            // Both checks throw before any read, so a failed call leaves the earlier waveform
            // fields untouched.
            if (matlab == null || !matlab.Started)
            {
                throw new InvalidOperationException("MATLAB is not started.");
            }

            if (String.IsNullOrEmpty(iqVariableName))
            {
                throw new InvalidOperationException("Empry I/Q variable name.");
            }

            // The returned array is rejected if it is null or shorter than m_minWaveformLength.
            m_OriginalWaveform = matlab.GetComplexArray(iqVariableName);
            if (m_OriginalWaveform == null || m_OriginalWaveform.Length < m_minWaveformLength)
            {
                throw new InvalidFileException(string.Format(
                    "The input waveform is null or the length is less than {0} samples, which is not enough for this measurement.", m_minWaveformLength));
            }
            // Sources without a WFM header get an empty license and the fixed hardware
            // optimization tag 40.
            m_OriginalWfmLicense = string.Empty;
            this.PsgHardwareOptimization = 40;

            // The marker buffer is reused when its length matches and then cleared, so no bits
            // from an earlier read remain.
            if (m_OriginalMarker == null || m_OriginalMarker.Length != m_OriginalWaveform.Length)
            {
                m_OriginalMarker = new byte[m_OriginalWaveform.Length];
            }
            Array.Clear(m_OriginalMarker, 0, m_OriginalMarker.Length);
            // Samples that ActiveSamplesIndication marks as active get both the marker 3 and
            // marker 4 bits (0x4 | 0x8 = 0xC); all other samples stay 0.
            byte[] active = MarkerBuilder.ActiveSamplesIndication(m_OriginalWaveform, 0, m_OriginalWaveform.Length, 10);
            for (int i = 0; i < m_OriginalWaveform.Length; i++)
            {
                if (active[i] > 0)
                {
                    // Set marker 3/4 of command level/ALC hold to high level.
                    m_OriginalMarker[i] = 0xC;
                }
            }
            // The bits set above then act as the routing: 0x8 as pulse routing and 0x4 as ALC hold
            // routing. Command Level and ALC Hold mappings therefore both follow the active
            // samples.
            BuildMarkerTrace(0x8, 0x4);
        }

        private void ReadWfmFile(string fileName)
        {
            // Reads a PC WFM file and requires the waveform and the marker to each hold exactly
            // m_WaveformLength samples. License and hardware optimization tag come from the
            // header, and the header's routing fields drive BuildMarkerTrace.
            WaveformLoader.ReadWaveform(fileName, out m_OriginalWaveform, out m_OriginalMarker);
            if (m_OriginalWaveform == null || m_OriginalMarker == null)
            {
                throw new InvalidOperationException("The format of waveform file is wrong. It's not a WFM file.");
            }

            if (m_OriginalMarker.Length != m_WaveformLength)
            {
                throw new InvalidOperationException("WFM file length is wrong.");
            }

            if (m_OriginalWaveform.Length != m_WaveformLength)
            {
                throw new InvalidOperationException("WFM file length is wrong.");
            }
            

            IWaveformHeader wfmHeader = WaveformLoader.GetWaveformHeader(fileName);

            if (wfmHeader == null)
            {
                throw new InvalidOperationException("The header of WFM file is null.");
            }

            SignalStudioFileReader.KeepHeaderToSubscriptionDisabled(wfmHeader);
            
            m_OriginalWfmLicense = wfmHeader.License_Specification;
            this.PsgHardwareOptimization = (ushort)wfmHeader.Psg_HwOptTableRow;
            int pulseRouting = wfmHeader.Platform_PulseRouting;
            int alcHoldRouting = wfmHeader.Platform_AlcHoldRouting;
            // The header routing holds a marker number, which is converted here to that marker's
            // bit: 1 becomes 0x1, and 3 becomes 2^2 = 0x4. Zero stays 0, meaning no routing, and
            // BuildMarkerTrace then drives Command Level or ALC Hold markers on every sample.
            if (pulseRouting > 0)
            {
                pulseRouting = (int)Math.Pow(2, pulseRouting - 1);
            }
            if (alcHoldRouting > 0)
            {
                alcHoldRouting = (int)Math.Pow(2, alcHoldRouting - 1);
            }
            BuildMarkerTrace(pulseRouting, alcHoldRouting);
        }

        private void ReadUserDefinedWaveform(string fileName, double sampleRate)
        {
            // The reader class is chosen from m_fileType. Markers are then synthesized exactly as
            // in ReadMatlabVariable, since these formats carry no marker data.
            IQFile file = null;
            if (this.m_fileType == FileTypeEnum.Text)
            {
                // For text files, a name containing a comma goes to IQTwoTextFiles; a name without
                // one goes to IQTextFile.
                if(fileName.IndexOf(",") < 0)
                    file = new SignalStudio.Engine.IQTextFile(fileName);
                else
                    file = new IQTwoTextFiles(fileName);
            }
            else if (this.m_fileType == FileTypeEnum.BigEndian16bit)
            {
                file = new SignalStudio.Engine.IQUserFile(fileName);
            }
            else if (this.m_fileType == FileTypeEnum.Matlab)
            {
                file = new IQMatlabFile(fileName,"");
            }
            var r = new UserDefinedFileReader(file, sampleRate).Go().Output;
            this.m_OriginalWaveform = r.IQArray();
            // The length can only be checked after reading. Shorter inputs are rejected with a
            // message naming the minimum.
            if (m_OriginalWaveform == null || m_OriginalWaveform.Length < m_minWaveformLength)
            {
                throw new InvalidFileException(string.Format(
                    "The input waveform is null or the length is less than {0} samples, which is not enough for this measurement.", m_minWaveformLength));
            }
            m_OriginalWfmLicense = string.Empty;
            this.PsgHardwareOptimization = 40;

            if (m_OriginalMarker == null || m_OriginalMarker.Length != m_OriginalWaveform.Length)
            {
                m_OriginalMarker = new byte[m_OriginalWaveform.Length];
            }
            Array.Clear(m_OriginalMarker, 0, m_OriginalMarker.Length);
            byte[] active = MarkerBuilder.ActiveSamplesIndication(m_OriginalWaveform, 0, m_OriginalWaveform.Length, 10);
            for (int i = 0; i < m_OriginalWaveform.Length; i++)
            {
                if (active[i] > 0)
                {
                    // Set marker 3/4 of command level/ALC hold to high level.
                    m_OriginalMarker[i] = 0xC;
                }
            }
            BuildMarkerTrace(0x8, 0x4);
        }
        
        /// <summary>
        /// Filter the waveform and upsampling it.
        /// </summary>
        private void FilterAndUpsampling()
        {
            // Resampling zero-pads or truncates the spectrum. The code runs a forward DFT of all N
            // samples, keeps the lowest positive-frequency and negative-frequency bins, and runs
            // an inverse DFT at the new length.
            int origianlWaveformLength = m_OriginalWaveform.Length;
            // The output length comes from Resampler.GetOutputLength, and the final buffer
            // m_PostProcSignal is sized to it.
            long ll = Resampler.GetOutputLength(m_ResamplingRatio, origianlWaveformLength);
            Complex[] upsamplingWaveform = new Complex[ll];
            if (m_PostProcSignal == null || m_PostProcSignal.Length != ll)
            {
                m_PostProcSignal = new Complex[ll];
            }

            if (m_ResamplingRatio != 1)
            {
                Dft dft = new Dft();
                Complex[] fft = new Complex[origianlWaveformLength];
                dft.ForwardDFT(m_OriginalWaveform, fft, origianlWaveformLength);

                // Spectrum smoothing happens only when the filter is off; with the filter on, the
                // low-pass filter applied after resampling shapes the band instead.
                if (!m_FilterModel.Enabled)
                {
                    SmoothSpectrum(fft, m_Bandwidth / m_OrgSampleRate);
                }

                var ab = new Complex[ll];
                // min is the smaller of the two lengths, so upsampling leaves zeros in the middle
                // of the spectrum and downsampling drops the highest bins. For example, with N =
                // 1000 and ll = 1500, fft[0..499] goes to ab[0..499], fft[500..999] goes to
                // ab[1000..1499], and ab[500..999] stays zero.
                long min = 0;
                if (ll > origianlWaveformLength)
                {
                    min = origianlWaveformLength;
                }
                else
                {
                    min = ll;
                }

                for (int i = 0; i < min / 2; i++)
                {
                    ab[i].Real = fft[i].Real;
                    ab[i].Imaginary = fft[i].Imaginary;
                    ab[ab.Length - 1 - i].Real = fft[origianlWaveformLength - 1 - i].Real;
                    ab[ab.Length - 1 - i].Imaginary = fft[origianlWaveformLength - 1 - i].Imaginary;
                }

                dft.InverseDFT(ab, upsamplingWaveform, upsamplingWaveform.Length, m_ResamplingRatio); //The inverse DFT is scaled by "n1/n2" for consist with the Matlab.

                // Markers are resampled separately to the same length ll by
                // DspMethods.ResampleMarkers.
                m_UpSampledMarker = new byte[ll];
                DspMethods.ResampleMarkers(m_OriginalNewMarker, m_UpSampledMarker);
            }
            else
            {
                Array.Copy(m_OriginalWaveform, upsamplingWaveform, m_OriginalWaveform.Length);
                // With a ratio of 1, the marker array is shared rather than copied.
                m_UpSampledMarker = m_OriginalNewMarker;
            }

            // The filter is designed at m_SamplingFrequency, the rate after resampling, so its
            // pass and stop frequencies are taken relative to that rate. The last argument is the
            // negation of the burst shape mask flag.
            if (m_FilterModel.Enabled)
            {
                ComplexFilter filter = ParksMcClellanLowPassFilterDesigner.CreateFilter(
                    m_FilterModel.PassFrequency,
                    m_FilterModel.StopFrequency,
                    m_FilterModel.PassRipple,
                    m_FilterModel.StopRipple,
                    m_SamplingFrequency,
                    m_FilterModel.MaximumOrder,
                    !m_BurstShapeMask);
                filter.Do(upsamplingWaveform, m_PostProcSignal);
            }
            else
            {
                Array.Copy(upsamplingWaveform, m_PostProcSignal, upsamplingWaveform.Length);
            }
        }

        private void SmoothSpectrum(Complex[] fd,double normalizedBandwidthBeforeOversampling)
        {
            // Bins from passHighIndex up to just below halfN are tapered linearly toward zero,
            // both in the positive half (i) and in its mirror (n - i). For example, with n = 1000
            // and a normalized bandwidth of 0.8, halfN is 500 and passHighIndex is 400. Bin 400
            // keeps a scale of 1.0, bin 450 gets 0.5 and bin 499 gets 0.01, and bins 600, 550 and
            // 501 get the same factors.
            int n = fd.Length;
            int halfN = n / 2;
            // A normalized bandwidth of 1 or more puts passHighIndex at or above halfN. The loop
            // then does not run, so its denominator halfN - passHighIndex is never zero.
            int passHighIndex = (int)Math.Ceiling(halfN * normalizedBandwidthBeforeOversampling);
            for (int i = passHighIndex; i < halfN; i++)
            {
                double scale = (halfN - i) / (double)(halfN - passHighIndex);
                fd[i].Real *= scale;
                fd[i].Imaginary *= scale;
                fd[n-i].Real *= scale;
                fd[n-i].Imaginary *= scale;
            }
        }

        private void BuildMarkerTrace(int pulseRouting, int alcHoldRouting)
        {
            // Rebuilds m_OriginalNewMarker from m_OriginalMarker with one pass per mapping kind.
            // Each pass sums the bits of the markers that use that mapping into bitmask. Each
            // marker field holds only one mapping, so the masks of different passes share no bits,
            // and the byte additions behave like a bitwise OR.
            if (m_OriginalNewMarker == null || m_OriginalNewMarker.Length != m_OriginalMarker.Length)
            {
                m_OriginalNewMarker = new byte[m_OriginalMarker.Length];
            }
            Array.Clear(m_OriginalNewMarker, 0, m_OriginalNewMarker.Length);

            //marker 1 any set to be same as "WfmPulseAndLevel or WfmPulse"
            byte bitmask = 0;
            if (m_Marker1Mapping == MarkerMappingEnum.WfmPulseAndLevelOrWfmPulse)
            {
                bitmask++;
            }
            if (m_Marker2Mapping == MarkerMappingEnum.WfmPulseAndLevelOrWfmPulse)
            {
                bitmask = (byte)(bitmask + 2);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.WfmPulseAndLevelOrWfmPulse)
            {
                bitmask = (byte)(bitmask + 4);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.WfmPulseAndLevelOrWfmPulse)
            {
                bitmask = (byte)(bitmask + 8);
            }
            if (bitmask != 0)
            {
                // Copies only the selected markers' bits from the source; for example, a mask of
                // 0x5 on a source byte of 0xF gives 0x5.
                for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                {
                    m_OriginalNewMarker[iSample] = (byte)(m_OriginalMarker[iSample] & bitmask);
                }
            }

            //marker set to "Enable"
            bitmask = 0;
            if (m_Marker1Mapping == MarkerMappingEnum.Enable)
            {
                bitmask++;
            }
            if (m_Marker2Mapping == MarkerMappingEnum.Enable)
            {
                bitmask = (byte)(bitmask + 2);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.Enable)
            {
                bitmask = (byte)(bitmask + 4);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.Enable)
            {
                bitmask = (byte)(bitmask + 8);
            }
            if (bitmask != 0)
            {
                // Enable markers are set high only on the first 50 samples and stay low everywhere
                // else.
                for (int iSample = 0; iSample < 50; iSample++)
                {
                    m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + bitmask);
                }
            }

            
            //marker set to "command level", 8 pulse routing or 4 alc hold routing is not set, then set it all as 1. 
            bitmask = 0;
            if (m_Marker1Mapping == MarkerMappingEnum.CommandLevel)
            {
                bitmask++;
            }
            if (m_Marker2Mapping == MarkerMappingEnum.CommandLevel)
            {
                bitmask = (byte)(bitmask + 2);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.CommandLevel)
            {
                bitmask = (byte)(bitmask + 4);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.CommandLevel)
            {
                bitmask = (byte)(bitmask + 8);
            }
            if (bitmask != 0)
            {
                // Command Level markers follow the source bit chosen by alcHoldRouting. For
                // example, with alcHoldRouting 0x4 and marker 3 mapped here, a source byte of 0x5
                // adds 0x4 and a byte of 0x1 adds nothing. With no routing, every sample gets the
                // bit.
                if (alcHoldRouting > 0)
                {
                    for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                    {
                        m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + ((((m_OriginalMarker[iSample] & alcHoldRouting) > 0) ? 1 : 0) * bitmask));
                    }
                }
                else
                {
                    for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                    {
                        m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + bitmask);
                    }
                }
            }

            
            //marker set to "ALC Hold", 4 alc hold routing is not set, then set it all as 1. 
            bitmask = 0;
            if (m_Marker1Mapping == MarkerMappingEnum.ALCHold)
            {
                bitmask++;
            }
            if (m_Marker2Mapping == MarkerMappingEnum.ALCHold)
            {
                bitmask = (byte)(bitmask + 2);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.ALCHold)
            {
                bitmask = (byte)(bitmask + 4);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.ALCHold)
            {
                bitmask = (byte)(bitmask + 8);
            }
            if (bitmask != 0)
            {
                // ALC Hold markers follow the source bit chosen by pulseRouting in the same way,
                // or are set on every sample when pulseRouting is 0.
                if (pulseRouting > 0)
                {
                    for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                    {
                        m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + ((((m_OriginalMarker[iSample] & pulseRouting) > 0) ? 1 : 0) * bitmask));
                    }
                }
                else
                {
                    for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                    {
                        m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + bitmask);
                    }
                }
            }


            //marker set to "pulse blanking"
            bitmask = 0;
            if (m_Marker1Mapping == MarkerMappingEnum.PulseBlank)
            {
                bitmask++;
            }
            if (m_Marker2Mapping == MarkerMappingEnum.PulseBlank)
            {
                bitmask = (byte)(bitmask + 2);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.PulseBlank)
            {
                bitmask = (byte)(bitmask + 4);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.PulseBlank)
            {
                bitmask = (byte)(bitmask + 8);
            }
            if (bitmask != 0)
            {
                // Pulse Blank markers are set high on every sample.
                for (int iSample = 0; iSample < m_OriginalMarker.Length; iSample++)
                {
                    m_OriginalNewMarker[iSample] = (byte)(m_OriginalNewMarker[iSample] + bitmask);
                }
            }

            // Pattern markers are written last by BuildBits, which clears the marker's bit before
            // writing the pattern.
            if (m_Marker1Mapping == MarkerMappingEnum.Pattern)
            {
                BuildBits(m_OriginalNewMarker, m_Marker1Bits, 0);
            }
            if (m_Marker2Mapping == MarkerMappingEnum.Pattern)
            {
                BuildBits(m_OriginalNewMarker, m_Marker2Bits, 1);
            }
            if (m_Marker3Mapping == MarkerMappingEnum.Pattern)
            {
                BuildBits(m_OriginalNewMarker, m_Marker3Bits, 2);
            }
            if (m_Marker4Mapping == MarkerMappingEnum.Pattern)
            {
                BuildBits(m_OriginalNewMarker, m_Marker4Bits, 3);
            }
        }

        private static void BuildBits(byte[] userMarker, string pattern, int markerIndexFromZero)
        {
            //// set all the bits to 0.
            ArrayExtensions.SetBits(userMarker, markerIndexFromZero, 0, userMarker.Length, 0);
            // A comma after the first character selects the range format. Numbers separated by ','
            // or ';' are read as pairs of 1-based first and last samples; for example,
            // "1,10;21,30" sets indices 0 to 9 and 20 to 29. An odd count, or any value that
            // ToInt32 turns into a negative number, throws InvalidOperationException.
            if (pattern.IndexOf(',') > 0)
            {
                var splits = pattern.Split(',', ';');
                var wilds = splits.Select(x => x.ToInt32(-1)).ToArray();
                if (wilds.Any(x=>x<0)||wilds.Length % 2 != 0)
                    throw new InvalidOperationException();
                var value = (byte)(1 << markerIndexFromZero);
                for (int i = 0; i < wilds.Length; i += 2)
                {
                    // The start is shifted to 0-based and clamped at 0. The stop is clamped to the
                    // trace length and used as an exclusive bound, which keeps the 1-based last
                    // sample inclusive.
                    int start = Math.Max(0, wilds[i] - 1);
                    int stop = Math.Min(userMarker.Length, wilds[i + 1]);
                    for (int iSample = start; iSample < stop; iSample++)
                    {
                        userMarker[iSample] += value;
                    }
                }
                return;
            }
            
            // Otherwise each character is one sample, with '0' or '1' shifted to this marker's
            // bit. For example, "0110" for marker 2 on six samples sets bit 0x2 on samples 1 and 2
            // only, because the samples after the pattern repeat its last character, '0'.
            for (int iBit = 0; iBit < userMarker.Length; iBit++)
            {
                if (iBit < pattern.Length)
                {
                    userMarker[iBit] += (byte)((pattern[iBit] - '0') << markerIndexFromZero);
                }
            }
            // The pattern must hold at least one character, because its last character is read
            // here. A pattern longer than the trace is cut to the trace length.
            char lastBit = pattern[pattern.Length - 1];
            for (int iBit = pattern.Length; iBit < userMarker.Length; iBit++)
            {
               userMarker[iBit] += (byte)((lastBit - '0') << markerIndexFromZero);
            }
        }
    }
}
