/*
 * Lets MEF build an envelope playback manager: the importing constructor receives every exported
 * EnvelopePlaybackModel and passes them to the base manager, which removes duplicate types and
 * selects one.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;

namespace SignalStudio.Hardware.EnvelopePlayback
{
    [Export(typeof(EnvelopePlaybackManager))]
    [ObfuscationAttribute(Exclude = true)]
    public class EnvelopePlaybackManager : HardwareManager<EnvelopePlaybackModel>
    {
        public EnvelopePlaybackManager() : base() { }

        [ImportingConstructor]
        public EnvelopePlaybackManager([ImportMany] IEnumerable<EnvelopePlaybackModel> models) : base(models) { }
    }
}
