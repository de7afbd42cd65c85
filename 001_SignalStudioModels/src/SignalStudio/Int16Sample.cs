namespace SignalStudio
{
	using System;
    using System.Runtime.InteropServices;


	/// <summary>
	/// A wrapper for an Int16 value.
	/// The purpose is to allow either specifying a little or big endian bit ordering.
	/// This is used, for example, for CRC16.CCITT calculations as developed by
	/// the ITU V.41 recommendation.
	/// A similar CRC16.CCITT may require a different bit ordering, so this wrapper
	/// makes it simple to take a short value and convert the bit ordering in-place.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct Int16Sample : IEquatable<Int16Sample>
	{
		/// <summary>
		/// The low byte when viewing the short as a big endian. The ordering is reversed when converting to little endian.
		/// </summary>
		[FieldOffset(0)]
		public byte LowByte;

		/// <summary>
		/// The high byte when viewing the short as a big endian. The ordering is reversed when converting to little endian.
		/// </summary>
		[FieldOffset(1)]
		public byte HighByte;

		/// <summary>
		/// The short value
		/// </summary>
		[FieldOffset(0)]
		public short Value;

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// Only Value is compared. LowByte and HighByte overlay the same two bytes, so they
			// need no separate check.
			return obj is Int16Sample && ((Int16Sample)obj).Value == this.Value;
		}

		public bool Equals(Int16Sample other)
		{
			return this.Value == other.Value;
		}

		/// <summary>
		/// Which byte sits at offset 0 follows the host's byte order. On a little-endian host,
		/// Value 0x1234 gives LowByte 0x34 and HighByte 0x12.
		/// </summary>
		public static bool operator ==(Int16Sample left, Int16Sample right)
		{
			return left.Value == right.Value;
		}

		public static bool operator !=(Int16Sample left, Int16Sample right)
		{
			return left.Value != right.Value;
		}
	}
}
