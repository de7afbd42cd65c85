/*
 * Abstract reader and writer for complex IQ sample files, with 32-bit (ComplexF) and 64-bit
 * (Complex) variants. Side values go in Data under keys such as those in IQFileKeys.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SignalStudio
{
    /// <summary>
    /// 用于读取IQ文件中的数据。
    /// </summary>
    public abstract class IQFile
    {
        public Log Log { get; set; }

        public long MaxNumberOfSamples { get; set; }

        public IDictionary<string, object> Data { get; private set; }

        public IQFile()
        {
            MaxNumberOfSamples = -1;
            // The setter is private, so callers add entries to this one dictionary and cannot
            // replace it.
            Data = new Dictionary<string, object>();
        }

        public abstract IEnumerable<ComplexF> ReadComplex32();
        public abstract IEnumerable<Complex> ReadComplex64();

        public abstract void WriteComplex32(IEnumerable<ComplexF> data);
        public abstract void WriteComplex64(IEnumerable<Complex> data);
    }
}
