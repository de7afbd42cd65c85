using System;
using System.Threading.Tasks;

namespace SignalStudio
{
    /// <summary>
    /// The service that runs an action on the user interface thread. The shell adds its own;
    /// without a user interface the action runs on a worker thread.
    /// </summary>
    public class Invoke
    {
        /// <summary>
        /// The task is not returned, so the caller cannot wait for the action or see its exception.
        /// </summary>
        public virtual void BeginInvoke(Action action)
        {
            Task.Run(action);
        }

        public virtual Task OnUIThreadAsync(Action action)
        {
            return Task.Run(action);
        }
    }
}
