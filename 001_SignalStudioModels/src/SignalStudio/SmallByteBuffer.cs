namespace SignalStudio
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Represents a small array of bytes in memory.
	/// </summary>
	public class SmallByteBuffer : ByteBuffer
	{
		SpannedArray<byte> array;
		bool changed;

		/// <summary>
		/// The length.
		/// </summary>
		public override long Length
		{
			get { return array.Length; }
		}

		/// <summary>
		/// Gets or sets a byte.
		/// </summary>
		/// <param name="index">The index.</param>
		public override byte this[long index]
		{
			// The index is narrowed to int, so this buffer addresses at most the int range.
			get { return array[(int)index]; }
			set { changed = true; array[(int)index] = value; }
		}

		public override bool Changed
		{
			get { return changed; }
		}

		/// <summary>
		/// Creates a byte array in memory.
		/// </summary>
		/// <param name="numberOfBytes">The number of bytes.</param>
		public SmallByteBuffer(int numberOfBytes)
		{
			array = new SpannedArray<byte>(numberOfBytes);
		}

		public SmallByteBuffer(SpannedArray<byte> array)
		{
			this.array = array;
		}

		/// <summary>
		/// Returns the entire array.
		/// </summary>
		public override byte[] ToArray()
		{
			// The cast selects LINQ's ToArray, which builds a new array from the elements.
			return ((IEnumerable<byte>)array).ToArray();
		}

		/// <summary>
		/// Reads the data.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="data">The data.</param>
		public override void Read(long index, byte[] data)
		{
			Check(index, data);
			// The count is clipped to the bytes left after index, so a read near the end fills
			// only the front of data.
			array.CopyTo(data, (int)index, 0, Math.Min(array.Length - (int)index, data.Length));
		}

		/// <summary>
		/// Writes the data.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="data">The data.</param>
		public override void Write(long index, byte[] data)
		{
			Check(index, data);
			changed = true;
			// Data running past the end is dropped rather than rejected.
			array.CopyFrom(data, 0, (int)index, Math.Min(array.Length - (int)index, data.Length));
		}

		/// <summary>
		/// Reads the data.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="data">The data.</param>
		public override void Read(long index, SpannedArray<byte> data)
		{
			Check(index, data);
			array.CopyTo(data, (int)index, 0, Math.Min(array.Length - (int)index, data.Length));
		}

		/// <summary>
		/// Writes the data.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="data">The data.</param>
		public override void Write(long index, SpannedArray<byte> data)
		{
			Check(index, data);
			changed = true;
			data.CopyTo(array, 0, (int)index, Math.Min(array.Length - (int)index, data.Length));
		}

		void Check(long index, IList<byte> data)
		{
			// An index at or past Length throws before any copy or change flag.
			if (index >= array.Length)
				throw new ArgumentOutOfRangeException("index");
			if (data == null)
				throw new ArgumentNullException("data");
		}

		/// <summary>
		/// Clean-up for temporary waveform data.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Afterwards every member dereferences a null array and throws.
			array = null;
		}
	}
}
