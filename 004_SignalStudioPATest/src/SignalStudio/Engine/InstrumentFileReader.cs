using System;
using System.IO;
using System.Linq;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Reads a waveform that is stored in a signal generator: the file is copied from the instrument to a
    /// temporary file and read by a <see cref="SignalStudioFileReader"/>. A waveform that the instrument
    /// keeps as bare I/Q data (16 bit big endian pairs) is read with its marker file.
    /// </summary>
    public class InstrumentFileReader : WaveformReader
    {
        private readonly string address;
        private readonly string instrumentFileName;
        private readonly SignalStudioFileReader reader;

        /// <summary>
        /// Initializes an instance of the InstrumentFileReader class.
        /// </summary>
        /// <param name="address">The address of the signal generator.</param>
        /// <param name="instrumentFileName">The name of the waveform in the instrument.</param>
        /// <param name="reader">The reader of the copied file.</param>
        public InstrumentFileReader(string address, string instrumentFileName, SignalStudioFileReader reader)
        {
            this.address = address;
            this.instrumentFileName = instrumentFileName;
            this.reader = reader;
        }

        /// <summary>
        /// Copies the waveform from the instrument and reads it.
        /// </summary>
        /// <param name="connection">The connection (not used: the instrument is opened by its address).</param>
        public override void Run(Connection connection = null)
        {
            // The copy is made outside the try block, so a file missing from the instrument ends
            // the run with InvalidFileException instead of falling back to the bare I/Q read.
            string fileName = ReadFromInstrument(this.address, this.instrumentFileName);
            try
            {
                this.reader.FileName = fileName;
                this.reader.Run();
                this.Output = this.reader.Output;
            }
            catch (InvalidFileException)
            {
                // A copied file that is not a Signal Studio file is read again from the same
                // temporary file as bare I/Q data, and its markers are fetched from the
                // instrument.
                this.Output = ReadBareWaveform(this.address, this.instrumentFileName, fileName);
            }

            // The name is set after both branches so that either output carries it; the quotes
            // around the instrument name are dropped first.
            this.Output.WaveformName = Path.GetFileName(this.instrumentFileName.Trim('"'));
        }

        /// <summary>
        /// Copies a waveform file from a signal generator to a temporary file.
        /// </summary>
        /// <param name="address">The address of the signal generator.</param>
        /// <param name="instrumentFileName">The name of the waveform in the instrument.</param>
        /// <returns>Returns the name of the temporary file.</returns>
        public static string ReadFromInstrument(string address, string instrumentFileName)
        {
            byte[] bytes;
            using (var signalGenerator = new SignalGenerator(address))
            {
                bytes = signalGenerator.QueryFileBytes(instrumentFileName);
            }

            // A null or empty answer means the file does not exist, and nothing is written to
            // disk.
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidFileException(instrumentFileName + " is not found in the instrument.");
            }

            // Colons become directory separators so GetFileName drops the instrument prefix:
            // "\"WFM1:ABC\"" gives "WFM1\ABC" and then "ABC".
            string name = Path.GetFileName(instrumentFileName.Trim('"').Replace(':', Path.DirectorySeparatorChar));
            string fileName = Waveform.GetTempWaveformFileName(name);
            // The temporary directory may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllBytes(fileName, bytes);
            return fileName;
        }

        private static SmallWaveform64 ReadBareWaveform(string address, string instrumentFileName, string fileName)
        {
            Complex[] iq = new IQUserFile(fileName).ReadComplex64().ToArray();
            // The markers stay all zero when the marker file is missing or does not hold one byte
            // per sample.
            byte[] markers = new byte[iq.Length];

            string name = instrumentFileName.Trim('"');
            int colon = name.LastIndexOf(':');
            // The marker file has the waveform's name under "MKR1:", so "WFM1:ABC" gives
            // "MKR1:ABC".
            string markerFile = "MKR1:" + (colon >= 0 ? name.Substring(colon + 1) : name);
            using (var signalGenerator = new SignalGenerator(address))
            {
                byte[] bytes = signalGenerator.QueryFileBytes(markerFile);
                // A marker file of any other length is ignored rather than rejected.
                if (bytes != null && bytes.Length == markers.Length)
                {
                    markers = bytes;
                }
            }

            return new SmallWaveform64(iq, markers);
        }
    }
}
