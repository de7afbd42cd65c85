/*
 * Produces the supply-voltage envelope for two-band envelope tracking and stores it in Output. A
 * user-defined file is read as either big-endian 16-bit binary or MATLAB data. Otherwise the
 * envelope is computed, either by summing the normalized envelopes of each interpolated IQ input
 * or by running a MATLAB command line. For that command, both bands' IQ, powers, frequencies and
 * sample rates are placed in the MATLAB workspace first. Computed envelopes then pass through the
 * shaping table and optional Vcc clipping. Finally they are converted using the ETPS gain and Vcc
 * offset. SampleRateOfGeneratedEnvelope is reset on each run, and only the computed paths set it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SignalStudio.Engine;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Class EnvelopeGenerator2.
    /// </summary>
    /// <seealso cref="SignalStudio.MultiBandPATest.Engine.EnvelopeGenerator" />
    public class EnvelopeGenerator2 : EnvelopeGenerator
    {
        /// <summary>
        /// Names the MATLAB workspace variables and the command line used by the MATLAB path.
        /// </summary>
        private DualBandETMathScriptModel dualBandETMathScriptMode;
        private MatlabServiceBase matlabService;
        private LocalSettings localSettings;
        private double rfSignalFrequency1;
        private double rfSignalFrequency2;
        /// <summary>
        /// The IQ sample rate before oversampling. The generated rate is this times osrET unless
        /// the MATLAB script reports another one.
        /// </summary>
        private double sampleRate;
        private ETAlgorithmType etAlgorithmType;
        /// <summary>
        /// When false, the shaping table is still checked against the envelope range, but it is not
        /// applied.
        /// </summary>
        private bool applyShaping = true;
        /// <summary>
        /// Initializes a new instance of the <see cref="EnvelopeGenerator2"/> class.
        /// </summary>
        /// <param name="envelopeSource">The envelope source.</param>
        /// <param name="osrET">The osr et.</param>
        /// <param name="conversion">The conversion.</param>
        /// <param name="paInputPowerDBs">The pa input power dbs.</param>
        /// <param name="shaping">The shaping.</param>
        /// <param name="envelopeFileType">Type of the envelope file.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="etpsGainDB">The etps gain db.</param>
        /// <param name="vccOffset">The vcc offset.</param>
        /// <param name="vcm">The VCM.</param>
        /// <param name="vccClippingEnabled">if set to <c>true</c> [vcc clipping enabled].</param>
        /// <param name="vccMax">The vcc maximum.</param>
        /// <param name="vccMin">The vcc minimum.</param>
        /// <param name="_dualBandETMathScriptMode">The dual band et math script mode.</param>
        /// <param name="_etAlgorithmType">Type of the et algorithm.</param>
        /// <param name="_applyShaping">if set to <c>true</c> [apply shaping].</param>
        /// <param name="_matlabService">The matlab service.</param>
        /// <param name="_localSettings">The local settings.</param>
        /// <param name="_rfsignalFrequency1">The rfsignal frequency1.</param>
        /// <param name="_rfsignalFrequency2">The rfsignal frequency2.</param>
        /// <param name="_sampleRate">The sample rate.</param>
        public EnvelopeGenerator2(
            EnvelopeSource envelopeSource,
            int osrET,
            ConversionInputType conversion,
            double[] paInputPowerDBs,
            ShapingModel shaping,
            EnvelopeFileTypeEnum envelopeFileType,
            string fileName,
            double etpsGainDB,
            double vccOffset,
            double vcm,
            bool vccClippingEnabled,
            double vccMax,
            double vccMin,
            DualBandETMathScriptModel _dualBandETMathScriptMode,
            ETAlgorithmType _etAlgorithmType,
            bool _applyShaping,
            MatlabServiceBase _matlabService,
            LocalSettings _localSettings,
            double _rfsignalFrequency1,
            double _rfsignalFrequency2,
            double _sampleRate)
            : base(envelopeSource, osrET, conversion, paInputPowerDBs, shaping, envelopeFileType, fileName, etpsGainDB, vccOffset, vcm, vccClippingEnabled, vccMax, vccMin)
            {
            dualBandETMathScriptMode=_dualBandETMathScriptMode;
            etAlgorithmType = _etAlgorithmType;
            matlabService = _matlabService;
            localSettings = _localSettings;
            rfSignalFrequency1 = _rfsignalFrequency1;
            rfSignalFrequency2=_rfsignalFrequency2;
            sampleRate = _sampleRate;
            applyShaping = _applyShaping;
            }

        /// <summary>
        /// Runs the specified connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        public override void Run(Connection connection = null)
        {
            // Reset first, so a user-defined file run leaves the rate at 0.
            SampleRateOfGeneratedEnvelope = 0;
            Output = Calculate2();
        }

        /// <summary>
        /// Calculates the signal.
        /// </summary>
        /// <returns>System.Single[].</returns>
        /// <exception cref="System.IO.FileNotFoundException">User Defined envelope file is not found.</exception>
        /// <exception cref="System.InvalidOperationException">The MATLAB command line is invalid or the MATLAB script failed.</exception>
        public float[] Calculate2()
        {
            float[] envelope = null;
            if (envelopeSource == EnvelopeSource.UserDefined)
            {
                // A missing file stops the run, and no envelope is produced.
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("User Defined envelope file is not found.");
                }

                if (envelopeFileType == EnvelopeFileTypeEnum.BinFile)
                {
                    // Gets the size of binary file.
                    byte[] allBytes = Tools.ReadBytes(fileName);
                    // Each sample uses two bytes, so a file with an odd size drops its last byte.
                    int size = allBytes.Length;
                    int index = 0;

                    // 1 vector element needs 2 bytes.
                    int length = size / 2;
                    envelope = new float[length];
                    for (int i = 0; i < length; i++)
                    {
                        // Samples are big-endian: the high byte is shifted left by 8 and the low
                        // byte added. The short cast lets the high bit wrap negative. For example,
                        // bytes 0x01 0x02 give 258, and 0xFF 0xFE give 65534, which wraps to -2
                        // before scaling.
                        short val = allBytes[index++];
                        val = (short)((val << 8) + allBytes[index++]);
                        envelope[i] = val * 3.0518509E-05f;
                    }
                }
                else if (envelopeFileType == EnvelopeFileTypeEnum.Matlab)
                {
                    // Passes a null variable name to MatlabDataFile.
                    string variableName = null;
                    var dataFile = new MatlabDataFile(fileName, variableName);
                    envelope = dataFile.ReadSingle().ToArray();
                }
            }
            else
            {
                envelope = InternalCaculate2();
            }
            return envelope;

        }

        private float[] InternalCaculate2()
        {
            float[] values = new float[Input[0].IQArray().ToComplexFArray().Length * this.osrET];
            // Hardware-preparation mode and the alignment engine use the built-in envelope sum.
            // Every other case runs the MATLAB command line.
            if(etAlgorithmType == ETAlgorithmType.HWPreparation || EngineType == EngineType.Allignment)
            {
                values = InternalCreateEnvelope();
            }
            else
            {
                values = UserDefinedCreateEnvelope();
            }

            //apply shaping table
            ModelCollection<VoltageMapping> mappings = shaping.Items;
            // Negative RF entries in the shaping table are clamped to 0 before being used as the
            // lookup axis.
            var shapingRf = mappings.Select(mapping => (float)(mapping.RF < 0.0 ? 0.0 : mapping.RF)).ToArray();
            var shapingEt = mappings.Select(mapping => (float)mapping.ET).ToArray();
            float maxShapingETVRef = shapingRf.Max();
            float minShapingETVRef = shapingRf.Min();

            float maxEnvelopeVRef = values.Max();
            float minEnvelopeVRef = values.Min();

            // An envelope outside the table's RF range only logs a warning; the run continues.
            if (maxEnvelopeVRef > maxShapingETVRef)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Max = {0:F3}, Shaping Table Max = {1:F3}.",
                                        maxEnvelopeVRef, maxShapingETVRef));
            }
            if (minEnvelopeVRef < minShapingETVRef)
            {
                Log.Warning(string.Format("Current shaping table can't include the actual RF power setting. Envelope Min = {0:F3}, Shaping Table Min = {1:F3}.",
                                        minEnvelopeVRef, minShapingETVRef));
            }

            if (applyShaping)
            {
                // Maps each envelope value through the table, with the RF column as x and the ET
                // column as y. Afterwards the result is read from values, so the mapping is done
                // in that array.
                EnvelopeGenerator.ApplyLinearInterpolate(shapingRf, shapingEt, values);
            }

            if (vccClippingEnabled)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Limits each sample to the range [vccMin, vccMax].
                    values[i] = Function.Clip(values[i], (float)vccMin, (float)vccMax);
                }
            }

            // Both names refer to the values array, so the conversion below overwrites values, and
            // that converted array is returned.
            float[] output = values;
            float[] final = values;
                // Converted to final waveform
                float etpsLinearGain = (float)Math.Pow(10, etpsGainDB / 20);
                // The gain is treated as an amplitude dB value. For example, 6 dB gives 10^0.3 ≈
                // 1.995, so a value of 3.0 with a Vcc offset of 1.0 becomes (3.0 − 1.0) / 1.995 ≈
                // 1.0.
                for (int i = 0; i < output.Length; i++)
                {
                    final[i] = (output[i] - (float)vccOffset) / etpsLinearGain;
                }
            
            return values;
        }

        /// <summary>
        /// Internals the create envelope.
        /// </summary>
        /// <returns>System.Single[].</returns>
        public float[] InternalCreateEnvelope()
        {
            // The index counts the inputs and tells ApplyScaling which band's scaling to use.
            int index = 0;
            // The output length comes from the first input's IQ length times osrET. Each later
            // input's envelope must be at least that long, because the sum loop indexes it up to
            // this length.
            float[] values = new float[Input[0].IQArray().ToComplexFArray().Length * this.osrET];
            foreach (SmallWaveform64 sg in Input)
            {
                ComplexF[] iq = sg.IQArray().ToComplexFArray();
                // Upsamples the IQ by osrET before taking the magnitude envelope, so every band
                // shares the output sample rate.
                ComplexF[] interpolated = DspMethods.Interpolate(iq, osrET, -1.0);
                float[] envelope = EnvelopeGenerator.CalculateNormalizedEnvelope(interpolated);
                // Scaling is skipped when the conversion type has the value 0. Otherwise it uses
                // the original IQ and the band index.
                if (conversion != 0)
                {
                    ApplyScaling(iq, envelope, index);
                }
                for (long i = 0L; i < values.Length; i++)
                {
                    values[i] += envelope[i];
                }
                index++;
            }
            SampleRateOfGeneratedEnvelope = sampleRate * osrET;
            return values;
        }

        /// <summary>
        /// Userdefined the create envelope.
        /// </summary>
        /// <returns>System.Single[].</returns>
        /// <exception cref="System.InvalidOperationException">The MATLAB command line is invalid or the MATLAB script failed.</exception>
        public float[] UserDefinedCreateEnvelope()
        {
            float[] envelope = new float[Input[0].IQArray().ToComplexFArray().Length * this.osrET];

            var dualbandmodel = dualBandETMathScriptMode;
            // Extracts the function name between '=' and '('. For "y = myfunc(a,b)", '=' is at 2
            // and '(' at 10, so numLen = 7 and Substring(3, 7) trims to "myfunc". With no '=' the
            // name starts at 0, and with no '(' it runs to the end.
            int indexofFunction = Math.Max(dualbandmodel.CommandLine.IndexOf('='),-1);
            int indexOfParam = dualbandmodel.CommandLine.IndexOf('(');
            if (indexOfParam < 0)
            {
                indexOfParam = dualbandmodel.CommandLine.Length;
            }
            int numLen = indexOfParam - 1 - indexofFunction;
            // A command line with nothing between '=' and '(' is rejected before MATLAB is
            // contacted.
            if (numLen <= 0)
            {
                throw new InvalidOperationException("Invalid MATLAB command line.");
            }
            string functionName = dualbandmodel.CommandLine.Substring(indexofFunction + 1, numLen).Trim();
            string savedCurrentFolder = matlabService.Invoke("pwd");
            bool exists = false;
            if (!exists)
            {
                // First looks for the function beside the configured MATLAB file.
                exists = CheckFolder(Path.GetDirectoryName(dualbandmodel.MatlabFilePath),functionName);
            }
            // The fallback samples folder is searched only when the command line has not been
            // changed.
            if (!exists && !DualBandETMathScriptModel.CommandLineChanged)
            {
                exists = CheckFolder("C:\\ProgramData\\Keysight\\Signal Studio\\PA Test\\Samples", functionName);
            }

            if (!exists)
            {
                // A function file that cannot be found is not an error. The command is still
                // executed and must resolve from MATLAB's own path.
                Log.WriteLine(TraceLevel.Warning, "User defined matlab file is not found, will execute function directly");
            }
            int index = 0;
            // The first input goes to ETInputIQ1, and any later input goes to ETInputIQ2.
            foreach (SmallWaveform64 sg in Input)
            {
                Complex[] iq = sg.IQArray();
                Complex[] interpolated = DspMethods.Interpolate(iq, osrET, -1.0);
                if (index == 0)
                {
                    matlabService.PutComplexArray(dualbandmodel.ETInputIQ1, interpolated);
                }
                else
                {
                    matlabService.PutComplexArray(dualbandmodel.ETInputIQ2, interpolated);
                }
                index++;
            }
            // Requires at least two PA input powers, one per band.
            matlabService.PutWorkspaceData(dualbandmodel.PAInputPower1, "base", paInputPowerDBs[0]);
            matlabService.PutWorkspaceData(dualbandmodel.PAInputPower2, "base", paInputPowerDBs[1]);
            matlabService.PutWorkspaceData(dualbandmodel.PAInputFrequency1, "base", rfSignalFrequency1);
            matlabService.PutWorkspaceData(dualbandmodel.PAInputFrequency2, "base", rfSignalFrequency2);
            // Both rates start as sampleRate × osrET, for example 100e6 × 4 = 400e6. The script
            // may overwrite OutputEnvelopeSampleRate, which is read back after it runs.
            matlabService.PutWorkspaceData(dualbandmodel.InputIQSampleRate, "base", sampleRate* osrET);
            matlabService.PutWorkspaceData(dualbandmodel.OutputEnvelopeSampleRate, "base", sampleRate*osrET);
            matlabService.Execute(dualbandmodel.CommandLine);

            double[] targetDatas = matlabService.GetDoubleArray(dualbandmodel.CombinedEnvelope);
            SampleRateOfGeneratedEnvelope = matlabService.GetDoubleValue(dualbandmodel.OutputEnvelopeSampleRate, "base");

            // A returned rate of 0 falls back to sampleRate × osrET. Any other value is logged as
            // a change.
            if (SampleRateOfGeneratedEnvelope == 0)
            {
                SampleRateOfGeneratedEnvelope = sampleRate * osrET;
            }
            else
            {
                Log.Info("Sample rate has been changed to: {0}M Sa/s from {1}M Sa/s", SampleRateOfGeneratedEnvelope/1000000 , sampleRate * osrET/ 1000000);
            }

            // A null result means the script did not produce the combined-envelope variable. The
            // exception is thrown only after the sample rate has already been read back.
            if (targetDatas == null)
            {
                throw new InvalidOperationException("Failed to execute MATLAB script, please check the settings.");
            }
            // MATLAB's working folder after the run is saved to the local settings.
            string currentFolder = matlabService.Invoke("pwd");
            localSettings.MatlabCurrentFolder = currentFolder;
            localSettings.Save();

            // The MATLAB doubles are narrowed to float; the script's length determines the
            // envelope length.
            envelope = targetDatas.Select(i => (float)i).ToArray();

            return envelope;

        }

        /// <summary>
        /// Makes MATLAB's working folder the given folder when that folder holds the function file.
        /// The return value says whether the file was found.
        /// </summary>
        private bool CheckFolder(string savedCurrentFolder,string functionName)
        {
            
            bool exists = false;
            if (!string.IsNullOrEmpty(savedCurrentFolder))
            {

                exists = Exists(savedCurrentFolder, functionName);
                if (exists)
                {

                    try
                    {
                        // Single quotes are doubled to escape them inside the quoted MATLAB path.
                        matlabService.Execute("cd '" + savedCurrentFolder.Replace("'", "''") + "'");
                        Log.WriteLine(TraceLevel.Verbose, "Matlab curreng folder is: " + (string)matlabService.Invoke("pwd"));
                    }
                    catch (Exception)
                    {
                        Log.Info("Switching matlab workspace to: " + savedCurrentFolder );
                        // If the direct cd fails, the code changes into each backslash-separated
                        // path component in turn, pausing 200 ms after each.
                        string[] folders = savedCurrentFolder.Split('\\');
                        foreach (string folder in folders)
                        {
                            matlabService.Execute("cd '" + folder.Replace("'", "''") + "\\'");
                            Thread.Sleep(200);
                        }
                    }

                }
            }

            return exists;
        }

        /// <summary>
        /// Counts the function as present when either a .m or a .p file with that name exists in
        /// the folder.
        /// </summary>
        private static bool Exists(string currentFolder, string functionName)
        {
            functionName = functionName.Trim();
            bool exists = false;
            string mFile = System.IO.Path.Combine(currentFolder, functionName + ".m");
            string pFile = System.IO.Path.Combine(currentFolder, functionName + ".p");
            if (System.IO.File.Exists(mFile) || System.IO.File.Exists(pFile))
            {
                exists = true;
            }

            return exists;
        }
    }
}
