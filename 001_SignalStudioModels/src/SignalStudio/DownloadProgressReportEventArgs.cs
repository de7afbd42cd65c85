/*
 * Carries the fraction of a download completed for progress event handlers.
 */
using System;

namespace SignalStudio
{
	public class DownloadProgressReportEventArgs: EventArgs
	{
		public double Percentage
		{
			get;
			private set;
		}

		public DownloadProgressReportEventArgs(double percentage)
		{
			this.Percentage = percentage;
		}
	}
}
