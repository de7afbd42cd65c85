/*
 * Models an I/Q waveform that carries four marker bits per sample, and takes it from samples to an
 * instrument download. A factory picks an in-memory or a file-backed subclass from the estimated
 * free memory. Subclasses supply sample access through the indexer, plus marker storage. This
 * class derives peak, normalised RMS and PAPR from those samples. Export stores OutputFileName and
 * runs Prepare; it then passes the waveform to an export service in secure mode, or writes raw I/Q
 * and marker files otherwise. The nested download item sends either the exported file or the
 * scaled samples and marker bytes to a signal generator in blocks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SignalStudio
{
    /// <summary>
    /// This is the base class of all waveforms.
    /// A waveform contains data which is used to
    /// generate a signal for a signal generator.
    /// To access the data use the indexer and the
    /// Length property.
    /// Use the WriteBlock/WriteMarkers methods to 
    /// fill the waveform with data.
    /// </summary>
    public abstract class Waveform: IDisposable
    {
        /// <summary>
        /// Four views onto the single marker buffer, one per bit. It stays null until
        /// PrepareMarkers runs, and accessors treat null as the cue to create the views.
        /// </summary>
        private MarkerBit[] markerBits;
        /// <summary>
        /// Export uses this only when IsSecure is set; without it, a secure export writes no file.
        /// </summary>
        private ExportServiceBase exportService;
        /// <summary>
        /// Incremented under s_lock on every temp name request, so two calls within one process
        /// never get the same folder.
        /// </summary>
        private static int s_count = 0;
        private static object s_lock = new object();

        /// <summary>Gets or sets Name of waveform.</summary>
        /// <value>Name of waveform.</value>
        public string WaveformName { get; set; }

        /// <summary>Gets or sets Peak value of waveform.</summary>
        /// <value>Peak value of waveform.</value>
        public double PeakValue { get; set; }

        /// <summary>Gets or sets Peak magnitude of waveform.</summary>
        /// <value>Peak magnitude of waveform.</value>
        public double PeakMagnitude { get; set; }

        /// <summary>Gets or sets Extra scaling shall be extra attenuation after waveform normalization.</summary>
        /// <value>Extra scaling.</value>
        public double ExtraScaling { get; set; }

        /// <summary>Gets Output file name.</summary>
        /// <value>Output file name.</value>
        public string OutputFileName { get; protected set; }

        /// <summary>Gets or sets Wheather the output format is secured or not.</summary>
        /// <value>A value indicating whether the output format is secured or not.</value>
        public bool IsSecure { get; set; }

        /// <summary>Gets Length in samples.</summary>
        /// <value>Length in samples.</value>
        public long Length { get; protected set; }
        /// <summary>Gets Byte length.</summary>
        /// <value>Byte length.</value>
        public long ByteLength { get { return Length << 2; } }

        /// <summary>Gets or sets Buffer for marker bytes. The length is Length.</summary>
        /// <value>Buffer for marker bytes.</value>
        protected ByteBuffer MarkerBuffer { get; private set; }

        /// <summary>Gets markers of waveform.</summary>
        /// <remarks>This is only a view to underlying buffer. </remarks>
        /// <value>Markers of waveform.</value>
        public MarkerBit[] MarkerBits
        {
            // Reading this creates the marker buffer when needed, which for a file-backed waveform
            // means creating a temp file.
            get
            {
                if (markerBits == null)
                {
                    PrepareMarkers();
                }
                return markerBits;
            }
        }

        /// <summary>Gets byte markers of waveform.</summary>
        /// <value>Byte markers of waveform.</value>
        public ByteBuffer MarkerBytes
        {
            get
            {
                // Same lazy creation as MarkerBits; both return views of one buffer.
                if (MarkerBuffer == null)
                {
                    PrepareMarkers();
                }
                return MarkerBuffer;
            }
        }

        /// <summary>Gets a value indicating whether this waveform has markers or not.</summary>
        /// <value>A value indicating whether this waveform has markers or not.</value>
        public virtual bool HasMarkers
        { 
            // Markers count as present only once the buffer reports Changed. A buffer that was
            // merely created by reading MarkerBits is therefore neither downloaded nor used to
            // select samples in CalculateRms.
            get { return MarkerBuffer != null && MarkerBuffer.Changed; } 
        }
        
        /// <summary>Gets output file name for markers.</summary>
        /// <value>Output file name for markers.</value>
        public string OutputMarkerFileName
        {
            get
            {
                // The marker file sits next to the output file with its extension replaced. For
                // example, dir/wave.bin gives dir/wave.mkr.
                string outputMarkerFileName = Path.Combine(Path.GetDirectoryName(OutputFileName), Path.GetFileNameWithoutExtension(OutputFileName) + ".mkr");
                return outputMarkerFileName;
            }
        }

        /// <summary>Gets temporary waveform path.</summary>
        /// <value>Temporary waveform path.</value>
        public static string TempWaveformPath
        {
            get
            {
                // The path is resolved again on each read; it is the root that holds all
                // per-process folders.
                string tempWaveformPath = StaticMethods.GetTempPath("Keysight\\SignalStudioWaveform");
                return tempWaveformPath;
            }
        }

        public virtual double RawRms
        {
            get
            {
                // Reverses the normalisation CalculateRms applies. For Rms 0.25, PeakValue 2 and
                // ExtraScaling 1 this gives the sample-domain RMS of 0.5.
                return Rms * PeakValue / ExtraScaling;
            }
        }

        public string ModelNumber { get; set; }

        public string Feature { get; set; }

        public string OriginalFeature { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Holds the RMS after it is divided by PeakValue and multiplied by ExtraScaling; -1 means
        /// it has not been computed.
        /// </summary>
        public double Rms { get; set; }

        public double SampleRate { get; set; }

        public double BasebandFrequencyOffset { get; set; }

        public MarkerRouting MarkerRoutingAlcHold { get; set; }

        public MarkerRouting MarkerRoutingPulse { get; set; }

        public MarkerRouting MarkerRoutingAlternateAmplitude { get; set; }

        public double PeakPower { get; set; }

        public double RelativePower { get; set; }

        public double RuntimeScaling { get; set; }

        public IQModFilter IQModFilter { get; set; }

        public IQOutputFilter IQOutputFilter { get; set; }

        public bool HighCrestEnabled { get; set; }

        public ushort PsgHardwareOptimization { get; set; }

        public ModulationAttenuationMode ModulationAttenuationMode { get; set; }

        public double ModulationAttenuation { get; set; }

        public Polarity Marker1Polarity { get; set; }

        public Polarity Marker2Polarity { get; set; }

        public Polarity Marker3Polarity { get; set; }

        public Polarity Marker4Polarity { get; set; }

        public double CarrierToNoiseRatio { get; set; }

        public double CarrierBandwidth { get; set; }

        public double NoiseBandwidth { get; set; }

        public bool RealtimeAwgnEnabled { get; set; }

        public bool ModulationFilterEnabled { get; set; }

        public ModulationFilter ModulationFilter { get; set; }

        public double ModulationFilterFactor { get; set; }

        public double Frequency { get; set; }

        /// <summary>
        /// PeakValue, PeakMagnitude and Rms start at -1 so that Prepare and CalculateRms can tell
        /// they were never computed. IsSecure starts true, so Export goes through the export
        /// service unless a caller switches it off.
        /// </summary>
        protected Waveform()
        {
            WaveformName = "Untitled";
            ExtraScaling = 1.0;
            PeakValue = -1.0;
            PeakMagnitude = -1.0;
            OutputFileName = string.Empty;
            IsSecure = true;
            ModelNumber = "N7699A";
            Feature = string.Empty;
            OriginalFeature = string.Empty;
            Description = string.Empty;
            Rms = -1.0;
            SampleRate = 1.0E+7;
            BasebandFrequencyOffset = 0.0;
            MarkerRoutingAlcHold = MarkerRouting.Marker3;
            MarkerRoutingPulse = MarkerRouting.Marker4;
            MarkerRoutingAlternateAmplitude = MarkerRouting.None;
            RelativePower = -30.0;
            PeakPower = -999.0;
            RuntimeScaling = 70.0;
            IQModFilter = IQModFilter.Auto;
            IQOutputFilter = IQOutputFilter.Auto;
            HighCrestEnabled = false;
            ModulationAttenuationMode = ModulationAttenuationMode.Auto;
            Marker1Polarity = Polarity.Positive;
            Marker2Polarity = Polarity.Positive;
            Marker3Polarity = Polarity.Positive;
            Marker4Polarity = Polarity.Positive;
            CarrierToNoiseRatio = 1.0;
            CarrierBandwidth = 1.0;
            NoiseBandwidth = 1.0;
            RealtimeAwgnEnabled = false;
            ModulationFilterEnabled = false;
            Frequency = 1.0E+9;
        }

        /// <summary>Update export service for exporting waveform.</summary>
        /// <param name="exportService">Export service.</param>
        public void UpdateExportService(ExportServiceBase exportService)
        {
            // Must be set before a secure Export, or that export writes nothing.
            this.exportService = exportService;
        }

        /// <summary>Create a waveform.</summary>
        /// <param name="numberOfSamples">Number of samples.</param>
        /// <returns>Waveform object.</returns>
        public static Waveform CreateWaveform(long numberOfSamples)
        {
            // When the capacity estimate falls below this many samples, the code first tries to
            // reclaim managed memory.
            long sizeSmall = 8388608L;
            long maximumSamples = FindSamplesInMemory();
            if (maximumSamples < sizeSmall)
            {
                // With more than 512 MiB on the managed heap, a full collection may free enough
                // memory, so the estimate is recomputed afterwards.
                if (GC.GetTotalMemory(false) > 512 * 1024 * 1024)
                {
                    Function.GC();
                    maximumSamples = FindSamplesInMemory();
                }
            }
            // Only counts strictly below the estimate stay in memory. The estimate is capped below
            // int.MaxValue, so the Int32 conversion cannot overflow.
            if (numberOfSamples < maximumSamples)
            {
                return new SmallWaveform64Spanned(new SpannedArray<Complex>(Convert.ToInt32(numberOfSamples)));
            }
            else
            {
                // Larger counts go to the file-backed waveform, whose Length is a long.
                return new LargeWaveform64(numberOfSamples);
            }
        }

        /// <summary>
        /// Estimates how many samples fit in memory at 17 bytes per sample: four floats plus one
        /// marker byte.
        /// </summary>
        private static long FindSamplesInMemory()
        {
            long available = StaticMethods.AvailablePhysicalMemory();
            // A 64-bit process counts all available physical memory. A 32-bit process is further
            // limited to what remains of the int.MaxValue range after the current managed heap.
            bool is64BitProcess = IntPtr.Size == 8;
            long available_32bit;
            if (is64BitProcess)
            {
                available_32bit = available;
            }
            else
            {
                long t = Math.Min(int.MaxValue, GC.GetTotalMemory(false));
                available_32bit = Math.Min(available, int.MaxValue - t);
            }
            // Large amounts keep 1 GiB in reserve. Smaller amounts use a fraction instead: a
            // quarter below 512 MiB, a third below 1 GiB and a half below 2 GiB.
            long freeMemory = Math.Max(0L, available_32bit - 1L * 1024 * 1024 * 1024);
            if (available_32bit < 512 * 1024 * 1024)
            {
                freeMemory = available_32bit / 4;
            }
            else if (available_32bit < 1024 * 1024 * 1024)
            {
                freeMemory = available_32bit / 3;
            }
            else if (available_32bit < 2147483648L)
            {
                freeMemory = available_32bit / 2;
            }
            // For example, a 64-bit process with 3 GiB available keeps 2 GiB, and 2147483648 / 17
            // gives 126,322,567 samples, which is under the cap.
            long maximumSamples = freeMemory / (sizeof(float) * 4 + sizeof(byte));
            // The cap keeps the count within Int32 range for the in-memory array.
            if (maximumSamples > 134217727)
            {
                maximumSamples = 134217727;
            }
            return maximumSamples;
        }
        
        /// <summary>Gets temp waveform file name.</summary>
        /// <param name="shortName">Short name of waveform.</param>
        /// <returns>Temporary waveform file name.</returns>
        public static string GetTempWaveformFileName(string shortName)
        {
            string tempDirectoryName;
            lock (s_lock)
            {
                // Joins the process id and a per-call counter; process 1234 on its sixth call gets
                // pid1234_5. ClearTempWaveformPath later parses that id back out.
                string p_id = string.Format(CultureInfo.InvariantCulture, "pid{0}_{1}", Process.GetCurrentProcess().Id, s_count++);
                string tempWaveformPath = Path.Combine(TempWaveformPath, p_id);
                tempDirectoryName = Path.Combine(tempWaveformPath, shortName);
            }
            // Only the path is built here; callers must create the directory before writing.
            return tempDirectoryName;
        }

        /// <summary>Create download item.</summary>
        /// <param name="scpi">Scpi.</param>
        /// <returns>Waveform download item.</returns>
        public virtual DownloadItem CreateDownloadItem(SignalGenerator scpi)
        {
            // The instrument argument is not used; both overloads return the same nested download
            // item.
            return new WaveformDownloadItem(this);
        }

        /// <summary>Create download item.</summary>
        /// <returns>Waveform download item.</returns>
        public virtual DownloadItem CreateDownloadItem()
        {
            return new WaveformDownloadItem(this);
        }

        /// <summary>Calculate peak value of waveform.</summary>
        /// <returns>Peak value of waveform.</returns>
        public virtual double CalculatePeakValue()
        {
            double peak = 0.0;
            double peakMagnitudeSquared = 0.0;
            for (long i = 0; i < Length; i++)
            {
                var sample = this[i];
                double real = sample.Real >= 0 ? sample.Real : -sample.Real;
                double imagine = sample.Imaginary >= 0 ? sample.Imaginary : -sample.Imaginary;
                peak = (peak < real) ? real : peak;
                peak = (peak < imagine) ? imagine : peak;
                peakMagnitudeSquared = Math.Max(peakMagnitudeSquared, sample.MagnitudeSquared);
            }
            PeakMagnitude = Math.Sqrt(peakMagnitudeSquared);
            PeakValue = peak;
            return peak;
        }

        /// <summary>Calculate Rms of waveform.</summary>
        /// <returns>Rms of waveform.</returns>
        public virtual double CalculateRms()
        {
            // Turns the pulse routing into a zero-based marker index by subtracting one. An index
            // outside the marker range falls back to the calculation that ignores markers.
            return CalculateRms((int)MarkerRoutingPulse - 1);
        }
        
        /// <summary>Calculate PAPR.</summary>
        /// <returns>PAPR.</returns>
        public virtual double CalculatePapr()
        {
            // Prepare ensures peak and RMS exist first. The ratio uses the un-normalised RMS; for
            // example, PeakMagnitude 1.0 over RawRms 0.5 gives 2.
            Prepare();
            return PeakMagnitude / RawRms;
        }

        /// <summary>Calculate Rms of waveform.</summary>
        /// <param name="markerIndexFromZero">Index of marker from zero.</param>
        /// <returns>Rms of waveform.</returns>
        public virtual double CalculateRms(int markerIndexFromZero)
        {
            // Covers the whole waveform and uses the default silent-run threshold of 10.
            return CalculateRms(markerIndexFromZero, 0L, Length);
        }

        /// <summary>
        /// Computes the RMS over [offset, offset + numberOfSamples), which must lie inside the
        /// waveform. The result is normalised by ExtraScaling / PeakValue, stored in Rms and
        /// returned.
        /// </summary>
        public virtual double CalculateRms(int markerIndexFromZero, long offset, long numberOfSamples, int thresholdOfNumberOfZeros = 10)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (numberOfSamples <= 0 || offset + numberOfSamples > Length)
            {
                throw new ArgumentOutOfRangeException("numberOfSamples");
            }
            
            // A negative PeakValue means it was never computed, so a full scan runs first.
            if (PeakValue < 0.0)
            {
                CalculatePeakValue();
            }
            
            // An all-zero waveform gets PeakValue 1 and Rms 0, and returns before any division by
            // the peak.
            if (PeakValue <= 0.0)
            {
                PeakValue = 1;
                Rms = 0;
                return 0;
            }

            long count = offset + numberOfSamples;
            double rms = 1.0;
            // When markers were written and the index is valid, only samples with that marker bit
            // set are counted. For 100 samples with the bit set on 40, the mean is taken over
            // those 40; with no bit set the result is 0.
            if (HasMarkers && markerIndexFromZero >= 0 && markerIndexFromZero < MarkerBits.Length)
            {
                long totalCount = 0;
                double sumSquared = 0;
                for (long i = offset; i < count; i++)
                {
                    if (markerBits[markerIndexFromZero][i] != 0)
                    {
                        var sample = this[i];
                        sumSquared += sample.Real * sample.Real + sample.Imaginary * sample.Imaginary;
                        totalCount++;
                    }
                }
                rms = totalCount > 0 ? Math.Sqrt(sumSquared / totalCount) : 0.0;
            }
            else
            {
                // A threshold of 2 or less turns silence detection off and averages over every
                // sample in the range.
                if (thresholdOfNumberOfZeros <= 2)
                {
                    double sumSquared = 0;
                    for (long i = offset; i < count; i++)
                    {
                        var sample = this[i];
                        sumSquared += sample.Real * sample.Real + sample.Imaginary * sample.Imaginary;
                    }
                    rms = Math.Sqrt(sumSquared / numberOfSamples);
                }
                else
                {
                    // Samples whose squared magnitude is at or below this value count as silent.
                    // For PeakValue 1 the value is about 9.3e-10.
                    double threshold = PeakValue / (32767.0 * 32767.0);
                    double sumSquared = 0;
                    long totalCount = 0;
                    int numberOfZeros = 0;
                    for (long i = offset; i < count; i++)
                    {
                        var sample = this[i];
                        double squared = sample.Real * sample.Real + sample.Imaginary * sample.Imaginary;
                        // A sample above the threshold ends the current silent run. A run of at
                        // least thresholdOfNumberOfZeros samples is removed from the divisor, and
                        // its ALC hold and pulse marker bits are set to 0.
                        if (squared > threshold)
                        {
                            if (numberOfZeros >= thresholdOfNumberOfZeros)
                            {
                                // The routing is turned into a zero-based index; an index of zero
                                // or less leaves the bits unchanged.
                                int markerALCHold = (int)MarkerRoutingAlcHold - 1;
                                if (markerALCHold > 0)
                                {
                                    MarkerBit markerBit = MarkerBits[markerALCHold];
                                    for (int j = 0; j < numberOfZeros; j++)
                                    {
                                        // i - j - 1 walks back over the run that ended just before
                                        // sample i.
                                        markerBit[i - j - 1] = 0;
                                    }
                                }
                                int markerPulse = (int)MarkerRoutingPulse - 1;
                                if (markerPulse > 0)
                                {
                                    MarkerBit markerBit = MarkerBits[markerPulse];
                                    for (int j = 0; j < numberOfZeros; j++)
                                    {
                                        markerBit[i - j - 1] = 0;
                                    }
                                }
                                // Only the divisor shrinks; the silent samples' tiny squares stay
                                // in sumSquared, and the current sample is counted below.
                                totalCount -= numberOfZeros;
                            }
                            numberOfZeros = 0;
                        }
                        else
                        {
                            numberOfZeros++;
                        }
                        totalCount++;
                        sumSquared += squared;
                    }
                    // A silent run at the end of the range is dropped from the divisor too, but
                    // its marker bits are left as they are. For example, 100 samples whose last 20
                    // are silent give a divisor of 80.
                    if (numberOfZeros >= thresholdOfNumberOfZeros)
                    {
                        totalCount -= numberOfZeros;
                    }
                    // Keeps the division defined when every sample was excluded.
                    if (totalCount <= 0)
                    {
                        totalCount = 1;
                    }
                    rms = Math.Sqrt(sumSquared / totalCount);
                }
            }
            // For example, a raw RMS of 0.5 with PeakValue 2 and ExtraScaling 1 stores 0.25.
            Rms = rms * (ExtraScaling / PeakValue);
            return Rms;
        }
        
        /// <summary>
        /// Creates the subclass marker buffer once and wraps it in four MarkerBit views with bit
        /// indexes 0 to 3. Every marker accessor calls this first, so the buffer and the views
        /// always exist together.
        /// </summary>
        protected void PrepareMarkers()
        {
            if (markerBits == null)
            {
                MarkerBuffer = CreateMarkerByteBuffer();
                markerBits = new MarkerBit[4];
                for (int i = 0; i < markerBits.Length; i++)
                {
                    markerBits[i] = new MarkerBit(MarkerBuffer, i);
                }
            }
        }

        /// <summary>Gets or sets the I/Q sample at index.</summary>
        /// <value>The sample at the index.</value>
        public abstract Complex this[long index] { get; set;}

        /// <summary>
        /// Copies only the samples that fit between index and the end of the waveform and ignores
        /// the rest. For example, with Length 10, index 8 and 5 values, only 2 are written; an
        /// index past the end writes nothing.
        /// </summary>
        public virtual void WriteBlock(long index, Complex[] data)
        {
            var length = (int)Math.Min(this.Length - index, data.Length);
            for (int i = 0; i < length; i++)
            {
                this[index + i] = data[i];
            }
        }

        /// <summary>
        /// Uses the same bound; entries past the end of the waveform keep their previous contents.
        /// </summary>
        public virtual void ReadBlock(long index, Complex[] data)
        {
            var length = (int)Math.Min(this.Length - index, data.Length);
            for (int i = 0; i < length; i++)
            {
                data[i] = this[index + i];
            }
        }

        /// <summary>
        /// Applies the same clamping for a SpannedArray source.
        /// </summary>
        public virtual void WriteBlock(long index, SpannedArray<Complex> data)
        {
            var length = (int)Math.Min(this.Length - index, data.Length);
            for (int i = 0; i < length; i++)
            {
                this[index + i] = data[i];
            }
        }

        /// <summary>
        /// Applies the same clamping for a SpannedArray target.
        /// </summary>
        public virtual void ReadBlock(long index, SpannedArray<Complex> data)
        {
            var length = (int)Math.Min(this.Length - index, data.Length);
            for (int i = 0; i < length; i++)
            {
                data[i] = this[index + i];
            }
        }

        /// <summary>
        /// Writes bytes into the buffer starting at a sample index, one byte per sample shared by
        /// the four MarkerBit views. The buffer is created on first use.
        /// </summary>
        public void WriteMarkers(long index, byte[] byteMarkers)
        {
            if (markerBits == null)
            {
                PrepareMarkers();
            }
            MarkerBuffer.Write(index, byteMarkers);
        }

        /// <summary>
        /// Reads marker bytes through the same lazily created buffer.
        /// </summary>
        public void ReadMarkers(long index, byte[] byteMarkers)
        {
            if (markerBits == null)
            {
                PrepareMarkers();
            }
            MarkerBuffer.Read(index, byteMarkers);
        }

        public void WriteMarkers(long index, SpannedArray<byte> byteMarkers)
        {
            if (markerBits == null)
            {
                PrepareMarkers();
            }
            MarkerBuffer.Write(index, byteMarkers);
        }

        public void ReadMarkers(long index, SpannedArray<byte> byteMarkers)
        {
            if (markerBits == null)
            {
                PrepareMarkers();
            }
            MarkerBuffer.Read(index, byteMarkers);
        }

        /// <summary>
        /// PrepareMarkers calls this once; the buffer holds one byte per sample.
        /// </summary>
        protected abstract ByteBuffer CreateMarkerByteBuffer();

        /// <summary>
        /// Runs at the start of Export and CalculatePapr so that peak and RMS are ready.
        /// </summary>
        protected abstract void Prepare();

        /// <summary>
        /// Used only by the non-secure branch of Export, before the marker export.
        /// </summary>
        protected abstract void ExportIQWaveform();

        protected abstract void ExportMarkers();

        /// <overloads>Export this waveform to a specific file format.</overloads>
        /// <summary>Export this waveform to a specific file format.</summary>
        /// <param name="shortName">The file name to export.</param>
        /// <returns>The temporary file name.</returns>
        public virtual string ExportToTempFile(string shortName)
        {
            // An empty name falls back to WaveformName, or to the name of a fresh temp file when
            // that is empty as well. Otherwise only the file-name part is kept, so any folder in
            // the argument is dropped.
            string outputFilename = shortName;
            if (string.IsNullOrEmpty(shortName))
            {
                shortName = string.IsNullOrEmpty(WaveformName) ? Path.GetFileName(Path.GetTempFileName()) : WaveformName;
            }
            else
            {
                shortName = Path.GetFileName(shortName);
            }
            // Each call gets a new pid folder, so repeated exports never overwrite each other.
            outputFilename = GetTempWaveformFileName(shortName);
            Export(outputFilename);
            return outputFilename;
        }

        /// <summary>Export this waveform to a specific file format.</summary>
        /// <param name="outputFileName">Output file name to use. This parameter will overwrite related settings.</param>
        public virtual void Export(string outputFileName)
        {
            if (outputFileName == null)
            {
                throw new ArgumentNullException("outputFileName");
            }
            if (outputFileName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("outputFileName");
            }
            // Stored before Prepare and the export run, because OutputMarkerFileName and the
            // download item derive their paths from it.
            this.OutputFileName = outputFileName;
            StaticMethods.CreateDirectory(Path.GetDirectoryName(outputFileName));

            // Prepare runs in both branches, so peak and RMS are set before any data is written.
            Prepare();
            if (IsSecure)
            {
                if (exportService != null)
                {
                    exportService.Export(this);
                }
            }
            else
            {
                // Raw export writes the I/Q samples first, then the markers.
                ExportIQWaveform();
                ExportMarkers();
            }
        }

        /// <summary>
        /// Copies instrument settings from a generator model: Amplitude goes into RelativePower and
        /// SampleClock into SampleRate. Samples, markers, peak and RMS are left unchanged.
        /// </summary>
        public void CopyFrom(SignalGeneratorModel sgModel)
        {
            this.RelativePower = sgModel.Amplitude;
            this.RuntimeScaling = sgModel.RuntimeScaling;
            this.MarkerRoutingAlcHold = sgModel.MarkerRoutingAlcHold;
            this.MarkerRoutingPulse = sgModel.MarkerRoutingPulse;
            this.MarkerRoutingAlternateAmplitude = sgModel.MarkerRoutingAlternateAmplitude;
            this.Marker1Polarity = sgModel.Marker1Polarity;
            this.Marker2Polarity = sgModel.Marker2Polarity;
            this.Marker3Polarity = sgModel.Marker3Polarity;
            this.Marker4Polarity = sgModel.Marker4Polarity;
            this.ModulationAttenuationMode = sgModel.ModulationAttenuationMode;
            this.ModulationAttenuation = sgModel.ModulationAttenuation;
            this.IQModFilter = sgModel.IQModFilter;
            this.IQOutputFilter = sgModel.IQOutputFilter;
            this.HighCrestEnabled = sgModel.HighCrestEnabled;
            this.CarrierToNoiseRatio = sgModel.CarrierToNoiseRatio;
            this.CarrierBandwidth = sgModel.CarrierBandwidth;
            this.NoiseBandwidth = sgModel.NoiseBandwidth;
            this.RealtimeAwgnEnabled = sgModel.RealtimeAwgnEnabled;
            this.ModulationFilterEnabled = sgModel.ModulationFilterEnabled;
            this.ModulationFilter = sgModel.ModulationFilter;
            this.ModulationFilterFactor = sgModel.ModulationFilterFactor;
            this.Frequency = sgModel.Frequency;
            this.SampleRate = sgModel.SampleClock;
        }

        /// <summary>
        /// Copies settings and WaveformName from another waveform. Frequency, samples, markers,
        /// peak and RMS are not copied.
        /// </summary>
        public void CopyHeaderFrom(Waveform source)
        {
            this.OriginalFeature = source.OriginalFeature;
            this.RelativePower = source.RelativePower;
            this.RuntimeScaling = source.RuntimeScaling;
            this.SampleRate = source.SampleRate;
            this.MarkerRoutingAlcHold = source.MarkerRoutingAlcHold;
            this.MarkerRoutingPulse = source.MarkerRoutingPulse;
            this.MarkerRoutingAlternateAmplitude = source.MarkerRoutingAlternateAmplitude;
            this.Marker1Polarity = source.Marker1Polarity;
            this.Marker2Polarity = source.Marker2Polarity;
            this.Marker3Polarity = source.Marker3Polarity;
            this.Marker4Polarity = source.Marker4Polarity;
            this.ModulationAttenuationMode = source.ModulationAttenuationMode;
            this.ModulationAttenuation = source.ModulationAttenuation;
            this.IQModFilter = source.IQModFilter;
            this.IQOutputFilter = source.IQOutputFilter;
            this.HighCrestEnabled = source.HighCrestEnabled;
            this.PsgHardwareOptimization = source.PsgHardwareOptimization;
            this.CarrierToNoiseRatio = source.CarrierToNoiseRatio;
            this.CarrierBandwidth = source.CarrierBandwidth;
            this.NoiseBandwidth = source.NoiseBandwidth;
            this.RealtimeAwgnEnabled = source.RealtimeAwgnEnabled;
            this.ModulationFilterEnabled = source.ModulationFilterEnabled;
            this.ModulationFilter = source.ModulationFilter;
            this.ModulationFilterFactor = source.ModulationFilterFactor;
            this.WaveformName = source.WaveformName;
        }

        /// <summary>Frees resources of the object.</summary>
        /// <param name="disposing">If it's set to true, releases both managed and unmanaged resources;
        /// otherwise, releases only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases the marker buffer. Clearing the reference
            // makes a second Dispose do nothing.
            if (disposing)
            {
                if (this.MarkerBuffer != null)
                {
                    MarkerBuffer.Dispose();
                    MarkerBuffer = null;
                }
            }
        }

        /// <summary>Releases resources.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Delete all temporary waveform paths.</summary>
        public static void ClearTempWaveformPath()
        {
            if (!Directory.Exists(Waveform.TempWaveformPath))
            {
                return;
            }
            // The process list is read once, before the folders are scanned.
            Process[] processes = Process.GetProcesses();
            string[] directories = Directory.GetDirectories(Waveform.TempWaveformPath);
            foreach (string directoryName in directories)
            {
                var info = new DirectoryInfo(directoryName);
                int seperatorIndex = info.Name.IndexOf('_');
                // Only folders named pid followed by a number and an underscore are examined. For
                // pid1234_5 the underscore is at index 7 and the id text is 1234.
                if (info.Name.StartsWith("pid", StringComparison.OrdinalIgnoreCase) && seperatorIndex >= 4)
                {
                    int pidInDirectoryName = (info.Name.Substring(3, seperatorIndex - 3)).ToInt32(-1);
                    // A folder is deleted only when no running process has its id, so folders of
                    // live processes, including this one, remain.
                    if (pidInDirectoryName > 0 && processes.All(x => x.Id != pidInDirectoryName))
                    {
                        StaticMethods.Delete(directoryName);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a waveform to an instrument, either as the exported secure file or as raw scaled
        /// samples plus markers.
        /// </summary>
        private class WaveformDownloadItem : DownloadItem
        {
            private Waveform waveform;
            /// <summary>
            /// Static, so all download items share it; each block transfer resets it to 0 when it
            /// starts.
            /// </summary>
            private static double lastReportPercentage;

            public override string PCFileName
            {
                get { return waveform.OutputFileName; }
                // The setter ignores its value, so PCFileName always follows the waveform's
                // OutputFileName.
                protected set { }
            }

            public WaveformDownloadItem(Waveform waveform)
            {
                this.waveform = waveform;
                // Msus is SWFM for secure waveforms and WFM otherwise.
                Msus = waveform.IsSecure ? "SWFM" : "WFM";
            }

            public override void Initialize()
            {
                UpdateInstrumentFileName(waveform.WaveformName);
                InstrumentFileNameOnly = false;
            }

            public override bool HasEnoughDiskSpace(SignalGenerator signalGenerator)
            {
                // For IsPxb models the only check is a length below 512 million samples.
                if (ModelNumberInfo.IsPxb(signalGenerator.HardwareResource.ModelNumber))
                {
                    return waveform.Length < 0.512 * 1000000000;
                }
                else if (ModelNumberInfo.IsSG(signalGenerator.HardwareResource.ModelNumber))
                {
                    // Non-secure waveforms on IsSG models use the base check.
                    if (!waveform.IsSecure)
                    {
                        return base.HasEnoughDiskSpace(signalGenerator);
                    }
                    else
                    {
                        // Waveforms of at most 2048 samples, and items with no instrument name,
                        // pass without querying the instrument.
                        if (waveform.Length <= 2048)
                        {
                            return true;
                        }
                        if (string.IsNullOrEmpty(InstrumentFileName))
                        {
                            return true;
                        }
                        // Needs 4 bytes per sample plus 2048. For example, 1,000,000 samples need
                        // more than 4,002,048 free bytes.
                        long length = waveform.Length * 4;
                        long arbFreeBytes = signalGenerator.QueryArbFreeBytes();
                        if (arbFreeBytes > length + 2048)
                        {
                            // enough disk space.
                            return true;
                        }
                        else
                        {
                            // When space is short, the ARB state is switched off if it was on, so
                            // this check can change instrument state.
                            string state = signalGenerator.Query(":SOURce:RADio:ARB:STATe?");
                            if (state == "1")
                            {
                                signalGenerator.Send(":SOURce:RADio:ARB:STATe OFF");
                            }
                            string selectedFileName = signalGenerator.QuerySelectedFileName();
                            if (string.IsNullOrEmpty(selectedFileName))
                            {
                                return false;
                            }
                            // If the target file is the currently selected file, its points times
                            // 4 count as reclaimable space. For example, 500,000 points add
                            // 2,000,000 bytes.
                            if (InstrumentFileName.EndsWith(selectedFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                long sizeRemoved = signalGenerator.QueryWaveformPoints(selectedFileName) * 4;
                                return (arbFreeBytes + sizeRemoved) > (length + 2048);
                            }
                            else
                            {
                                // not enough disk space.
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // Other model families are not checked.
                    return true;
                }
            }

            public override bool Download(SignalGenerator signalGenerator, FileDownloader downloader)
            {
                // Fills in a missing peak and RMS before sending; the raw path divides by
                // PeakValue.
                if (waveform.PeakValue <= 0)
                {
                    waveform.CalculatePeakValue();
                }
                if (waveform.Rms <= 0)
                {
                    waveform.CalculateRms();
                }
                bool success = false;
                if (waveform.IsSecure)
                {
                    // A secure file is exported to temp on demand. If no file results, for example
                    // because no export service was set, the download fails.
                    if (!File.Exists(waveform.OutputFileName))
                    {
                        waveform.ExportToTempFile(string.Empty);
                    }
                    if (!File.Exists(waveform.OutputFileName))
                    {
                        return false;
                    }
                    // The file is opened read-only with read sharing, and success is set only
                    // after DoDownload returns without throwing.
                    using (var stream = File.Open(waveform.OutputFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        DoDownload(signalGenerator, stream, InstrumentFileName, downloader);
                        success = true;
                    }
                }
                else
                {
                    // Markers are sent only after the sample transfer succeeds, because &&
                    // short-circuits.
                    success = DownloadWaveform(signalGenerator, downloader);
                    success = success && DownloadMarkers(signalGenerator, downloader);
                }
                return success;
            }

            /// <summary>
            /// Handles only secure waveforms; for a non-secure one it computes the statistics and
            /// returns false.
            /// </summary>
            public override bool Download(ISignalGenerator signalGenerator, FileDownloader downloader)
            {
                if (waveform.PeakValue <= 0)
                {
                    waveform.CalculatePeakValue();
                }
                if (waveform.Rms <= 0)
                {
                    waveform.CalculateRms();
                }
                bool success = false;
                try
                {
                    if (waveform.IsSecure)
                    {
                        if (!File.Exists(waveform.OutputFileName))
                        {
                            waveform.ExportToTempFile(string.Empty);
                        }
                        if (!File.Exists(waveform.OutputFileName))
                        {
                            return false;
                        }
                        signalGenerator.Download(waveform.OutputFileName, InstrumentFileName);
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    // The message is traced and the exception is rethrown to the caller.
                    Trace.Write(ex.Message);
                    success = false;
                    throw ex;
                }
                return success;
            }

            private bool DownloadWaveform(SignalGenerator signalGenerator, FileDownloader downloader)
            {
                bool success = true;
                string filename = InstrumentFileName;
                string headAppend = ":MEM:DATA '" + filename + "',";
                string tailAppend = ":MEM:DATA:APP '" + filename + "',";
                int blockCount = 2 * 1024 * 1024;
                byte[] waveformBytes = new byte[waveform.ByteLength < blockCount ? waveform.ByteLength : blockCount];
                // A component equal to PeakValue maps to 32767 times ExtraScaling. For example,
                // real 0.5 with PeakValue 1 and ExtraScaling 1 truncates to 16383.
                double scaling = waveform.ExtraScaling / waveform.PeakValue;
                lastReportPercentage = 0;

                bool isHead = true;
                long previousNumberOfBytes = 0;
                Int16Sample swapReal = new Int16Sample();
                do
                {
                    string header = isHead ? headAppend : tailAppend;
                    long remaining = waveform.ByteLength - previousNumberOfBytes;
                    // The last block is sized to the remaining bytes; shifting by 2 converts byte
                    // positions to sample indexes.
                    byte[] data = waveformBytes.Length <= remaining ? waveformBytes : new byte[remaining];
                    long currentSampleCount = (previousNumberOfBytes + data.Length) >> 2;
                    int bytesIndex = 0;
                    for (long i = previousNumberOfBytes >> 2; i < currentSampleCount; i++)
                    {
                        swapReal.Value = (Int16)(waveform[i].Real * scaling * 32767);
                        // Each 16-bit value is written HighByte first, then LowByte.
                        data[bytesIndex++] = swapReal.HighByte;
                        data[bytesIndex++] = swapReal.LowByte;
                        swapReal.Value = (Int16)(waveform[i].Imaginary * scaling * 32767);
                        data[bytesIndex++] = swapReal.HighByte;
                        data[bytesIndex++] = swapReal.LowByte;
                    }
                    previousNumberOfBytes += data.Length;
                    signalGenerator.SendBlock(header, data, 81920);
                    // Send progress report.
                    if (downloader != null)
                    {
                        double downloadPercentage = (1.0 * previousNumberOfBytes) / waveform.ByteLength;
                        // Progress is reported only after advancing more than 5% since the last
                        // report. A false return marks the download canceled, stops the loop and
                        // returns false.
                        if (downloadPercentage - lastReportPercentage > 0.05)
                        {
                            lastReportPercentage = downloadPercentage;
                            var args = new DownloadProgressReportEventArgs(downloadPercentage);
                            if (!downloader.OnDownloadProgressReport(this, args))
                            {
                                success = false;
                                downloader.CurrentDownloadCanceled = true;
                                break;
                            }
                        }
                    }
                    isHead = false;
                }
                while (previousNumberOfBytes < waveform.ByteLength);
                return success;
            }

            /// <summary>
            /// Returns true at once when no marker was ever written. Otherwise a name is required,
            /// taken from InstrumentFileName.
            /// </summary>
            private bool DownloadMarkers(SignalGenerator signalGenerator, FileDownloader downloader)
            {
                if (!waveform.HasMarkers)
                {
                    return true;
                }
                // Keeps the text after the last colon; for example, WFM1:test gives test, which is
                // sent as MKR1:test.
                string name = string.IsNullOrEmpty(InstrumentFileName) ? string.Empty : InstrumentFileName.Split(':').LastOrDefault();
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }
                bool success = true;
                string filename = "MKR1:" + name;
                string headAppend = ":MEM:DATA '" + filename + "',";
                string tailAppend = ":MEM:DATA:APP '" + filename + "',";
                int blockCount = 2 * 1024 * 1024;
                // One byte per sample, sent in 2 MiB blocks with the same head and append commands
                // and progress rules as the samples.
                long size = waveform.MarkerBytes.Length;
                byte[] data = new byte[size < blockCount ? size : blockCount];
                lastReportPercentage = 0;
                int previousNumberOfBytes = 0;
                bool isHead = true;
                do
                {
                    string header = isHead ? headAppend : tailAppend;
                    long remaining = size - previousNumberOfBytes;
                    byte[] current = data.Length <= remaining ? data : new byte[remaining];
                    waveform.MarkerBytes.Read(previousNumberOfBytes, current);
                    previousNumberOfBytes += current.Length;
                    signalGenerator.SendBlock(header, current, 81920);
                    // Send progress report.
                    if (downloader != null)
                    {
                        double downloadPercentage = (1.0 * previousNumberOfBytes) / size;
                        if (downloadPercentage - lastReportPercentage > 0.05)
                        {
                            lastReportPercentage = downloadPercentage;
                            var args = new DownloadProgressReportEventArgs(downloadPercentage);
                            if (!downloader.OnDownloadProgressReport(this, args))
                            {
                                success = false;
                                downloader.CurrentDownloadCanceled = true;
                                break;
                            }
                        }
                    }
                    isHead = false;
                }
                while (previousNumberOfBytes < size);
                return success;
            }
        }
    }
}
