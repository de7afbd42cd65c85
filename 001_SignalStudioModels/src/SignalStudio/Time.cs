/*
 * Times an action with a stopwatch, writes the message and elapsed milliseconds to the console,
 * and returns that count.
 */
using System;
using System.Diagnostics;

namespace SignalStudio
{
    public class Time
    {
        public static long Run(string message,Action action)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // An exception from action propagates here, so nothing is printed or returned.
            action();
            watch.Stop();
            string info = message + "   " +watch.ElapsedMilliseconds+" ms";
            Console.WriteLine(info);
            return watch.ElapsedMilliseconds;
        }
    }
}
