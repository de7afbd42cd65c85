namespace SignalStudio
{
    /// <summary>
    /// Handles a progress report of a download to an instrument.
    /// </summary>
    /// <param name="sender">The item being downloaded.</param>
    /// <param name="e">The progress of the download.</param>
    /// <returns>true to go on with the download; false to cancel it.</returns>
    public delegate bool DownloadProgressReportHandler(object sender, DownloadProgressReportEventArgs e);
}
