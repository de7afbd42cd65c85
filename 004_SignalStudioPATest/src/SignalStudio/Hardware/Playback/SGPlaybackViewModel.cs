namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// View model of an RF signal generator playback (the view of <see cref="SGPlaybackModel"/>).
    /// </summary>
    public class SGPlaybackViewModel : HardwareViewModel
    {
        /// <summary>
        /// Has no members of its own. It takes the base PlaybackModel.
        /// </summary>
        public SGPlaybackViewModel(PlaybackModel playbackModel)
            : base(playbackModel)
        {
        }
    }
}
