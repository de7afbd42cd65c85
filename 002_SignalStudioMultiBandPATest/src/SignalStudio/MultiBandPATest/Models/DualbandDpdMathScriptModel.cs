/*
 * Holds the settings for a user-supplied dual-band DPD script: the script file path, the command
 * line that calls it, and the eight variable names for its normalized inputs and its outputs. Each
 * public property wraps the Value of a StringSetting field, and that field's Text, DisplayIndex
 * and Editor calls give the setting a label, a category and a display order.
 * PreCheckMatlabCallingSetting validates the file and the command and returns either an error text
 * or an empty string. The nested UITypeEditors show a file dialog, remember the folder in
 * LocalSettings and read the script's first code line to derive a command. The second editor is
 * attached to the file path setting and also rewrites CommandLine.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SignalStudio.MultiBandPATest.Models
{
    public class DualbandDpdMathScriptModel : ModelBase
    {
        /// <summary>
        /// The number prefixes make the three category names sort in this order: function, inputs,
        /// outputs.
        /// </summary>
        private const string catBasic = "1. Function";
        private const string catInput = "2. Input Variables";
        private const string catOutput = "3. Output Variables";

        /// <summary>
        /// Each property below only forwards to its setting field, so code and the settings display
        /// see the same value.
        /// </summary>
        public string MatlabFilePath
        {
            get { return MatlabFilePathSetting.Value; }
            set { MatlabFilePathSetting.Value = value; }
        }

        public string CommandLine
        {
            get { return CommandLineSetting.Value; }
            set { CommandLineSetting.Value = value; }
        }

        public string DpdIn1
        {
            get { return DpdIn1Setting.Value; }
            set { DpdIn1Setting.Value = value; }
        }

        public string DpdIn2
        {
            get { return DpdIn2Setting.Value; }
            set { DpdIn2Setting.Value = value; }
        }

        public string Captured1
        {
            get { return Captured1Setting.Value; }
            set { Captured1Setting.Value = value; }
        }

        public string Captured2
        {
            get { return Captured2Setting.Value; }
            set { Captured2Setting.Value = value; }
        }

        public string PAInput1
        {
            get { return PAInput1Setting.Value; }
            set { PAInput1Setting.Value = value; }
        }

        public string PAInput2
        {
            get { return PAInput2Setting.Value; }
            set { PAInput2Setting.Value = value; }
        }

        public string PredistortedPAInput1
        {
            get { return PredistortedPAInput1Setting.Value; }
            set { PredistortedPAInput1Setting.Value = value; }
        }

        public string PredistortedPAInput2
        {
            get { return PredistortedPAInput2Setting.Value; }
            set { PredistortedPAInput2Setting.Value = value; }
        }

        /// <summary>
        /// Returns an empty string when every check passes; otherwise it returns the message for
        /// the first check that fails. The checks run in this order: blank command, unset file
        /// path, file missing on disk, then each variable name absent from the command. The values
        /// are read through the application's DigitalPredistortionModel rather than from this
        /// instance's properties.
        /// </summary>
        public string PreCheckMatlabCallingSetting()
        {
            var matlabSetting = string.Empty;

            var model = ((MultiBandPATestApplication)this.Ancestor<MultiBandPATestApplication>());
            if (string.IsNullOrWhiteSpace(model.DigitalPredistortionModel.DualbandDpdMathScriptModel.CommandLine))
            {
                matlabSetting = "Command can't be empty";
                return matlabSetting;
            }

            if (string.IsNullOrEmpty(model.DigitalPredistortionModel.DualbandDpdMathScriptModel.MatlabFilePath))
            {
                matlabSetting = "User defined matlab script file is not selected";
                return matlabSetting;
            }

            var file = model.DigitalPredistortionModel.DualbandDpdMathScriptModel.MatlabFilePath;
            // File.Exists returns false rather than throwing for invalid or inaccessible paths, so
            // those paths also get the not-found message.
            if (!System.IO.File.Exists(file))
            {
                matlabSetting = "User defined matlab script file is not found";
                return matlabSetting;
            }

            var main = model.DigitalPredistortionModel.DualbandDpdMathScriptModel.CommandLine;

            // The eight variable settings are checked against the command in display order.
            List<StringSetting> settings = new List<StringSetting>
            {
                DpdIn1Setting,
                DpdIn2Setting,
                Captured1Setting,
                Captured2Setting,
                PAInput1Setting,
                PAInput2Setting,
                PredistortedPAInput1Setting,
                PredistortedPAInput2Setting
            };

            foreach (var item in settings)
            {
                // This is a plain substring test, so a name found inside a longer identifier also
                // passes; for example, "dpdIn" is found in "dpdIn1". With the default command
                // every default name is found, but renaming DpdIn1 to "x1" returns a message
                // naming that setting's DisplayName.
                if (!main.Contains(item.Value))
                {
                    matlabSetting = $"Incorrect MATLAB script parameter name of {item.DisplayName}";
                    return matlabSetting;
                }
            }
            return matlabSetting;
        }

        /// <summary>
        /// Defaults to a sample script path; the OpenMathScriptFileEditor2 editor lets the user
        /// pick another file.
        /// </summary>
        public StringSetting MatlabFilePathSetting = new StringSetting("MatlabFilePath") { Value = "C:\\ProgramData\\Keysight\\Signal Studio\\PA Test\\Samples\\DualBandDPD.m" }
           .Text("Matlab File", catBasic)
           .Editor(new OpenMathScriptFileEditor2())
           .DisplayIndex(9)
           .Visible(true);

        /// <summary>
        /// The default command uses exactly the default values of the eight variable settings
        /// below. So the precheck passes on a fresh model once the script file exists.
        /// </summary>
        public StringSetting CommandLineSetting = new StringSetting("CommandLine") { Value = "[dpdOut1,dpdOut2]=DualBandDPD(dpdIn1,dpdIn2,captured1,captured2,dutIn1,dutIn2)" }
           .Text("Command", catBasic)
           .DisplayIndex(10)
           .Visible(true);

        /// <summary>
        /// Each variable setting holds a name that must appear in CommandLine; changing one without
        /// editing the command makes the precheck fail.
        /// </summary>
        public StringSetting DpdIn1Setting = new StringSetting("DpdIn1") { Value = "dpdIn1" }
           .Text("Normalized DPD Input 1", catInput)
           .DisplayIndex(11);

        public StringSetting DpdIn2Setting = new StringSetting("DpdIn2") { Value = "dpdIn2" }
           .Text("Normalized DPD Input 2", catInput)
           .DisplayIndex(12);

        public StringSetting Captured1Setting = new StringSetting("Captured1") { Value = "captured1" }
           .Text("Normalized Captured 1", catInput)
           .DisplayIndex(13);

        public StringSetting Captured2Setting = new StringSetting("Captured2") { Value = "captured2" }
           .Text("Normalized Captured 2", catInput)
           .DisplayIndex(14);

        public StringSetting PAInput1Setting = new StringSetting("PAInput1") { Value = "dutIn1" }
           .Text("Normalized PA Input 1", catInput)
           .DisplayIndex(20);

        public StringSetting PAInput2Setting = new StringSetting("PAInput2") { Value = "dutIn2" }
           .Text("Normalized PA Input 2", catInput)
           .DisplayIndex(21);

        public StringSetting PredistortedPAInput1Setting = new StringSetting("PredistortedPAInput1") { Value = "dpdOut1" }
           .Text("DPD Output 1", catOutput)
           .DisplayIndex(24);

        public StringSetting PredistortedPAInput2Setting = new StringSetting("PredistortedPAInput2") { Value = "dpdOut2" }
           .Text("DPD Output 2", catOutput)
           .DisplayIndex(25);

    
        /// <summary>
        /// Modal picker for .m and .p scripts that works on a DualBandETMathScriptModel reached
        /// through the descriptor context. It stores the chosen file name on that model and returns
        /// a command derived from the script.
        /// </summary>
        class OpenMathScriptFileEditor : UITypeEditor
        {
            public string InitialDirectory { get; set; }

            public OpenMathScriptFileEditor()
            {

            }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // Without an application manager or local settings, the editor shows no dialog and
                // returns the value unchanged.
                var model = context.Model<DualBandETMathScriptModel>();
                var app = model.Ancestor<ApplicationBase>();
                var appMgr = app.Ancestor<ApplicationManager>();
                var local = app.Get<LocalSettings>();
                if (appMgr == null || local == null) return value;

                // IsGuiBusy stays set until the dialog is cancelled or until the background pause
                // after a successful pick ends.
                appMgr.IsGuiBusy = true;

                var preScript = value as string;

                var dialog = new OpenFileDialog
                {
                    Filter = "*.m|*.m|*.p|*.p",
                };
                // With no remembered folder, a running script service is asked for its current
                // directory via "pwd". Whatever folder results is used only if it exists.
                if (string.IsNullOrEmpty(InitialDirectory))
                {
                    var matlab = app.Get<MatlabServiceBase>();
                    if (matlab != null && matlab.Started)
                    {
                        string strDir = matlab.Invoke("pwd");
                        InitialDirectory = strDir;
                    }
                }
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                {
                    dialog.InitialDirectory = Path.GetFullPath(InitialDirectory);
                }

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    model.FileName = dialog.FileName;

                    preScript = Path.GetFileNameWithoutExtension(Path.GetFileName(dialog.FileName));
                    // The picked folder is kept both on this editor instance and in LocalSettings,
                    // so later dialogs start there.
                    InitialDirectory = Path.GetDirectoryName(dialog.FileName);

                    local.MatlabCurrentFolder = InitialDirectory;

                    using (var reader = new StreamReader(dialog.FileName))
                    {
                        // Reads lines until it finds one that is neither blank nor a % comment,
                        // then stops, so only that line can change preScript.
                        while (true)
                        {
                            var line = reader.ReadLine();
                            if (line == null) break;
                            line = line.TrimStart();
                            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("%", StringComparison.Ordinal)) continue;
                            // When several checks match, the last one wins: for "function y=f(x)"
                            // all three match, and preScript ends as " y=f(x)" with the leading
                            // space kept. If the first code line is not a declaration, preScript
                            // stays the file name without extension.
                            if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                            {
                                preScript = line.Substring("function ".Length);
                            }
                            if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                            {
                                preScript = line.Substring("function ".Length);
                            }
                            if (line.StartsWith("function", StringComparison.OrdinalIgnoreCase))
                            {
                                preScript = line.Substring("function".Length);
                            }

                            break;
                        }
                    }
                    // The busy flag is cleared on the caller's synchronization context after a 300
                    // ms pause on a worker thread. FromCurrentSynchronizationContext throws if
                    // EditValue runs on a thread without a synchronization context.
                    Task.Factory.StartNew(() =>
                    {
                        StaticMethods.UpdateCulture();     // to avoid floating point problem
                        System.Threading.Thread.Sleep(300);
                    }).ContinueWith(task =>
                    {
                        if (appMgr != null) appMgr.IsGuiBusy = false;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                else
                {
                    appMgr.IsGuiBusy = false;
                }

                // The returned text becomes the edited value: the declaration text or file name
                // after a pick, or the original value after a cancel.
                return preScript;
            } // EditValue

        }

        /// <summary>
        /// File picker attached to MatlabFilePathSetting; besides returning a path, it rewrites
        /// CommandLine on the owning model.
        /// </summary>
        class OpenMathScriptFileEditor2 : UITypeEditor
        {
            public string InitialDirectory { get; set; }

            public OpenMathScriptFileEditor2()
            {

            }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                var model = context.Model<DualbandDpdMathScriptModel>();
                var app = model.Ancestor<ApplicationBase>();
                var appMgr = app.Ancestor<ApplicationManager>();
                var local = app.Get<LocalSettings>();
                if (appMgr == null || local == null) return value;

                appMgr.IsGuiBusy = true;

                var preScript = value as string;

                // Opens in a fixed sample folder every time and keeps no remembered folder on
                // itself.
                var dialog = new OpenFileDialog
                {
                    InitialDirectory = "C:\\ProgramData\\Keysight\\Signal Studio\\PA Test\\Samples",
                    Filter = "*.m|*.m|*.p|*.p",
                };

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // MatlabFilePath is set to the bare file name here, while the value returned
                    // at the end is the full chosen path.
                    model.MatlabFilePath = Path.GetFileNameWithoutExtension(dialog.FileName);
                    preScript = Path.GetFileNameWithoutExtension(Path.GetFileName(dialog.FileName));
                    local.MatlabCurrentFolder = Path.GetDirectoryName(dialog.FileName);

                    using (var reader = new StreamReader(dialog.FileName))
                    {
                        while (true)
                        {
                            var line = reader.ReadLine();
                            if (line == null) break;
                            line = line.TrimStart();
                            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("%", StringComparison.Ordinal)) continue;
                            // The second check overrides the first, so "function y=f(x)" yields "
                            // y=f(x)".
                            if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                            {
                                preScript = line.Substring("function ".Length);
                            }
                            if (line.StartsWith("function", StringComparison.OrdinalIgnoreCase))
                            {
                                preScript = line.Substring("function".Length);
                            }

                            break;
                        }
                    }

                    Task.Factory.StartNew(() =>
                    {
                        StaticMethods.UpdateCulture();     // to avoid floating point problem
                        System.Threading.Thread.Sleep(300);
                    }).ContinueWith(task =>
                    {
                        if (appMgr != null) appMgr.IsGuiBusy = false;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                else
                {
                    // On cancel, preScript takes the current command, so the assignment below
                    // leaves CommandLine unchanged.
                    preScript = model.CommandLine;
                    appMgr.IsGuiBusy = false;
                }

                // After a pick, CommandLine becomes the script's declaration text or, if there is
                // none, its file name without extension.
                model.CommandLine = preScript;
                // After a cancel, dialog.FileName is empty, so the original value is returned;
                // otherwise the full chosen path is returned.
                return string.IsNullOrEmpty(dialog.FileName) ? value : dialog.FileName;
            } // EditValue

        }
    }
}
