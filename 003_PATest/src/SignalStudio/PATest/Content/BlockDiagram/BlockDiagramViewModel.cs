/*
 * Runs the block diagram screen. Picking a block by name fills the details pane with a new editor
 * for that block and the hints pane with that block's RTF hint. It also draws a highlight adorner
 * over the block's element in the view. Dropping files on a block loads them into the matching
 * model and then navigates to that block. BlockDragEnter decides beforehand whether a drop is
 * allowed. Change events from three sources go to one handler, which refreshes the busy, DPD and
 * PAE bindings. Navigate and HighlightBlock share the cached view and the adorner dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using SignalStudio.PATest.Models;
using SignalStudio.PATest.Bottom;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Details.Waveform;
using SignalStudio.PATest.Details.CrestFactorReduction;
using SignalStudio.PATest.Details.DigitalPredistortion;
using SignalStudio.PATest.Details.EnvelopeTracking;
using SignalStudio.PATest.Details.Etps;
using SignalStudio.PATest.Details.PA;
using SignalStudio.PATest.Details.Home;
using SignalStudio.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using SignalStudio.Hardware;
using SignalStudio.Hardware.MultiChannelAnalyzer;

namespace SignalStudio.PATest.Content.BlockDiagram
{
    /// <summary>
    /// MEF exports this screen, and its constructor receives the shared application objects and the
    /// three panes it drives.
    /// </summary>
    [Export]
    public class BlockDiagramViewModel : Screen
    {
        /// <summary>
        /// The constructor sets these once. Navigate pushes view models into DetailsViewModel and
        /// HintsViewModel, and WaveformViewModel also gets BottomContentViewModel.
        /// </summary>
        public ApplicationManager ApplicationManager { get; private set; }
        public PATestApplication PATestApplication { get; private set; }
        public DetailsViewModel DetailsViewModel { get; private set; }
        public HintsViewModel HintsViewModel { get; private set; }
        public BottomContentViewModel BottomContentViewModel { get; private set; }

        /// <summary>
        /// One handler is subscribed to three sources: the application manager, the envelope
        /// tracking enable setting and the first sub-model of the current PAE analyzer model. The
        /// code assumes CurrentModel has at least one sub-model, because [0] is indexed directly.
        /// </summary>
        [ImportingConstructor]
        public BlockDiagramViewModel(IApplicationProvider provider, PATestApplication paTestApp, DetailsViewModel detailsViewModel, BottomContentViewModel bottomContentViewModel, HintsViewModel hintsViewModel)
        {
            this.ApplicationManager = provider.ApplicationManager;
            this.PATestApplication = paTestApp;
            this.DetailsViewModel = detailsViewModel;
            this.HintsViewModel = hintsViewModel;
            this.BottomContentViewModel = bottomContentViewModel;
            this.ApplicationManager.PropertyChanged += ApplicationManager_PropertyChanged;
            this.PATestApplication.EnvelopeTrackingModel.EnabledSetting.PropertyChanged += ApplicationManager_PropertyChanged;
            this.PATestApplication.PAEAnalyzerManager.CurrentModel.SubModels().ToArray()[0].IsEnabledSetting.PropertyChanged += ApplicationManager_PropertyChanged;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
        }

        /// <summary>
        /// The handler ignores the sender and the event details. Any of the three sources re-raises
        /// every derived property, because each property reads more than one source.
        /// </summary>
        void ApplicationManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => DpdRuning);
            NotifyOfPropertyChange(() => IsBusy);
            NotifyOfPropertyChange(() => PAEVisible);
            // PAE analysis only counts while envelope tracking is on, so turning envelope tracking
            // off also switches the analyzer model off. PAEEnabled is raised after that write so
            // bindings read the forced value.
            if (!PATestApplication.EnvelopeTrackingModel.Enabled)
                PATestApplication.PAEAnalyzerManager.CurrentModel.Enabled = false;
            NotifyOfPropertyChange(() => PAEEnabled);
        }

        /// <summary>
        /// Navigate stores the last text it handled here, even null or a name that matches no
        /// block. NavigateToPreviousBlock replays it.
        /// </summary>
        public string PreviousBlockText { get; set; }

        /// <summary>
        /// The view is cached so GetView hands back the same instance and HighlightBlock can reach
        /// the named block elements. If the view is not a BlockDiagramView, m_view stays null and
        /// highlighting is skipped.
        /// </summary>
        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            this.m_view = view as BlockDiagramView;
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
        }

        /// <summary>
        /// All three conditions must hold. For example, when the application is busy and DPD is
        /// enabled but the mode is Simulate, this is false.
        /// </summary>
        public bool DpdRuning
        {
            get { return ApplicationManager.IsBusy && PATestApplication.DigitalPredistortionModel.Enabled && PATestApplication.DigitalPredistortionModel.DpdMode == DpdModeEnum.Run; }
        }

        public bool IsBusy
        {
            get { return ApplicationManager.IsBusy; }
        }

        /// <summary>
        /// The getter also requires envelope tracking to be enabled, so it reads false while
        /// envelope tracking is off, even right after the setter stores true. The setter writes
        /// only the analyzer model.
        /// </summary>
        public bool PAEEnabled
        {
            get { return PATestApplication.PAEAnalyzerManager.CurrentModel.Enabled && PATestApplication.EnvelopeTrackingModel.Enabled; }
            set 
            { 
                PATestApplication.PAEAnalyzerManager.CurrentModel.Enabled = value;
                NotifyOfPropertyChange(() => PAEEnabled); 
            }
        }

        /// <summary>
        /// This follows only the envelope tracking flag, so the PAE control can be shown while
        /// PAEEnabled is false.
        /// </summary>
        public bool PAEVisible
        {
            get { return PATestApplication.EnvelopeTrackingModel.Enabled; }
        }

        /// <summary>
        /// The view attached earlier is returned in place of letting the base class produce one.
        /// </summary>
        public override object GetView(object context = null)
        {
            if (this.m_view != null)
                return this.m_view;
            else
                return base.GetView(context);
        }

        /// <summary>
        /// This replays the stored text through Navigate, which builds new view models and does not
        /// restore the earlier instances.
        /// </summary>
        public void NavigateToPreviousBlock()
        {
            Navigate(PreviousBlockText);
        }

        private BlockDiagramView m_view;
        /// <summary>
        /// Navigate does nothing, not even updating PreviousBlockText, when no ancestor
        /// ApplicationManager exists or the GUI is busy. Otherwise it highlights first, then
        /// activates a new details view model and a hints view model for the matching block. A text
        /// that matches no branch hides every highlight and still gets recorded. A passed mouse
        /// event is marked handled so it stops there.
        /// </summary>
        public void Navigate(string text, MouseButtonEventArgs e = null)
        {
            var applicationManager = PATestApplication.Ancestor<ApplicationManager>();
            if (applicationManager == null || applicationManager.IsGuiBusy)
                return;

            HighlightBlock(text);

            // Both an empty or null text and the Configuration name lead to the home page, so a
            // null PreviousBlockText also navigates home.
            if (string.IsNullOrEmpty(text) || text == BlockNames.Configuration)
            {
                var home = new HomeViewModel(PATestApplication);
                home.DisplayName = BlockNames.Configuration;
                DetailsViewModel.ActivateItem(home);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/Blank.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.Waveform)
            {
                var waveformViewModel = new WaveformViewModel(PATestApplication, BottomContentViewModel);
                waveformViewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(waveformViewModel);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/Waveform.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.CrestFactorReduction)
            {
                var cfrViewModel = new CrestFactorReductionViewModel(PATestApplication.CrestFactorReductionModel);
                cfrViewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(cfrViewModel);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/CrestFactorReduction.rtf",
                };
                HintsViewModel.ActivateItem(hints);                
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
                var dpdViewModel = new DpdViewModel(PATestApplication);
                dpdViewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(dpdViewModel);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/DigitalPredistortion.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.EnvelopeTracking)
            {
                var view = new EnvelopeTrackingViewModel(PATestApplication);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);
                
                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/EnvelopeTracking.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.EnvelopeSignalGenerator)
            {
                // The envelope generator, RF generator and signal analyzer blocks share
                // HardwareManagerViewModel, each wrapping its own hardware manager.
                var view = new HardwareManagerViewModel(PATestApplication.EnvelopePlaybackManager);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);
                 
                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/EnvelopeSignalGenerator.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.RFSignalGenerator)
            {
                var view = new HardwareManagerViewModel(PATestApplication.PlaybackManager);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/RFSignalGenerator.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.SignalAnalyzer)
            {
                var view = new HardwareManagerViewModel(PATestApplication.CaptureManager);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);
                
                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/SignalAnalyzer.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.ETPS)
            {
                var view = new EtpsViewModel(PATestApplication.EtpsModel);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/ETPS.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.PA)
            {
                var view = new PAViewModel(PATestApplication.PAModel);
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/PA.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }
            else if (text == BlockNames.PAEAnalyzer)
            {
                var view = new HardwareManagerViewModel(PATestApplication.PAEAnalyzerManager);
                // Only the PAE analyzer page sets AlwaysShowConfiguration on its hardware manager
                // view.
                view.AlwaysShowConfiguration = true;
                view.DisplayName = text;
                DetailsViewModel.ActivateItem(view);

                var hints = new HintsContentViewModel()
                {
                    ResourceUri = "SignalStudio.PATest;component/Resources/Hints/PAEAnalyzer.rtf",
                };
                HintsViewModel.ActivateItem(hints);
            }

            PreviousBlockText = text;

            if (e != null)
                e.Handled = true;
        }

        /// <summary>
        /// HighlightBlock hides every cached adorner whose key differs from text, then shows or
        /// creates the one for text. A text with no matching element, such as Configuration, leaves
        /// every highlight hidden.
        /// </summary>
        private void HighlightBlock(string text)
        {
            if (m_view == null)
                return;

            // For example, moving from PA to Waveform hides PA's adorner, while Waveform's
            // adorner, if one exists, is made visible further down.
            dict.Where(kvp => kvp.Key != text).ToList().ForEach(x => x.Value.Visibility = Visibility.Hidden);

            UIElement block = null;
            if (text == BlockNames.Waveform)
                block = m_view.WaveformBlock;
            else if (text == BlockNames.CrestFactorReduction)
                block = m_view.CfrBlock;
            else if (text == BlockNames.DigitalPredistortion)
                block = m_view.DpdBlock;
            else if (text == BlockNames.EnvelopeTracking)
                block = m_view.ETBlock;
            else if (text == BlockNames.EnvelopeSignalGenerator)
                block = m_view.AwgBlock;
            else if (text == BlockNames.RFSignalGenerator)
                block = m_view.SGBlock;
            else if (text == BlockNames.ETPS)
                block = m_view.EtpsBlock;
            else if (text == BlockNames.PA)
                block = m_view.PABlock;
            else if (text == BlockNames.SignalAnalyzer)
                block = m_view.SABlock;
            else if (text == BlockNames.PAEAnalyzer)
                block = m_view.PAEAnalyzerBlock;

            if (block != null)
            {
                // With no adorner layer above the element, the method returns before creating an
                // adorner, so the block stays unhighlighted.
                var layer = AdornerLayer.GetAdornerLayer(block);
                if (layer == null)
                    return;

                BlockAdorner blockAdorner;
                // Each block name gets one adorner, created on first use and kept for later
                // visits.
                if (!dict.TryGetValue(text, out blockAdorner))
                {
                    blockAdorner = new BlockAdorner(block);
                    dict.Add(text, blockAdorner);
                }

                var adorners = layer.GetAdorners(block);
                // The adorner is added only if the element carries no BlockAdorner yet, so
                // repeated visits do not stack highlights.
                if (adorners == null || !adorners.Any(x => x is BlockAdorner))
                    layer.Add(blockAdorner);

                blockAdorner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// This maps a block name to its highlight adorner and lives as long as the view model.
        /// </summary>
        Dictionary<string, BlockAdorner> dict = new Dictionary<string, BlockAdorner>();

        /// <summary>
        /// BlockDrop applies the dropped files to the model behind the target block, then navigates
        /// there. It refuses while the application is busy as well as while the GUI is busy, which
        /// is stricter than Navigate alone. Blocks with an empty branch still get the navigation.
        /// </summary>
        public void BlockDrop(string text, DragEventArgs e)
        {
            var applicationManager = PATestApplication.Ancestor<ApplicationManager>();
            if (applicationManager == null || applicationManager.IsGuiBusy || applicationManager.IsBusy)
                return;

            // GetData returns null when the dropped data holds no file list. Each branch handles
            // null before using the array.
            var array = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (string.IsNullOrEmpty(text) || text == BlockNames.MostCommonlyUsedSettings)
            {
                // do nothing
            }
            else if (text == BlockNames.Waveform)
            {
                // The waveform block takes exactly one file; any other count is ignored, and the
                // method returns before navigating.
                if (array == null || array.Length == 0 || array.Length > 1)
                    return;

                // A .wfm file selects the File waveform type. Every other extension selects
                // Generic, with the file type derived from the extension.
                if (array[0].EndsWith(".wfm", StringComparison.OrdinalIgnoreCase))
                {
                    PATestApplication.WaveformModel.WaveformType = WaveformType.File;
                    PATestApplication.WaveformModel.FileName = array[0];
                }
                else
                {
                    PATestApplication.WaveformModel.WaveformType = WaveformType.Generic;
                    if (array[0].EndsWith(".mat", StringComparison.OrdinalIgnoreCase)) // matlab
                    {
                        PATestApplication.WaveformModel.FileType = FileTypeEnum.Matlab;
                    }
                    else if (array[0].EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || array[0].EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) // csv
                    {
                        PATestApplication.WaveformModel.FileType = FileTypeEnum.CsvOrText;
                    }
                    else // bin
                    {
                        // Any extension other than .mat, .csv or .txt falls here. For example,
                        // data.bin and data.iq are both read as BigEndian16bit.
                        PATestApplication.WaveformModel.FileType = FileTypeEnum.BigEndian16bit;
                    }
                    PATestApplication.WaveformModel.FileName = array[0];
                }
            }
            else if (text == BlockNames.CrestFactorReduction)
            {
                // do nothing
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
                // Several files are processed one after another. A null drop yields an empty loop,
                // so nothing changes.
                foreach(var fileName in array ?? new string[0])
                {
                    if (fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // A CSV table switches DPD to Simulate with a LUT PA model before the
                        // table is added.
                        PATestApplication.DigitalPredistortionModel.DpdMode = DpdModeEnum.Simulate;
                        PATestApplication.DigitalPredistortionModel.PAModelType = DpdPAModelEnum.Lut;

                        var pos = PATestApplication.DigitalPredistortionModel.AddLut();
                        var text2 = Tools.ReadAllText(fileName);
                        // The entry just created is taken to be the last one in
                        // IQLookUpTableModels. It receives the file text and the file name without
                        // its extension.
                        var model = PATestApplication.DigitalPredistortionModel.IQLookUpTableModels.LastOrDefault();
                        if (model != null)
                        {
                            model.Text = text2;
                            model.Name = System.IO.Path.GetFileNameWithoutExtension(fileName);
                        }
                        // A negative position leaves the current selection unchanged.
                        if (pos >= 0)
                            PATestApplication.DigitalPredistortionModel.SelectedLutIndex = pos;
                    }
                    else
                    {
                        var fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
                        PATestApplication.Log.WriteLine( TraceLevel.Warning ,string.Format("{0} cannot iimport to Digital Predistortion Module.", fileNameNoExt));
                    }
                }
            }
            else if (text == BlockNames.EnvelopeTracking)
            {
                // Files are applied in order, so a later .env file sets the source back to
                // UserDefined after a .csv file changed it.
                foreach (var fileName in array ?? new string[0])
                {
                    if (fileName.EndsWith(".env", StringComparison.OrdinalIgnoreCase))
                    {
                        PATestApplication.EnvelopeTrackingModel.EnvelopeSource = SignalStudio.PATest.Models.EnvelopeSource.UserDefined;
                        PATestApplication.EnvelopeTrackingModel.FileName = fileName;
                    }
                    else if (fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // A CSV drop changes a UserDefined source to Predistorted; any other
                        // source is kept.
                        if (PATestApplication.EnvelopeTrackingModel.EnvelopeSource == SignalStudio.PATest.Models.EnvelopeSource.UserDefined)
                            PATestApplication.EnvelopeTrackingModel.EnvelopeSource = EnvelopeSource.Predistorted;

                        var pos = PATestApplication.EnvelopeTrackingModel.AddShaping(ShapingType.Table);
                        var text2 = Tools.ReadAllText(fileName);
                        var model = PATestApplication.EnvelopeTrackingModel.Shapings.LastOrDefault();
                        if (model != null)
                        {
                            model.Text = text2;
                            model.Name = System.IO.Path.GetFileNameWithoutExtension(fileName);
                        }
                        if (pos >= 0)
                            PATestApplication.EnvelopeTrackingModel.SelectedShapingIndex = pos;
                    }
                    else
                    {
                        var fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
                        PATestApplication.Log.WriteLine(TraceLevel.Warning, string.Format("{0} cannot import to Envelope Tracking Module.", fileNameNoExt));
                    }
                }
            }
            else if (text == BlockNames.EnvelopeSignalGenerator)
            {
                // do nothing
            }
            else if (text == BlockNames.RFSignalGenerator)
            {
                // do nothing
            }
            else if (text == BlockNames.SignalAnalyzer)
            {
                // do nothing
            }
            else if (text == BlockNames.ETPS)
            {
                // do nothing
            }
            else if (text == BlockNames.PA)
            {
                // do nothing
            }

            Navigate(text);
        }

        /// <summary>
        /// BlockDragEnter refuses a drag by setting Effects to None and otherwise leaves the
        /// effects as they arrived. It requires exactly one file, whatever the block. For example,
        /// a.csv is allowed on Waveform, DigitalPredistortion and EnvelopeTracking and refused on
        /// PA.
        /// </summary>
        public void BlockDragEnter(string text, DragEventArgs e)
        {
            var applicationManager = PATestApplication.Ancestor<ApplicationManager>();
            if (applicationManager == null || applicationManager.IsGuiBusy || applicationManager.IsBusy)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var array = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (array == null || array.Length == 0 || array.Length > 1)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (text == BlockNames.Waveform)
            {
                // The waveform block refuses only .scp files, so extensions BlockDrop reads as
                // BigEndian16bit are allowed through.
                if (array[0].EndsWith(".scp", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
                if (!array[0].EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            else if (text == BlockNames.EnvelopeTracking)
            {
                if (!array[0].EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && 
                    !array[0].EndsWith(".env", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            else
            {
                // Every other block refuses, including Configuration and CrestFactorReduction,
                // even though BlockDrop would navigate to them.
                e.Effects = DragDropEffects.None;
            }
        }
    }
}
