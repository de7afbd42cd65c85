// Stand-in for Agilent.SA.Vsa.HardwareExtensions.XSeries of the Keysight 89600 VSA .NET API: the input extension of
// X-Series analyzers, with the trigger input (front or back panel) that an external trigger uses.
namespace Agilent.SA.Vsa.HardwareExtensions.XSeries
{
    public enum TrigLocation
    {
        Front,
        Back,
    }

    public class InputExtension
    {
        private readonly Measurement measurement;
        private TrigLocation externalTrigLocation = TrigLocation.Front;

        internal InputExtension(Measurement measurement)
        {
            this.measurement = measurement;
        }

        /// <summary>Gets or sets the panel of the external trigger input: the front one is the analyzer's Trigger 1, the back one its Trigger 2.</summary>
        public TrigLocation ExternalTrigLocation
        {
            get { return externalTrigLocation; }
            set
            {
                externalTrigLocation = value;
                measurement.Changed();
            }
        }
    }
}
