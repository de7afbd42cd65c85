using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// Measurement display choices. WithoutDpdOnly and WithoutDpd both alias 0, WithDpdOnly is 1
    /// and ShowBoth is 2.
    /// </summary>
    public enum MeasurementDisplayOption
    {
        [Description("Show w/o DPD")]
        WithOutDpdOnly,
        WithoutDpdOnly = WithOutDpdOnly,
        WithoutDpd = WithOutDpdOnly,
        [Description("Show w/ DPD")]
        WithDpdOnly,
        [Description("Show Both")]
        ShowBoth
    }
}
