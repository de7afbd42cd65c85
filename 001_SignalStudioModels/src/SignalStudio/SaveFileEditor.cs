/*
 * Provides a modal property-grid editor that lets the user pick a save path and returns it as the
 * new value. While the dialog is open, the owning ApplicationManager is marked busy. After a
 * confirmed choice, the flag is cleared only once a short background step finishes.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SignalStudio
{
    public class SaveFileEditor : UITypeEditor
    {
        public string Filter { get; set; }

        public string InitialDirectory { get; set; }

        public event EventHandler PreDialog;

        public event EventHandler PostDialog;

        public SaveFileEditor()
        {

        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Finds the ApplicationManager above the model that owns the edited setting; when none
            // is found, the busy flag is left untouched.
            var appMgr = context.Model<ModelBase>().Ancestor<ApplicationManager>();

            if (appMgr != null)
            {
                appMgr.IsGuiBusy = true;
            }

            var fileName = value as string;

            // Save file dialog to locate file path.
            SaveFileDialog dlg = new SaveFileDialog();

            // PreDialog fires before Filter and InitialDirectory are read, so handlers can still
            // change them for this dialog.
            if (PreDialog != null) PreDialog(this, new EventArgs());

            if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
            {
                dlg.InitialDirectory = Path.GetFullPath(InitialDirectory);
            }

            if (!string.IsNullOrEmpty(Filter))
            {
                dlg.Filter = Filter;
            }

            var result = dlg.ShowDialog();

            if (result == DialogResult.OK)
            {
                fileName = dlg.FileName;

                string dir = Path.GetDirectoryName(fileName);

                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // Remembering the chosen folder makes the next dialog from this editor
                    // instance start there.
                    InitialDirectory = dir;
                }

                if (PostDialog != null) PostDialog(this, new EventArgs());

                // The busy flag is cleared 300 ms after UpdateCulture completes, on the
                // synchronization context captured here. FromCurrentSynchronizationContext throws
                // if the calling thread has none.
                Task.Factory.StartNew(
                    () =>
                    {
                        StaticMethods.UpdateCulture();
                        Thread.Sleep(300);
                    }).
                    ContinueWith(
                        task =>
                        {
                            if (appMgr != null)
                            {
                                appMgr.IsGuiBusy = false;
                            }
                        },
                        TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                if (appMgr != null)
                {
                    appMgr.IsGuiBusy = false;
                }
            }

            // On cancel the incoming value is returned unchanged, or null if it was not a string.
            return fileName;
        }
    }
}
