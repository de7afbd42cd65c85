/*
 * Holds one measurement's general options and its list of ACP child models, and writes AM/AM and
 * AM/PM results held by the application's engine to text files. Couple passes the triggering
 * setting down to every AcpMeasurementModel in the collection. ExportMeasurementTrace finds the
 * MultiBandPATestApplication ancestor and requires its Engine to exist. For each band it then
 * writes one file from AmampmPA and one from AmampmDPD. BuildAmAmPmTrace and BuildAcpTrace format
 * one band's results as comma-separated text into a caller's StringBuilder, placing the DPD
 * columns beside the no-DPD ones when both exist. Failures in these methods reach the caller as
 * InvalidOperationException carrying the original exception's text.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using SignalStudio.MultiBandPATest.Engine;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SignalStudio.MultiBandPATest.Models
{
    [Obfuscation(Exclude = true)]
    public class MeasurementModel : ModelBase
    {
        // Settings ...................................................

        private const string generalCat = "1. General";
        private const string amamCat = "2. AM/AM & AM/PM";

        public BoolSetting EnabledSetting = new BoolSetting("Enabled").Text("Measurement Enabled", generalCat).Init(true).Converter(BoolOnOffConverter.Instance).DisplayIndex(10);
        /// <summary>
        /// JsonIgnore keeps this private field out of Json.NET serialization; the public Traces
        /// property wraps its value.
        /// </summary>
        [JsonIgnore]
        private EnumSetting<MeasurementDisplayOption> DisplayOptionSetting = new EnumSetting<MeasurementDisplayOption>("Traces").Init(MeasurementDisplayOption.ShowBoth).Text("Traces", generalCat).DisplayIndex(40);

        public Setting<ModelCollection<AcpMeasurementModel>> AcpMeasurementModelsSetting;

        public MeasurementModel()
        {
            // The setting is tied to the AcpMeasurementModels property through the selector and
            // starts as an empty collection with CopyFixedSizeEnabled set.
            AcpMeasurementModelsSetting = CreateModelSetting((MeasurementModel app) => app.AcpMeasurementModels)
               .Init(new ModelCollection<AcpMeasurementModel>() { CopyFixedSizeEnabled = true });
        }

        public bool Enabled
        {
            get { return this.EnabledSetting.Value; }
            set { this.EnabledSetting.Value = value; }
        }
        public MeasurementDisplayOption Traces
        {
            get { return this.DisplayOptionSetting.Value; }
            set { this.DisplayOptionSetting.Value = value; }
        }
        /// <summary>
        /// Assigning here replaces the setting's whole collection rather than changing its
        /// contents.
        /// </summary>
        public ModelCollection<AcpMeasurementModel> AcpMeasurementModels
        {
            get { return AcpMeasurementModelsSetting.Value; }
            set { AcpMeasurementModelsSetting.Value = value; }
        }

        /// <summary>
        /// Forwards the same currentSetting to every ACP child, so each one re-runs its own
        /// Configure and visibility step; an empty collection makes this a no-op.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            MultiBandPATestApplication multiBandPATestModel = this.Ancestor<MultiBandPATestApplication>();

            foreach (AcpMeasurementModel acpModel in AcpMeasurementModels)
            {
                acpModel.Couple(currentSetting);
            }
        }

        /// <summary>
        /// filename supplies only a folder, a base name and an extension. For run.csv with two
        /// bands, the files are run_amam_ampm_no_dpd_0.csv, run_amam_ampm_dpd_0.csv,
        /// run_amam_ampm_no_dpd_1.csv and run_amam_ampm_dpd_1.csv. The method returns true or
        /// throws; it never returns false.
        /// </summary>
        public bool ExportMeasurementTrace(string filename)
        {
            try
            {
                // GetFullPath comes first so that a bare file name resolves against the current
                // directory and still yields a folder.
                string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
                string ext = Path.GetExtension(filename);
                string prefix = Path.GetFileNameWithoutExtension(filename);
                MultiBandPATestApplication multiBandPATestModel = this.Ancestor<MultiBandPATestApplication>();

                var engine = multiBandPATestModel.Engine;
                // The exception thrown here is caught below and rewrapped like any other failure.
                if (engine == null)
                {
                    throw new Exception("Measurement has yet been run yet!");
                }

                var text = new StringBuilder();

                // AmampmPA and AmampmDPD must each hold at least NumberMultiBand entries, because
                // m indexes both directly.
                for (int m = 0; m < multiBandPATestModel.NumberMultiBand; m++)
                {
                    {
                        var nonRef = engine.AmampmPA[m].PowerRef;
                        var nonSig = engine.AmampmPA[m].PowerSig;
                        var nonPhase = engine.AmampmPA[m].Phase;
                        // A band missing any of the three arrays gets no no-DPD file, and no
                        // message says so.
                        if (nonRef != null && nonSig != null && nonPhase != null)
                        {
                            // The arguments are ordered prefix, extension, band, so the band
                            // number comes before the extension in the name.
                            var file = Path.Combine(folder, string.Format("{0}_amam_ampm_no_dpd_{2}{1}", prefix, ext, m ));
                            // The 20 samples at the ends are dropped: for 100 samples, j runs from
                            // 10 to 89. PowerSig and Phase are indexed by PowerRef's length, so
                            // they need at least that many entries. Fewer than 20 samples gives a
                            // negative count, and Range throws. The Select runs lazily inside
                            // Tools.Dump, but any throw still happens within the try.
                            Tools.Dump(file, Enumerable.Range(10, nonRef.Length - 20).Select(j => string.Format("{0}, {1}, {2}", nonRef[j], nonSig[j], nonPhase[j])));
                        }
                        var withRef = engine.AmampmDPD[m].PowerRef;
                        var withSig = engine.AmampmDPD[m].PowerSig;
                        var withPhase = engine.AmampmDPD[m].Phase;
                        if (withRef != null && withSig != null && withPhase != null)
                        {
                            var file = Path.Combine(folder, string.Format("{0}_amam_ampm_dpd_{2}{1}", prefix, ext, m ));
                            // Applies the same 10-sample trim to the DPD arrays, with the range
                            // taken from withRef's length.
                            Tools.Dump(file, Enumerable.Range(10, withRef.Length - 20).Select(j => string.Format("{0}, {1}, {2}", withRef[j], withSig[j], withPhase[j])));
                        }
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                // Every failure, including the missing engine, reaches the caller as
                // InvalidOperationException whose message holds the full text of the original
                // exception.
                throw new InvalidOperationException("Export measurement result ERROR. " + ex.ToString());
            }
        }

        /// <summary>
        /// i selects the band. The method returns false after writing "Result not available." when
        /// there is no usable no-DPD trace, and returns true after writing the table and Delta-EVM
        /// lines.
        /// </summary>
        private bool BuildAmAmPmTrace(ref StringBuilder text, BasicEngine engine ,int i)
        {
            try
            {
                text.AppendLine("AM/AM & AM/PM Result");

                double[] powerInRef = null;
                double[] powerOutRef = null;
                double[] phaseRef = null;
                double[] powerInAmampm = null;
                double[] powerOutAmampm = null;
                double[] phaseAmampm = null;
                double deltaEvmRef = 0;
                double deltaEvmAmampm = 0;

                // Arrays and Delta-EVM are read only from results flagged Valid; otherwise they
                // stay null and 0.
                if (engine.AmampmPA[i].Valid)
                {
                    powerInRef = engine.AmampmPA[i].PowerRef;
                    powerOutRef = engine.AmampmPA[i].PowerSig;
                    phaseRef = engine.AmampmPA[i].Phase;
                    deltaEvmRef = engine.AmampmPA[i].DeltaEvm;
                }

                if (engine.AmampmDPD[i].Valid)
                {
                    powerInAmampm = engine.AmampmDPD[i].PowerRef;
                    powerOutAmampm = engine.AmampmDPD[i].PowerSig;
                    phaseAmampm = engine.AmampmDPD[i].Phase;
                    deltaEvmAmampm = engine.AmampmDPD[i].DeltaEvm;
                }

                bool hasRefTrace = false;
                bool hasAmampmTrace = false;
                // A trace counts only when all three arrays exist and have equal lengths, so a
                // trace with mismatched lengths is treated like a missing one.
                if (powerInRef != null && powerOutRef != null && phaseRef != null)
                {
                    if ((powerInRef.Length == powerOutRef.Length) && (powerInRef.Length == phaseRef.Length))
                    {
                        hasRefTrace = true;
                    }
                }
                if (powerInAmampm != null && powerOutAmampm != null && phaseAmampm != null)
                {
                    if ((powerInAmampm.Length == powerOutAmampm.Length) && (powerInAmampm.Length == phaseAmampm.Length))
                    {
                        hasAmampmTrace = true;
                    }
                }

                // Without a no-DPD trace, nothing is written even when a DPD trace is present.
                if (!hasRefTrace)
                {
                    text.AppendLine("Result not available.");
                    return false;
                }

                text.Append("W/O PAin Amplitude, W/O PAout Amplitude, W/O Phase");
                if (hasAmampmTrace)
                {
                    text.Append(", With PAin Amplitude, With PAout Amplitude, With Phase");
                }
                text.AppendLine();

                // With 100 no-DPD points and 80 DPD points, 80 rows are written; without a DPD
                // trace, int.MaxValue makes the no-DPD length the row count.
                int minLen = Math.Min(powerInRef.Length, hasAmampmTrace ? powerInAmampm.Length : int.MaxValue);
                for (int j = 0; j < minLen; j++)
                {
                    text.Append(powerInRef[j].ToString() + ",");
                    text.Append(powerOutRef[j].ToString() + ",");
                    text.Append(phaseRef[j].ToString());
                    if (hasAmampmTrace)
                    {
                        text.Append("," + powerInAmampm[j].ToString() + ",");
                        text.Append(powerOutAmampm[j].ToString() + ",");
                        text.Append(phaseAmampm[j].ToString());
                    }
                    text.AppendLine();
                }

                // The Delta-EVM labels go on one line and the values on the next, with the DPD
                // value added only alongside a DPD trace.
                text.Append("W/O Delta-EVM: ");
                if (hasAmampmTrace)
                {
                    text.Append(", With Delta-EVM: ");
                }
                text.AppendLine();
                text.Append(deltaEvmRef.ToString());
                if (hasAmampmTrace)
                {
                    text.Append(", ");
                    text.Append(deltaEvmAmampm.ToString());
                }
                text.AppendLine();
                return true;
            }
            catch(Exception ex)
            {
                // The error text is written into the builder and also thrown, so a caller that
                // catches the exception still finds the text in its output.
                var expt = "Build AM/AM & AM/PM trace ERROR. " + ex.ToString();
                text.AppendLine(expt);
                throw new InvalidOperationException(expt);
            }
        }

        /// <summary>
        /// Same shape as BuildAmAmPmTrace for ACP: it returns false with "Result not available."
        /// when no no-DPD result is present. Otherwise it writes the carrier power line, then one
        /// row of lower and upper relative and absolute power per offset.
        /// </summary>
        private bool BuildAcpTrace(ref StringBuilder text, BasicEngine engine, int i)
        {
            try
            {
                text.AppendLine("ACP Result");

                PATest.Measurement.ACP.AcpChannelResult[] acpMeasurementResultsRef = null;
                PATest.Measurement.ACP.AcpChannelResult[] acpMeasurementResultsDPD = null;
                PATest.Measurement.ACP.AcpOffsetResult[] acpMeasurementOffsetsRef = null;
                PATest.Measurement.ACP.AcpOffsetResult[] acpMeasurementOffsetsDPD = null;

                if (engine.AcpMeasurePA[i].Valid)
                {
                    acpMeasurementResultsRef = engine.AcpMeasurePA[i].Result.ChannelResult;
                    acpMeasurementOffsetsRef = engine.AcpMeasurePA[i].Result.Offset;
                }
                if (engine.AcpMeasureDPD[i].Valid)
                {
                    acpMeasurementResultsDPD = engine.AcpMeasureDPD[i].Result.ChannelResult;
                    acpMeasurementOffsetsDPD = engine.AcpMeasureDPD[i].Result.Offset;
                }

                bool hasRefTrace = false;
                bool hasDpdTrace = false;
                // Both channel results and offsets must be present; a Valid result whose arrays
                // are null counts as missing.
                if (acpMeasurementResultsRef != null && acpMeasurementOffsetsRef != null)
                {
                    hasRefTrace = true;
                }
                if (acpMeasurementResultsDPD != null && acpMeasurementOffsetsDPD != null)
                {
                    hasDpdTrace = true;
                }

                if (!hasRefTrace)
                {
                    text.AppendLine("Result not available.");
                    return false;
                }

                text.Append("W/O Carrier Power");
                if (hasDpdTrace)
                {
                    text.Append(", With Carrier Power");
                }
                text.AppendLine();
                // Only element 0 of ChannelResult is written as carrier power; an empty array
                // throws, and the error is wrapped below.
                text.Append(acpMeasurementResultsRef[0].ChannelAbsolutePower.ToString());
                if (hasDpdTrace)
                {
                    text.Append(", ");
                    text.Append(acpMeasurementResultsDPD[0].ChannelAbsolutePower.ToString());
                }
                text.AppendLine();

                text.Append("W/O Lower(dBc), W/O Lower(dBm), W/O Upper(dBc), W/O Upper(dBm)");
                if (hasDpdTrace)
                {
                    text.Append(", With Lower(dBc), With Lower(dBm), With Upper(dBc), With Upper(dBm)");
                }
                text.AppendLine();

                // The row count comes from the no-DPD offsets, and DPD offsets are indexed by the
                // same j, so the DPD offsets need at least as many entries.
                for (int j = 0; j < acpMeasurementOffsetsRef.Length; j++)
                {
                    text.Append(acpMeasurementOffsetsRef[j].LowerOffsetRelativePower.ToString() + ",");
                    text.Append(acpMeasurementOffsetsRef[j].LowerOffsetAbsolutePower.ToString() + ",");
                    text.Append(acpMeasurementOffsetsRef[j].UpperOffsetRelativePower.ToString() + ",");
                    text.Append(acpMeasurementOffsetsRef[j].UpperOffsetAbsolutePower.ToString());
                    if (hasDpdTrace)
                    {
                        text.Append(", ");
                        text.Append(acpMeasurementOffsetsDPD[j].LowerOffsetRelativePower.ToString() + ",");
                        text.Append(acpMeasurementOffsetsDPD[j].LowerOffsetAbsolutePower.ToString() + ",");
                        text.Append(acpMeasurementOffsetsDPD[j].UpperOffsetRelativePower.ToString() + ",");
                        text.Append(acpMeasurementOffsetsDPD[j].UpperOffsetAbsolutePower.ToString());
                    }
                    text.AppendLine();
                }
                return true;
            }
            catch(Exception ex)
            {
                // As in BuildAmAmPmTrace, the error is appended to the builder before it is
                // thrown.
                var expt = "Build ACP trace ERROR. " + ex.ToString();
                text.AppendLine(expt);
                throw new InvalidOperationException(expt);
            }
        }
    }
}
