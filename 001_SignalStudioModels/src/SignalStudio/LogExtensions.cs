/*
 * Provides a small logging hierarchy. LogBase defines the write operations, extension methods add
 * Error, Info, Warning and Activate calls that tolerate a null log, FileLog buffers text and
 * appends it to a file, and LogTextWriter lets any TextWriter consumer write into a LogBase. The
 * shared LogBase.Empty instance discards everything, so callers can hold a log that does nothing.
 * FileLog truncates its file on the first flush unless appending is enabled, then appends each
 * buffered piece under a lock.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
namespace SignalStudio
{
    /// <summary>
    /// This static class defined extension method for LogBase type.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Every extension method does nothing when log is null. Only the exception's message is
        /// written, at Error level.
        /// </summary>
        public static void Error(this LogBase log, Exception exception)
        {
            if (log != null)
            {
                log.WriteLine(TraceLevel.Error, exception.Message);
            }
        }

        /// <summary>
        /// The text is formatted with string.Format before it is written at Info level, so a
        /// literal brace in format must be doubled.
        /// </summary>
        public static void Info(this LogBase log, string format, params object[] args)
        {
            if (log != null)
            {
                log.WriteLine(TraceLevel.Info, string.Format(format, args));
            }
        }

        public static void Warning(this LogBase log, string format, params object[] args)
        {
            if (log != null)
            {
                log.WriteLine(TraceLevel.Warning, string.Format(format, args));
            }
        }

        /// <summary>
        /// Returns the same log, so activation can be chained onto construction.
        /// </summary>
        public static LogBase Activate(this LogBase log)
        {
            if (log != null)
            {
                log.OnActivate();
            }

            return log;
        }
    }
       
    /// <summary>
    /// This class is base class for logging.
    /// </summary>
    public abstract class LogBase
    {
        public string Name { get; private set; }

        public bool StopwatchEnabled { get; set; }

        public LogBase(string name)
        {
            // A null or empty name falls back to the runtime class name, such as "FileLog".
            Name = string.IsNullOrEmpty(name) ? GetType().Name : name;
        }

        public LogBase() : this("") { }

        public Stopwatch Stopwatch { get; set; }

        /// <summary>
        /// One instance is shared by every caller, and as a DebugLog it ignores all writes.
        /// </summary>
        public static LogBase Empty = new DebugLog();

        public abstract void Write(string text);

        public abstract void WriteLine(TraceLevel level, string text);

        /// <summary>
        /// A derived class that overrides only WriteLine(TraceLevel, string) gets Info level for
        /// plain lines.
        /// </summary>
        public virtual void WriteLine(string text)
        {
            WriteLine(TraceLevel.Info, text);
        }

        public virtual void OnActivate()
        {
            // Do nothing.
        }
        
        /// <summary>
        /// Do not anything in the logging.
        /// </summary>
        private class DebugLog : LogBase
        {
            public override void Write(string text) { }

            public override void WriteLine(TraceLevel level, string text) { }

            public override void WriteLine(string text) { }
        }
    }

    /// <summary>
    /// This class defined file logging.
    /// </summary>
    public class FileLog : LogBase, IDisposable
    {
        public string FileName { get; set; }

        public bool AppendingEnabled { get; set; }

        private StringBuilder builder = new StringBuilder();

        /// <summary>
        /// Stays true until the first flush, so the file is truncated at most once per instance.
        /// </summary>
        private bool isFirst = true;

        public FileLog()
        {

        }
        
        /// <summary>
        /// Nothing is buffered while FileName is empty, so text written before a name is set is
        /// lost.
        /// </summary>
        public override void Write(string text)
        {
            if (string.IsNullOrEmpty(FileName))
            {
                return;
            }

            builder.Append(text);

            AppendToFile(0);
        }

        public override void WriteLine(TraceLevel level, string text)
        {
            if (string.IsNullOrEmpty(FileName))
            {
                return;
            }

            // Each line is prefixed with the level name; for example, Error and "disk full" give
            // "Error, disk full".
            builder.AppendLine(level + ", " + text);

            // A threshold of 0 flushes whenever the buffer is non-empty, so each write reaches the
            // file at once.
            AppendToFile(0);
        }

        private object syncObject = new object();

        private void AppendToFile(int threshold)
        {
            try
            {
                lock (syncObject)
                { 
                    // isFirst is cleared before truncating, so a failed truncation is not retried.
                    if (isFirst && (!AppendingEnabled))
                    {
                        isFirst = false;

                        Tools.WriteAllText(FileName, string.Empty);
                    }

                    if (builder.Length > threshold)
                    {
                        Tools.AppendAllText(FileName, builder.ToString());

                        // If the append throws, the buffer isn't cleared, and its text goes out
                        // with the next flush.
                        builder.Clear();
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are reported to Trace instead of being thrown, so a failed write
                // doesn't reach the caller.
                Trace.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Only flushes what remains in the buffer; the log stays usable afterwards.
        /// </summary>
        public void Dispose()
        {
            AppendToFile(0);
        }
    }

    public class LogTextWriter : TextWriter
    {
        LogBase log = null;

        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }

        public LogTextWriter(LogBase log)
        {
            this.log = log;
        }

        /// <summary>
        /// Each character becomes its own Write call, which for a FileLog means one file append per
        /// character.
        /// </summary>
        public override void Write(char value)
        {
            log.Write(value.ToString());
        }

        public override void Write(string value)
        {
            log.Write(value);
        }

        /// <summary>
        /// Goes through LogBase.WriteLine(string), which logs at Info level unless the log
        /// overrides it; DebugLog overrides it to do nothing.
        /// </summary>
        public override void WriteLine(string value)
        {
            log.WriteLine(value);
        }
    }
}
