// Stand-in for Agilent.SA.Vsa.HardwareExtensions.Infiniium of the Keysight 89600 VSA .NET API: the input extension of
// Infiniium oscilloscopes, with the user's SCPI preset that the VSA sends to the oscilloscope.
namespace Agilent.SA.Vsa.HardwareExtensions.Infiniium
{
    public class InputExtension
    {
        private readonly Measurement measurement;
        private string userSCPIPreset = string.Empty;

        internal InputExtension(Measurement measurement)
        {
            this.measurement = measurement;
        }

        /// <summary>Gets or sets SCPI commands for the oscilloscope; they are sent to it when set.</summary>
        public string UserSCPIPreset
        {
            get { return userSCPIPreset; }
            set
            {
                userSCPIPreset = value ?? string.Empty;
                var instrument = measurement.SelectedAnalyzer.Acquirer;
                if (userSCPIPreset.Length > 0 && instrument != null && !instrument.IsUserDefined)
                {
                    instrument.Driver().Send(userSCPIPreset);
                }

                measurement.Changed();
            }
        }
    }
}
