/*
 * Defines the envelope file format and the signal the envelope is taken from.
 */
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
        Matlab = 1,
        Binary = BigEndian16bit,
        BinFile = BigEndian16bit,
        SignedInt16 = BigEndian16bit,
        /// <summary>
        /// The explicit 2 keeps LittleEndian from following SignedInt16 as 0 + 1 = 1, which would
        /// collide with Matlab.
        /// </summary>
        [Description("Little Endian 16 bits")]
        LittleEndian = 2
    }
    #endregion

    public enum EnvelopeSource
    {
        [Description("From Non-predistorted Signal")]
        NonPredistorted = 0,
        [Description("From Predistorted Signal")]
        Predistorted = 1,
        [Description("User Defined")]
        UserDefined = 2,
        /// <summary>
        /// Unpredistorted is another name for NonPredistorted (0).
        /// </summary>
        Unpredistorted = NonPredistorted
    }
}
