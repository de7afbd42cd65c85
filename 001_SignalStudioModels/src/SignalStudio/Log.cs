/*
 * Fans log output out to a set of named sinks. Log keeps sinks by Name, forwards each write and
 * activation to every registered sink, and hands its own Stopwatch to each sink before a write
 * when StopwatchEnabled is set. ConsoleLog writes plain text to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SignalStudio
{
    public class Log : LogBase
    {
        #region Fields

        /// <summary>
        /// Returns the sink registered under name, or null when there is none.
        /// </summary>
        public LogBase this[string name]
        {
            get
            {
                LogBase value;
                if (dict.TryGetValue(name, out value))
                {
                    return value;
                }
                return null;
            }
        }
        #endregion

        #region Methods

        public override void Write(string text)
        {
            foreach (var kv in dict)
            {
                if (StopwatchEnabled)
                {
                    kv.Value.Stopwatch = Stopwatch;
                }
                kv.Value.Write(text);
            }
        }

        public override void WriteLine(TraceLevel level, string text)
        {
            foreach (var kv in dict)
            {
                if (StopwatchEnabled)
                {
                    kv.Value.Stopwatch = Stopwatch;
                }
                kv.Value.WriteLine(level, text);
            }
        }

        /// <summary>
        /// Registering a sink whose Name is already present replaces the earlier one. A null sink
        /// throws ArgumentNullException.
        /// </summary>
        public virtual void Register(LogBase log)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }
            dict[log.Name] = log;
        }

        public override void OnActivate()
        {
            foreach (var kv in this.dict)
            {
                kv.Value.OnActivate();
            }
        }
        #endregion
        private Dictionary<string, LogBase> dict = new Dictionary<string, LogBase>();
    }

    public class ConsoleLog : LogBase
    {
        public override void Write(string text)
        {
            Console.Write(text);
        }

        /// <summary>
        /// The trace level is ignored; only the text is written.
        /// </summary>
        public override void WriteLine(TraceLevel level, string text)
        {
            Console.WriteLine(text);
        }

        public override void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
