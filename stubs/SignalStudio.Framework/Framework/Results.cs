// Stand-in for the Signal Studio shell's ActionResult: a coroutine result that runs an action where the shell
// runs results (the UI thread) and tells when it is done and with which error.
using System;
using Caliburn.Micro;

namespace SignalStudio.Framework.Results
{
    /// <summary>
    /// A result that runs an action.
    /// </summary>
    public class ActionResult : IResult
    {
        private readonly System.Action action;

        public ActionResult(System.Action action)
        {
            this.action = action;
        }

        public event EventHandler<ResultCompletionEventArgs> Completed;

        public void Execute(ActionExecutionContext context)
        {
            Exception error = null;
            try
            {
                this.action();
            }
            catch (Exception e)
            {
                error = e;
            }

            var handler = this.Completed;
            if (handler != null)
            {
                handler(this, new ResultCompletionEventArgs { Error = error });
            }
        }
    }
}
