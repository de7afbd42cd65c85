namespace SignalStudio
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Represents a large waveform with 32-bit IQ data stored on disk.
	/// </summary>
	public class LargeWaveform32 : LargeWaveform
	{
		/// <summary>
		/// The file holds 8 bytes per sample: a float real part, then a float imaginary part.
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

		IList<ComplexF> iq;

		/// <summary>
		/// Returns an iterator to the IQ data in single precision.
		/// </summary>
		public IList<ComplexF> IQ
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
			stream.Position = index << 3;

			// update offset and load new block
			cacheIndex = index;
			// The new block starts exactly at index, not at an aligned boundary. A loaded block is
			// always written back later, since there is no dirty flag.
			stream.Read(cacheBytes, 0, cacheBytes.Length);
		}

		// write cached waveform data to the disk
		private void WriteCache()
		{
			// set the file pointer and write the number of bytes we loaded
			stream.Position = (cacheIndex << 3);
			// The write stops at Length so the file never grows. For example, Length 1000 and
			// cacheIndex 900 write 800 bytes.
			int cacheSize = (int)Math.Min((Length - cacheIndex) << 3, cacheBytes.Length);
			stream.Write(cacheBytes, 0, cacheSize);
		}

		// reads a cached value
		unsafe Complex GetCacheValue(int complexIndex)
		{
			Complex c;
			fixed (byte* dataP = cacheBytes)
			{
				// The real part sits at byte offset 0 and the imaginary part at byte offset 4, in
				// native byte order.
				byte* ptr = dataP + (complexIndex << 3);
				c.Real = *(float*)ptr;
				c.Imaginary = *(float*)(ptr + 4);
			}
			return c;
		}

		// writes a cached value
		unsafe void SetCacheValue(int complexIndex, Complex value)
		{
			fixed (byte* dataP = cacheBytes)
			{
				// Doubles are narrowed to float here, so precision beyond float is lost on set.
				byte* ptr = dataP + (complexIndex << 3);
				*(float*)(ptr) = (float)value.Real;
				*(float*)(ptr + 4) = (float)value.Imaginary;
			}
		}

		// convenience for block writes
		byte[] byteBlock = new byte[0];

		/// <summary>
		/// Creates with new waveform of a given size on the disk.
		/// </summary>
		/// <param name="numberOfSamples">The number of samples.</param>
		public LargeWaveform32(long numberOfSamples)
			: base(numberOfSamples)
		{
			// prepare dynamically allocated part of the waveform
			fileName = GetTempWaveformFileName(WaveformName + "_x");
			StaticMethods.CreateDirectory(Path.GetDirectoryName(fileName));
			stream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
			Length = numberOfSamples;
			// The file is sized up front to numberOfSamples * 8 bytes.
			stream.SetLength(numberOfSamples * 8);

			// initialize fast large waveform data structures
			const int BLOCK_SIZE = 1 << 15;
			// The cache is at most 16 * 32768 = 524288 bytes (65536 samples), or the whole
			// waveform if smaller. For example, 1000 samples give 8000 bytes.
			cacheBytes = new byte[(int)Math.Min(numberOfSamples * 8, 16 * BLOCK_SIZE)];
			cacheComplexLength = cacheBytes.Length >> 3;
			// A negative start makes the first access miss and skips the write-back.
			cacheIndex = -cacheComplexLength;
		}

		/// <summary>
		/// Writes block of samples. This method is very useful to maximize performance.
		/// </summary>
		/// <param name="index">The start of the block.</param>
		/// <param name="data">The samples.</param>
		public virtual void WriteBlock(long index, ComplexF[] data)
		{
			// byteBlock is reused while the block size stays the same.
			if (byteBlock.Length != data.Length << 3)
				byteBlock = new byte[data.Length << 3];

			// if this obervation overlaps with the cache, write it
			if (cacheIndex >= 0)
			{
				// Cached edits are flushed before the block write, so a later cache flush cannot
				// overwrite the new data. The cache is then marked empty.
				WriteCache();
				cacheIndex = -cacheComplexLength;
			}

			// convert to bytes, seek and write
			Function.Copy(data, 0, byteBlock, 0, byteBlock.Length);
			stream.Position = index << 3;
			stream.Write(byteBlock, 0, byteBlock.Length);
		}

		/// <summary>
		/// Reads block of samples. This method is very useful to maximize
		/// performance. 
		/// </summary>
		/// <param name="index">The start of the index.</param>
		/// <param name="data">The samples.</param>
		public virtual void ReadBlock(long index, ComplexF[] data)
		{
			if (byteBlock.Length != data.Length << 3)
				byteBlock = new byte[data.Length << 3];

			// if this obervation overlaps with the cache, write it
			if (cacheIndex >= 0)
			{
				// Pending cached edits must reach the file before it is read directly.
				WriteCache();
				cacheIndex = -cacheComplexLength;
			}

			// seek, read and convert to bytes
			stream.Position = index << 3;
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
				// This relies on PeakValue being positive, as Prepare leaves it. The peak then
				// maps to ExtraScaling of 16-bit full scale.
				float peakScaling = (float)(ExtraScaling / PeakValue);

				// read from disk, max. 1 MB is preferred
				byte[] outputBytes = new byte[Math.Min(length << 2, 84984)];

				// output complex data, max. 1 MB is preferred; read from disk, scale and save
				ComplexF[] outputComplex = new ComplexF[outputBytes.Length >> 2];

				// open file
				using (FileStream outputStream = File.Create(OutputFileName))
				{
					long index = 0;

				while (index < length)
					{
						// check if we are almost through
						if (index + (outputBytes.Length >> 2) > length)
						{
							// The last block shrinks to the remaining samples.
							outputBytes = new byte[(length - index) << 2];
							outputComplex = new ComplexF[outputBytes.Length >> 2];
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
			// The stream is closed before the file is deleted. Directory.Delete removes only an
			// empty directory, and an IOException from it is ignored.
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
		/// The index is an int, so the IQ view reaches only samples addressable by int. Count is
		/// also cast to int.
		/// </summary>
		unsafe ComplexF GetValue32(int index)
		{
			if (index < cacheIndex || index >= cacheIndex + cacheComplexLength)
				UpdateCache(index);

			var offset = index - cacheIndex;

			ComplexF value;

			fixed (byte* bytePointer = cacheBytes)
			{
				byte* ptr = bytePointer + (offset << 3);
				value.Real = *(float*)ptr;
				value.Imaginary = *(float*)(ptr + 4);
			}

			return value;
		}

		unsafe void SetValue32(int index, ComplexF value)
		{
			if (index < cacheIndex || index >= cacheIndex + cacheComplexLength)
				UpdateCache(index);

			var offset = index - cacheIndex;

			fixed (byte* bytePointer = cacheBytes)
			{
				byte* ptr = bytePointer + (offset << 3);
				*(float*)ptr = value.Real;
				*(float*)(ptr + 4) = value.Imaginary;
			}
		}

		/// <summary>
		/// This is a fixed-size list view over the file. Add, Insert, Remove and Clear throw
		/// NotSupportedException, and searches scan linearly through the cache.
		/// </summary>
		private class IQAccessor : IList<ComplexF>
		{
			private LargeWaveform32 waveform;

			public IQAccessor(LargeWaveform32 waveform)
			{
				this.waveform = waveform;
			}

			int IList<ComplexF>.IndexOf(ComplexF item)
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					if (item == waveform.GetValue32(i))
						return i;
				return -1;
			}

			void IList<ComplexF>.Insert(int index, ComplexF item)
			{
				throw new NotSupportedException();
			}

			void IList<ComplexF>.RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			ComplexF IList<ComplexF>.this[int index]
			{
				get { return waveform.GetValue32(index); }
				set { waveform.SetValue32(index, value); }
			}

			void ICollection<ComplexF>.Add(ComplexF item)
			{
				throw new NotSupportedException();
			}

			void ICollection<ComplexF>.Clear()
			{
				throw new NotSupportedException();
			}

			bool ICollection<ComplexF>.Contains(ComplexF item)
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					if (item == waveform.GetValue32(i))
						return true;
				return false;
			}

			void ICollection<ComplexF>.CopyTo(ComplexF[] array, int arrayIndex)
			{
				if (array == null)
					throw new ArgumentNullException("array");

				if (arrayIndex < 0 || arrayIndex >= array.Length)
					throw new ArgumentOutOfRangeException("arrayIndex");

				// Copying always starts at sample 0 and stops when the array is full, without
				// throwing.
				int n = (int)waveform.Length, count = Math.Min(n, array.Length - arrayIndex);
				for (int i = 0; i < count; i++)
					array[arrayIndex + i] = waveform.GetValue32(i);
			}

			int ICollection<ComplexF>.Count
			{
				get { return (int)waveform.Length; }
			}

			bool ICollection<ComplexF>.IsReadOnly
			{
				get { return false; }
			}

			bool ICollection<ComplexF>.Remove(ComplexF item)
			{
				throw new NotSupportedException();
			}

			IEnumerator<ComplexF> IEnumerable<ComplexF>.GetEnumerator()
			{
				int n = (int)waveform.Length;
				for (int i = 0; i < n; i++)
					yield return waveform.GetValue32(i);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<ComplexF>)this).GetEnumerator();
			}
		}
	}
}
