// Stand-in for the Signal Studio shell's log message: one line of a log view.
using System.Diagnostics;
using Caliburn.Micro;

namespace SignalStudio.Framework.Services
{
    /// <summary>
    /// A message of a log view.
    /// </summary>
    public class LogMessage : PropertyChangedBase
    {
        private bool isSelected;

        public LogMessage(TraceLevel level, string message)
        {
            this.Message = message;
        }

        public string Message { get; private set; }

        /// <summary>
        /// Gets or sets the place of the message in the log.
        /// </summary>
        public int Index { get; set; }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set { this.isSelected = value; this.NotifyOfPropertyChange(() => this.IsSelected); }
        }
    }
}
