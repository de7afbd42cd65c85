namespace SignalStudio
{
	using System;

	/// <summary>
	/// Represents a marker bit in a byte array.
	/// </summary>
	public class MarkerBit
	{
		ByteBuffer byteArray;

		int markerIndex;
		int mask;

		/// <summary>
		/// Creates a marker bit.
		/// </summary>
		/// <param name="byteArray">The byte array.</param>
		/// <param name="markerIndex">The marker index (0..3).</param>
		public MarkerBit(ByteBuffer byteArray, int markerIndex)
		{
			if (byteArray == null)
				throw new ArgumentNullException("byteArray");
			if (markerIndex < 0 || markerIndex > 3)
				throw new ArgumentOutOfRangeException("markerIndex");

			this.byteArray = byteArray;
			this.markerIndex = markerIndex;
			// Single-bit mask for this marker; markerIndex 2 gives mask 4 (binary 100).
			mask = 1 << markerIndex;
		}

		/// <summary>
		/// Integer bit value (0 or 1).
		/// </summary>
		/// <param name="index">The index.</param>
		public int this[long index]
		{
			get { return (byteArray[index] >> markerIndex) & 1; }
			// Clears only this marker's bit and sets it from the low bit of value, so value 3
			// stores 1 and the other bits stay.
			set { byteArray[index] = (byte)((byteArray[index] & ~mask) | ((value & 1) << markerIndex)); }
		}

		public long Length {
			get { return byteArray.Length; }
		}
	}
}
