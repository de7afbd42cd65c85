using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SignalStudio.Engine
{
    /// <summary>
    /// A binary I/Q file as the signal generators take it: I and Q interleaved, 16 bit signed integers,
    /// big endian, full scale 32767.
    /// </summary>
    public class IQUserFile : IQFile
    {
        private readonly string fileName;

        /// <summary>
        /// Initializes an instance of the IQUserFile class.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        public IQUserFile(string fileName)
        {
            this.fileName = fileName;
        }

        public override IEnumerable<ComplexF> ReadComplex32()
        {
            return this.ReadComplex64().Select(x => x.ToComplexF());
        }

        public override IEnumerable<Complex> ReadComplex64()
        {
            byte[] bytes = File.ReadAllBytes(this.fileName);
            // A length that is not a multiple of four cannot hold whole samples. An empty file
            // passes this check and reads as no samples.
            if (bytes.Length % 4 != 0)
            {
                throw new InvalidFileException(this.fileName + " is not a file of 16 bit I/Q pairs.");
            }

            int count = bytes.Length / 4;
            if (this.MaxNumberOfSamples > 0 && count > this.MaxNumberOfSamples)
            {
                throw new InvalidFileException(this.fileName + " has more than " + this.MaxNumberOfSamples + " samples.");
            }

            var samples = new Complex[count];
            for (int n = 0, b = 0; n < count; n++, b += 4)
            {
                // The cast to short makes the high bit the sign. For example, bytes 0x80 0x01 give
                // 0x8001, which is -32767 and reads as -1.0.
                samples[n].Real = (short)((bytes[b] << 8) | bytes[b + 1]) / 32767.0;
                samples[n].Imaginary = (short)((bytes[b + 2] << 8) | bytes[b + 3]) / 32767.0;
            }

            return samples;
        }

        public override void WriteComplex32(IEnumerable<ComplexF> data)
        {
            this.WriteComplex64(data.Select(x => x.ToComplex()));
        }

        public override void WriteComplex64(IEnumerable<Complex> data)
        {
            Complex[] samples = data.ToArray();
            double peak = 0;
            foreach (Complex sample in samples)
            {
                peak = Math.Max(peak, Math.Max(Math.Abs(sample.Real), Math.Abs(sample.Imaginary)));
            }

            // If every sample is zero the scale is 0, and zeros are written. For example, a peak
            // of 0.5 gives a scale of 65534.
            double scale = peak > 0 ? 32767.0 / peak : 0.0;
            byte[] bytes = new byte[samples.Length * 4];
            for (int n = 0, b = 0; n < samples.Length; n++, b += 4)
            {
                // Math.Round rounds halves to even, so 0.25 × 65534 = 16383.5 becomes 16384. The
                // peak maps to ±32767, so the cast to short stays in range.
                short i = (short)Math.Round(samples[n].Real * scale);
                short q = (short)Math.Round(samples[n].Imaginary * scale);
                // The high byte is written first. For -32767 (0x8001) the bytes are 0x80 and 0x01.
                bytes[b] = (byte)(i >> 8);
                bytes[b + 1] = (byte)i;
                bytes[b + 2] = (byte)(q >> 8);
                bytes[b + 3] = (byte)q;
            }

            File.WriteAllBytes(this.fileName, bytes);
        }
    }
}
