/*
 * Provides the PA Test workspace, exported through MEF as an IWorkspace, which combines the main
 * content, details and bottom panels into one Caliburn screen. The constructor resolves the PA
 * test application from the application manager. It then builds Control and Tools menu entries and
 * toolbar buttons that call Run, Stop, Align, PAE and MeasureEVM. Most commands are coroutines
 * that check that the manager is not busy, then run the application operation inside a
 * BackgroundResult. They hide Run, show Stop and disable Align while the operation runs, and
 * restore those items in the Completed handler. Activation and deactivation switch every listed
 * item's IsActive flag and set or clear the upper info panel; deactivation also closes the
 * application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using SignalStudio.Framework.Results;
using SignalStudio.Framework.MainMenu.Models;
using SignalStudio.Framework.ToolBars.Models;
using SignalStudio.Controls;
using SignalStudio.Hardware;
using SignalStudio.PATest.Engine;
using SignalStudio.PATest.Models;
using SignalStudio.Framework;
using System.ComponentModel;
using Microsoft.Win32;

namespace SignalStudio.PATest
{
    /// <summary>
    /// Provides a view model for the power amplifier test screen.
    /// </summary>
    [Export(typeof(IWorkspace))]
    public class PATestViewModel : Caliburn.Micro.Screen, IWorkspace
    {
        /// <summary>
        /// Assigned in BuildMenuAndToolBar rather than in the constructor body, together with the
        /// toolbar host.
        /// </summary>
        private Framework.MainMenu.IMenu mainMenu;

        /// <summary>
        /// Host for the toolbar group that BuildMenuAndToolBar adds.
        /// </summary>
        private Framework.ToolBars.IToolBars toolBars;

        /// <summary>
        /// The upper info container.
        /// </summary>
        private Framework.UpperInfo.IUpperInfo upperInfo;

        // Menu items.
        private Framework.MainMenu.Models.MenuItem playMenuItem;
        /// <summary>
        /// Hidden at start and shown only while a run, align or PAE operation is in progress,
        /// always in step with stopToolBarItem.
        /// </summary>
        private Framework.MainMenu.Models.MenuItem stopMenuItem;
        /// <summary>
        /// Enabled state follows EnvelopeTrackingModel.Enabled, and visibility follows
        /// CanSupportAutoAlign; both are mirrored on alignToolBarItem.
        /// </summary>
        private Framework.MainMenu.Models.MenuItem alignMenuItem;
        /// <summary>
        /// Added under the Tools menu; it opens the same MATLAB start dialog that Run may open.
        /// </summary>
        private Framework.MainMenu.Models.MenuItem startMatlabMenuItem;
        /// <summary>
        /// Its handler opens the calibration dialog; it is listed in menuItems, so its IsActive
        /// flag follows the workspace state.
        /// </summary>
        private Framework.MainMenu.Models.MenuItem calibrationMenuitem;

        // ToolBar items.
        private StandardToolBarItem playToolBarItem;
        /// <summary>
        /// Hidden until an operation starts, matching stopMenuItem.
        /// </summary>
        private StandardToolBarItem stopToolBarItem;
        private StandardToolBarItem alignToolBarItem;
        /// <summary>
        /// Hidden while PaeMeasure runs and shown again in the PAE completion handler.
        /// </summary>
        private StandardToolBarItem PAEToolBarItem;
        /// <summary>
        /// Included in toolBarItems, so its IsActive flag follows activation like the other
        /// buttons.
        /// </summary>
        private StandardToolBarItem measureEvmBarItem;

        // MainMenu and ToolBar item arrays
        private Framework.MainMenu.Models.MenuItem[] menuItems;
        /// <summary>
        /// Only the items in this array and in menuItems are switched by UpdateMenuAndToolBar.
        /// </summary>
        private StandardToolBarItem[] toolBarItems;

        /// <summary>
        /// Gets a value indicating whether this workspace is the default one.
        /// </summary>
        public bool IsDefault
        {
            // Always reports true; the value does not depend on any state.
            get { return true; }
        }

        /// <summary>
        /// The sequence of this workspace.
        /// </summary>
        public int Sequence
        {
            // Fixed value reported through IWorkspace; nothing in this class reads it.
            get { return 30; }
        }

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <value>The content.</value>
        public Caliburn.Micro.IScreen Content { get { return this; } }

        /// <summary>
        /// Gets the application.
        /// </summary>
        /// <value>The application.</value>
        public ApplicationBase Application { get; private set; }

        /// <summary>
        /// Gets the application manager.
        /// </summary>
        /// <value>The application manager.</value>
        public ApplicationManager ApplicationManager { get; private set; }

        /// <summary>
        /// Gets the power amplifier test application.
        /// </summary>
        /// <value>The power amplifier test application.</value>
        public Models.PATestApplication PATestApplication { get; private set; }

        /// <summary>
        /// Gets the main content container.
        /// </summary>
        /// <value>The main content view model.</value>
        public Content.MainContentViewModel MainContentViewModel { get; private set; }

        /// <summary>
        /// Gets the details view model.
        /// </summary>
        /// <value>The details view model.</value>
        public Details.DetailsViewModel DetailsViewModel { get; private set; }

        /// <summary>
        /// Gets the bottom content view model.
        /// </summary>
        /// <value>The bottom content view model.</value>
        public Bottom.BottomContentViewModel BottomContentViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PATestViewModel"/> class.
        /// </summary>
        [ImportingConstructor]
        public PATestViewModel(IApplicationProvider appProvider, PATestLocalSettings userSettings, Content.MainContentViewModel mainContentViewModel, Details.DetailsViewModel detailsViewModel, Bottom.BottomContentViewModel bottomContentViewModel, Framework.MainMenu.IMenu mainMenu, Framework.ToolBars.IToolBars toolBars, Framework.UpperInfo.IUpperInfo upperInfo)
        {
            // Caliburn uses DisplayName as the screen's title.
            this.DisplayName = "PA Test";

            // The manager must be set first, because the next line looks up the PA test
            // application through it.
            this.ApplicationManager = appProvider.ApplicationManager;

            // The same object is exposed through both PATestApplication and the base-typed
            // Application property.
            this.PATestApplication = this.ApplicationManager.Child<Models.PATestApplication>();

            this.Application = this.PATestApplication;

            // The panels are stored before the menu is built; the calibration and MATLAB handlers
            // later reach the Log panel through BottomContentViewModel.
            this.MainContentViewModel = mainContentViewModel;
            this.DetailsViewModel = detailsViewModel;
            this.BottomContentViewModel = bottomContentViewModel;

            // Must run after PATestApplication is assigned, because it subscribes to that
            // application's models and reads ApplyNeeded at once.
            BuildMenuAndToolBar(mainMenu, toolBars);

            // Only stored here; OnActivate fills its Item and OnDeactivate clears it.
            this.upperInfo = upperInfo;
        }

        /// <summary>
        /// Builds the menu and tool bar.
        /// </summary>
        private void BuildMenuAndToolBar(Framework.MainMenu.IMenu mainMenu, Framework.ToolBars.IToolBars toolBars)
        {
            this.mainMenu = mainMenu;
            this.toolBars = toolBars;

            // Create menu items
            playMenuItem = new Framework.MainMenu.Models.MenuItem("Run", Run)
                .WithIcon("/Resources/Images/Start16.png");
            // Stop returns void, so it is attached with WithSync, whereas Run and Align yield
            // IResult sequences and go through the constructor.
            stopMenuItem = new Framework.MainMenu.Models.MenuItem("Stop")
                .WithSync(Stop)
                .WithIcon("/Resources/Images/CloseTab16.png");
            alignMenuItem = new Framework.MainMenu.Models.MenuItem("Align", Align)
                .WithIcon("/Resources/Images/Align16.png");

            // First throws InvalidOperationException if the menu has no entry named "Control", so
            // that menu must exist before this workspace is composed.
            mainMenu.All.First(x => x.Name == "Control").Add(playMenuItem, stopMenuItem, alignMenuItem);

            startMatlabMenuItem = new Framework.MainMenu.Models.MenuItem("Start MATLAB")
                .WithSync(StartMatlab);
            // The handler brings the Log panel forward first, then opens a modal calibration
            // dialog built from the playback and capture managers' current models at click time.
            this.calibrationMenuitem = new Framework.MainMenu.Models.MenuItem("Calibration")
                .WithSync(() =>
                {
                    ActivateLogViewModel();
                    // Reads the current models each time the item is clicked, so a change of
                    // instrument after construction is picked up.
                    var vw = new SignalStudio.Hardware.Calibration.CalibrationViewModel(this.PATestApplication.PlaybackManager.CurrentModel, this.PATestApplication.CaptureManager.CurrentModel);
                    SignalStudio.Framework.Results.Loader.ShowDialog(vw);
                });


            // Same precondition as the Control menu: a "Tools" entry must exist or First throws.
            mainMenu.All.First(x=>x.Name=="Tools").Add(startMatlabMenuItem);

            // Lists the items whose IsActive is switched on activation and deactivation.
            this.menuItems = new Framework.MainMenu.Models.MenuItem[]
            {
                playMenuItem,
                stopMenuItem,
                alignMenuItem,
                startMatlabMenuItem,
                calibrationMenuitem,
            };

            // Create toolbar items.
            playToolBarItem = (StandardToolBarItem)new ToolBarItem("Run", Run)
                .WithIcon("/Resources/Images/Start16.png")
                .WithToolTip("Run the test flow");
            // Like stopMenuItem, the void Stop method is attached with WithSync.
            stopToolBarItem = (StandardToolBarItem)new ToolBarItem("Stop")
                .WithSync(Stop)
                .WithIcon("/Resources/Images/CloseTab16.png")
                .WithToolTip("Stop");
            // The tooltip refers to aligning the ET and RF signals, which is done by
            // PATestApplication.Align.
            alignToolBarItem = (StandardToolBarItem)new ToolBarItem("Align", Align)
                .WithIcon("/Resources/Images/Align16.png")
                .WithToolTip("Auto-align ET and RF signals");

            // Built with text and a tooltip but no icon.
            PAEToolBarItem = (StandardToolBarItem)new ToolBarItem("PAE", PAE)
                .WithToolTip("Measure PAE");

            // Runs MeasureEVM, which, unlike the other commands, does not change any button state.
            measureEvmBarItem = (StandardToolBarItem)new ToolBarItem("Measure EVM", MeasureEVM)
                .WithIcon("/Resources/Images/EVM16.png")
                .WithToolTip("Measure EVM");

            // PAEToolBarItem is not in this array, so its IsActive flag is never switched.
            this.toolBarItems = new StandardToolBarItem[]
            {
                playToolBarItem,
                stopToolBarItem,
                alignToolBarItem,
                measureEvmBarItem
            };

            // Only Run, Stop and Align go into the toolbar group shown to the user.
            toolBars.Items.Add(new Framework.ToolBars.Models.ToolBarModel()
            {
                playToolBarItem,
                stopToolBarItem,
                alignToolBarItem
            });

            // Update the playstop button and menu.
            stopMenuItem.Visible = stopToolBarItem.Visible = false;

            // Watch for changes in the model.
            this.ApplicationManager.ValueChangedGuiAsync += (sender, e) =>
            {
                // Recomputed on every value change: Run turns orange while ApplyNeeded is true, so
                // the user sees that settings are pending, and transparent otherwise.
                playMenuItem.Background = playToolBarItem.Background = PATestApplication.ApplyNeeded ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.Transparent;
                // Align is only usable while envelope tracking is enabled; this overwrites any
                // disabled state set during a run if a value changes mid-operation.
                alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = PATestApplication.EnvelopeTrackingModel.Enabled;
            };


            // ET can be done
            PATestApplication.EnvelopeTrackingModel.CanSupportAutoAlignSetting.PropertyChanged += (sender, e) =>
            {
                // Visibility is set only when the setting raises PropertyChanged, not at
                // construction, so it keeps the item's default until the first change.
                alignMenuItem.Visibility = PATestApplication.EnvelopeTrackingModel.CanSupportAutoAlign ? Visibility.Visible : Visibility.Collapsed;
                // Uses the same CanSupportAutoAlign test as the menu item, so both stay in step.
                alignToolBarItem.Visibility = PATestApplication.EnvelopeTrackingModel.CanSupportAutoAlign ? Visibility.Visible : Visibility.Collapsed;
            };

            // Update controls based on playing status.
            PATestApplication.PAEAnalyzerManager.CurrentModel.RuningStatusChanged += (sender, e) =>
            {
                // Matches on the lowercase property name: a name such as "IsRuning" becomes
                // "isruning", contains "runing" and selects the running layout; any other name,
                // such as "Status", restores the idle layout.
                if (e.PropertyName.ToLower().Contains("runing"))
                {
                    // Running layout: Run hidden, Stop shown, Align disabled, matching what the
                    // coroutines set themselves.
                    playMenuItem.Visible = playToolBarItem.Visible = false;
                    stopMenuItem.Visible = stopToolBarItem.Visible = true;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = false;
                }
                else
                {
                    // Idle layout re-enables Align without checking EnvelopeTrackingModel.Enabled.
                    playMenuItem.Visible = playToolBarItem.Visible = true;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = true;
                    stopMenuItem.Visible = stopToolBarItem.Visible = false;
                }
            };

            // Update the playstop button and menu.
            playMenuItem.Background = playToolBarItem.Background = PATestApplication.ApplyNeeded ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.Transparent;
            // Applies the same state as the ValueChangedGuiAsync handler once, so the items are
            // correct before any change event arrives.
            alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = PATestApplication.EnvelopeTrackingModel.Enabled;

            // Default to inactive.
            UpdateMenuAndToolBar(false);
        }

        /// <summary>
        /// Called when the view is activated.
        /// </summary>
        protected override void OnActivate()
        {
            // ConductWith ties each child screen's activation and deactivation to this screen; it
            // is called before base.OnActivate so the children activate together with it.
            this.MainContentViewModel.ConductWith(this);
            this.DetailsViewModel.ConductWith(this);
            this.BottomContentViewModel.ConductWith(this);

            base.OnActivate();

            // Marks the menu and toolbar items active once the screen itself is active.
            UpdateMenuAndToolBar(true);

            // A new upper info view model is created on every activation from the current
            // configuration model.
            this.upperInfo.Item = new UpperInfoContent.UpperInfoContentViewModel(this.PATestApplication.ConfigurationModel);
        }

        /// <summary>
        /// Called when the view is deactivated
        /// </summary>
        /// <param name="close">True to close the view.</param>
        protected override void OnDeactivate(bool close)
        {
            // Closes the application on every deactivation, not only when close is true, and
            // before the base class deactivates the children.
            this.PATestApplication.Close();
            base.OnDeactivate(close);
            // Runs after the base deactivation, mirroring the order in OnActivate.
            UpdateMenuAndToolBar(false);

            // Clears the upper panel so it no longer shows this workspace's configuration.
            this.upperInfo.Item = null;
        }

        /// <summary>
        /// Updates the menu and tool bar to reflect the view's active state
        /// </summary>
        /// <param name="active">True if the view is active.</param>
        private void UpdateMenuAndToolBar(bool active)
        {
            foreach (var menuItem in this.menuItems)
            {
                // Every menu item in the array gets the same flag.
                menuItem.IsActive = active;
            }
            foreach (var toolBarItem in this.toolBarItems)
            {
                // Every toolbar item in the array gets the same flag.
                toolBarItem.IsActive = active;
            }
        }

        #region Reset

        /// <summary>
        /// Resets the test.
        /// </summary>
        public void Reset()
        {
            // Resolved from the Caliburn IoC container at call time rather than injected.
            var shapingGeneration = IoC.Get<Details.EnvelopeTracking.ShapingGenerationViewModel>();
            shapingGeneration.Reset();

            // Reset all PAE traces.
            var traces = IoC.GetAll<Content.Graph.Traces.PAETraceViewModel>();
            // ToArray takes a snapshot of the resolved traces before each one is reset.
            foreach (var trace in traces.ToArray())
            {
                // Each trace clears its own data; the order does not matter.
                trace.Reset();
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// Activates the log view.
        /// </summary>
        public void ActivateLogViewModel()
        {
            // Find the log item.
            var log = this.BottomContentViewModel.Items.FirstOrDefault(x => x.DisplayName == "Log");
            // If no bottom item is named "Log", the call does nothing and no error is raised.
            if (log != null)
            {
                this.BottomContentViewModel.ActivateItem(log);
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Only raises the cancellation flag and returns at once; the running operation is not
            // awaited here.
            this.PATestApplication.CancellationPending = true;
        }

        /// <summary>
        /// Called when the PAE button is pressed.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IResult> PAE()
        {
            // Check to see if the engine is busy.
            if (!this.ApplicationManager.IsBusy && this.PATestApplication.EnvelopeTrackingModel.Enabled)
            {
                // Reached only when the manager is idle and envelope tracking is enabled;
                // otherwise the coroutine yields nothing and ends immediately.
                var task = new BackgroundResult(() =>
                {
                    // Switches to the running layout and also hides the PAE button so a second
                    // measurement cannot start.
                    playMenuItem.Visible = playToolBarItem.Visible = false;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = false;
                    stopMenuItem.Visible = stopToolBarItem.Visible = true;
                    PAEToolBarItem.Visible = false;

                    // Blocks this background task until the PAE measurement finishes or is
                    // cancelled through Stop.
                    this.PATestApplication.PaeMeasure();
                });

                task.Completed += (sender, e) =>
                {
                    // Restores the idle layout, including the PAE button.
                    playMenuItem.Visible = playToolBarItem.Visible = true;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = true;
                    stopMenuItem.Visible = stopToolBarItem.Visible = false;
                    PAEToolBarItem.Visible = true;

                    // Writes an empty line at TraceLevel.Off after the run.
                    this.PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);
                };

                yield return task;
            }
        }

        /// <summary>
        /// Called when the play button is pressed.
        /// </summary>
        public IEnumerable<IResult> Run()
        {
            // A busy manager ends the coroutine at once, before any step below runs.
            if (this.ApplicationManager.IsBusy)
            {
                // Nothing is shown or logged when the request is ignored.
                yield break;
            }

            // The Log panel comes forward first so that MATLAB and run messages are visible.
            yield return new Framework.Results.ActionResult(ActivateLogViewModel);

            // MATLAB is needed for a user waveform or for the MATLAB PA model; for example, a user
            // waveform with a non-MATLAB model still needs it.
            if (this.PATestApplication.WaveformModel.WaveformType == WaveformType.User
                || this.PATestApplication.DigitalPredistortionModel.PAModelType == Models.DpdPAModelEnum.Matlab)
            {
                // Check if MATLAB is started.
                if (!this.PATestApplication.MatlabModel.Service().Started)
                {
                    // Opens the modal MATLAB start dialog; the coroutine continues after it
                    // closes, whether or not MATLAB started.
                    yield return new Framework.Results.ActionResult(StartMatlab);
                }
            }

            // Only the MATLAB PA model needs the calling settings checked.
            if (this.PATestApplication.DigitalPredistortionModel.PAModelType == Models.DpdPAModelEnum.Matlab)
            {
                // An empty or null string means the check passed; any text is treated as an error
                // message.
                string errMsg = this.PATestApplication.DigitalPredistortionModel.MathScriptModel.PreCheckMatlabCallingSetting();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    // Logs the message as an InvalidOperationException and ends the coroutine
                    // before the run starts.
                    this.PATestApplication.Log.Error(new InvalidOperationException(errMsg));
                    yield break;
                }
            }

            // Switches to the graph only when measurement is enabled and the capture model has an
            // address or a name starting with "89600" (ordinal compare); an empty address with any
            // other name leaves the view as it is.
            yield return new Framework.Results.ActionResult(() =>
            {
                if (this.PATestApplication.MeasurementModel.Enabled)
                {
                    if (!string.IsNullOrEmpty(this.PATestApplication.CaptureManager.CurrentModel.Address) || this.PATestApplication.CaptureManager.CurrentModel.Name.StartsWith("89600", StringComparison.Ordinal))
                    {
                        MainContentViewModel.NavigateToGraph();
                    }
                }
            });

            // The run executes as a BackgroundResult, so the coroutine waits for it before
            // finishing.
            var task = new BackgroundResult(() =>
            {
                playMenuItem.Visible = playToolBarItem.Visible = false;
                stopMenuItem.Visible = stopToolBarItem.Visible = true;
                alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = false;

                // Blocks until the test flow ends; Stop can request cancellation through
                // CancellationPending.
                this.PATestApplication.Run();
            });
            task.Completed += (sender, e) =>
            {
                // Restores the idle layout whether or not the run failed.
                playMenuItem.Visible = playToolBarItem.Visible = true;
                stopMenuItem.Visible = stopToolBarItem.Visible = false;
                alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = true;

                this.PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);

                // Auto-update deployment if necessary.
                if (e.Error != null)
                {
                    // Only an InvalidVersionException leads to the deployment prompt; any other
                    // error gets no further handling here.
                    var invalsVersionEx = e.Error as InvalidVersionException;
                    if (invalsVersionEx != null)
                    {
                        string message = e.Error.Message;
                        message  = "The instrument files need update to be compatible with current software. Click Yes to deploy. The instrument will reboot after deployment.";
                        
                        // Yes/No prompt; the deployment runs only when Yes is selected.
                        var messageBox = SignalStudio.Framework.Results.Loader.ShowMessageBox(message, string.Empty, Framework.MessageBoxOptions.YesNo, null);
                        if (messageBox.WasSelected(Framework.MessageBoxOptions.Yes))
                        {
                            // The progress dialog runs the deployment and passes a callback that
                            // reads x.CancelPending, so Deploy can poll for cancellation.
                            var vm = new SignalStudio.Controls.ProgressViewModel()
                            {
                                DisplayName = "Update real-time application",
                                Action = (x) =>
                                {
                                    var rtEngine = new RealtimeEngine(PATestApplication);
                                    rtEngine.Deploy( () => x.CancelPending );
                                },
                            };

                            // Shown as a modal dialog through the framework loader.
                            vm.Do(vw => SignalStudio.Framework.Results.Loader.ShowDialog(vw));
                        }
                    }
                }

            };

            // Yielding the task makes the coroutine wait for the background run and its Completed
            // handler.
            yield return task;

        }

        /// <summary>
        /// Called when the auto-align button is pressed.
        /// </summary>
        public IEnumerable<IResult> Align()
        {
            // Check to see if the engine is busy.
            if (!this.ApplicationManager.IsBusy)
            {
                // Same pattern as Run and PAE: switch to the running layout, run in the
                // background, restore on completion.
                var task = new BackgroundResult(() =>
                {
                    playMenuItem.Visible = playToolBarItem.Visible = false;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = false;
                    stopMenuItem.Visible = stopToolBarItem.Visible = true;

                    // Blocks this task until alignment finishes or is cancelled.
                    this.PATestApplication.Align();
                });

                task.Completed += (sender, e) =>
                {
                    // Re-enables Align without checking EnvelopeTrackingModel.Enabled; the next
                    // value change resets it.
                    playMenuItem.Visible = playToolBarItem.Visible = true;
                    alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = true;
                    stopMenuItem.Visible = stopToolBarItem.Visible = false;

                    this.PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);
                };

                yield return task;
            }
        }

        /// <summary>
        /// Runs the EVM measurement in the background when the manager is idle; no menu or toolbar
        /// state changes, so Stop is not shown.
        /// </summary>
        public IEnumerable<IResult> MeasureEVM()
        {
            // Check to see if the engine is busy.
            if (!this.ApplicationManager.IsBusy)
            {
                var task = new BackgroundResult(() =>
                {
                    // Blocks this task until the EVM measurement returns.
                    this.PATestApplication.MeasureEVM();
                });

                task.Completed += (sender, e) =>
                {
                    // Writes the same empty Off-level line as the other commands.
                    this.PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);
                };

                yield return task;
            }
        }

        #endregion

        /// <summary>
        /// Starts the matlab.
        /// </summary>
        public void StartMatlab()
        {
            // Brings the Log panel forward so that the MATLAB startup warning is visible.
            this.ActivateLogViewModel();

            var vm = new SignalStudio.Controls.ProgressViewModel()
            {
                DisplayName = "Start MATLAB",
                Action = (x) =>
                {
                    // Runs inside the progress dialog's action and blocks there until MATLAB has
                    // started or gives up.
                    this.PATestApplication.MatlabModel.Start();
                },
                CancelVisible = true,
                CancelAction = (x) =>
                {
                    // Cancel only sets the MATLAB model's flag; Start must notice it to stop.
                    this.PATestApplication.MatlabModel.CancellationPending = true;
                },
                ExceptionAction = (x, e) =>
                {
                    // A failed start is logged as a warning instead of being thrown, so a calling
                    // Run coroutine continues.
                    this.PATestApplication.Log.Warning("MATLAB cannot be started.");
                },
            };

            // Shown as a modal dialog, so StartMatlab returns only after the dialog closes.
            vm.Do(vw => SignalStudio.Framework.Results.Loader.ShowDialog(vw));
        }
    }
}
