/*
 * Stores a waveform's marker bytes in a temporary file rather than in memory, with the sample
 * count fixed when the object is built. Before export, Prepare limits the extra scaling and
 * computes whichever of peak and RMS is still unset. Those passes read samples through ReadBlock
 * in fixed-size chunks, so only one block is held in memory at a time. Marker export copies the
 * marker buffer into the .mkr file beside the output file. DeleteTempDirectories then removes the
 * per-process temporary folders.
 */
using System;
using System.IO;

namespace SignalStudio
{
    /// <summary>
    /// This is the class for large waveform.
    /// </summary>
    public abstract class LargeWaveform : Waveform
    {
        /// <summary>Initializes a new instance of the LargeWaveform class.</summary>
        /// <param name="numberOfSamples">Number of samples.</param>
        public LargeWaveform(long numberOfSamples)
        {
            // Every chunked loop below runs to this length, and a length of zero makes
            // CreateMarkerByteBuffer throw.
            this.Length = numberOfSamples;
        }

        /// <summary>
        /// Backs the marker bytes with a file of Length bytes in a new temporary folder.
        /// GetTempWaveformFileName adds a fresh counter to the folder name on each call, so
        /// repeated calls never share a file.
        /// </summary>
        protected override ByteBuffer CreateMarkerByteBuffer()
        {
            // An empty waveform has no marker storage to create, so the first marker access on it
            // fails here.
            if (Length == 0)
            {
                throw new InvalidOperationException();
            }
            string filename = GetTempWaveformFileName(WaveformName + "_m");
            // The folder has to exist before the buffer opens its file inside it.
            StaticMethods.CreateDirectory(Path.GetDirectoryName(filename));
            return new LargeByteBuffer(filename, Length);
        }

        /// <summary>
        /// PeakValue and Rms start at -1 in the base constructor, so a negative value here means
        /// the statistic was never computed.
        /// </summary>
        protected override void Prepare()
        {
            // Keeps ExtraScaling inside (0, 1]. For example, 0 or 1.5 become 1, while 0.5 is kept.
            if (ExtraScaling <= 0 || ExtraScaling > 1)
            {
                ExtraScaling = 1;
            }
            // With both unset, one pass finds the peak and the RMS is then derived from it.
            if (PeakValue < 0 && Rms < 0)
            {
                UpdatePeakValueAndRms();
            }
            // Only the peak is missing or zero, so an RMS a caller already set is kept.
            if (PeakValue <= 0)
            {
                UpdatePeakValue();
            }
            // CalculateRms stores its result in Rms itself, so the return value is not needed.
            if (Rms <= 0)
            {
                CalculateRms();
            }
        }

        /// <summary>
        /// Writes nothing when no marker buffer was ever created. Otherwise it copies the buffer
        /// into OutputMarkerFileName chunk by chunk and overwrites any existing file.
        /// </summary>
        protected override void ExportMarkers()
        {
            if (MarkerBuffer != null)
            {
                long length = Length;
                byte[] blockBytes = new byte[Math.Min(length * 4, 84984)];
                using (FileStream swapStream = new FileStream(OutputMarkerFileName, FileMode.Create, FileAccess.Write))
                {
                    long existSampleCount = 0;
                    // Each pass reads from the buffer at the running offset. The final chunk is
                    // reallocated to exactly the bytes left, so the file ends at Length bytes.
                    do
                    {
                        if (existSampleCount + blockBytes.Length > length)
                        {
                            blockBytes = new byte[length - existSampleCount];
                        }
                        MarkerBuffer.Read(existSampleCount, blockBytes);
                        swapStream.Write(blockBytes, 0, blockBytes.Length);
                        existSampleCount += blockBytes.Length;
                    }
                    while (existSampleCount < length);
                }
            }
        }
        
