/*
 * File formats converted through EnumDescConverter. Text aliases CsvOrText as 0, followed by
 * BigEndian16bit 1, Matlab 2, Double 3 and Single 4.
 */
using System;
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    [TypeConverter(typeof(EnumDescConverter))]
    public enum FileTypeEnum
    {
        [Description("CSV / Text")]
        CsvOrText,
        Text = CsvOrText,
        [Description("Big Endian 16 Bits")]
        BigEndian16bit,
        [Description("MATLAB")]
        Matlab,
        [Description("64-bit Float")]
        Double,
        [Description("32-bit Float")]
        Single
    }
}
