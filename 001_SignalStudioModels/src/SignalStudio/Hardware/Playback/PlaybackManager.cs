/*
 * Lets MEF build a manager for playback hardware: the importing constructor receives every
 * exported PlaybackModel and hands them to the HardwareManager base.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;

namespace SignalStudio.Hardware.Playback
{
    [Obfuscation(Exclude = true)]
    [Export(typeof(PlaybackManager))]
    public class PlaybackManager : HardwareManager<PlaybackModel>
    {
        public PlaybackManager()
        {
        }

        [ImportingConstructor]
        public PlaybackManager([ImportMany] IEnumerable<PlaybackModel> playbackModels)
            : base(playbackModels)
        {
        }
    }
}
