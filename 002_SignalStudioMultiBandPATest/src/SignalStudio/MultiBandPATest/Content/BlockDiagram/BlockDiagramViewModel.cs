/*
 * Drives a block diagram screen for a multi-band PA test. Clicking a block name shows the matching
 * details and hint panes. Dropping a file on a waveform block loads that file into the waveform
 * model for that band. Navigate is the hub: NavigateToPreviousBlock and BlockDrop both end in it,
 * and it calls HighlightBlock to move a visible adorner onto the chosen block. The attached view
 * is kept in m_view and reused by GetView, and HighlightBlock reads the view's named block
 * elements through it, so highlighting does nothing until a view is attached. BlockDragEnter
 * decides, per block, whether a single dragged file is allowed, and both drag handlers stop while
 * the application manager is busy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Hardware;
using SignalStudio.MultiBandPATest.Bottom;
using HintsContentViewModel = SignalStudio.PATest.Bottom.HintsContentViewModel;
using SignalStudio.MultiBandPATest.Details;
using SignalStudio.MultiBandPATest.Details.CrestFactorReduction;
using SignalStudio.MultiBandPATest.Details.EnvelopeTracking;
using SignalStudio.MultiBandPATest.Details.PA;
using SignalStudio.MultiBandPATest.Details.Waveform;
using SignalStudio.MultiBandPATest.Details.Etps;
using EtpsViewModel = SignalStudio.PATest.Details.Etps.EtpsViewModel;
using SignalStudio.MultiBandPATest.Models;
using CrestFactorReductionModel = SignalStudio.CrestFactorReductionModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using WaveformModel = SignalStudio.MultiBandPATest.Models.WaveformModel;
using System.Windows.Controls;

namespace SignalStudio.MultiBandPATest.Content.BlockDiagram
{
    /// <summary>
    /// Exported for MEF composition; the importing constructor receives the shared application and
    /// the details, bottom and hints pane view models.
    /// </summary>
    [Export]
    public class BlockDiagramViewModel : Screen
    {
        public ApplicationManager ApplicationManager { get; private set; }

        public MultiBandPATestApplication PATestApplication { get; private set; }

        public DetailsViewModel DetailsViewModel { get; private set; }

        public HintsViewModel HintsViewModel { get; private set; }

        public BottomContentViewModel BottomContentViewModel { get; private set; }

        /// <summary>
        /// Waveform details view models are created once per band and reused across navigations,
        /// unlike the other blocks, whose view models are rebuilt on every Navigate call.
        /// </summary>
        private WaveformViewModel waveformViewModel0;

        private WaveformViewModel waveformViewModel1;

        /// <summary>
        /// Holds the attached view as dynamic so HighlightBlock can reach named elements such as
        /// WaveformBlock1 by late binding; a view lacking one of those members makes the access
        /// throw at run time. Null until OnViewAttached runs.
        /// </summary>
        private dynamic m_view = null;

        /// <summary>
        /// One adorner per block name, created lazily by HighlightBlock and kept so later
        /// highlights toggle visibility instead of creating new adorners.
        /// </summary>
        private Dictionary<string, BlockAdorner> dict = new Dictionary<string, BlockAdorner>();


        [ImportingConstructor]
        public BlockDiagramViewModel(IApplicationProvider provider,
            MultiBandPATestApplication paTestApp,
            DetailsViewModel detailsViewModel,
            BottomContentViewModel bottomContentViewModel,
            HintsViewModel hintsViewModel)
        {
            ApplicationManager = provider.ApplicationManager;
            PATestApplication = paTestApp;
            DetailsViewModel = detailsViewModel;
            HintsViewModel = hintsViewModel;
            BottomContentViewModel = bottomContentViewModel;
                                   
            // Any property change on the application manager is relayed as a change of
            // PATestApplication, so bindings under that property re-read it.
            ApplicationManager.PropertyChanged += ApplicationManager_PropertyChanged;

            // The second argument picks the band: 0 for the first waveform block, 1 for the
            // second.
            waveformViewModel0 = new WaveformViewModel(PATestApplication, 0);
            waveformViewModel1 = new WaveformViewModel(PATestApplication, 1);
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
        /// Name of the last block passed to Navigate past its busy check, including empty or
        /// unmatched names; NavigateToPreviousBlock replays it.
        /// </summary>
        public string PreviousBlockText { get; set; }

        private void ApplicationManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => PATestApplication);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);

            // Caching the view here lets GetView return it and gives HighlightBlock access to the
            // block elements.
            m_view = view;
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
        }

        public override object GetView(object context = null)
        {
            // Once a view is attached it is returned directly, so the same view instance, with its
            // adorners, is reused; before that the base lookup is used.
            if (m_view != null)
                return m_view;

            return base.GetView(context);
        }

        #region Navigate

        public void NavigateToPreviousBlock()
        {
            // Replays the stored name; if Navigate has never completed, it is null, which
            // String.IsNullOrEmpty treats as the overview case.
            Navigate(PreviousBlockText);
        }

        public void Navigate(string text, MouseButtonEventArgs e = null)
        {
            // The manager is found by walking up from the application rather than through the
            // ApplicationManager property. With no manager or a busy GUI the call is ignored, and
            // neither the highlight nor PreviousBlockText changes.
            var appManager = PATestApplication.Ancestor<ApplicationManager>();
            if (appManager == null || appManager.IsGuiBusy)
                return;

            // Highlighting runs before the name is matched, so an unknown name still hides every
            // cached adorner.
            HighlightBlock(text);

            // Null or empty names show the overview hint only; the details pane is not changed
            // here.
            if (String.IsNullOrEmpty(text))
            {
                var overviewHint = new OverviewHintViewModel();
                HintsViewModel.ActivateItem(overviewHint);
            }
            else if (text == BlockNames.Waveform1)
            {
                // Reuses the cached band-0 view model, so its state survives leaving and returning
                // to the block.
                var viewModel = waveformViewModel0;
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/Waveform.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.Waveform2)
            {
                var viewModel = waveformViewModel1;
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/Waveform.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.CrestFactorReduction1)
            {
                // CFR, DPD, signal generator, analyzer, PA, envelope and ETPS blocks get a fresh
                // view model on each call, bound to the shared model for that block; index 0 or 1
                // selects the band.
                var viewModel = new CrestFactorReductionViewModel(PATestApplication.CrestFactorReductionModels[0]);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/CrestFactorReduction.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.CrestFactorReduction2)
            {
                var viewModel = new CrestFactorReductionViewModel(PATestApplication.CrestFactorReductionModels[1]);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/CrestFactorReduction.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
                var viewModel = new Details.DigitalPredistortion.DpdViewModel(PATestApplication);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/DigitalPredistortion.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.RFSignalGenerator1)
            {
                // Generator blocks pick their playback manager by band index: [0] here and [1] for
                // RFSignalGenerator2.
                var viewModel = new HardwareManagerViewModel(PATestApplication.PlaybackManagers[0]);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);
                
                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/RFSignalGenerator.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.RFSignalGenerator2)
            {
                var viewModel = new HardwareManagerViewModel(PATestApplication.PlaybackManagers[1]);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);
                
                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/RFSignalGenerator.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.SignalAnalyzer)
            {
                // The analyzer block wraps the capture manager in the same hardware view model
                // type used for the generators.
                var viewModel = new HardwareManagerViewModel(PATestApplication.CaptureManager);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/SignalAnalyzer.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.PA)
            {
                var viewModel = new PAViewModel(PATestApplication.PAModel);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/PA.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.EnvelopeSignalGenerator)
            {
                var viewModel = new HardwareManagerViewModel(PATestApplication.EnvelopePlaybackManager);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/EnvelopeSignalGenerator.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.EnvelopeTracking)
            {
                var viewModel = new EnvelopeTrackingViewModel(PATestApplication);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/EnvelopeTracking.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }
            else if (text == BlockNames.ETPS)
            {
                // EtpsViewModel here is the PATest type aliased in the using directives, given the
                // multi-band ETPS model.
                var viewModel = new EtpsViewModel(PATestApplication.EtpsModel);
                viewModel.DisplayName = text;
                DetailsViewModel.ActivateItem(viewModel);

                var content = new HintsContentViewModel
                {
                    ResourceUri = "SignalStudio.MultiBandPATest;component/Resources/Hints/ETPS.rtf",
                };
                HintsViewModel.ActivateItem(content);
            }

            // Stored for every name that passed the busy check, including ones with no matching
            // block.
            PreviousBlockText = text;

            // Marking the mouse event handled stops it from routing on to parent elements.
            if (e != null)
                e.Handled = true;
        }


        private void HighlightBlock(string text)
        {
            // Without an attached view there are no block elements to adorn.
            if (m_view == null)
                return;
            
            // Hides every cached adorner except the one for the requested name; going from PA to
            // ETPS, for example, hides the PA adorner and leaves ETPS to be shown below.
            dict.Where(kvp => kvp.Key != text).ToList().ForEach(x => x.Value.Visibility = Visibility.Hidden);

            UIElement element = null;
            // Maps block names to named elements of the view. The first test stands apart from the
            // else-if chain, and for Waveform1 none of the later tests match, so its element is
            // kept.
            if (text == BlockNames.Waveform1)
                element = (UIElement)m_view.WaveformBlock1;
            if (text == BlockNames.Waveform2)
                element = (UIElement)m_view.WaveformBlock2;
            else if (text == BlockNames.CrestFactorReduction1)
                element = (UIElement)m_view.CfrBlock1;
            else if (text == BlockNames.CrestFactorReduction2)
                element = (UIElement)m_view.CfrBlock2;
            else if (text == BlockNames.DigitalPredistortion)
                element = (UIElement)m_view.DpdBlock;
            else if (text == BlockNames.RFSignalGenerator1)
                element = (UIElement)m_view.SGBlock1;
            else if (text == BlockNames.RFSignalGenerator2)
                element = (UIElement)m_view.SGBlock2;
            else if (text == BlockNames.PA)
                element = (UIElement)m_view.PABlock;
            else if (text == BlockNames.SignalAnalyzer)
                element = (UIElement)m_view.SABlock;
            else if (text == BlockNames.EnvelopeTracking)
                element = (UIElement)m_view.ETBlock;
            else if (text == BlockNames.ETPS)
                element = (UIElement)m_view.EtpsBlock;
            else if (text == BlockNames.EnvelopeSignalGenerator)
                element = (UIElement)m_view.AwgBlock;

            // Names with no element, such as the empty overview name, end with all adorners
            // hidden.
            if (element != null)
            {
                // With no adorner layer above the element nothing can be drawn, so the method
                // stops before creating an adorner and the block stays unhighlighted.
                var layer = AdornerLayer.GetAdornerLayer(element);
                if (layer == null)
                    return;
                
                BlockAdorner adorner;
                // Created only on the first highlight of this name and then cached, so repeated
                // clicks reuse the same adorner.
                if (!dict.TryGetValue(text, out adorner))
                {
                    adorner = new BlockAdorner(element); 
                    dict.Add(text, adorner);
                }

                // Adds the adorner only if the element carries no BlockAdorner yet, so it is not
                // stacked twice on the layer.
                var adorners = layer.GetAdorners(element);
                if (adorners == null || !adorners.Any(x => x is BlockAdorner))
                    layer.Add(adorner);

                adorner.Visibility = Visibility.Visible;
            }
        }

        #endregion Navigate

        #region Block Drag And Drop

        /// <summary>
        /// Handles a drop on a block. Only waveform blocks change state, and every drop that passes
        /// the busy check and the file count check ends by navigating to the target block.
        /// </summary>
        public void BlockDrop(string text, DragEventArgs e)
        {
            var appManager = PATestApplication.Ancestor<ApplicationManager>();
            // Unlike Navigate, drops are also refused while the application itself is busy
            // (IsBusy), not only while the GUI is.
            if (appManager == null || appManager.IsGuiBusy || appManager.IsBusy)
                return;

            // FileDrop data is an array of paths, or null when the drag carried no files.
            var fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            // The empty name and the most-commonly-used-settings block ignore the drop but still
            // fall through to Navigate.
            if (text == "" || text == BlockNames.MostCommonlyUsedSettings)
            {
                // do nothing..
            }
            else if (text == BlockNames.Waveform1 || text == BlockNames.Waveform2)
            {               
                // Exactly one file is required; zero files, several files or a drag without files
                // returns without navigating.
                if (fileNames == null || fileNames.Length == 0 || fileNames.Length > 1)
                    return;

                // Band index: Waveform1 maps to 0 and Waveform2 to 1, matching the WaveformModels
                // list.
                int index = 0;

                if (text == BlockNames.Waveform2)
                    index = 1;

                var fileName = fileNames[0];
                // .wfm files, in any case (SIGNAL.WFM included), are loaded as ModXXXX waveforms;
                // anything else is treated as Vsa.
                if (fileName.EndsWith(".wfm", StringComparison.OrdinalIgnoreCase))
                {
                    PATestApplication.WaveformModels[index].WaveformType = WaveformType.ModXXXX;
                    PATestApplication.WaveformModels[index].FileName = fileName;
                }
                else
                {
                    PATestApplication.WaveformModels[index].WaveformType = WaveformType.Vsa;
                    
                    // For Vsa, .csv or .txt files become CsvOrText and every other extension is
                    // read as BigEndian16bit, so a file such as data.bin is taken as big-endian
                    // 16-bit.
                    if (fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        PATestApplication.WaveformModels[index].FileType = FileTypeEnum.CsvOrText;
                    }
                    else
                    {
                        PATestApplication.WaveformModels[index].FileType = FileTypeEnum.BigEndian16bit;
                    }

                    PATestApplication.WaveformModels[index].FileName = fileName;
                }
            }
            else if (text == BlockNames.CrestFactorReduction1 || text == BlockNames.CrestFactorReduction2)
            {
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
            }
            else if (text == BlockNames.RFSignalGenerator1 ||
                text == BlockNames.RFSignalGenerator2 ||
                text == BlockNames.SignalAnalyzer)
            {
            }
            else if (text == BlockNames.PA)
            {
                // do nothing..
            }

			// Reached for every block name once the busy check passes, including blocks whose
			// branches do nothing, so a drop also selects the block.
			Navigate(text);
        }

        /// <summary>
        /// Sets Effects to None to refuse a drag; when no check fails, Effects is left as the drag
        /// source offered it.
        /// </summary>
        public void BlockDragEnter(string text, DragEventArgs e)
        {
            var appManager = PATestApplication.Ancestor<ApplicationManager>();
            if (appManager == null || appManager.IsGuiBusy || appManager.IsBusy)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Only single-file drags can be accepted on any block.
            if (fileNames == null || fileNames.Length == 0 || fileNames.Length > 1)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (text == BlockNames.Waveform1 || text == BlockNames.Waveform2)
            {
                // .scp files are refused on waveform blocks; other extensions pass here and the
                // drop handler maps them to ModXXXX or Vsa.
                if (fileNames[0].EndsWith(".scp", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            else if (text == BlockNames.DigitalPredistortion)
            {
                // The DPD block accepts only .csv files.
                if (!fileNames[0].EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            else
            {
                // Every other block refuses drops.
                e.Effects = DragDropEffects.None;
                return;
            }
        }

        #endregion Block Drag And Drop
    }
}
