// Stand-in for Agilent.SA.Vsa.MeasurementStatus of the Keysight 89600 VSA .NET API: the status register of a
// measurement. Its value is tested against the bits of StatusBit, VsaMeasurementStatus and MeasurementStatusBits (the
// names that different VSA drivers use for one register) and read as a number.
namespace Agilent.SA.Vsa
{
    public class MeasurementStatus
    {
        private readonly Measurement measurement;

        internal MeasurementStatus(Measurement measurement)
        {
            this.measurement = measurement;
        }

        /// <summary>Gets the status bits of the most recent acquisition: done, and ADC overload when the input exceeded its range.</summary>
        public StatusValue Value
        {
            get { return new StatusValue(measurement.StatusBits()); }
        }
    }

    /// <summary>
    /// The value of the measurement status register.
    /// </summary>
    public struct StatusValue
    {
        internal const int Done = 0x1;
        internal const int Reading = 0x2;
        internal const int WaitingForTrigger = 0x4;
        internal const int Overload = 0x200000;

        private readonly int bits;

        internal StatusValue(int bits)
        {
            this.bits = bits;
        }

        public static StatusBit operator &(StatusValue value, StatusBit mask)
        {
            return (StatusBit)(value.bits & (int)mask);
        }

        public static VsaMeasurementStatus operator &(StatusValue value, VsaMeasurementStatus mask)
        {
            return (VsaMeasurementStatus)(value.bits & (int)mask);
        }

        public static MeasurementStatusBits operator &(StatusValue value, MeasurementStatusBits mask)
        {
            return (MeasurementStatusBits)(value.bits & (int)mask);
        }

        public static explicit operator int(StatusValue value)
        {
            return value.bits;
        }

        public override string ToString()
        {
            return "0x" + bits.ToString("X");
        }
    }
}
