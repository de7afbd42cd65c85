/*
 * Builds a sample application for the block-diagram designer: two playback managers, each holding
 * one SGPlaybackModel, and one SACaptureModel on the capture manager.
 */
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Content.BlockDiagram
{
    public class DesignTimeBlockDiagramViewModel
    {
        public MultiBandPATestApplication PATestApplication { get; set; }

        public DesignTimeBlockDiagramViewModel()
        {
            PATestApplication = new MultiBandPATestApplication();
            PATestApplication.PlaybackManagers.Add(new PlaybackManager());
            PATestApplication.PlaybackManagers.Add(new PlaybackManager());
            // Indexes 0 and 1 are valid only because the two managers were added just above.
            PATestApplication.PlaybackManagers[0].Items.Add(new SGPlaybackModel());
            PATestApplication.PlaybackManagers[1].Items.Add(new SGPlaybackModel());
            PATestApplication.CaptureManager.Items.Add(new SACaptureModel());
            // The ApplicationProvider instance is not kept; it is created only for what its
            // constructor does with a manager that holds just this application, and a null second
            // argument.
            new ApplicationProvider(new ApplicationManager(new[] { PATestApplication }), null);
        }
    }
}
