using System;

namespace SignalStudio
{
    /// <summary>
    /// Downloads items (waveforms, bit files, application files) to a signal generator and selects them for playback.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Occurs when a download item reports its progress; a handler returns false to cancel the download.
        /// </summary>
        public event DownloadProgressReportHandler DownloadProgressReport;

        /// <summary>
        /// Gets or sets a value indicating whether the current download has been canceled.
        /// </summary>
        public bool CurrentDownloadCanceled { get; set; }

        /// <summary>
        /// Downloads an item to the signal generator, and selects it when the item asks for it.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="item">The item to download.</param>
        public virtual void Download(SignalGenerator signalGenerator, DownloadItem item)
        {
            // Cleared on each call so a cancel from an earlier download does not stop this
            // selection.
            this.CurrentDownloadCanceled = false;
            // Initialize runs before InstrumentFileNameOnly and the disk space check are read.
            item.Initialize();

            // when the item names a file that is already on the instrument, only select it
            if (!item.InstrumentFileNameOnly)
            {
                // Only this overload checks disk space; the ISignalGenerator overload downloads
                // without that check.
                if (!item.HasEnoughDiskSpace(signalGenerator))
                {
                    throw new InvalidOperationException("No enough space on instrument memory.");
                }

                item.Download(signalGenerator, this);
            }

            // Selection is skipped when CurrentDownloadCanceled became true during item.Download.
            if (!this.CurrentDownloadCanceled && item.SelectedAfterDownload)
            {
                this.SelectWaveform(signalGenerator, item);
            }
        }

        /// <summary>
        /// Downloads an item to the signal generator, and selects it when the item asks for it.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="item">The item to download.</param>
        public virtual void Download(ISignalGenerator signalGenerator, DownloadItem item)
        {
            this.CurrentDownloadCanceled = false;
            item.Initialize();

            // when the item names a file that is already on the instrument, only select it
            if (!item.InstrumentFileNameOnly)
            {
                item.Download(signalGenerator, this);
            }

            if (!this.CurrentDownloadCanceled && item.SelectedAfterDownload)
            {
                this.SelectWaveform(signalGenerator, item);
            }
        }

        /// <summary>
        /// Selects the instrument file of the item for playback.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="item">The item whose instrument file is selected.</param>
        /// <returns>true if the signal generator reports the file as selected; otherwise false.</returns>
        public virtual bool SelectWaveform(SignalGenerator signalGenerator, DownloadItem item)
        {
            return signalGenerator.SelectWaveform(item.InstrumentFileName);
        }

        /// <summary>
        /// Selects the instrument file of the item for playback.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="item">The item whose instrument file is selected.</param>
        /// <returns>true if the signal generator reports the file as selected; otherwise false.</returns>
        public virtual bool SelectWaveform(ISignalGenerator signalGenerator, DownloadItem item)
        {
            return signalGenerator.SelectWaveform(item.InstrumentFileName);
        }

        /// <summary>
        /// Reports the progress of a download item.
        /// </summary>
        /// <param name="sender">The item being downloaded.</param>
        /// <param name="e">The progress of the download.</param>
        /// <returns>true to go on with the download; false when a handler cancels it.</returns>
        public virtual bool OnDownloadProgressReport(object sender, DownloadProgressReportEventArgs e)
        {
            // With no handlers, the download goes on.
            bool goOn = true;
            // Copied to a local so an unsubscribe between the check and the call cannot leave it
            // null.
            var handler = this.DownloadProgressReport;
            if (handler != null)
            {
                // Each handler is invoked separately so every return value counts; invoking the
                // multicast delegate directly would yield only the last one. The &= does not
                // short-circuit, so all handlers run even after one returns false. This method
                // does not set CurrentDownloadCanceled.
                foreach (DownloadProgressReportHandler h in handler.GetInvocationList())
                {
                    goOn &= h(sender, e);
                }
            }

            return goOn;
        }
    }
}
