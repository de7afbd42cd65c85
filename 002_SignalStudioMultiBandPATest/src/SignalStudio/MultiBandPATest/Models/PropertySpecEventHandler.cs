/*
 * Handler signature taking a sender and PropertySpecEventArgs imported from the PATest models.
 */
using SignalStudio.PATest.Models;

namespace SignalStudio.MultiBandPATest.Models
{
    public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}
