/*
 * Compile-time constants: three array lengths and three instrument version strings.
 */
namespace SignalStudio.PATest.Models
{
  internal class ConstantValues
  {
    public const int SmallByteArrayLength = 84984;
    public const int SmallComplexArrayLength = 5311;
    public const int SmallComplex32ArrayLength = 10623;
    public const string InstrumentFirmwareRevision = "B.01.66";
    public const string InstrumentFrameworkVersion = "1.7.0.0";
    public const string InstrumentApplicationVersion = "2.0.1.0";
  }
}
