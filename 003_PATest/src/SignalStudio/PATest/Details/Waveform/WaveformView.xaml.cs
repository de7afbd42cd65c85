/*
 * Drives the waveform details page. It shows a property grid of waveform settings plus calibration
 * settings whose category starts with "2. ". While the screen is active, it redraws the time and
 * frequency preview plot on the UI thread. It also handles user actions that build the processed
 * waveform with a new BasicEngine. The Load action pushes that waveform into the MATLAB workspace,
 * and the Convert action saves it to a file. ExportPowerEnvelope writes the filtered waveform's
 * power envelope as a 16-bit .bin file. Calibration and the MATLAB start-up run as dialogs, and
 * most actions first bring the bottom Log tab to the front.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Agilent.SA.Vsa;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Framework.Results;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Calibration;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Bottom;
using SignalStudio.PATest.Details.Waveform;
using SignalStudio.PATest.Engine;
using SignalStudio.PATest.Models;
using Extensions = SignalStudio.Extensions;

#endregion Using Directives

namespace SignalStudio.PATest.Details.Waveform
{
    /// <summary>
    /// Interaction logic for WaveformView.xaml
    /// </summary>
    public partial class WaveformView : System.Windows.Controls.UserControl
    {
        
        #region Constructors (1) 

        public WaveformView()
        {
            InitializeComponent();
        }

        #endregion Constructors 
    }

    /// <summary>
    /// The view model of the WaveformView view.
    /// </summary>
    [Export]
    public class WaveformViewModel : Screen
        
    {
        #region Fields (1) 

        /// <summary>
        /// Set in OnViewAttached. While it is null, UpdateGui and SwitchTabOnly return without
        /// touching any controls.
        /// </summary>
        WaveformView m_view;
        /// <summary>
        /// Used only to find and activate the "Log" tab before long-running actions.
        /// </summary>
        BottomContentViewModel BottomContentViewModel;
        
        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformViewModel"/> class.
        /// </summary>
        [ImportingConstructor()]
        public WaveformViewModel(PATestApplication app, BottomContentViewModel bottomContentViewModel)
        {
            PATestApplication = app;
            BottomContentViewModel = bottomContentViewModel;
            WaveformModel = app.WaveformModel;
            // Gives the IQ variable-name setting a variable-browser editor, so the property grid
            // edits it with that editor.
            WaveformModel.IQVariableNameSetting.Editor = new VariableBrowserEditor();

            // The grid lists all waveform settings first. After them come the current playback
            // calibration settings whose category begins with "2. "; other calibration categories
            // are left out.
            PropertyGridViewModel = new PropertyGridViewModel(
                WaveformModel.SortedSettings().Concat(
                    app.PlaybackManager.CurrentModel.CalibrationModel.SortedSettings().Where(x => x.Category.Return("").StartsWith("2. "))));
        }

        #endregion Constructors 

        #region Properties (5) 

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public PATestApplication PATestApplication { get; private set; }

        public WaveformModel WaveformModel { get; private set; }
        /// <summary>
        /// Always true. UpdateGui raises its change notification so that bindings re-read it after
        /// each redraw.
        /// </summary>
        public bool PlotVisible { get { return true; } }
        #endregion Properties 

        #region ViewBinding (6) 

        protected override void OnActivate()
        {
            // ConductWith ties the grid's activation and deactivation to this screen.
            PropertyGridViewModel.ConductWith(this);

            base.OnActivate();
            // Subscribes to the ApplicationManager ancestor and to the application's data changes.
            // OnDeactivate removes the same two handlers; without that pairing, each activation
            // would add another handler and cause duplicate redraws.
            var root = WaveformModel.Ancestor<ApplicationManager>();
            root.ValueChanged += root_ValueChanged;
            PATestApplication.DataChanged += PATestApplication_DataChanged;
            // Draws once on activation so the plot reflects data that changed while the screen was
            // inactive.
            UpdateGui();
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // The root is looked up again rather than cached, so the same ancestor must still be
            // reachable at deactivation.
            var root = WaveformModel.Ancestor<ApplicationManager>();
            root.ValueChanged -= root_ValueChanged;
            PATestApplication.DataChanged -= PATestApplication_DataChanged;
        }

        void PATestApplication_DataChanged(object sender, DataChangedEventArgs e)
        {
            // Skips the redraw while there is no engine or its filter is not valid, so a partial
            // result is never drawn.
            if (PATestApplication.Engine == null || !PATestApplication.Engine.Filter.Valid)
            {
                return;
            }
            // The redraw is queued on the UI thread so that view controls are only touched there.
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            // The "as" cast leaves m_view null for any other view type, which turns later updates
            // into no-ops.
            m_view = view as WaveformView;
            UpdateGui();
        }

        void root_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            
            
            // A setting with a CurrentMethod named "DrawIQData" causes a full redraw. Settings
            // with any other CurrentMethod are ignored. Settings without one only re-select the
            // preview tab, which is cheaper than redrawing.
            if (e.Setting.CurrentMethod != null)
            {
                if (e.Setting.CurrentMethod.Name == "DrawIQData")
                {
                    Execute.OnUIThreadAsync(() =>
                        {
                            UpdateGui();
                        });
                }
            }
            else
            {
                Execute.OnUIThreadAsync(() =>
                    {
                        SwitchTabOnly();
                    });
            }
        }

        private void SwitchTabOnly()
        {
            if (m_view == null)
            {
                return;
            }
            // A true BurstShapeMask selects tab 0; a false one selects tab 1. UpdateGui repeats
            // the same rule.
            if (!WaveformModel.BurstShapeMask)
            {
                m_view.preViewTab.SelectedIndex = 1;
            }
            else
            {
                m_view.preViewTab.SelectedIndex = 0;
            }
        }

        private void UpdateGui()
        {
            if (m_view == null)
            {
                return;
            }
            if (!WaveformModel.BurstShapeMask)
            {
                m_view.preViewTab.SelectedIndex = 1;
            }
            else
            {
                m_view.preViewTab.SelectedIndex = 0;
            }
            // The plotted span is the sample rate times the resampling ratio. For example, 30.72e6
            // × 2 = 61.44e6, which is labelled "61.44MHz".
            double freqSpan = this.PATestApplication.WaveformModel.SampleRate * this.PATestApplication.WaveformModel.ResamplingRatio;

            // The stored "TraceBeforeCfr" entry is the fallback source. The "as" cast yields null
            // if the stored value is not a Complex[].
            Complex[] cpxWave = PATestApplication.Get<Storage>()["TraceBeforeCfr"] as Complex[];

            // When the engine has filter output, that output takes precedence over the stored
            // trace.
            if (PATestApplication.Engine != null && PATestApplication.Engine.Filter.Output != null)
            {
                cpxWave = (PATestApplication.Engine.Filter.Output).IQArray();
            }

            if (cpxWave != null)
            {
                // The frequency-domain, IQ and power data are computed once from the same samples
                // and handed to the plot together.
                Models.TDFDWave td = new Models.TDFDWave();
                td.calculateFDCash(cpxWave);
                td.calculateIQCash(cpxWave);  
                td.calculatePowerCash(cpxWave);

                m_view.Waveplot.FreqSpan = (freqSpan/1e+6).ToString()+"MHz";
                // The plot is always centred at 0 Hz, and its sample clock equals the plotted
                // span.
                m_view.Waveplot.CentralFrequency = "0Hz";               
                m_view.Waveplot.SampleClock = freqSpan;
                m_view.Waveplot.TDFDWave = td;
            }
            // Raised even when there was no waveform to draw, in which case the plot keeps its
            // previous data.
            NotifyOfPropertyChange(()=>this.PlotVisible);      
        }

        #endregion ViewBinding 

        #region Methods (6) 

        // Public Methods (5) 

        public void Calibrate()
        {
            // The Log tab is brought forward before the calibration dialog, which is built from
            // the current playback and capture models.
            ActivateLogViewModel();
            var calibrationViewModel =
                new CalibrationViewModel(this.PATestApplication.PlaybackManager.CurrentModel,
                                         this.PATestApplication.CaptureManager.CurrentModel);
            Loader.ShowDialog(calibrationViewModel);
        }

        public void ActivateLogViewModel()
        {
            // Takes the first bottom item named exactly "Log". If there is none, nothing is
            // activated.
            var logViewModel = BottomContentViewModel.Items.FirstOrDefault(x => x.DisplayName == "Log");
            if (logViewModel != null)
            {
                BottomContentViewModel.ActivateItem(logViewModel);
            }
        }

        public void Load()
        {
            // Tries to start MATLAB only when the service is not running yet.
            if (!PATestApplication.MatlabModel.Service().Started)
            {
                StartMatlab();
            }

            // Checked again because the start can fail or be cancelled; in that case Load quietly
            // does nothing.
            if (!PATestApplication.MatlabModel.Service().Started)
            {
                return;
            }
             
            
            ActivateLogViewModel();
            PATestApplication.LockedInvoke(() =>
                    {
                        SmallWaveform64 wf = this.BuildEngine();
                        // A null waveform means BuildEngine declined to build one, so nothing is
                        // written to the workspace.
                        if (wf == null)
                        {
                            return;
                        }
                        // IQ samples go to "Y" and markers go to "Y_marker" only when present.
                        // "XDelta" is the sample period; for example, at 61.44e6 samples per
                        // second it is about 16.3 ns.
                        PATestApplication.MatlabModel.PutComplexArray("Y", wf.IQArray());
                        if (wf.HasMarkers)
                        {
                            PATestApplication.MatlabModel.PutByteArray("Y_marker", wf.MarkerArray());
                        }
                        PATestApplication.MatlabModel.PutWorkspaceData("XDelta", 1.0 / wf.SampleRate);
                    }, false
                );
        }

        public void Convert()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter =
                    "TXT (*.txt)|*.txt|CSV (*.csv)|*.csv|MAT (*.mat)|*.mat|Big Endian 16 Bits (*.bin)|*.bin|Signal Studio Waveform (*.wfm)|*.wfm"
            };
            var dialogResult = dialog.ShowDialog();
            // Returns only on an explicit false result. A null result carries on with the dialog's
            // file name.
            if (!dialogResult.GetValueOrDefault() && dialogResult.HasValue)
            {
                return;
            }
            ActivateLogViewModel();
            PATestApplication.LockedInvoke(() =>
                {
                    SmallWaveform64 waveform = this.BuildEngine();
                    if (waveform == null)
                    {
                        return;
                    }


                    // The output format is chosen by a case-insensitive extension match. An
                    // extension that matches none of the branches writes nothing.
                    var filename = dialog.FileName;
                    IQFile file = null;
                    if (filename.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
                    {
                        file = new SignalStudio.Engine.IQMatlabFile(filename, "");
                        // XDelta is stored only for a positive sample rate, which avoids dividing
                        // by zero.
                        if (waveform.SampleRate > 0)
                        {
                            file.Data["XDelta"] = 1.0/waveform.SampleRate;
                        }
                    }
                    else if (filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                             filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        file = new SignalStudio.Engine.IQTextFile(filename);
                    }
                    else if (filename.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                    {
                        file = new SignalStudio.Engine.IQUserFile(filename);
                    }
                    else if (filename.EndsWith(".wfm", StringComparison.OrdinalIgnoreCase))
                    {

                        // For .wfm the waveform writes itself: it is marked secure and given the
                        // application's export service before Export runs. This branch leaves file
                        // null.
                        waveform.IsSecure = true;
                        waveform.UpdateExportService(PATestApplication.Get<ExportServiceBase>());
                        waveform.Export(filename);
                    }

                    // Only the .mat, .txt/.csv and .bin branches write here.
                    if (file != null)
                    {
                        file.WriteComplex64(waveform.IQArray());
                    }
                }, false
                );
        }

        private SmallWaveform64 BuildEngine()
        {
            // The two definition-file waveform types count as sequence mode.
            bool seqMode = (PATestApplication.WaveformModel.WaveformType == WaveformType.ModulationDefinitionFile ||
                            PATestApplication.WaveformModel.WaveformType ==
                            WaveformType.SignalGenerationDefinitionFile);
            // A fresh BasicEngine is built on each call rather than reusing
            // PATestApplication.Engine. In sequence mode without internal debug, no waveform is
            // built and null is returned.
            if(PATestApplication.InternalDebugEnabled || !seqMode)
            {
               var basicEngine = new BasicEngine(PATestApplication);
               // GenerateCfrOutput fills both the Filter and Cfr stages used below.
               basicEngine.GenerateCfrOutput(); 
               if(!PATestApplication.InternalDebugEnabled)
               {
                    // Normal use returns the filter output, while internal debug returns the CFR
                    // output. For example, a definition-file waveform with debug on yields
                    // Cfr.Output.
                    return(basicEngine.Filter.Output);  
               }
               else
               {
                    return(basicEngine.Cfr.Output);   
               }
            }
            else
            {
                return null;
            }
        }

        public void StartMatlab()
        {
            // Runs the MATLAB start as a cancellable progress dialog. Cancelling sets
            // CancellationPending, and any exception is logged as a warning instead of being
            // rethrown.
            var progress = new ProgressViewModel
                               {
                                   DisplayName = "Start MATLAB",
                                   Action = x => PATestApplication.MatlabModel.Start(),
                                   CancelVisible = true,
                                   CancelAction = x => PATestApplication.MatlabModel.CancellationPending = true,
                                   ExceptionAction =
                                       (x, e) =>
                                       PATestApplication.MatlabModel.Get<Log>().Warning("MATLAB cannot be started.")

                               };
            progress.Do(vw => Loader.ShowDialog(vw));
        }

        public void ExportPowerEnvelope()
        {
            // Runs only for the two definition-file waveform types, which are the ones BuildEngine
            // skips unless debug is on.
            if (WaveformModel.WaveformType != WaveformType.ModulationDefinitionFile &&
                WaveformModel.WaveformType != WaveformType.SignalGenerationDefinitionFile)
            {
                return;
            }
            // An empty file name means no waveform file is loaded, so there is nothing to export.
            if (WaveformModel.FileName == String.Empty)
            {
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Big Endian 16 Bits (*.bin)|*.bin"
                };
            var dialogResult = dialog.ShowDialog();
            // As in Convert, only an explicit false dialog result cancels.
            if (!dialogResult.GetValueOrDefault() && dialogResult.HasValue)
            {
                return;
            }
            var envelopeFilename = dialog.FileName;
            ActivateLogViewModel();
            var success = false;
            var progress = new ProgressViewModel
                               {
                                   DisplayName = "Export waveform envelope ",
                                   Action = x =>
                                                {
                                                    PATestApplication.Log.Info("Exporting envelope start");
                                                    var basicEngine = new BasicEngine(PATestApplication);

                                                    // Only the filter stage is generated here; the
                                                    // envelope is taken from the filter output.
                                                    basicEngine.GenerateFilterOutput();

                                                    var wf = basicEngine.Filter.Output;

                                                    var envelope = Function.GetPowerEnvelope(wf.IQArray());
                                                    // Returning here leaves success false, so "Exporting
                                                    // done" is not logged.
                                                    if (envelope == null || envelope.Length == 0)
                                                    {
                                                        return;
                                                    }
                                                    PATestApplication.Log.Info("Exporting envelope ...");
                                                    var negate = 1.0;
                                                    // The sign factor is -1 when any envelope sample has
                                                    // a magnitude above 1; otherwise it is 1. It is
                                                    // passed on to ConvertToWaveform.
                                                    var max = envelope.Max(y => Math.Abs(y));
                                                    if (max > 1)
                                                    {
                                                        negate = -1;
                                                    }
                                                    // Two bytes per sample for the 16-bit format, so
                                                    // 1000 samples need 2000 bytes.
                                                    var bytes = new byte[envelope.Length*2];
                                                    Function.ConvertToWaveform(envelope, bytes, 0, negate);
                                                    Tools.WriteBytes(envelopeFilename, bytes);

                                                    //wait until file exists
                                                    var fileExists = false;
                                                    // The loop polls every 500 ms while loops stays
                                                    // above 1. Starting from 30, that gives at most 29
                                                    // polls, about 14.5 s, and it stops early once the
                                                    // file exists.
                                                    var loops = 30;

                                                    try
                                                    {
                                                        do
                                                        {
                                                            System.Threading.Thread.Sleep(500);
                                                            fileExists = File.Exists(envelopeFilename);
                                                            loops--;
                                                        } while ((loops > 1) && !fileExists);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // A failure while polling only waits one more
                                                        // second. The export still counts as successful
                                                        // whether or not the file was ever seen.
                                                        System.Threading.Thread.Sleep(1000);
                                                    }
                                                    success = true;
                                                },
                                   CancelAction = x => { },
                                   CancelVisible = false,
                                   ExceptionAction = (sender, ex) => PATestApplication.Log.Error(ex)
                               };
            progress.Do(vw => Loader.ShowDialog(vw));
            // success is set only at the end of the action, so the final message is logged only if
            // the action reached that point before this check.
            if (success)
            {
                PATestApplication.Log.Info("Exporting done");
            }
        }

        #endregion Methods 
    }
}
