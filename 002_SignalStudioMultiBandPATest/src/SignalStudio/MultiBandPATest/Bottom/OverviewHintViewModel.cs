using Caliburn.Micro;

namespace SignalStudio.MultiBandPATest.Bottom
{
    /// <summary>
    /// The hint shown when no block of the block diagram is selected: an overview of the dual-band test
    /// (<see cref="OverviewHintView"/>).
    /// </summary>
    public class OverviewHintViewModel : Screen
    {
        /// <summary>
        /// Navigate creates a new one each time no block is selected, so it holds no state between
        /// uses.
        /// </summary>
        public OverviewHintViewModel()
        {
            DisplayName = "Overview";
        }
    }
}
