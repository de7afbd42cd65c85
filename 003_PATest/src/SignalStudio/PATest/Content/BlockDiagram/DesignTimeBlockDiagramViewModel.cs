/*
 * Design-time view model that builds a PATestApplication for a designer to bind to, with one
 * selected playback, capture and envelope playback model added to its managers, and with plain
 * default-valued flags.
 */
using System.Windows;
using Caliburn.Micro;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.BlockDiagram
{
    public class DesignTimeBlockDiagramViewModel
    {
        #region Properties

        public PATestApplication PATestApplication { get; set; }
        public bool DpdRuning { get; set; }
        public bool IsBusy { get; set; }
        public bool PAEVisible { get; set; }
        public bool PAEEnabled { get; set; }

        #endregion

        #region Constructors

        public DesignTimeBlockDiagramViewModel()
        {
            PATestApplication = new PATestApplication();
            // Each manager gets exactly one item, flagged Selected.
            PATestApplication.PlaybackManager.Items.Add(
                new SGPlaybackModel {Selected = true});
            PATestApplication.CaptureManager.Items.Add(new SACaptureModel() {Selected = true});
            PATestApplication.EnvelopePlaybackManager.Items.Add(new SGEnvelopePlaybackModel() {Selected = true});
            // The ApplicationProvider is created and discarded, so only its constructor runs, here
            // with a manager over this single application and a null InstrumentService.
            new ApplicationProvider(new ApplicationManager(new ApplicationBase[] {PATestApplication}), (InstrumentService)null);
        }

        #endregion
    }
}
