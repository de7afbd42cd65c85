// Stand-in for the Baseband Studio licence provider (Agilent.BasebandStudio.Licensing2: LicenseProvider2). Not the
// Keysight licensing library: no licence is installed here, so this provider holds none and grants nothing. The code
// only creates it (DataHandleManager.NonWaveformToDataHandle); the licence checks that refuse are the project's own.
namespace Agilent.BasebandStudio.Licensing2
{
    /// <summary>The licence provider; it holds no licence.</summary>
    public sealed class LicenseProvider2
    {
        private LicenseProvider2()
        {
        }

        /// <summary>Creates the licence provider.</summary>
        public static LicenseProvider2 CreateInstance()
        {
            return new LicenseProvider2();
        }
    }
}
