/*
 * Supplies property-grid helpers: two Boolean converters that show bool values as On/Off or Yes/No
 * and read them back, a rough per-object memory estimator, a property attribute that carries a
 * default string, and two modal editors that open a file or folder dialog. Both editors mark the
 * ApplicationManager above the edited model as GUI-busy before their dialog opens. After a
 * confirmed choice they update the culture on a worker task and clear the busy flag back on the UI
 * thread about 300 ms later. A cancelled dialog clears the flag at once.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IOPath = System.IO.Path;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class BoolOnOffConverter : BooleanConverter
    {
        /// <summary>
        /// Shared instance that callers can reuse; the converter holds no state.
        /// </summary>
        public static readonly BoolOnOffConverter Instance = new BoolOnOffConverter();

        public BoolOnOffConverter()
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only bool-to-string goes through the On/Off mapping; every other pair of value and
            // target type is left to the base BooleanConverter.
            if (value is bool && destinationType == typeof(string))
            {
                return (bool)value ? "On" : "Off";
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;

            if (text != null)
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                // Matching is case-insensitive because the text is upper-cased in the given
                // culture, or the invariant culture when none is passed. "on", "On" and "ON" give
                // true; any other string, including an empty one, gives false rather than
                // throwing.
                return text.ToUpper(culture) == "ON" ? true : false;
            }

            // Values that are not strings are handled by the base converter.
            return base.ConvertFrom(context, culture, value);
        }
    }

    [Obfuscation(Exclude = true)]
    public class BoolYesNoConverter : BooleanConverter
    {
        public static readonly BoolYesNoConverter Instance = new BoolYesNoConverter();

        public BoolYesNoConverter()
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Same mapping as the On/Off converter, with Yes and No as the display texts.
            if (value is bool && destinationType == typeof(string))
            {
                return (bool)value ? "Yes" : "No";
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;

            if (text != null)
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                // "yes" in any case gives true; every other string, such as "no", "y" or "", gives
                // false.
                return text.ToUpper(culture) == "YES" ? true : false;
            }

            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// Estimates the heap bytes taken by one generated object: it creates a fixed number of them
    /// and divides the growth of total managed memory by that count.
    /// </summary>
    public class MeasureSize<T>
    {
        private const int NumberOfInstances = 10000;
        private readonly Func<T> _generator;
        /// <summary>
        /// Holds every generated object so none can be collected between the two memory readings.
        /// </summary>
        private readonly T[] _memArray;

        public MeasureSize(Func<T> generator)
        {
            _generator = generator;
            _memArray = new T[NumberOfInstances];
        }

        public int GetByteSize()
        {
            // One call before the first reading, so one-time costs triggered by the generator's
            // first run are not counted in the measured growth.
            _generator();
            // Passing false reads the heap as it is, without forcing a collection first.
            long oldSize = GC.GetTotalMemory(false);
            for (int i = 0; i < NumberOfInstances; i++)
            {
                _memArray[i] = _generator();
            }
            var newSize = GC.GetTotalMemory(false);
            // Average over 10000 objects; for example a growth of 240000 bytes gives 24 per
            // object. Convert.ToInt32 throws OverflowException if the long quotient is outside int
            // range.
            return Convert.ToInt32((newSize - oldSize) / NumberOfInstances);
        }
    }

    /// <summary>
    /// Property-only attribute holding one string. Two instances are equal when their strings are
    /// equal, and two null strings also count as equal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    [Obfuscation(Exclude = true)]
    public sealed class DefaultStringAttribute : Attribute
    {
        private string value;

        public string Value
        {
            get { return this.value; }
        }

        public DefaultStringAttribute(string value)
        {
            this.value = value;
        }

        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }

            var other = obj as DefaultStringAttribute;

            if (other == null)
            {
                return false;
            }

            // A non-null value uses ordinal, case-sensitive string equality; a null value matches
            // only another null.
            if (this.Value != null)
            {
                return this.Value.Equals(other.Value);
            }

            return other.Value == null;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Modal property editor for picking one or more files. It returns the chosen path, or
    /// comma-joined paths, or the incoming value unchanged if the dialog is cancelled.
    /// </summary>
    public class OpenFileEditor : UITypeEditor
    {
        public event EventHandler PreDialog;
        public event EventHandler PostDialog;

        public string Filter { get; set; }
        /// <summary>
        /// After each confirmed choice this is set to the chosen file's folder, so the next dialog
        /// opens there.
        /// </summary>
        public string InitialDirectory { get; set; }
        public bool MultiSelect { get; set; }

        public OpenFileEditor()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Walks from the model behind the edited property up to its ApplicationManager. The
            // result may be null, so each use is guarded.
            var appMgr = context.Model<ModelBase>().Ancestor<ApplicationManager>();
            if (appMgr != null)
            {
                appMgr.IsGuiBusy = true;
            }

            var path = value as string;
            var dialog = new OpenFileDialog();

            if (this.PreDialog != null)
            {
                this.PreDialog(this, new EventArgs());
            }

            if (string.IsNullOrEmpty(this.InitialDirectory) == false)
            {
                // A directory that does not exist is ignored and the dialog keeps its default
                // start folder; an existing relative path is made absolute.
                if (Directory.Exists(this.InitialDirectory))
                {
                    dialog.InitialDirectory = IOPath.GetFullPath(this.InitialDirectory);
                }
            }

            if (string.IsNullOrEmpty(this.Filter) == false)
            {
                dialog.Filter = this.Filter;
            }

            dialog.Multiselect = this.MultiSelect;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string directory;

                if (this.MultiSelect)
                {
                    // With several files the result is one string of all names with "," as the
                    // separator, and the remembered folder comes from the first name.
                    path = dialog.FileNames.Join(",");
                    directory = IOPath.GetDirectoryName(dialog.FileNames[0]);
                }
                else
                {
                    path = dialog.FileName;
                    directory = IOPath.GetDirectoryName(dialog.FileName);
                }

                // Keeps the previous InitialDirectory when the chosen folder cannot be found.
                if (string.IsNullOrEmpty(directory) == false && Directory.Exists(directory))
                {
                    this.InitialDirectory = directory;
                }

                if (this.PostDialog != null)
                {
                    this.PostDialog(this, new EventArgs());
                }

                // The busy flag stays set until this chain ends: the worker task updates the
                // culture and waits 300 ms, then the continuation clears IsGuiBusy.
                Task.Factory
                    .StartNew(() => 
                    {
                        StaticMethods.UpdateCulture();
                        Thread.Sleep(300);  // After updating culture, SettingsGridView renew the SettingItems. In 300 ms, SettingsGridView will enable again.
                    })
                    .ContinueWith(task => 
                    {
                        // The continuation runs on the scheduler taken from the calling thread's
                        // synchronization context. EditValue must therefore be called on a thread
                        // that has one, or FromCurrentSynchronizationContext throws
                        // InvalidOperationException.
                        if (appMgr != null)
                        {
                            appMgr.IsGuiBusy = false;  
                        }
                    }, 
                    TaskScheduler.FromCurrentSynchronizationContext()); // return to UI thread
            }
            else
            {
                // Cancelled or closed dialog: the busy flag clears immediately and the incoming
                // value is returned.
                if (appMgr != null)
                {
                    appMgr.IsGuiBusy = false;
                }
            }

            // Returns before the background task ends, so IsGuiBusy can still be true when the
            // caller gets the value.
            return path;
        }
    }

    /// <summary>
    /// Modal property editor for picking a folder. It uses the same busy-flag handling as the file
    /// editor.
    /// </summary>
    public class FolderBrowserEditor : UITypeEditor
    {
        public event EventHandler PreDialog;
        public event EventHandler PostDialog;

        public Environment.SpecialFolder RootFolder { get; set; }

        public FolderBrowserEditor()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var appMgr = context.Model<ModelBase>().Ancestor<ApplicationManager>();
            if (appMgr != null)
            {
                appMgr.IsGuiBusy = true;
            }

            var path = value as string;
            var dialog = new FolderBrowserDialog();

            // Lets the user create a new folder from within the dialog.
            dialog.ShowNewFolderButton = true;

            if (this.PreDialog != null)
            {
                this.PreDialog(this, new EventArgs());
            }

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // The selected path replaces the incoming value; unlike the file editor, no folder
                // is remembered for later calls.
                path = dialog.SelectedPath;

                if (this.PostDialog != null)
                {
                    this.PostDialog(this, new EventArgs());
                }

                // Same sequence as the file editor: update the culture off the UI thread, wait 300
                // ms, then clear the flag on the UI thread.
                Task.Factory
                    .StartNew(() => 
                    {
                        StaticMethods.UpdateCulture();
                        Thread.Sleep(300);  // After updating culture, SettingsGridView renew the SettingItems. In 300 ms, SettingsGridView will enable again.
                    })
                    .ContinueWith(task => 
                    { 
                        if (appMgr != null)
                        {
                            appMgr.IsGuiBusy = false; 
                        }
                    }, 
                    TaskScheduler.FromCurrentSynchronizationContext());  // return to UI thread
            }
            else
            {
                // Cancel keeps the incoming value and clears the busy flag at once.
                if (appMgr != null)
                {
                    appMgr.IsGuiBusy = false;
                }
            }

            return path;
        }
    }
}
