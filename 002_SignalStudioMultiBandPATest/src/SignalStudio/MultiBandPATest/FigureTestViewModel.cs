/*
 * Exposes the dual-band PA test to the host as a workspace screen found through MEF. It adds Run,
 * Stop, Align and Start MATLAB commands to the shared main menu and toolbars, and marks them
 * active only while this screen is active. Run and Align are Caliburn.Micro coroutines that yield
 * IResult steps. Run first checks and, if needed, starts MATLAB, then shows the log and graph, and
 * finally runs the test application on a background result. While that work runs, Run is hidden
 * and Stop is shown. The menu and toolbar item fields are created once during construction and are
 * then shared by the event handlers and coroutines.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Framework;
using SignalStudio.Framework.MainMenu;
using SignalStudio.Framework.MainMenu.Models;
using SignalStudio.Framework.Results;
using SignalStudio.Framework.ToolBars;
using SignalStudio.Framework.ToolBars.Models;
using SignalStudio.MultiBandPATest.Bottom;
using SignalStudio.MultiBandPATest.Content;
using SignalStudio.MultiBandPATest.Content.Graph;
using SignalStudio.MultiBandPATest.Details;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest
{
  [Export(typeof(IWorkspace))]
  public class MultiBandPATestViewModel : Screen, IWorkspace
  {
    /// <summary>
    /// Holds every menu item this workspace adds, so UpdateMenuAndToolBar can switch them all at
    /// once.
    /// </summary>
    private MenuItem[] menuItems;
    private IMenu mainMenu;
    private StandardToolBarItem[] toolBarItems;
    private IToolBars toolBars;

    /// <summary>
    /// MEF supplies each parameter when it creates the exported workspace.
    /// </summary>
    [ImportingConstructor]
    public MultiBandPATestViewModel(IApplicationProvider provider, MultiBandPATestLocalSettings userSettings,
      MainContentViewModel mainContentViewModel,
      DetailsViewModel detailsViewModel,
      BottomContentViewModel bottomContentViewModel,
      IMenu mainMenu, IToolBars toolBars)
    {
      DisplayName = "Dual-band PA Test";

      MainContentViewModel = mainContentViewModel;
      DetailsViewModel = detailsViewModel;
      BottomContentViewModel = bottomContentViewModel;

      ApplicationManager = provider.ApplicationManager;
      PATestApplication = ApplicationManager.Child<MultiBandPATestApplication>();
      Application = provider.ApplicationManager.Child<MultiBandPATestApplication>();

      // This must come after ApplicationManager and PATestApplication are assigned, because
      // building the menus reads both and subscribes to ApplicationManager events.
      BuildMenuAndToolBar(mainMenu, toolBars);
    }

    private MenuItem playMenuItem;
    private MenuItem stopMenuItem;
    private MenuItem startMatlabMenuItem;
    private MenuItem alignMenuItem;
    private StandardToolBarItem playToolBarItem;
    private StandardToolBarItem stopToolBarItem;
    private StandardToolBarItem measureEvmBarItem;
    private StandardToolBarItem alignToolBarItem;

    public bool IsDefault => true;
    public int Sequence => 10;

    /// <summary>
    /// The workspace is its own content screen.
    /// </summary>
    public IScreen Content => this;
    public ApplicationBase Application { get; private set; }
    public ApplicationManager ApplicationManager { get; private set; }

    public MultiBandPATestApplication PATestApplication { get; private set; }

    public MainContentViewModel MainContentViewModel { get; private set; }
    public DetailsViewModel DetailsViewModel { get; private set; }
    public BottomContentViewModel BottomContentViewModel { get; private set; }

    private void BuildMenuAndToolBar(IMenu mainMenu, IToolBars toolBars)
    {
      this.mainMenu = mainMenu;
      this.toolBars = toolBars;

      playMenuItem = new MenuItem("Run", Run).WithIcon("/Resources/Images/Start16.png");
      stopMenuItem = new MenuItem("Stop").WithSync(Stop).WithIcon("/Resources/Images/CloseTab16.png");
      alignMenuItem = new MenuItem("Align", Align).WithIcon("/Resources/Images/Align16.png");

      // First throws InvalidOperationException if the host menu has no entry named "Control". The
      // same applies to "Tools" below.
      mainMenu.All.First(x => x.Name == "Control").Add(playMenuItem, stopMenuItem, alignMenuItem);

      startMatlabMenuItem = new MenuItem("Start MATLAB").WithSync(StartMatlab);

      mainMenu.All.First(x => x.Name == "Tools").Add(startMatlabMenuItem);

      menuItems = new[] {playMenuItem, stopMenuItem, startMatlabMenuItem, alignMenuItem};

      playToolBarItem = new ToolBarItem("Run", Run).WithIcon("/Resources/Images/Start16.png").WithToolTip("Run the test flow");
      stopToolBarItem = new ToolBarItem("Stop").WithSync(Stop).WithIcon("/Resources/Images/CloseTab16.png").WithToolTip("Stop");
      measureEvmBarItem = new ToolBarItem("Measure EVM", MeasureEVM).WithIcon("/Resources/Images/EVM16.png").WithToolTip("Measure EVM");
      alignToolBarItem = new ToolBarItem("Align", Align).WithIcon("/Resources/Images/Align16.png").WithToolTip("Auto-align ET and RF signals");

      // UpdateMenuAndToolBar toggles every item in this array. Only the three items in the
      // ToolBarModel below are added to the host toolbars.
      toolBarItems = new[]
      {
        playToolBarItem, stopToolBarItem,
        alignToolBarItem,
        measureEvmBarItem
      };

      toolBars.Items.Add(new ToolBarModel {playToolBarItem, stopToolBarItem, alignToolBarItem});

      // Stop stays hidden until a Run or Align background step shows it.
      stopMenuItem.Visible = stopToolBarItem.Visible = false;

      // This runs on every application value change. It turns Run orange while ApplyNeeded is
      // true, and enables Align only when envelope tracking is enabled.
      ApplicationManager.ValueChangedGuiAsync += (sender, e) =>
      {
        playMenuItem.Background = playToolBarItem.Background = PATestApplication.ApplyNeeded ? Brushes.Orange : Brushes.Transparent;

        alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = PATestApplication.EnvelopeTrackingModel.Enabled;
      };

      // Applies the same state once now, so the items are correct before the first change event
      // fires.
      playMenuItem.Background = playToolBarItem.Background = PATestApplication.ApplyNeeded ? Brushes.Orange : Brushes.Transparent;

      alignMenuItem.IsEnabled = alignToolBarItem.IsEnabled = PATestApplication.EnvelopeTrackingModel.Enabled;

      // Items start inactive; OnActivate turns them on.
      UpdateMenuAndToolBar(false);
    }

    protected override void OnActivate()
    {
      base.OnActivate();

      UpdateMenuAndToolBar(true);

      // ConductWith ties each child view model's activation, deactivation and closing to this
      // screen.
      MainContentViewModel.ConductWith(this);
      DetailsViewModel.ConductWith(this);
      BottomContentViewModel.ConductWith(this);
    }

    protected override void OnDeactivate(bool close)
    {
      base.OnDeactivate(close);

      // Leaving the workspace makes its commands inactive, so another workspace can use the shared
      // menus.
      UpdateMenuAndToolBar(false);
    }

    protected override void OnViewAttached(object view, object context)
    {
      base.OnViewAttached(view, context);
    }

    private void UpdateMenuAndToolBar(bool active)
    {
      foreach (var item in menuItems)
        item.IsActive = active;

      foreach (var item in toolBarItems)
        item.IsActive = active;
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Each yielded IResult finishes before the next step runs. A yield break ends the flow without
    /// running the test.
    /// </summary>
    public IEnumerable<IResult> Run()
    {
      var application = PATestApplication;

      // A second Run while any application is busy does nothing.
      if (ApplicationManager.IsBusy)
        yield break;

      // Test MATLAB
      try
      {
        // A trivial MATLAB command tests whether the service still responds. Any failure marks it
        // as not started, so the checks below start it again.
        application.MatlabModel.Service().Invoke("pwd");
      }
      catch
      {
        application.MatlabModel.Service().Started = false;
      }

      if (application.EnvelopeTrackingModel.Enabled)
      {
        // A MATLAB envelope-tracking script is only used when the envelope source is not
        // user-defined. Its settings are checked first, and a non-empty message is logged as an
        // error and aborts the run.
        if (application.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined && application.EnvelopeTrackingModel.ETAlgorithmType == ETAlgorithmType.UserDefinedMatlabScript)
        {
          string warnMsg = application.EnvelopeTrackingModel.DualBandETMathScriptModel.PreCheckMatlabCallingSetting();
          if (!string.IsNullOrEmpty(warnMsg))
          {
            application.Log.Error(new System.InvalidOperationException(warnMsg));
            yield break;
          }
        }

        // MATLAB is needed for a MATLAB envelope file or for the script case above. For example,
        // with EnvelopeFileType Matlab and MATLAB not started, StartMatlab runs before the test.
        if (application.EnvelopeTrackingModel.EnvelopeFileType == EnvelopeFileTypeEnum.Matlab || (application.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined && application.EnvelopeTrackingModel.ETAlgorithmType == ETAlgorithmType.UserDefinedMatlabScript))
        {
          if (!application.MatlabModel.Service().Started)
            yield return new ActionResult(StartMatlab);
        }
      }

      // Any dual-band DPD algorithm other than the built-in one goes through a MATLAB script, so
      // it gets the same check and MATLAB start.
      if (application.DigitalPredistortionModel.Enabled && application.DigitalPredistortionModel.DualbandDpdAlgorithmType != DualbandDpdAlgorithmType.BuiltinJdaAlgorithm)
      {
        application.DigitalPredistortionModel.DualbandDpdMathScriptModel.PreCheckMatlabCallingSetting();
        var warnMsg = application.DigitalPredistortionModel.DualbandDpdMathScriptModel.PreCheckMatlabCallingSetting();
        if (!string.IsNullOrEmpty(warnMsg))
        {
          application.Log.Error(new System.InvalidOperationException(warnMsg));
          yield break;
        }

        if (!application.MatlabModel.Service().Started)
          yield return new ActionResult(StartMatlab);
      }

      yield return new ActionResult(() =>
      {
        // This switches the bottom panel to the Log tab if one exists; otherwise nothing changes.
        var logItem = BottomContentViewModel.Items.FirstOrDefault(x => x.DisplayName == "Log");
        if (logItem != null)
          BottomContentViewModel.ActivateItem(logItem);
      });

      yield return new ActionResult(() =>
      {
        // The view switches to the graph only when a capture address is set, measurement is
        // enabled and both waveform files exist. Indexing 0 and 1 requires at least two waveform
        // models.
        if (!string.IsNullOrEmpty(PATestApplication.CaptureManager.CurrentModel.Address) &&
            PATestApplication.MeasurementModel.Enabled &&
            File.Exists(PATestApplication.WaveformModels[0].FileName) &&
            File.Exists(PATestApplication.WaveformModels[1].FileName))
          MainContentViewModel.NavigateToGraph();
      });

      // The background step swaps Run for Stop before the test runs, so the test can be cancelled
      // while it executes.
      var background = new BackgroundResult(() =>
      {
        playMenuItem.Visible = playToolBarItem.Visible = false;
        stopMenuItem.Visible = stopToolBarItem.Visible = true;

        application.Run();
      });
      // Completed restores Run and hides Stop after the test finishes, and then writes an empty
      // line to the log.
      background.Completed += (sender, e) =>
      {
        playMenuItem.Visible = playToolBarItem.Visible = true;
        stopMenuItem.Visible = stopToolBarItem.Visible = false;

        PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);
      };
      yield return background;
    }


    public void Stop()
    {
      // Stop only raises a flag. The running test ends only when it checks CancellationPending.
      PATestApplication.CancellationPending = true;
    }

    public IEnumerable<IResult> MeasureEVM()
    {
      yield return null;
    }

    public void StartMatlab()
    {
      // The MATLAB start runs inside a progress dialog. Cancel sets the MATLAB model's own
      // cancellation flag, and a failure is logged as a warning instead of being thrown.
      var progress = new ProgressViewModel
      {
        DisplayName = "Start MATLAB",
        Action = x => PATestApplication.MatlabModel.Start(),
        CancelVisible = true,
        CancelAction = x => PATestApplication.MatlabModel.CancellationPending = true,
        ExceptionAction = (x, e) => PATestApplication.Log.Warning("MATLAB cannot be started.")
      };

      // The progress view model is shown as a dialog through Loader.
      progress.Do(vw => Loader.ShowDialog(vw));
    }

    /// <summary>
    /// Follows the same busy guard and background pattern as Run, but calls the application's
    /// alignment instead.
    /// </summary>
    public IEnumerable<IResult> Align()
    {
      var application = PATestApplication;

      if (ApplicationManager.IsBusy)
        yield break;

      var background = new BackgroundResult(() =>
      {
        playMenuItem.Visible = playToolBarItem.Visible = false;
        // Align is disabled while alignment runs so it cannot be started twice. Completed
        // re-enables it.
        alignMenuItem.IsEnabled =
        alignToolBarItem.IsEnabled = false;
        stopMenuItem.Visible = stopToolBarItem.Visible = true;

        PATestApplication.Align();
      });
      background.Completed += (sender, e) =>
      {
        playMenuItem.Visible = playToolBarItem.Visible = true;
        alignMenuItem.IsEnabled =
        alignToolBarItem.IsEnabled = true;
        stopMenuItem.Visible = stopToolBarItem.Visible = false;

        PATestApplication.Log.WriteLine(System.Diagnostics.TraceLevel.Off, string.Empty);
      };
      yield return background;
    }
  }
}
