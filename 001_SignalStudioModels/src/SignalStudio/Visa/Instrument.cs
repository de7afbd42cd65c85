/*
 * Abstract base for an instrument I/O connection: derived classes supply connecting, line reads
 * and writes, binary block transfer and closing, while Query and QueryArray are built from those
 * primitives. Dispose ends in Close, and the constructor sets Log to LogBase.Empty so it starts
 * with a value.
 */
using System;
using System.Linq;
using System.Text;

namespace SignalStudio.Visa
{
    public abstract class InstrumentIOSession : IDisposable
    {
        protected InstrumentIOSession()
        {
            Log = LogBase.Empty;
        }
        public LogBase Log { get; set; }
        public abstract string Address { get; }
        public abstract bool IsConnected { get; }

        public abstract int TimeoutInMS { get; set; }

        public abstract bool Connect();
        public abstract void WriteLine(string text);
        public abstract string ReadLine();
        public virtual string Query(string command)
        {
            WriteLine(command);
            var result = ReadLine();
            return result;
        }
        /// <summary>
        /// Reads a binary block as bytes and widens each byte to one char, so byte 0xB5 becomes
        /// U+00B5 instead of being decoded as text; a null block yields an empty string.
        /// </summary>
        public virtual string QueryArray(string command)
        {
            byte[] rawValues = null;
            ReadIEEEBlock(command, out rawValues);
            if (rawValues == null)
                rawValues = new byte[] { };
            StringBuilder builder = new StringBuilder(rawValues.Length);
            foreach (var value in rawValues)
                builder.Append((char)value);
            return builder.ToString();
        }
        public abstract void ReadIEEEBlock(string command, out char[] data);
        public abstract void ReadIEEEBlock(string command, out byte[] data);
        public abstract void Close();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposing flag is ignored, so Close runs on every Dispose call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        public abstract void WriteBlock(string command, byte[] data);
        /// <summary>
        /// Start sends the header for totalBytes plus a first chunk, WriteManyBlocks adds further
        /// chunks, and End finishes the transfer, so the three must be called in that order.
        /// </summary>
        public abstract void WriteManyBlocksStart(string command, byte[] data, int totalBytes);
        public abstract void WriteManyBlocks(byte[] data);
        public abstract void WriteManyBlocksEnd();
        public virtual void Clear()
        {
        }
    }
}
