/*
 * Power reference points converted through EnumDescConverter. SgPower aliases PAInput as 0, and
 * PAOutput is 1.
 */
using System.ComponentModel;

namespace SignalStudio.MultiBandPATest.Models
{
    [TypeConverter(typeof(EnumDescConverter))]
    public enum PowerModeEnum
    {
        [Description("PA Input")]
        PAInput,
        SgPower = PAInput,
        [Description("PA Output")]
        PAOutput
    }
}
