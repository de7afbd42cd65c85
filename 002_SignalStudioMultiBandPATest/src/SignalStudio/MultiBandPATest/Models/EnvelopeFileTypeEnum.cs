/*
 * Envelope file formats whose attribute routes type conversion through EnumDescConverter. BinFile
 * and SignedInt16 alias 0, and Matlab is 1.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    [TypeConverter(typeof(EnumDescConverter))]
    public enum EnvelopeFileTypeEnum
    {
        [Description("Big Endian 16 bits")]
        BigEndian16bit,
        BinFile = BigEndian16bit,
        SignedInt16 = BigEndian16bit,
        [Description("MATLAB")]
        Matlab
    }
}
