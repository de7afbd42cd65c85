/*
 * Lists VISA instrument resources through one shared instance, caching the last result and
 * refreshing it in a background task. When the cache is recent, each call returns it at once.
 * Otherwise the call starts a discovery, with an interlocked flag allowing only one at a time, and
 * waits briefly for it: up to 5 seconds on the first call and 50 ms afterwards. The overload that
 * takes an action also hands the new list to that action when the task ends.
 */
using SignalStudio.Visa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SignalStudio
{
    public class InstrumentDiscovery : Singleton<InstrumentDiscovery>
    {
        private const int intervalSeconds = 3;
        private DateTime lastAccessTime;
        /// <summary>
        /// The flag is 0 when idle and 1 while a discovery task runs. CompareExchange sets it and
        /// the task's continuation clears it.
        /// </summary>
        private int runningFlag;
        private bool isFirst = true;
        /// <summary>
        /// The cache stays null until a discovery succeeds, and lastAccessTime is set together with
        /// it. A failed discovery, whose exception is swallowed, therefore leaves the cache stale,
        /// and the next call tries again.
        /// </summary>
        private IEnumerable<string> lastSequence;
        private InstrumentDiscovery() { }
        /// <summary>
        /// Setting this to true makes the next call wait up to 5 seconds again instead of 50 ms.
        /// </summary>
        public bool IsFirst { set { isFirst = value; } }
        public IEnumerable<string> Do()
        {
            TimeSpan diff = DateTime.Now - this.lastAccessTime;
            if (lastSequence == null || diff.TotalSeconds > intervalSeconds)//三秒之内重复使用后台访问的搜索结果
            {
                // Only the caller that changes the flag from 0 to 1 starts a task. Other callers
                // return the current cache without waiting.
                if (System.Threading.Interlocked.CompareExchange(ref runningFlag, 1, 0) == 0)
                {
                    // If the wait times out, the task keeps running and its result appears on a
                    // later call. This call then returns the older list or an empty sequence.
                    int milliseconds = this.isFirst ? 5000 : 50;
                    Task.Factory.StartNew(
                    () =>
                    {
                        try
                        {
                            var result = VisaServices.Discover("?*INSTR");
                            this.lastAccessTime = DateTime.Now;
                            this.lastSequence = result;
                        }
                        catch { }
                    }).ContinueWith(x => runningFlag = 0).Wait(milliseconds);
                }
            }

            // This is cleared even when no search was started, so only the first call gets the
            // long wait unless IsFirst is set again.
            this.isFirst = false;
            return lastSequence ?? Enumerable.Empty<string>();
        }

        public IEnumerable<string> Do(Action<IEnumerable<string>> action)
        {
            TimeSpan diff = DateTime.Now - this.lastAccessTime;
            if (lastSequence == null || diff.TotalSeconds > intervalSeconds)//三秒之内重复使用后台访问的搜索结果
            {
                if (System.Threading.Interlocked.CompareExchange(ref runningFlag, 1, 0) == 0)
                {
                    int milliseconds = this.isFirst ? 5000 : 50;
                    // With an action the wait is always 50 ms, because the result also reaches the
                    // caller through the action.
                    if (action != null)
                    {
                        milliseconds = 50;
                    }
                    Task.Factory.StartNew(
                   () =>
                   {
                       try
                       {
                           var result = VisaServices.Discover("?*INSTR");
                           this.lastAccessTime = DateTime.Now;
                           this.lastSequence = result;
                       }
                       catch { }
                   })
                    .ContinueWith(x =>
                    {
                        // The continuation runs on the caller's synchronization context when there
                        // is one. On a single-threaded context such as a UI thread, it can only
                        // run after this method stops waiting. The action receives lastSequence,
                        // which is null if no discovery has succeeded yet.
                        runningFlag = 0;
                        if (action != null)
                        {
                            action(lastSequence);
                        }
                    }, System.Threading.SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default).Wait(milliseconds);
                }
            }

            this.isFirst = false;
            return lastSequence ?? Enumerable.Empty<string>();
        }
    }
}
