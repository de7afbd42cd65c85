/*
 * Abstract service whose subclasses write a Waveform out through Export.
 */
namespace SignalStudio
{
    /// <summary>
    /// 导出看数据到文件。
    /// </summary>
    public abstract class ExportServiceBase
    {
        public abstract void Export(Waveform waveform);
    }
}
