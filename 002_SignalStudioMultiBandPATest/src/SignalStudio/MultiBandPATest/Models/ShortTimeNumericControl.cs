/*
 * A numeric control whose constructor replaces m_suffixes with time units from picoseconds to
 * seconds, each paired with its factor in seconds, from 1e-12 for "ps" up to 1 for "s".
 */
namespace SignalStudio.MultiBandPATest.Models
{
    using SignalStudio.PATest.Models;

    public class ShortTimeNumericControl : NumericControlBaseEx
    {
        public ShortTimeNumericControl()
        {
            m_suffixes = new Suffix[] 
            {
                new Suffix("ps", (decimal)1.0e-12), 
                new Suffix("ns", (decimal)1.0e-9),
                new Suffix("us", (decimal)1.0e-6), 
                new Suffix("ms", (decimal)0.001), 
                new Suffix("s", (decimal)1.0) 
            };
        }
    }
}
