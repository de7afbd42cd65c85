// Stand-in for the Signal Studio shell's progress dialog: it runs an action on a worker thread while the dialog
// is shown, offers a cancel button, hands an exception of the action to the exception action, and closes when
// the action ends. Do returns once the action has ended.
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace SignalStudio.Controls
{
    /// <summary>
    /// A progress dialog for a long action.
    /// </summary>
    public class ProgressViewModel : Screen
    {
        private bool cancelPending;

        /// <summary>
        /// The action to run.
        /// </summary>
        public Action<ProgressViewModel> Action { get; set; }

        /// <summary>
        /// What the cancel button does.
        /// </summary>
        public Action<ProgressViewModel> CancelAction { get; set; }

        /// <summary>
        /// Gets or sets whether the cancel button is shown.
        /// </summary>
        public bool CancelVisible { get; set; }

        /// <summary>
        /// What is done with an exception of the action.
        /// </summary>
        public Action<ProgressViewModel, Exception> ExceptionAction { get; set; }

        /// <summary>
        /// Gets whether the cancel button was pressed.
        /// </summary>
        public bool CancelPending
        {
            get { return this.cancelPending; }
            private set { this.cancelPending = value; this.NotifyOfPropertyChange(() => this.CancelPending); }
        }

        /// <summary>
        /// The cancel button.
        /// </summary>
        public void Cancel()
        {
            this.CancelPending = true;
            if (this.CancelAction != null)
            {
                this.CancelAction(this);
            }
        }

        /// <summary>
        /// Runs the action on a worker thread and shows the dialog with <paramref name="show"/> meanwhile.
        /// </summary>
        public void Do(Action<ProgressViewModel> show)
        {
            Exception error = null;
            var work = Task.Factory.StartNew(() =>
            {
                try
                {
                    this.Action(this);
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    Execute.OnUIThread(() => this.TryClose());
                }
            }, TaskCreationOptions.LongRunning);

            show(this);
            work.Wait();

            if (error != null)
            {
                if (this.ExceptionAction == null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }

                this.ExceptionAction(this, error);
            }
        }
    }
}
