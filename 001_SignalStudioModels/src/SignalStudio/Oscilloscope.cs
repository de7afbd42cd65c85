/*
 * Oscilloscope instrument type whose four constructors pass an address, hardware resource, or GPIB
 * board and address on to Instrument; the parameterless constructor passes an empty address.
 */
namespace SignalStudio
{
    public class Oscilloscope : Instrument
    {
        public Oscilloscope()
            : this(string.Empty) { }

        public Oscilloscope(string address)
            : base(address)
        {

        }

        public Oscilloscope(HardwareResource resource)
            : base(resource)
        {
        
        }

        public Oscilloscope(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {

        }
    }
}
