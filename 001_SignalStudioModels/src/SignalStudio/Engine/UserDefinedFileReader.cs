using System;

namespace SignalStudio.Engine
{
    /// <summary>
    /// Represents a reader for reading binary IQ files
    /// </summary>
    public class UserDefinedFileReader : WaveformReader
    {
        /// <summary>
        /// Gets or sets a value indicating whether [build marker enabled].
        /// </summary>
        /// <value><c>true</c> if [build marker enabled]; otherwise, <c>false</c>.</value>
        public bool BuildMarkerEnabled { get; set; }

        private IQFile iqFile;

        private double sampleRate;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserDefinedFileReader"/> class.
        /// </summary>
        /// <param name="iqFile">The iq file.</param>
        /// <param name="sampleRate">The sample rate.</param>
        public UserDefinedFileReader(IQFile iqFile, double sampleRate)
        {
            this.iqFile = iqFile;
            this.sampleRate = sampleRate;
            this.BuildMarkerEnabled = true;
        }

        /// <summary>
        /// Runs the specified connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void Run(Connection connection = null)
        {
            try
            {
                var isx64 = IntPtr.Size == 8;
                // The cap is 100 Mi samples (104,857,600) in a 64-bit process and 10 Mi in a
                // 32-bit one. A file beyond the cap ends in the InvalidFileException below.
                this.iqFile.MaxNumberOfSamples = isx64 ? 1024 * 1024 * 100 : 1024 * 1024 * 10;
                var iqData = this.iqFile.ReadComplex64().DirectToArray();
                var markerData = new byte[iqData.Length];

                if (this.BuildMarkerEnabled)
                {
                    var maxValue = iqData.MaxMagnitude();
                    markerData.SetBits(0, 0, 10, 1);
                    markerData.SetBits(1, 0, 10, 1);
                    // Markers 2 and 3 use a threshold scaled from the peak magnitude. For a peak
                    // of 32767 * 1.414 (about 46,333) the threshold is 1.
                    Function.BuildMarkers(iqData, markerData, 2, maxValue / (short.MaxValue * 1.414));
                    Function.BuildMarkers(iqData, markerData, 3, maxValue / (short.MaxValue * 1.414));
                }

                this.Output = new SmallWaveform64(iqData, markerData);
                this.Output.SampleRate = this.sampleRate;
                // Short waveforms are still accepted. They only produce a warning.
                if (this.Output.Length < 1000)
                {
                    this.Log.Warning("The length of imported waveform is less than 1000 samples.");
                }
            }
            catch (Exception ex)
            {
                // Every failure in reading, marker building or wrapping is rethrown as this one
                // exception type, with the cause kept as the inner exception.
                throw new InvalidFileException("Invalid file or the file is too large.", ex);
            }
        }
    }
}
