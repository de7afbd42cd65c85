/*
 * Abstract reader and writer for sample data files: subclasses read values as float or double,
 * write doubles, and may report through Log.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SignalStudio
{
    /// <summary>
    /// 用于读取数据文件中的数据。
    /// </summary>
    public abstract class DataFile
    {
        public Log Log { get; set; }

        public long MaxNumberOfSamples { get; set; }

        public DataFile()
        {
            // Starts at -1 until a caller sets a limit.
            MaxNumberOfSamples = -1;
        }

        public abstract IEnumerable<float> ReadSingle();
        public abstract IEnumerable<double> ReadDouble();

        public abstract void WriteDouble(IEnumerable<double> data);
    }
}