        private void UpdatePeakValueAndRms()
        {
            double peakValue = 0;
            double detaPeak = 0;
            long length = Length;
            // A Length of zero gives an empty block; the loop then runs once, reads nothing and
            // leaves both peaks at 0.
            Complex[] samples = new Complex[Math.Min(length, 5311)];
            long existSampleCount = 0;
            do
            {
                // The last block is shrunk to the remaining count, so the peak loop never sees
                // samples left over from the previous block.
                if (existSampleCount + samples.Length > length)
                {
                    samples = new Complex[length - existSampleCount];
                }
                ReadBlock(existSampleCount, samples);
                for (int j = 0; j < samples.Length; j++)
                {
                    var sample = samples[j];
                    double real = sample.Real < 0.0 ? -sample.Real : sample.Real;
                    double imagine = sample.Imaginary < 0.0 ? -sample.Imaginary : sample.Imaginary;
                    peakValue = real > peakValue ? real : peakValue;
                    peakValue = imagine > peakValue ? imagine : peakValue;
                    detaPeak = Math.Max(detaPeak, sample.MagnitudeSquared);
                }
                existSampleCount += samples.Length;
            }
            while (existSampleCount < length);
            PeakValue = peakValue;
            PeakMagnitude = Math.Sqrt(detaPeak);
            // PeakValue is already set, so CalculateRms does not scan for the peak again. It
            // returns the RMS multiplied by ExtraScaling / PeakValue.
            Rms = CalculateRms();
            // An all-zero waveform gets PeakValue and Rms of 1, which keeps later divisions by the
            // peak away from zero.
            if (this.PeakValue <= 0)
            {
                this.PeakValue = 1;
                this.Rms = 1;
            }
            // Any normalised RMS outside (0, 1] is replaced by 1.
            if (this.Rms <= 0 || this.Rms > 1)
            {
                this.Rms = 1;
            }
        }

        /// <summary>
        /// Runs the same chunked scan as above but leaves Rms untouched unless the peak turns out
        /// to be zero.
        /// </summary>
        private void UpdatePeakValue()
        {
            double detaPeak = 0;
            double maximum = 0;
            long length = Length;
            Complex[] samples = new Complex[Math.Min(length, 5311)];
            long existSampleCount = 0;
            do
            {
                if (existSampleCount + samples.Length > length)
                {
                    samples = new Complex[length - existSampleCount];
                }
                ReadBlock(existSampleCount, samples);
                for (int j = 0; j < samples.Length; j++)
                {
                    var sample = samples[j];
                    double real = sample.Real < 0.0 ? -sample.Real : sample.Real;
                    double imagine = sample.Imaginary < 0.0 ? -sample.Imaginary : sample.Imaginary;
                    maximum = real > maximum ? real : maximum;
                    maximum = imagine > maximum ? imagine : maximum;
                    detaPeak = Math.Max(detaPeak, sample.MagnitudeSquared);
                }
                existSampleCount += samples.Length;
            }
            while (existSampleCount < length);
            PeakValue = maximum;
            PeakMagnitude = Math.Sqrt(detaPeak);
            if (this.PeakValue <= 0)
            {
                this.PeakValue = 1;
                this.Rms = 1;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Passes false, for which the base Dispose releases nothing, so the marker buffer is freed
        /// only by an explicit Dispose call.
        /// </summary>
        ~LargeWaveform()
        {
            Dispose(false);
        }
        
        /// <summary>Delete all temporary directories containing the temporary data for a large waveform.</summary>
        protected void DeleteTempDirectories()
        {
            // Deletes the output folder only when OutputFileName lies under the temporary waveform
            // path, so exports to other locations remain. Access and IO errors are swallowed, so a
            // failed cleanup never reaches the caller.
            try
            {
                if (!string.IsNullOrEmpty(OutputFileName) && OutputFileName.StartsWith(Waveform.TempWaveformPath, StringComparison.OrdinalIgnoreCase))
                {
                    var directoryName = Path.GetDirectoryName(OutputFileName);
                    StaticMethods.Delete(directoryName);
                }
                // Also removes temp folders whose owning process is no longer running.
                Waveform.ClearTempWaveformPath();
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }
    }
}
