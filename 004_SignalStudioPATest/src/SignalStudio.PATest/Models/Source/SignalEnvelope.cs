using System.ComponentModel;

namespace SignalStudio.PATest.Models
{
    #region using enum type
    [TypeConverterAttribute(typeof(EnumDescConverter))]
    public enum EnvelopeFileTypeEnum
    {
        [Description("Big Endian 16 bits")]
        BigEndian16bit = 0,
        [Description("MATLAB")]
        Matlab = 1
    }
    #endregion

    public enum EnvelopeSource
    {
        [Description("From Non-predistorted Signal")]
        NonPredistorted = 0,
        [Description("From Predistorted Signal")]
        Predistorted = 1,
        [Description("User Defined")]
        UserDefined = 2
    }
}
