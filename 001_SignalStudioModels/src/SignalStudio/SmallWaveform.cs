namespace SignalStudio
{
	using System;
	using System.IO;

	/// <summary>
	/// Represents a small waveform that is kept in the memory. Data is accessed without index checking.
	/// </summary>
	public abstract class SmallWaveform : Waveform
	{
		/// <summary>
		/// Creates a new waveform (name Waveform).
		/// </summary>
		protected SmallWaveform()
		{
		}

		/// <summary>
		/// Gets the entire IQ waveform data.
		/// </summary>
		/// <returns>The IQ data.</returns>
		public abstract Complex[] IQArray();

		/// <summary>
		/// Gets all the marker data.
		/// </summary>
		/// <returns>The array of marker data if there is any marker.</returns>
		public virtual byte[] MarkerArray()
		{
			if (MarkerBuffer == null)
				return null;
			return MarkerBuffer.ToArray();
		}

		/// <summary>
		/// Creates the marker byte buffer.
		/// </summary>
		protected override ByteBuffer CreateMarkerByteBuffer()
		{
			// Marker buffers are sized with an int, so a waveform longer than int.MaxValue samples
			// cannot hold markers this way.
			if (Length > int.MaxValue)
				throw new InvalidOperationException();
			return new SmallByteBuffer((int)Length);
		}

		/// <summary>
		/// The index is checked before data, so an index at or past Length reports the index even
		/// when data is also null.
		/// </summary>
		protected void Check(long index, Complex[] data)
		{
			if (index >= Length)
				throw new ArgumentOutOfRangeException("index");
			if (data == null)
				throw new ArgumentNullException("data");
		}

		/// <summary>
		/// Exports the markers. 
		/// </summary>
		protected override void ExportMarkers()
		{
			if (MarkerBuffer != null)
			{
				// convert to ints
				int length = (int)this.Length;

				// read from disk, max. 1 MB is preferred
				byte[] outputBytes = new byte[Math.Min(length, 84984)];

				// open file
				using (FileStream outputStream = File.Create(OutputMarkerFileName))
				{
					int index = 0;

					// The last chunk gets a buffer cut to the remainder, so exactly Length bytes
					// are written. For example, Length 200000 writes chunks of 84984, 84984 and
					// 30032 bytes.
					while (index < length)
					{
						// check if we are almost through
						if (index + outputBytes.Length > length)
							outputBytes = new byte[length - index];

						// read bytes and save to file
						MarkerBuffer.Read(Convert.ToInt64(index), outputBytes);
						outputStream.Write(outputBytes, 0, outputBytes.Length);

						// adjust index
						index += outputBytes.Length;
					}
				}
			}
		}

		/// <summary>
		/// Clean-up for temporary waveform data.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Only output under TempWaveformPath is removed, and the whole directory holding it
			// goes, not just the file. Base cleanup runs first.
			if (!string.IsNullOrEmpty(OutputFileName) && OutputFileName.StartsWith(TempWaveformPath, StringComparison.OrdinalIgnoreCase))
				try
				{
					string directory = Path.GetDirectoryName(OutputFileName);
					StaticMethods.Delete(directory);
				}
				catch (IOException)
				{
					// ignore
				}
		}
	}
}
