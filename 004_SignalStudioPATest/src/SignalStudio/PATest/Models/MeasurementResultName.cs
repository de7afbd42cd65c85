/*
 * String constants used as result names. Each ACP, RawEVM and Power name, including the lower and
 * upper ACP entries 1 to 3, has a twin with a "_DPD" suffix. The two EVM names have no DPD twin,
 * and their values contain spaces and differ from their constant names.
 */
namespace SignalStudio.PATest.Models
{
  public class MeasurementResultName
  {
    public const string ACP_DPD = "ACP_DPD";
    public const string RawEVM_DPD = "RawEVM_DPD";
    public const string Power_DPD = "Power_DPD";
    public const string ACP_L1_DPD = "ACP_L1_DPD";
    public const string ACP_U1_DPD = "ACP_U1_DPD";
    public const string ACP_L2_DPD = "ACP_L2_DPD";
    public const string ACP_U2_DPD = "ACP_U2_DPD";
    public const string ACP_L3_DPD = "ACP_L3_DPD";
    public const string ACP_U3_DPD = "ACP_U3_DPD";
    public const string ACP = "ACP";
    public const string RawEVM = "RawEVM";
    public const string Power = "Power";
    public const string ACP_L1 = "ACP_L1";
    public const string ACP_U1 = "ACP_U1";
    public const string ACP_L2 = "ACP_L2";
    public const string ACP_U2 = "ACP_U2";
    public const string ACP_L3 = "ACP_L3";
    public const string ACP_U3 = "ACP_U3";
    public const string EVM = "Demod EVM";
    public const string DynamicEVM = "Dynamic EVM trace";
  }
}
