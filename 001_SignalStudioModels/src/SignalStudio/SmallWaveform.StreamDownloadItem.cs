/*
 * Wraps an already open stream as a download item. BytesDownloadItem adapts an in-memory byte
 * array and owns the MemoryStream it creates.
 */
using System;
using System.IO;

namespace SignalStudio
{
	public class StreamDownloadItem : DownloadItem
	{

		protected Stream InputStream
		{
			get;
			set;
		}

		protected byte[] Hash
		{
			get;
			set;
		}

		public StreamDownloadItem(string instrumentFileName, Stream inputStream):base(string.Empty,string.Empty)
		{
			InstrumentFileName = instrumentFileName;
			InputStream = inputStream;
		}

		public override void Initialize()
		{
			InstrumentFileNameOnly = false;
		}

		/// <summary>
		/// Returns false only on IOException; any other exception from DoDownload propagates to the
		/// caller.
		/// </summary>
		public override bool Download(SignalGenerator signalGenerator, FileDownloader fd)
		{
			try
			{
				DoDownload(signalGenerator, InputStream, InstrumentFileName, fd);
			}
			catch(IOException)
			{
				return false;
			}
			return true;
		}
	}

	public class BytesDownloadItem : StreamDownloadItem, IDisposable
	{
		public BytesDownloadItem(string instrumentFileName, byte[] data): base(instrumentFileName, new MemoryStream(data))
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the owned stream once and nulls it, so repeated Dispose calls do nothing more.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.InputStream != null)
				{
					this.InputStream.Dispose();
					this.InputStream = null;
				}
			}
		}
	}
}
