// Stand-in for Caliburn.Micro's IWindowManager and WindowManager. WPF windows cannot open here, so the
// window manager shows a dialog without a window: it attaches a window-less view to the model, activates it,
// and, as no user is there to answer, closes it again unless the model closed itself meanwhile (TryClose).
// The dialog result is the one the model gave when it closed itself, else null.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    /// <summary>
    /// A service that manages windows.
    /// </summary>
    public interface IWindowManager
    {
        /// <summary>
        /// Shows a modal dialog for the specified model.
        /// </summary>
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    /// <summary>
    /// A service that manages windows; here, window-less dialogs.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = new DialogWindow(rootModel);

            var viewAware = rootModel as IViewAware;
            if (viewAware != null)
            {
                viewAware.AttachView(window, context);
            }

            ScreenExtensions.TryActivate(rootModel);

            window.Close();

            return window.DialogResult;
        }

        /// <summary>
        /// The view of a dialog: it has the Close method and DialogResult property that <see cref="Screen.TryClose"/> uses.
        /// </summary>
        private class DialogWindow
        {
            private readonly object model;
            private bool? dialogResult;
            private bool closed;

            public DialogWindow(object model)
            {
                this.model = model;
            }

            public bool? DialogResult
            {
                get { return this.dialogResult; }
                set
                {
                    this.dialogResult = value;
                    this.Close();
                }
            }

            public void Close()
            {
                if (this.closed)
                {
                    return;
                }

                this.closed = true;
                ScreenExtensions.TryDeactivate(this.model, true);
            }
        }
    }
}
