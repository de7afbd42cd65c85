using Caliburn.Micro;

namespace SignalStudio.Hardware
{
    /// <summary>
    /// View model of a hardware manager: the hardware models it holds, of which one is selected.
    /// </summary>
    public class HardwareManagerViewModel : Screen
    {
        public HardwareManagerViewModel(HardwareManager manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Assigned only in the constructor. It holds whatever the caller passed, null included.
        /// </summary>
        public HardwareManager Manager { get; private set; }

        /// <summary>
        /// Gets or sets whether the configuration of the selected model is shown even when it is not enabled.
        /// </summary>
        public bool AlwaysShowConfiguration { get; set; }
    }
}
