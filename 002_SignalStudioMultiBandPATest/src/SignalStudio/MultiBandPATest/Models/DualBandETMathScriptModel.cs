/*
 * Holds the settings for a user-supplied MATLAB script that turns two IQ inputs and two PA input
 * powers into one combined envelope. Each setting is a StringSetting field with a string property
 * over its Value. The settings split into a script file, a command line, and the MATLAB variable
 * names the command is expected to use. PreCheckMatlabCallingSetting validates these values and
 * returns the first problem as a message. The two nested file editors let the user pick a .m or .p
 * file, read its first code line, and from that fill the file path and the command.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using Action = System.Action;

namespace SignalStudio.MultiBandPATest.Models
{
    public class DualBandETMathScriptModel : ModelBase
    {
        private const string catBasic = "1. Function";
        private const string catInput = "2. Input Variables";
        private const string catOutput = "3. Output Variables";
        /// <summary>
        /// Static, so one flag is shared by every instance. Couple rewrites it whenever the command
        /// setting changes.
        /// </summary>
        public static bool CommandLineChanged { get; set; }
        /// <summary>
        /// Hidden from the grid. Both nested editors write the full path of the chosen script here
        /// when the user confirms the dialog.
        /// </summary>
        public StringSetting FileNameSetting = new StringSetting("FileName")
        {
            Value = String.Empty,
            DisplayName = "File Name",
            Editor = new OpenFileEditor(),
            DisplayIndex = 10,
            Visible = false,
        };
        /// <summary>
        /// Value starts empty while DefaultValue names a sample script. Its editor is
        /// OpenMathScriptFileEditor2, which can also overwrite CommandLine.
        /// </summary>
        public StringSetting MatlabFilePathSetting = new StringSetting("MatlabFilePath")
        {
            Value = @"",
            DisplayName = "Matlab File",
            Visible = true,
            Category = catBasic,
            Editor = new OpenMathScriptFileEditor2(),
            DisplayIndex = 9,
            DefaultValue = @"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples\DualBandET.m",
        };

        /// <summary>
        /// The default command names etInputIQ1, etInputIQ2, dutInputPower1 and dutInputPower2.
        /// These match the default values of the four input-name settings below, so the parameter
        /// checks in PreCheckMatlabCallingSetting pass when nothing has been changed.
        /// </summary>
        public StringSetting CommandLineSetting = new StringSetting("CommandLine")
        {
            Value = @"combinedEnvelope=DualBandET(etInputIQ1,etInputIQ2,dutInputPower1,dutInputPower2)",
            DisplayName = "Command",
            DisplayIndex = 10,
            Category = catBasic,
            Visible = true,
        };

        /// <summary>
        /// Each input setting holds the name of a MATLAB variable, not data.
        /// PreCheckMatlabCallingSetting requires the first four of these names to appear in the
        /// command text.
        /// </summary>
        public StringSetting ETInputIQ1Setting = new StringSetting("ETInputIQ1")
        {
            Value = "etInputIQ1",
            DisplayName = "ET Input IQ 1",
            Category = catInput,
            DisplayIndex = 30,
        };

        public StringSetting ETInputIQ2Setting = new StringSetting("ETInputIQ2")
        {
            Value = "etInputIQ2",
            DisplayName = "ET Input IQ 2",
            Category = catInput,
            DisplayIndex = 31,
        };
        public StringSetting PAInputPower1Setting = new StringSetting("PAInputPower1")
        {
            Value = "dutInputPower1",
            DisplayName = "PA Input Power 1",
            Category = catInput,
            DisplayIndex = 32,
        };
        public StringSetting PAInputPower2Setting = new StringSetting("PAInputPower2")
        {
            Value = "dutInputPower2",
            DisplayName = "PA Input Power 2",
            Category = catInput,
            DisplayIndex = 33,
        };
        public StringSetting PAInputFrequency1Setting = new StringSetting("PAInputFrequency1")
        {
            Value = "dutInputFrequency1",
            DisplayName = "PA Input Frequency 1",
            Category = catInput,
            DisplayIndex = 34,
        };
        public StringSetting PAInputFrequency2Setting = new StringSetting("PAInputFrequency2")
        {
            Value = "dutInputFrequency2",
            DisplayName = "PA Input Frequency 2",
            Category = catInput,
            DisplayIndex = 35,
        };
        public StringSetting InputIQSampleRateSetting = new StringSetting("InputIQSampleRate")
        {
            Value = "inputIQSampleRate",
            DisplayName = "Input IQ Sample Rate",
            Category = catInput,
            DisplayIndex = 35,
        };
        /// <summary>
        /// The output settings likewise hold variable names, here for the values the script
        /// produces.
        /// </summary>
        public StringSetting CombinedEnvelopeSetting = new StringSetting("CombinedEnvelope")
        {
            Value = "combinedEnvelope",
            DisplayName = "Combined Envelope",
            Category = catOutput,
            DisplayIndex = 34,
        };
        public StringSetting OutputEnvelopeSampleRateSetting = new StringSetting("OutputEnvelopeSampleRate")
        {
            Value = "outputEnvelopeSampleRate",
            DisplayName = "Output Envelope Sample Rate",
            Category = catOutput,
            DisplayIndex = 36,
        };

        /// <summary>
        /// Each property reads and writes the Value of its backing setting, so the property and the
        /// grid edit the same stored string.
        /// </summary>
        public string FileName
        {
            get { return FileNameSetting.Value; }
            set { FileNameSetting.Value = value; }
        }
        public string MatlabFilePath
        {
            get { return MatlabFilePathSetting.Value; }
            set
            {
                MatlabFilePathSetting.Value = value;
            }
        }
        public string CommandLine
        {
            get { return CommandLineSetting.Value; }
            set { CommandLineSetting.Value = value; }
        }
        public string ETInputIQ1
        {
            get { return ETInputIQ1Setting.Value; }
            set { ETInputIQ1Setting.Value = value; }
        }
        public string ETInputIQ2
        {
            get { return ETInputIQ2Setting.Value; }
            set { ETInputIQ2Setting.Value = value; }
        }
        public string PAInputPower1
        {
            get { return PAInputPower1Setting.Value; }
            set { PAInputPower1Setting.Value = value; }
        }
        public string PAInputPower2
        {
            get { return PAInputPower2Setting.Value; }
            set { PAInputPower2Setting.Value = value; }
        }

        public string PAInputFrequency1
        {
            get { return PAInputFrequency1Setting.Value; }
            set { PAInputFrequency1Setting.Value = value; }
        }
        public string PAInputFrequency2
        {
            get { return PAInputFrequency2Setting.Value; }
            set { PAInputFrequency2Setting.Value = value; }
        }
        public string InputIQSampleRate
        {
            get { return InputIQSampleRateSetting.Value; }
            set { InputIQSampleRateSetting.Value = value; }
        }
        public string CombinedEnvelope
        {
            get { return CombinedEnvelopeSetting.Value; }
            set { CombinedEnvelopeSetting.Value = value; }
        }
        public string OutputEnvelopeSampleRate
        {
            get { return OutputEnvelopeSampleRateSetting.Value; }
            set { OutputEnvelopeSampleRateSetting.Value = value; }
        }

        public DualBandETMathScriptModel()
        {
        }

        /// <summary>
        /// Runs base coupling first. When the command setting itself changed, it records whether
        /// the command now differs from its DefaultValue.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            if (currentSetting == CommandLineSetting)
            {
                if (CommandLineSetting.DefaultValue != CommandLine)
                {
                    CommandLineChanged = true;
                }
                else
                {
                    CommandLineChanged = false;
                }
            }
        }
        /// <summary>
        /// Returns an empty string when every check passes, and otherwise the message of the first
        /// check that fails. The checks run in this order: command blank, file path empty, file
        /// missing on disk, then the four parameter names.
        /// </summary>
        public string PreCheckMatlabCallingSetting()
        {
            //Check the existence of user defined matlab script file and function
            string result = string.Empty;
            // Reads the values through the application's
            // EnvelopeTrackingModel.DualBandETMathScriptModel rather than through this instance.
            MultiBandPATestApplication appl = this.Ancestor<MultiBandPATestApplication>();
            if (string.IsNullOrWhiteSpace(appl.EnvelopeTrackingModel.DualBandETMathScriptModel.CommandLine))
            {
                result = "Command can't be empty";
                return result;
            }
            if (string.IsNullOrEmpty(appl.EnvelopeTrackingModel.DualBandETMathScriptModel.MatlabFilePath))
            {
                result = "User defined matlab script file is not selected";
                return result;
            }
            // Only checks that the path exists on disk at call time. The file's contents are not
            // read here.
            if(!File.Exists(appl.EnvelopeTrackingModel.DualBandETMathScriptModel.MatlabFilePath))
            {
                result = "User defined matlab script file is not found";
                return result;
            }

            string etCommandLine = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.CommandLine;
            string inputIQ1 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.ETInputIQ1;
            string inputIQ2 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.ETInputIQ2;
            string inputPower1 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.PAInputPower1;
            string inputPower2 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.PAInputPower2;
            string inputFrequency1 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.PAInputFrequency1;
            string inputFrequency2 = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.PAInputFrequency2;
            string outputEnvelopeSamplerate = appl.EnvelopeTrackingModel.DualBandETMathScriptModel.OutputEnvelopeSampleRate;
            // This is an ordinal substring test, not a parse of the call's arguments. A name of
            // "etInputIQ" would also pass against the default command, and an empty name always
            // passes because every string contains the empty string.
            if (!etCommandLine.Contains(inputIQ1))
            {
                result = "Incorrect MATLAB script parameter name of input IQ1 data for envelope generating.";
                return result;
            }

            if (!etCommandLine.Contains(inputIQ2))
            {
                result = "Incorrect MATLAB script parameter name of input IQ2 data for envelope generating.";
                return result;
            }
            
            if (!etCommandLine.Contains(inputPower1))
            {
                result = "Incorrect MATLAB script parameter name of PA input power 1 for envelope generating.";
                return result;
            }
            if (!etCommandLine.Contains(inputPower2))
            {
                result = "Incorrect MATLAB script parameter name of PA input power 2 for envelope generating.";
                return result;
            }

            // Reaching this line means every check passed, so result is still empty.
            return result;
        }
        /// <summary>
        /// A modal editor that returns either the function header read from the chosen script or
        /// the bare file name.
        /// </summary>
        private class OpenMathScriptFileEditor : UITypeEditor
        {
            /// <summary>
            /// Kept on the editor instance, so the folder picked last time is where the dialog
            /// opens next time.
            /// </summary>
            public string InitialDirectory { get; set; }

            public OpenMathScriptFileEditor()
            { }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                DualBandETMathScriptModel model = context.Model<DualBandETMathScriptModel>();
                ApplicationBase application = model.Ancestor<ApplicationBase>();
                ApplicationManager appMgr = application.Ancestor<ApplicationManager>();
                LocalSettings localSettings = application.Get<LocalSettings>();
                // Without an application manager or local settings, the value comes back unchanged
                // and no dialog is shown.
                if (appMgr==null ||localSettings==null)
                {
                    return value;
                }
                // The busy flag is raised before the dialog opens. It is cleared later, on both
                // the confirm path and the cancel path.
                appMgr.IsGuiBusy = true;
                string fileName = value as string;
                OpenFileDialog fileDlg = new OpenFileDialog { Filter = "*.m|*.m|*.p|*.p" };

                // When no folder is remembered yet and the MATLAB service has started, its "pwd"
                // result becomes the starting folder.
                if (string.IsNullOrEmpty(InitialDirectory))
                {
                    MatlabServiceBase service = application.Get<MatlabServiceBase>();
                    if (service != null && service.Started)
                    {
                        dynamic dir = service.Invoke("pwd");
                        InitialDirectory = dir;
                    }
                }

                // A folder that no longer exists is ignored, and the dialog keeps its own default.
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                {
                    fileDlg.InitialDirectory = Path.GetFullPath(InitialDirectory);
                }

                if (fileDlg.ShowDialog() == DialogResult.OK)
                {
                    model.FileName = fileDlg.FileName;
                    // Acts as a fallback. If no function line is found, the result is the file
                    // name without its extension.
                    fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(fileDlg.FileName));

                    InitialDirectory = Path.GetDirectoryName(fileDlg.FileName);
                    // Also stores the chosen folder in local settings as the MATLAB current
                    // folder.
                    localSettings.MatlabCurrentFolder = InitialDirectory;
                    // Reads lines until it reaches the first one that is neither blank nor a %
                    // comment, then breaks. Only that one line is examined, and an empty file ends
                    // the loop at once.
                    using (var reader = new StreamReader(fileDlg.FileName))
                    {
                        string line;
                        while (true)
                        {
                            line = reader.ReadLine();
                            if (line != null)
                            {
                                line = line.TrimStart();
                                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("%", StringComparison.Ordinal))
                                {
                                    continue;
                                }
                                // All three checks test the same line. Any line starting with
                                // "function" ends up with the text after the bare keyword, because
                                // the last matching assignment wins.
                                if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileName = line.Substring("function ".Length);
                                }
                                
                                if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileName = line.Substring("function ".Length);
                                }
                                
                                if (line.StartsWith("function", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileName = line.Substring("function".Length);
                                }
                            }
                            break;
                        }
                    }
                    // The background task updates the culture and sleeps 300 ms. Its continuation
                    // runs on the captured UI context and clears the busy flag, so the GUI stays
                    // busy for at least that long after the dialog closes.
                    Task task = Task.Factory.StartNew(
                    () =>
                    {
                        StaticMethods.UpdateCulture();
                        System.Threading.Thread.Sleep(300);
                        return;
                    });
                    task.ContinueWith(
                        (task1) =>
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
                    // On cancel the flag is cleared at once and the original value is returned.
                    appMgr.IsGuiBusy = false;
                }
                return fileName;
            }
        }

        /// <summary>
        /// Works like OpenMathScriptFileEditor. It also writes MatlabFilePath and CommandLine on
        /// the model, and it returns the full path of the chosen file.
        /// </summary>
        private class OpenMathScriptFileEditor2 : UITypeEditor
        {
            public string InitialDirectory { get; set; }

            public OpenMathScriptFileEditor2()
            { }

            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }



            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                DualBandETMathScriptModel model = context.Model<DualBandETMathScriptModel>();
                ApplicationBase application = model.Ancestor<ApplicationBase>();
                ApplicationManager appMgr = application.Ancestor<ApplicationManager>();
                LocalSettings localSettings = application.Get<LocalSettings>();
                if (appMgr == null || localSettings == null)
                {
                    return value;
                }
                appMgr.IsGuiBusy = true;
                string fileName = value as string;
                // The fixed sample folder is only a starting point. It is replaced by
                // InitialDirectory whenever that is set and exists.
                OpenFileDialog fileDlg = new OpenFileDialog
                {
                    InitialDirectory= @"C:\ProgramData\Keysight\Signal Studio\PA Test\Samples",
                    Filter = "*.m|*.m|*.p|*.p"
                };

                if (string.IsNullOrEmpty(InitialDirectory))
                {
                    MatlabServiceBase service = application.Get<MatlabServiceBase>();
                    if (service != null && service.Started)
                    {
                        dynamic dir = service.Invoke("pwd");
                        InitialDirectory = dir;
                    }
                }

                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                {
                    fileDlg.InitialDirectory = Path.GetFullPath(InitialDirectory);
                }

                if (fileDlg.ShowDialog() == DialogResult.OK)
                {
                    model.FileName = fileDlg.FileName;
                    // The file name without extension is stored in the model here, while the
                    // method itself returns the full path.
                    model.MatlabFilePath = Path.GetFileNameWithoutExtension(fileDlg.FileName);
                    fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(fileDlg.FileName));

                    InitialDirectory = Path.GetDirectoryName(fileDlg.FileName);
                    localSettings.MatlabCurrentFolder = InitialDirectory;
                    using (var reader = new StreamReader(fileDlg.FileName))
                    {
                        string line;
                        while (true)
                        {
                            line = reader.ReadLine();
                            if (line != null)
                            {
                                line = line.TrimStart();
                                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("%", StringComparison.Ordinal))
                                {
                                    continue;
                                }
                                if (line.StartsWith("function ", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileName = line.Substring("function ".Length);
                                }

                                // Same rule as the first editor: the result is the text after
                                // "function" on the first code line.
                                if (line.StartsWith("function", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileName = line.Substring("function".Length);
                                }
                            }
                            break;
                        }
                    }
                    Task task = Task.Factory.StartNew(
                    () =>
                    {
                        StaticMethods.UpdateCulture();
                        System.Threading.Thread.Sleep(300);
                        return;
                    });
                    task.ContinueWith(
                        (task1) =>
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
                    appMgr.IsGuiBusy = false;
                    // Cancel returns before CommandLine is touched, so the model keeps its current
                    // command.
                    return value;
                }
                // For a first code line of "function
                // combinedEnvelope=DualBandET(etInputIQ1,etInputIQ2,dutInputPower1,dutInputPower2)",
                // the command becomes the text after "function". That includes the space which
                // follows the keyword.
                model.CommandLine = fileName;
                return fileDlg.FileName;
            }
        }
    }
}
