// Stand-in for Caliburn.Micro's Execute. No dispatcher is set up here (WPF does not run), so an action meant for
// the UI thread runs at once on the calling thread, which is what Caliburn.Micro does when it has no dispatcher.
using System;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    /// <summary>
    /// Enables easy marshalling of code to the UI thread.
    /// </summary>
    public static class Execute
    {
        /// <summary>
        /// Executes the action on the UI thread.
        /// </summary>
        public static void OnUIThread(System.Action action)
        {
            action();
        }

        /// <summary>
        /// Executes the action on the UI thread; the returned task ends with the action and holds its exception.
        /// </summary>
        public static Task OnUIThreadAsync(System.Action action)
        {
            var completion = new TaskCompletionSource<object>();
            try
            {
                action();
                completion.SetResult(null);
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }

            return completion.Task;
        }
    }
}
