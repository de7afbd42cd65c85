/*
 * Holds a waveform as single-precision ComplexF samples while exposing the double-precision
 * Complex interface, converting on every indexer access and block copy. Prepare derives peak,
 * magnitude and RMS values that ExportIQWaveform then uses to scale samples into the output file.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace SignalStudio
{
	public class SmallWaveform32 : SmallWaveform
	{
		IList<ComplexF> iq;

		public override Complex this[long index]
		{
			get { return iq[(int)index].ToComplex(); }
			set { iq[(int)index] = value.ToComplexF(); }
		}

		public IList<ComplexF> IQ { get { return iq; } }

		public SmallWaveform32(IList<ComplexF> array)
		{
			Length = array.Count;
			this.iq = array;
		}

		#region IWaveform
		public override Complex[] IQArray() => iq.Select(x => x.ToComplex()).ToArray();

		public override void WriteBlock(long index, Complex[] data)
		{
			Check(index, data);
			var curIndex = (int)index;
			// Copies only as many samples as remain after index, so part of a data array longer
			// than the tail goes unused.
			var leftCount = Math.Min(iq.Count - curIndex, data.Length);
			for (int i = 0; i < leftCount; ++i)
			{
				this.iq[curIndex++] = data[i].ToComplexF();
			}
		}

		public override void ReadBlock(long index, Complex[] data)
		{
			Check(index, data);
			var curIndex = (int)index;
			var leftCount = Math.Min(iq.Count - curIndex, data.Length);
			for (int i = 0; i < leftCount; ++i)
			{
				data[i] = this.iq[curIndex++].ToComplex();
			}
		}

		protected override void Prepare()
		{
			int count = iq.Count;
			if (PeakValue <= 0)
			{
				Single max = 0;
				double maxSquared = 0;
				for (int index = 0; index < count; ++index)
				{
					Single abs = iq[index].Real < 0 ? -iq[index].Real : iq[index].Real;
					Single abs2 = iq[index].Imaginary < 0 ? -iq[index].Imaginary : iq[index].Imaginary;
					max = abs > max ? abs : max;
					max = abs2 > max ? abs2 : max;
					maxSquared = Math.Max(maxSquared, iq[index].MagnitudeSquared);
				}
				PeakValue = max;
				PeakMagnitude = Math.Sqrt(maxSquared);
			}
			// An all-zero waveform falls back to 1 so later divisions by PeakValue stay finite.
			if (PeakValue <= 0)
			{
				PeakValue = 1;
			}
			if (ExtraScaling <= 0 || ExtraScaling > 1)
			{
				ExtraScaling = 1;
			}
			if (Rms <= 0)
			{
				Rms = Math.Sqrt(iq.Power()) * ExtraScaling / PeakValue;
			}
		}

		protected override void ExportIQWaveform()
		{
			if (iq != null)
			{
				int count = iq.Count;
				double dScale = ExtraScaling / PeakValue;
				// Uses four bytes per sample, with the buffer capped at 84984 bytes (21246
				// samples). 30000 samples go out as 21246 and then 8754, with the last buffer
				// reallocated to 35016 bytes.
				byte[] buffer = new byte[Math.Min(count << 2, 84984)];
				using (FileStream fs = System.IO.File.Create(OutputFileName))
				{
					int position = 0;
					do
					{
						if (position + (buffer.Length >> 2) > count)
						{
							buffer = new byte[(count - position) << 2];
						}
						iq.ConvertToWaveform(position, buffer, 0, buffer.Length >> 2, (float)dScale);
						fs.Write(buffer, 0, buffer.Length);
						position += (buffer.Length >> 2);
					} while (position < count);
				}
			}
		}
		#endregion
	}
}
