// Stand-in for the Signal Studio shell's Loader: it shows dialogs and message boxes. Windows cannot open here,
// so a dialog is shown through Caliburn.Micro's window manager, window-less (see WindowManager); a message box is
// written to the console and, as no one is there to press a button, closes with no option selected.
using System;
using Caliburn.Micro;

namespace SignalStudio.Framework.Results
{
    public static class Loader
    {
        /// <summary>
        /// Shows a modal dialog for the view model and returns its dialog result.
        /// </summary>
        public static bool? ShowDialog(object viewModel)
        {
            return new WindowManager().ShowDialog(viewModel);
        }

        /// <summary>
        /// Shows a message box with the options as buttons and returns it, to ask which option was selected.
        /// </summary>
        public static MessageBoxViewModel ShowMessageBox(string message, string caption, MessageBoxOptions options, object owner)
        {
            var messageBox = new MessageBoxViewModel(message, caption, options);
            Console.WriteLine(string.IsNullOrEmpty(caption) ? message : caption + ": " + message);
            ShowDialog(messageBox);
            return messageBox;
        }
    }

    /// <summary>
    /// A message box: its text, its buttons and the button pressed.
    /// </summary>
    public class MessageBoxViewModel : Screen
    {
        private MessageBoxOptions selection;

        public MessageBoxViewModel(string message, string caption, MessageBoxOptions options)
        {
            this.Message = message;
            this.DisplayName = caption;
            this.Options = options;
        }

        public string Message { get; private set; }

        public MessageBoxOptions Options { get; private set; }

        /// <summary>
        /// Presses the button of the option, which closes the message box.
        /// </summary>
        public void Select(MessageBoxOptions option)
        {
            this.selection = option;
            this.TryClose(true);
        }

        public bool WasSelected(MessageBoxOptions option)
        {
            return this.selection == option;
        }
    }
}
