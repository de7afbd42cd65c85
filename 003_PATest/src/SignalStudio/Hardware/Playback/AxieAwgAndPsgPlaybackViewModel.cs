/*
 * A Caliburn.Micro screen that ties an AWG sub-model and an upconverter sub-model into one
 * playback view and keeps a single Connected flag in step with the combined Model.IsConnected. It
 * builds property grids from the model's sorted settings. It connects both instruments on a
 * background task and then publishes the result on the captured synchronization context. Download
 * commands first check the connection, then build a waveform from the chosen files or from a
 * MATLAB variable, and run the download inside a progress dialog that logs exceptions. Handlers on
 * both sub-models' IsConnectedSetting are attached in OnActivate and detached in OnDeactivate.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Controls;
using SignalStudio.Engine;
using SignalStudio.Framework;
using SignalStudio.Framework.Results;
using SignalStudio.PATest.Bottom;
using SignalStudio.PATest.Models;

namespace SignalStudio.Hardware.Playback
{
    public class AxieAwgAndPsgPlaybackViewModel : Screen
    {
        /// <summary>
        /// True while DoConnect's background work is running. The Connected setter reads it, so
        /// that changes made during a connect are only reported and not acted on.
        /// </summary>
        private bool isConnecting;
        /// <summary>
        /// Backing field that the constructor and the connection-change handler write directly, so
        /// that mirroring Model.IsConnected never runs the setter's connect logic.
        /// </summary>
        private bool connected;

        #region Constructor

        private IEventAggregator eventAggregator;

        public MatlabModel MatlabModel { get; private set; }
        public AxieAwgAndPsgPlaybackModel Model { get; private set; }
        public TitledPropertyGridViewModel IQGeneratorPropertyGridViewModel { get; private set; }
        public PropertyGridViewModel IQGeneratorChannel1PropertyGridViewModel { get; private set; }
        public PropertyGridViewModel IQGeneratorChannel2PropertyGridViewModel { get; private set; }
        public TitledPropertyGridViewModel UpconverterPropertyGridViewModel { get; private set; }

        public bool IsConnecting
        {
            get { return isConnecting; }
            set
            {
                if (isConnecting == value)
                {
                    return;
                }

                isConnecting = value;
                NotifyOfPropertyChange(() => IsConnecting);
            }
        }

        public bool Connected
        {
            get { return connected; }
            set
            {
                if (value == connected) { return; }

                connected = value;
                NotifyOfPropertyChange(() => Connected);

                // During a connect, the new value is stored and announced but nothing is started.
                if (IsConnecting)
                {
                    return;
                }

                // Turning Connected on marks each sub-model that is not yet connected as
                // connected, and also clears the AWG's hardware resource data.
                if (value && !Model.UpconverterModel.IsConnected) { Model.UpconverterModel.IsConnected = value; }
                if (value && !Model.AxieAwgModel.IsConnected) { Model.AxieAwgModel.IsConnected = value; Model.AxieAwgModel.Driver.HardwareResource.ClearData(); }

                // Setting false only stores and notifies; no disconnect happens here.
                if (!value) { return; }

                this.DoConnect();
            }
        }

        #endregion

        public AxieAwgAndPsgPlaybackViewModel(AxieAwgAndPsgPlaybackModel model)
        {
            eventAggregator = eventAggregator;

            Model = model;

            MatlabModel = Model.Ancestor<ApplicationBase>().MatlabModel;

            // The "3. Channels" category is left out of the main AWG grid, because those settings
            // appear in the two per-channel grids, which start collapsed.
            this.IQGeneratorPropertyGridViewModel = new TitledPropertyGridViewModel(Model.AxieAwgModel.SortedSettings().Where(x => x.Category != "3. Channels"));
            this.IQGeneratorPropertyGridViewModel.DisplayName = "AWG";

            this.IQGeneratorChannel1PropertyGridViewModel = new PropertyGridViewModel(Model.AxieAwgModel.Channel1Model.SortedSettings());
            this.IQGeneratorChannel1PropertyGridViewModel.CollapsedAll = true;
            this.IQGeneratorChannel2PropertyGridViewModel = new PropertyGridViewModel(Model.AxieAwgModel.Channel2Model.SortedSettings());
            this.IQGeneratorChannel2PropertyGridViewModel.CollapsedAll = true;

            this.UpconverterPropertyGridViewModel = new TitledPropertyGridViewModel(Model.UpconverterModel.SortedSettings());
            this.UpconverterPropertyGridViewModel.DisplayName = "Modulator & Upconverter";

            // Assigns the field rather than the property, so constructing the screen never
            // triggers DoConnect.
            this.connected = Model.IsConnected;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // One handler serves both sub-models. It stays subscribed only while the screen is
            // active, matching the removal in OnDeactivate.
            Model.AxieAwgModel.IsConnectedSetting.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(IsConnectedSetting_PropertyChanged);
            Model.UpconverterModel.IsConnectedSetting.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(IsConnectedSetting_PropertyChanged);
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            Model.AxieAwgModel.IsConnectedSetting.PropertyChanged -= this.IsConnectedSetting_PropertyChanged;
            Model.UpconverterModel.IsConnectedSetting.PropertyChanged -= this.IsConnectedSetting_PropertyChanged;
        }

        /// <summary>
        /// Runs when either sub-model's connection setting changes. It recomputes the combined
        /// state and only acts when that state differs from the field. The notification is posted
        /// to the UI thread because the change can come from the background connect task.
        /// </summary>
        private void IsConnectedSetting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.connected == Model.IsConnected)
            {
                return;
            }

            this.connected = Model.IsConnected;
            Execute.OnUIThreadAsync(() => NotifyOfPropertyChange(() => Connected));
        }

        protected virtual void DoConnect()
        {
            this.IsConnecting = true;

            // On a thread-pool task it connects the upconverter first and then the AWG, each with
            // a 6000 ms timeout. Each instrument session is disposed as soon as its Connect call
            // returns.
            Task.Factory.StartNew(() =>
            {
                StaticMethods.UpdateCulture();
                DateTime start = DateTime.Now;

                using (var upconverter = new Instrument(Model.UpconverterModel.Address) { TimeoutInMS = 6000 })
                {
                    Model.UpconverterModel.Connect(upconverter);
                }

                using (var awg = new AxieAwg(Model.AxieAwgModel.Address) { TimeoutInMS = 6000 })
                {
                    Model.AxieAwgModel.Connect(awg);
                }

                // Local settings are refreshed only when the combined model reports connected
                // after both attempts.
                if (Model.IsConnected)
                {
                    Model.UpdateLocalSettings();
                }

                // A fast connect is padded by a full 200 ms sleep, not by the remainder. For
                // example, 50 ms of work becomes about 250 ms in total.
                if ((DateTime.Now - start).TotalMilliseconds < 200)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }).ContinueWith((task) =>
            {
                // Runs on the synchronization context captured when DoConnect was called, even if
                // the task threw. It clears IsConnecting before setting Connected.
                this.IsConnecting = false;
                this.Connected = Model.IsConnected;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void CalibrateIQ()
        {
            var app = Model.Ancestor<ApplicationManager>();
            // Does nothing when there is no ApplicationManager ancestor or the application is
            // busy.
            if (app == null || app.IsBusy) { return; }

            var bottomVM = IoC.Get<BottomContentViewModel>();
            // Brings the Log tab forward, if present, before the modal calibration dialog opens.
            var log = bottomVM.Items.FirstOrDefault(x => x.DisplayName == "Log");
            if (log != null)
            {
                bottomVM.ActivateItem(log);
            }

            var windowManager = IoC.Get<IWindowManager>();
            var vm = IoC.Get<IQCalibrationViewModel>();
            vm.UpdateModel(Model.Ancestor<ApplicationBase>() as PATestApplication);
            windowManager.ShowDialog(vm);
        }

        public void DownloadFile()
        {
            if (!this.CheckConnection()) { return; }

            var openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "TXT (*.txt)|*.txt|CSV (*.csv)|*.csv|MAT (*.mat)|*.mat|Big Endian 16 Bits (*.bin)|*.bin|Signal Studio Waveform (*.wfm)|*.wfm";
            if (openFileDialog.ShowDialog() == true)
            {
                WaveformReader reader = null;

                string fileName = string.Empty;
                // With two or more files selected, the first file's name names the instrument
                // file. Only .txt or .csv selections are combined into one reader, built from the
                // comma-joined paths. Other multi-file picks fall through to single-file handling
                // of that first file.
                if (openFileDialog.FileNames.Length >= 2)
                {
                    fileName = openFileDialog.FileNames[0];

                    if (fileName.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQTwoTextFiles(openFileDialog.FileNames.Join(",")), this.Model.SampleClock);
                    }
                }
                else
                {
                    fileName = openFileDialog.FileName;
                }

                // Builds the instrument name, for example "my wave.csv" becomes "my_wave.WFM".
                string instrumentFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName));
                instrumentFileName = instrumentFileName.Replace(' ', '_') + ".WFM";

                // For a single file, the reader is chosen by extension. A .wfm file gets no
                // reader.
                if (reader == null)
                {
                    if (fileName.EndsWith(".mat", System.StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQMatlabFile(fileName, string.Empty), this.Model.SampleClock);
                    }
                    else if (fileName.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQTextFile(fileName), this.Model.SampleClock);
                    }
                    else if (fileName.EndsWith(".bin", System.StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQUserFile(fileName), this.Model.SampleClock);
                    }
                }

                DoDownload(() =>
                {
                    // A .wfm file is sent as it is. Files with an unrecognised extension have no
                    // reader, so nothing is downloaded for them.
                    if (fileName.EndsWith(".wfm", System.StringComparison.OrdinalIgnoreCase))
                    {
                        Model.Download(fileName, instrumentFileName);
                    }
                    else if (reader != null)
                    {
                        // The reader runs inside the progress action, so read errors reach the
                        // progress dialog's exception handler and are logged.
                        var waveform = reader.Go(null).Output;
                        Model.Download(waveform.IQArray(), instrumentFileName);
                    }
                });
            }
        }

        public void DownloadMatlabWaveform()
        {
            if (!this.CheckConnection()) { return; }

            var vm = new VariableBrowserViewModel(MatlabModel);
            // The browser's play button is relabelled for download; only a true dialog result
            // continues.
            vm.PlayText = "Download";

            var result = Loader.ShowDialog(vm);
            if (result != true) { return; }

            DoDownload(() =>
            {
                var iqData = MatlabModel.GetComplexArray(vm.VariableName);

                // A null result or an array shorter than 60 elements is skipped without a message.
                // The variable name becomes the instrument file name.
                if (iqData != null && iqData.Length >= 60)
                {
                    Model.Download(iqData, vm.VariableName);
                }
            });
        }

        /// <summary>
        /// Runs the given action inside a progress dialog that offers no cancel. Any exception goes
        /// to the model's Log as an error instead of propagating.
        /// </summary>
        private void DoDownload(Action action)
        {
            var progressVM = new ProgressViewModel()
            {
                DisplayName = "Download",
                Action = x =>
                {
                    action();
                },
                CancelAction = x => { },
                CancelVisible = false,
                ExceptionAction = (sender, ex) =>
                {
                    Model.Get<Log>().Error(ex);
                }
            };

            progressVM.Do(vw => Loader.ShowDialog(vw));
        }

        public virtual bool CheckConnection()
        {
            // Any sub-model with a blank or whitespace address stops the command with a message
            // box.
            if (Model.SubModels().Any(x => string.IsNullOrWhiteSpace(x.Address)))
            {
                Loader.ShowMessageBox("The instrument address is emtpy.", string.Empty, MessageBoxOptions.Ok, null);
                return false;
            }

            // DoConnect only starts a background task. The 500 ms pause gives it time, and the
            // value returned is whatever Model.IsConnected holds at that moment.
            if (!Model.IsConnected)
            {
                this.DoConnect();

                System.Threading.Thread.Sleep(500);
            }

            return Model.IsConnected;
        }

        public virtual void InteractiveIO()
        {
            // Uses the first sub-model, by position, to get the address for the interactive I/O
            // session.
            var currentModel = Model.SubModels().FirstOrDefault();
            var currentAddress = currentModel.Address;

            Instrument.StartInteractiveIO(currentAddress);
        }

        public virtual void InteractiveIOUpconverter()
        {
            // Uses the second sub-model, by position, the same way.
            var currentModel = Model.SubModels().ElementAtOrDefault(1);
            var currentAddress = currentModel.Address;

            Instrument.StartInteractiveIO(currentAddress);
        }
    }
}
