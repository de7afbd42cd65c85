// Stand-in for the Baseband Studio waveform package writer (Agilent.BasebandStudio.AgtWfmPkgLib2: WaveformPkg2,
// IWaveformPkg2, DESTINATION_TYPE). Not the Agilent library: a working replacement that writes its own waveform package
// file, which Importer.dll's stand-in reads back (WaveformLoader in SignalStudio.PATest.Models).
//
// Waveform package file (all integers little-endian, except the IQ samples):
//   offset      size  content
//   0           8     magic, ASCII "AGWFPKG2"
//   8           4     uint32  format version = 1
//   12          4     int32   H = length of the header blob
//   16          H     header blob = WaveformHeader.Header (format in WaveformHeader.cs)
//   16+H        4     int32   scale passed to DownloadWaveformBegin (full scale of the samples, 32767)
//   20+H        8     int64   N = number of IQ samples
//   28+H        1     uint8   1 if the waveform has markers (DownloadWaveformBegin's markers), else 0
//   29+H        4*N   IQ samples as downloaded: per sample I then Q, each a big-endian int16
//   29+H+4*N    N     one marker byte per sample (bit 0 = marker 1 ... bit 3 = marker 4); zero where none were given
using System;
using System.IO;
using System.Text;

namespace Agilent.BasebandStudio.AgtWfmPkgLib2
{
    /// <summary>Where a waveform package goes.</summary>
    public enum DESTINATION_TYPE
    {
        /// <summary>Only to the file named by <see cref="IWaveformPkg2.FileName"/>.</summary>
        FILEONLY,
        /// <summary>To the file named by <see cref="IWaveformPkg2.FileName"/>.</summary>
        DESTINATION_TYPE_FILE
    }

    /// <summary>Writes one waveform package: header, IQ samples and markers.</summary>
    public interface IWaveformPkg2
    {
        /// <summary>Gets or sets where the package goes.</summary>
        DESTINATION_TYPE DestinationType { get; set; }

        /// <summary>Gets or sets the file the package is written to.</summary>
        string FileName { get; set; }

        /// <summary>Gets the header of this package; set its fields before <see cref="DownloadWaveformBegin"/>.</summary>
        IWaveformHeader GetWaveformHeader();

        /// <summary>Starts the package file: writes the header and reserves room for the samples and markers.</summary>
        /// <param name="scale">Full scale of the int16 samples.</param>
        /// <param name="numberOfSamples">Number of IQ samples that follow.</param>
        /// <param name="markers">Whether marker blocks follow.</param>
        void DownloadWaveformBegin(int scale, long numberOfSamples, bool markers);

        /// <summary>Appends IQ sample bytes (I then Q per sample, big-endian int16).</summary>
        void DownloadWaveformBlock(ref byte[] block);

        /// <summary>Appends marker bytes, one per sample.</summary>
        void DownloadMarkerBlock(ref byte[] block);

        /// <summary>Completes and closes the package file.</summary>
        void DownloadWaveformEnd();
    }

    /// <summary>Creates waveform packages.</summary>
    public static class WaveformPkg2
    {
        /// <summary>Creates a new waveform package with an empty header.</summary>
        public static IWaveformPkg2 CreateInstance()
        {
            return new WaveformPackageFile();
        }
    }

    /// <summary>The waveform package that writes the file format described at the top of this file.</summary>
    internal sealed class WaveformPackageFile : IWaveformPkg2
    {
        internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("AGWFPKG2");
        internal const uint FormatVersion = 1;

        private readonly WaveformHeader header = new WaveformHeader();
        private FileStream stream;
        private long numberOfSamples;
        private bool hasMarkers;
        private long dataOffset;
        private long sampleBytesWritten;
        private long markerBytesWritten;

        public DESTINATION_TYPE DestinationType { get; set; }

        public string FileName { get; set; }

        public IWaveformHeader GetWaveformHeader()
        {
            return header;
        }

        public void DownloadWaveformBegin(int scale, long numberOfSamples, bool markers)
        {
            if (string.IsNullOrEmpty(FileName))
            {
                throw new InvalidOperationException("FileName must be set before DownloadWaveformBegin.");
            }
            if (numberOfSamples < 0)
            {
                throw new ArgumentOutOfRangeException("numberOfSamples");
            }
            CloseStream();

            this.numberOfSamples = numberOfSamples;
            this.hasMarkers = markers;
            sampleBytesWritten = 0;
            markerBytesWritten = 0;

            byte[] headerBlob = header.Header;
            stream = new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write(headerBlob.Length);
            writer.Write(headerBlob);
            writer.Write(scale);
            writer.Write(numberOfSamples);
            writer.Write((byte)(markers ? 1 : 0));
            writer.Flush();
            dataOffset = stream.Position;
            // Samples and markers are placed by offset; the marker area stays zero where no marker block is given.
            stream.SetLength(dataOffset + numberOfSamples * 5);
        }

        public void DownloadWaveformBlock(ref byte[] block)
        {
            RequireStarted();
            if (sampleBytesWritten + block.Length > numberOfSamples * 4)
            {
                throw new InvalidOperationException(string.Format(
                    "More sample data than the {0} samples given to DownloadWaveformBegin.", numberOfSamples));
            }
            stream.Position = dataOffset + sampleBytesWritten;
            stream.Write(block, 0, block.Length);
            sampleBytesWritten += block.Length;
        }

        public void DownloadMarkerBlock(ref byte[] block)
        {
            RequireStarted();
            if (!hasMarkers)
            {
                throw new InvalidOperationException("DownloadWaveformBegin was told that this waveform has no markers.");
            }
            if (markerBytesWritten + block.Length > numberOfSamples)
            {
                throw new InvalidOperationException(string.Format(
                    "More marker data than the {0} samples given to DownloadWaveformBegin.", numberOfSamples));
            }
            stream.Position = dataOffset + numberOfSamples * 4 + markerBytesWritten;
            stream.Write(block, 0, block.Length);
            markerBytesWritten += block.Length;
        }

        public void DownloadWaveformEnd()
        {
            RequireStarted();
            long expected = numberOfSamples * 4;
            long written = sampleBytesWritten;
            CloseStream();
            if (written != expected)
            {
                File.Delete(FileName);
                throw new InvalidOperationException(string.Format(
                    "The waveform package is incomplete: {0} of {1} sample bytes were downloaded.", written, expected));
            }
        }

        private void RequireStarted()
        {
            if (stream == null)
            {
                throw new InvalidOperationException("DownloadWaveformBegin has not been called.");
            }
        }

        private void CloseStream()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
