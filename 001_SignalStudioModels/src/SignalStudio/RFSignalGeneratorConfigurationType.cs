/*
 * Holds string identifiers for signal-generator configuration kinds, for comparison against stored
 * or received configuration names.
 */
namespace SignalStudio
{
    public class RFSignalGeneratorConfigurationType
    {
        public const string RFSignalGenerator = "RFSignalGenerator";
        public const string AwgAndUpConverter = "AwgAndUpConverter";
        public const string PxiVsg = "PxiVsg";
        public const string AxieAwgDuc = "AxieAwgDuc";
        public const string AxieAwgDuc12Bit = "AxieAwgDuc12Bit";
        public const string AxieAwg = "AxieAwg";
        public const string M8195Duc = "M8195Duc";
        public const string VXT = "VXT";
        /// <summary>
        /// The value drops the "t" and is "KMVsg", unlike the others whose values equal their
        /// names.
        /// </summary>
        public const string KtMVsg = "KMVsg";
        public const string VXG = "VXG";
        public const string VXT2 = "VXT2";
    }
}
