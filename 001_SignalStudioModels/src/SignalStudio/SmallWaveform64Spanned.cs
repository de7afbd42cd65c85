/*
 * Backs a double-precision waveform with a SpannedArray, which is also handed to the base as its
 * sample list. Indexer access and block copies go straight to the array's own copy methods.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SignalStudio
{
	public class SmallWaveform64Spanned : SmallWaveform64
	{
		private readonly SpannedArray<Complex> array;

		public override Complex this[long index]
		{
			get { return array[(int)index]; }
			set { array[(int)index] = value; }
		}

		public SmallWaveform64Spanned(SpannedArray<Complex> spannedArray) : base(spannedArray)
		{
			this.array = spannedArray;
			// Length is reset from the spanned array after the base constructor has set it from
			// Count.
			Length = array.Length;
		}


		#region IWaveform
		public override Complex[] IQArray()
		{
			// Always returns a fresh copy, unlike the base, which may return its backing array.
			var result = new Complex[array.Length];
			array.CopyTo(result);
			return result;
		}

		public override void WriteBlock(long index, Complex[] data)
		{
			Check(index, data);
			array.CopyFrom(
				sourceArray: data,
				sourceIndex: 0,
				destinationIndex: (int)index,
				length: Math.Min((int)array.Length - (int)index, data.Length)
			);
		}

		public override void ReadBlock(long index, Complex[] data)
		{
			Check(index, data);
			array.CopyTo(
				destinationArray: data,
				sourceIndex: (int)index,
				destinationIndex: 0,
				length: Math.Min(array.Length - (int)index, data.Length)
			);
		}
		#endregion
	}
}
