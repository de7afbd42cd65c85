// Stand-in for the Signal Studio shell's BackgroundResult: a coroutine result that runs an action on a worker
// thread and, when the action ends, completes on the UI thread with the action's error, if any.
using System;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace SignalStudio.Controls
{
    /// <summary>
    /// A result that runs an action on a worker thread and completes on the UI thread when the action ends.
    /// </summary>
    public class BackgroundResult : IResult
    {
        private readonly System.Action action;

        public BackgroundResult(System.Action action)
        {
            this.action = action;
        }

        public event EventHandler<ResultCompletionEventArgs> Completed;

        public void Execute(ActionExecutionContext context)
        {
            Task.Factory.StartNew(this.action, TaskCreationOptions.LongRunning).ContinueWith(task =>
            {
                var error = task.Exception == null ? null : task.Exception.GetBaseException();
                Caliburn.Micro.Execute.OnUIThread(() =>
                {
                    var handler = this.Completed;
                    if (handler != null)
                    {
                        handler(this, new ResultCompletionEventArgs { Error = error });
                    }
                });
            });
        }
    }
}
