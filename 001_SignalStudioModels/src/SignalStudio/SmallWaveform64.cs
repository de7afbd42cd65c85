/*
 * Holds a waveform as double-precision Complex samples, optionally with a per-sample marker byte
 * array supplied up front. When those markers are present, they take priority over the base class
 * for HasMarkers, MarkerArray and the marker byte buffer. Prepare fills in peak, magnitude,
 * scaling and RMS values that ExportIQWaveform uses to scale samples into the output file.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace SignalStudio
{
	public class SmallWaveform64 : SmallWaveform
	{
		IList<Complex> iq;
		byte[] markers;

		public IList<Complex> IQ { get { return iq; } }

		public override Complex this[long index]
		{
			get { return iq[(int)index]; }
			set { iq[(int)index] = value; }
		}

		public override bool HasMarkers
		{
			get { return markers != null || base.HasMarkers; }
		}

		public SmallWaveform64(IList<Complex> array)
		{
			Length = array.Count;
			this.iq = array;
		}

		public SmallWaveform64(Complex[] array, byte[] markers)
		{
			// Markers need one byte per sample; a mismatch throws before any state is set.
			if (markers.Length != array.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(markers));
			}
			Length = array.Length;
			this.iq = array;
			this.markers = markers;
			PrepareMarkers();
		}

		protected override ByteBuffer CreateMarkerByteBuffer()
		{
			if (markers != null)
			{
				return new RawByteBuffer(markers);
			}
			return  base.CreateMarkerByteBuffer();
		}

		#region IWaveform
		public override Complex[] IQArray()
		{
			// A Complex[] backing store is returned itself, not copied, so writes to the result
			// change the waveform; other lists are copied.
			Complex[] a = iq as Complex[];
			return a != null ? a : iq.ToArray();
		}

		public override byte[] MarkerArray()
		{
			if (markers != null)
			{
				// Returns the supplied array itself, not a copy.
				return markers;
			}
			return base.MarkerArray();
		}

		public override void WriteBlock(long index, Complex[] data)
		{
			Check(index, data);
			var curIndex = (int)index;
			var leftCount = Math.Min(iq.Count - curIndex, data.Length);
			for (int i = 0; i < leftCount; ++i)
			{
				this.iq[curIndex++] = data[i];
			}
		}

		public override void ReadBlock(long index, Complex[] data)
		{
			Check(index, data);
			var curIndex = (int)index;
			var leftCount = Math.Min(iq.Count - curIndex, data.Length);
			for (int i = 0; i < leftCount; ++i)
			{
				data[i] = this.iq[curIndex++];
			}
		}

		protected override void Prepare()
		{
			int count = iq.Count;
			// Unlike the single-precision variant, a missing PeakMagnitude alone also forces a
			// rescan.
			if (PeakValue <= 0 || PeakMagnitude <= 0)
			{
				double max = 0;
				double maxSquared = 0;
				for (int index = 0; index < count; ++index)
				{
					double abs = iq[index].Real < 0 ? -iq[index].Real : iq[index].Real;
					double abs2 = iq[index].Imaginary < 0 ? -iq[index].Imaginary : iq[index].Imaginary;
					max = abs > max ? abs : max;
					max = abs2 > max ? abs2 : max;
					maxSquared = Math.Max(maxSquared, iq[index].MagnitudeSquared);
				}
				PeakValue = max;
				PeakMagnitude = Math.Sqrt(maxSquared);
			}
			if (PeakValue <= 0)
			{
				PeakValue = 1;
			}
			// ExtraScaling outside (0, 1] resets to 1, so 1.5 and 0 both become 1.
			if (ExtraScaling <= 0 || ExtraScaling > 1)
			{
				ExtraScaling = 1;
			}
			if (Rms <= 0)
			{
				Rms = CalculateRms();
			}
		}

		protected override void ExportIQWaveform()
		{
			if (iq != null)
			{
				int count = iq.Count;
				double dScale = ExtraScaling / PeakValue;
				// Uses the same chunking as the single-precision export, with the scale passed as
				// a double.
				byte[] buffer = new byte[Math.Min(count << 2, 84984)];
				using (FileStream fs = File.Create(OutputFileName))
				{
					int position = 0;
					do
					{
						if (position + (buffer.Length >> 2) > count)
						{
							buffer = new byte[(count - position) << 2];
						}
						iq.ConvertToWaveform(position, buffer, 0, buffer.Length >> 2, dScale);
						fs.Write(buffer, 0, buffer.Length);
						position += (buffer.Length >> 2);
					} while (position < count);
				}
			}
		}
		#endregion
	}
}
