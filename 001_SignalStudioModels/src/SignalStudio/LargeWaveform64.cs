namespace SignalStudio
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Represents a large waveform with 64-bit IQ data stored on disk.
	/// </summary>
	public class LargeWaveform64 : LargeWaveform
	{
		/// <summary>
		/// The file holds 16 bytes per sample: the two doubles of Complex.
		/// </summary>
		string fileName;
		FileStream stream;

		// cache for a block of IQ data
		byte[] cacheBytes;
		int cacheComplexLength;
		/// <summary>
		/// Sample index stored at cacheBytes[0]. A negative value means no block is loaded and
		/// nothing needs writing back.
		/// </summary>
		long cacheIndex;

		IList<Complex> iq;

		/// <summary>
		/// Returns an iterator to the IQ data in double precision.
		/// </summary>
		public IList<Complex> IQ
		{
			get
			{
				if (iq == null)
					iq = new IQAccessor(this);
				return iq;
			}
		}

		/// <summary>
		/// Read or modify IQ waveform values.
		/// </summary>
		/// <param name="index">The sample index.</param>
		/// <returns>The complex value.</returns>
		public override Complex this[long index]
		{
			get
			{
				// update cache if needed
				if (index < cacheIndex || index >= cacheIndex + cacheComplexLength)
					UpdateCache(index);

				// After the range check the offset is below cacheComplexLength, so it fits in an
				// int.
				return GetCacheValue((int)(index - cacheIndex));
			}

			set
			{
				// update cache if needed
				if (index < cacheIndex || index >= cacheIndex + cacheComplexLength)
					UpdateCache(index);

				SetCacheValue((int)(index - cacheIndex), value);
			}
		}

		// update the cache to contain a given index
		private void UpdateCache(long index)
		{
			// if the cache is dirty: write and clear the data
			if (cacheIndex >= 0)
				WriteCache();

			// find offset in file
			stream.Position = index << 4;

			// update offset and load new block
			cacheIndex = index;
			// The new block starts exactly at index. A loaded block is always written back later,
			// since there is no dirty flag.
			stream.Read(cacheBytes, 0, cacheBytes.Length);
		}

		// write cached waveform data to the disk
		private void WriteCache()
		{
			// set the file pointer and write the number of bytes we loaded
			stream.Position = (cacheIndex << 4);
			// The write stops at Length. For example, Length 1000 and cacheIndex 900 write 1600
			// bytes.
			int cacheSize = (int)Math.Min((Length - cacheIndex) << 4, cacheBytes.Length);
			stream.Write(cacheBytes, 0, cacheSize);
		}

		// reads a cached value
		unsafe Complex GetCacheValue(int complexIndex)
		{
			Complex c;
			// The 16 raw bytes are copied as four ints, so the values round-trip exactly. This
			// assumes Complex is 16 bytes long.
			byte* ptrC = (byte*)&c;
			fixed (byte* dataP = cacheBytes)
			{
				byte* ptr = dataP + (complexIndex << 4);
				*(int*)(ptrC) = *(int*)(ptr);
				*(int*)(ptrC + 4) = *(int*)(ptr + 4);
				*(int*)(ptrC + 8) = *(int*)(ptr + 8);
				*(int*)(ptrC + 12) = *(int*)(ptr + 12);
			}
			return c;
		}

		// writes a cached value
		unsafe void SetCacheValue(int complexIndex, Complex value)
		{
			// value is a by-value copy, so taking its address reads only this local.
			byte* ptrC = (byte*)&value;
			fixed (byte* dataP = cacheBytes)
			{
				byte* ptr = dataP + (complexIndex << 4);
				*(int*)(ptr) = *(int*)(ptrC);
				*(int*)(ptr + 4) = *(int*)(ptrC + 4);
				*(int*)(ptr + 8) = *(int*)(ptrC + 8);
				*(int*)(ptr + 12) = *(int*)(ptrC + 12);
			}
		}

		// convenience for block writes
		byte[] byteBlock = new byte[0];

		/// <summary>
		/// Creates with new waveform of a given size on the disk.
		/// </summary>
		/// <param name="numberOfSamples">The number of samples.</param>
		public LargeWaveform64(long numberOfSamples)
			: base(numberOfSamples)
		{
			// prepare dynamically allocated part of the waveform
			fileName = GetTempWaveformFileName(WaveformName + "_x");
			StaticMethods.CreateDirectory(Path.GetDirectoryName(fileName));
			stream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
			Length = numberOfSamples;
			// The file is sized up front to numberOfSamples * 16 bytes.
			stream.SetLength(numberOfSamples * 16);

			// initialize fast large waveform data structures (multiple of 4096).
			const int BLOCK_SIZE = 1 << 15;
			// The cache holds at most 524288 bytes (32768 samples), or the whole waveform. For
			// example, 1000 samples give 16000 bytes.
			cacheBytes = new byte[(int)Math.Min(numberOfSamples * 16, 16 * BLOCK_SIZE)];
			cacheComplexLength = cacheBytes.Length >> 4;
			// A negative start makes the first access miss and skips the write-back.
			cacheIndex = -cacheComplexLength;
		}

		/// <summary>
		/// Writes block of samples. This method is very useful to maximize performance.
		/// </summary>
		/// <param name="index">The start of the index.</param>
		/// <param name="data">The samples.</param>
		public override void WriteBlock(long index, Complex[] data)
		{
			// byteBlock is reused while the block size stays the same.
			if (byteBlock.Length != data.Length << 4)
				byteBlock = new byte[data.Length << 4];

			// if this obervation overlaps with the cache, write it
			if (cacheIndex >= 0)
			{
				// Cached edits are flushed first, so a later cache flush cannot overwrite the
				// block just written.
				WriteCache();
				cacheIndex = -cacheComplexLength;
			}

			// convert to bytes, seek and write
			Function.Copy(data, 0, byteBlock, 0, byteBlock.Length);
			stream.Position = index << 4;
			stream.Write(byteBlock, 0, byteBlock.Length);
		}

		/// <summary>
		/// Reads block of samples. This method is very useful to maximize
		/// performance. 
		/// </summary>
		/// <param name="index">The start of the index.</param>
		/// <param name="data">The samples.</param>
		public override void ReadBlock(long index, Complex[] data)
		{
			if (byteBlock.Length != data.Length << 4)
				byteBlock = new byte[data.Length << 4];

			// if this obervation overlaps with the cache, write it
			if (cacheIndex >= 0)
			{
				// Pending cached edits must reach the file before it is read directly.
				WriteCache();
				cacheIndex = -cacheComplexLength;
			}

			// seek, read and convert to bytes
			stream.Position = index << 4;
			stream.Read(byteBlock, 0, byteBlock.Length);
			Function.Copy(byteBlock, 0, data, 0, byteBlock.Length);
		}

		/// <summary>
		/// Exports the waveform data. 
		/// </summary>
		protected override void ExportIQWaveform()
		{
			if (stream != null)
			{
				long length = Length;
				// This relies on PeakValue being positive, as Prepare leaves it.
				double peakScaling = ExtraScaling / PeakValue;

				// read from disk, max. 1 MB is preferred
				byte[] outputBytes = new byte[Math.Min(length << 2, 84984)];

				// output complex data, max. 1 MB is preferred; read from disk, scale and save
				Complex[] outputComplex = new Complex[outputBytes.Length >> 2];

				// open file
				using (FileStream outputStream = File.Open(OutputFileName, FileMode.Create, FileAccess.Write))
				{
					long index = 0;

					while (index < length)
					{
						// check if we are almost through
						if (index + (outputBytes.Length >> 2) > length)
						{
							// The last block shrinks to the remaining samples.
							outputBytes = new byte[(length - index) << 2];
							outputComplex = new Complex[outputBytes.Length >> 2];
						}

						// read one complex at a time and save in a byte array
						this.ReadBlock(index, outputComplex);
						Function.ConvertToWaveform(outputComplex, 0, outputBytes, 0, outputBytes.Length >> 2, peakScaling);

						// write to output
						outputStream.Write(outputBytes, 0, outputBytes.Length);

						// adjust index
						index += outputBytes.Length >> 2;
					}
				}
			}
		}

		/// <summary>
		/// Clean-up for temporary waveform data.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The stream is closed before the file is deleted. An IOException from deleting a
			// non-empty directory is ignored.
			base.Dispose(disposing);
			if (stream != null)
			{
				stream.Close();
				try
				{
					File.Delete(fileName);
					string directory = Path.GetDirectoryName(fileName);
					Directory.Delete(directory);
				}
				catch (IOException)
				{
					// ignore
				}
				// Setting stream to null makes a second Dispose skip this block.
				stream = null;
			}
			DeleteTempDirectories();
		}

		/// <summary>
		/// This is a fixed-size list view that goes through the indexer, and so through the cache.
		/// Size-changing members throw NotSupportedException.
		/// </summary>
		private class IQAccessor : IList<Complex>
		{
			private LargeWaveform64 waveform;

			public IQAccessor(LargeWaveform64 waveform)
			{
				this.waveform = waveform;
			}

			int IList<Complex>.IndexOf(Complex item)
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					if (item == waveform[i])
						return i;
				return -1;
			}

			void IList<Complex>.Insert(int index, Complex item)
			{
				throw new NotSupportedException();
			}

			void IList<Complex>.RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			Complex IList<Complex>.this[int index]
			{
				get { return waveform[index]; }
				set { waveform[index] = value; }
			}

			void ICollection<Complex>.Add(Complex item)
			{
				throw new NotSupportedException();
			}

			void ICollection<Complex>.Clear()
			{
				throw new NotSupportedException();
			}

			bool ICollection<Complex>.Contains(Complex item)
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					if (item == waveform[i])
						return true;
				return false;
			}

			void ICollection<Complex>.CopyTo(Complex[] array, int arrayIndex)
			{
				if (array == null)
					throw new ArgumentNullException("array");

				if (arrayIndex < 0 || arrayIndex >= array.Length)
					throw new ArgumentOutOfRangeException("arrayIndex");

				// Copying always starts at sample 0 and stops when the array is full.
				int n = (int)waveform.Length, count = Math.Min(n, array.Length - arrayIndex);
				for (int i = 0; i < count; i++)
					array[arrayIndex + i] = waveform[i];
			}

			int ICollection<Complex>.Count
			{
				get { return (int)waveform.Length; }
			}

			bool ICollection<Complex>.IsReadOnly
			{
				get { return false; }
			}

			bool ICollection<Complex>.Remove(Complex item)
			{
				throw new NotSupportedException();
			}

			IEnumerator<Complex> IEnumerable<Complex>.GetEnumerator()
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					yield return waveform[i];
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<Complex>)this).GetEnumerator();
			}
		}
	}
}
