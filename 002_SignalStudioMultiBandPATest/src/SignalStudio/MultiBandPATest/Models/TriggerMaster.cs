/*
 * Instruments that may drive the trigger, with the envelope generator as 0 and the two RF
 * generators as 1 and 2.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    public enum TriggerMaster
    {
        [Description("Envelope Signal Generator")]
        EnvelopeSignalGenerator,
        [Description("RF Signal Generator 1")]
        SignalGenerator1,
        [Description("RF Signal Generator 2")]
        SignalGenerator2
    }
}
