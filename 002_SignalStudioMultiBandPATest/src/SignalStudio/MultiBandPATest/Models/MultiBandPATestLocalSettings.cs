/*
 * Exports itself as a settings type for composition and calls ToRoot on itself during
 * construction.
 */
using System.ComponentModel.Composition;

namespace SignalStudio.MultiBandPATest.Models
{
    [Export(typeof(MultiBandPATestLocalSettings))]
    public class MultiBandPATestLocalSettings : LocalSettings
    {

        public MultiBandPATestLocalSettings()
        {
            this.ToRoot<MultiBandPATestLocalSettings>();
        }



    }
}
