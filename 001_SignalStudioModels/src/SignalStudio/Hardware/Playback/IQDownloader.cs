

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Represents a IQ playback downloader.
    /// </summary>
    public abstract class IQDownloader : EngineBase
    {
        /// <summary>
        /// Gets or sets the waveform.
        /// </summary>
        /// <value>The waveform.</value>
        public SmallWaveform64 Waveform { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [selected after download].
        /// </summary>
        /// <value><c>true</c> if [selected after download]; otherwise, <c>false</c>.</value>
        public bool SelectedAfterDownload { get; set; }

        /// <summary>
        /// Gets the waveform file service.
        /// </summary>
        /// <value>The waveform file service.</value>
        protected ExportServiceBase ExportService { get; private set; }

        bool mirrorSpectrumEnabled;
        /// <summary>
        /// Gets or sets a value indicating whether [mirror spectrum enabled].
        /// </summary>
        /// <value><c>true</c> if [mirror spectrum enabled]; otherwise, <c>false</c>.</value>
        public bool MirrorSpectrumEnabled
        {
            get
            {
                return this.mirrorSpectrumEnabled;
            }
            set
            {
                this.mirrorSpectrumEnabled = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:IQDownloader" /> class.
        /// </summary>
        /// <param name="exportService">The waveform file service.</param>
        public IQDownloader(ExportServiceBase exportService)
        {
            this.ExportService = exportService;
            // Downloads select the waveform by default unless a caller turns this off.
            this.SelectedAfterDownload = true;
        }
    }
}
