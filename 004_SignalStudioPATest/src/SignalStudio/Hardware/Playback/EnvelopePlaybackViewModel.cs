namespace SignalStudio.Hardware.Playback
{
    using SignalStudio.Hardware.EnvelopePlayback;

    /// <summary>
    /// View model of an envelope playback (the view of <see cref="AwgEnvelopePlaybackModel"/> and
    /// <see cref="SGEnvelopePlaybackModel"/>).
    /// </summary>
    public class EnvelopePlaybackViewModel : HardwareViewModel
    {
        /// <summary>
        /// Has no members of its own. It takes the base EnvelopePlaybackModel, so any envelope
        /// playback model can use it.
        /// </summary>
        public EnvelopePlaybackViewModel(EnvelopePlaybackModel envelopePlaybackModel)
            : base(envelopePlaybackModel)
        {
        }
    }
}
