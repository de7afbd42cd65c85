// Stand-in for Caliburn.Micro's coroutine results: IResult, its completion arguments and its execution context.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Allows custom code to execute after the return of an action; the shell runs the results that an action yields, one after another.
    /// </summary>
    public interface IResult
    {
        /// <summary>
        /// Executes the result using the specified context.
        /// </summary>
        void Execute(ActionExecutionContext context);

        /// <summary>
        /// Occurs when execution has completed.
        /// </summary>
        event EventHandler<ResultCompletionEventArgs> Completed;
    }

    /// <summary>
    /// The context in which a result executes.
    /// </summary>
    public class ActionExecutionContext
    {
    }

    /// <summary>
    /// The event args for the Completed event of an <see cref="IResult"/>.
    /// </summary>
    public class ResultCompletionEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the error if one occurred.
        /// </summary>
        public Exception Error;
    }
}
