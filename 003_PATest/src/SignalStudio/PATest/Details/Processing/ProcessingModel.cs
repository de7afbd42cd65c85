/*
 * Holds the settings of a waveform-processing page and performs two file-to-file operations on
 * complex I/Q samples. One resamples a waveform; the other wraps it in a burst padded with
 * zero-valued gap samples. Input and output file types are chosen by extension (.mat, .txt or
 * .csv) in CreateInputIQFile and CreateOutputIQFile. Couple keeps the burst timing consistent: it
 * derives T2 from length and sample rate, snaps T1, T3 and T4 to whole samples, enforces a minimum
 * trailing gap and recomputes the duty cycle. GenerateBurst also leaves 1-based marker ranges in
 * WaveformStart and MarkerPattern for the caller to hand on.
 */
using System;
using System.IO;
using SignalStudio.Engine;
using SignalStudio.Framework;

namespace SignalStudio.PATest.Details.Processing
{
    public class ProcessingModel : ModelBase
    {
        const string catBasic = "1. Basic";
        const string catBurst = "2. Burst";

        public string InputFileName
        {
            get { return InputFileNameSetting.Value; }
            set { InputFileNameSetting.Value = value; }
        }

        public double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }

        public long WaveformLength
        {
            get { return WaveformLengthSetting.Value; }
            set { WaveformLengthSetting.Value = value; }
        }

        public string OutputFileName
        {
            get { return OutputFileNameSetting.Value; }
            set { OutputFileNameSetting.Value = value; }
        }

        public double ResamplingRatio
        {
            get { return ResamplingRatioSetting.Value; }
            set { ResamplingRatioSetting.Value = value; }
        }

        public double NormalizedBandwidth
        {
            get { return NormalizedBandwidthSetting.Value; }
            set { NormalizedBandwidthSetting.Value = value; }
        }

        public bool StartsWithT1Enabled
        {
            get { return StartsWithT1EnabledSetting.Value; }
            set { StartsWithT1EnabledSetting.Value = value; }
        }

        public double RFDutyCycle
        {
            get { return RFDutyCycleSetting.Value; }
            set { RFDutyCycleSetting.Value = value; }
        }

        public double T1LeadInterval
        {
            get { return T1LeadIntervalSetting.Value; }
            set { T1LeadIntervalSetting.Value = value; }
        }

        public double T2WaveformInterval
        {
            get { return T2WaveformIntervalSetting.Value; }
            set { T2WaveformIntervalSetting.Value = value; }
        }

        public double T3LagInterval
        {
            get { return T3LagIntervalSetting.Value; }
            set { T3LagIntervalSetting.Value = value; }
        }

        public double T4IdleInterval
        {
            get { return T4IdleIntervalSetting.Value; }
            set { T4IdleIntervalSetting.Value = value; }
        }

        public int MarkerIndex
        {
            get { return MarkerIndexSetting.Value; }
            set { MarkerIndexSetting.Value = value; }
        }

        public string WaveformStart
        {
            get { return WaveformStartSetting.Value; }
            set { WaveformStartSetting.Value = value; }
        }

        public string MarkerPattern
        {
            get { return MarkerPatternSetting.Value; }
            set { MarkerPatternSetting.Value = value; }
        }

        /// <summary>
        /// Reads the whole input into memory, sizes the output from ResamplingRatio and lets
        /// DspMethods.Resample fill it; NormalizedBandwidth is passed through unchanged.
        /// </summary>
        public void Resample()
        {
            var inputFile = CreateInputIQFile();
            var inData = inputFile.ReadComplex64().DirectToArray();
            // Adding 0.5 before truncation rounds to the nearest sample count. For example, 10000
            // samples at ratio 2.0 give 20000.5, which truncates to 20000; at ratio 1.00005 they
            // give 10001.
            var outLen = (int)(inData.Length * ResamplingRatio + 0.5);
            var outData = new Complex[outLen];
            var normalizedBandwidth = NormalizedBandwidth;
            DspMethods.Resample(inData, outData, normalizedBandwidth);

            var outputFile = CreateOutputIQFile();
            outputFile.WriteComplex64(outData);
        }

        /// <summary>
        /// Builds the output from four sections: the T1 gap, the waveform read from file, the T3
        /// gap and the T4 gap. The gaps are new Complex arrays, so they hold zero samples.
        /// </summary>
        public void GenerateBurst()
        {
            var inputFile = CreateInputIQFile();

            var sampleRate = SampleRate;
            // T2 is refreshed here as well as in Couple, so it matches the current length and rate
            // even if Couple has not run.
            T2WaveformInterval = WaveformLength / SampleRate;

            // Gap lengths are floored to whole samples; for example, T1 = 1e-6 s at 5e6 Hz gives 5
            // samples.
            var t1Len = (int)Math.Floor(T1LeadInterval * sampleRate);
            var t3Len = (int)Math.Floor(T3LagInterval * sampleRate);
            var t4Len = (int)Math.Floor(T4IdleInterval * sampleRate);

            var emptyData1 = new Complex[t1Len];
            // Marker positions below use the length actually read from file, not WaveformLength,
            // so they match the written data even if the two differ.
            var waveformData = inputFile.ReadComplex64().DirectToArray();
            var emptyData2 = new Complex[t3Len];
            var emptyData3 = new Complex[t4Len];

            Complex[] outData;
            // With StartsWithT1 the order is T1, waveform, T3, T4; otherwise T1 moves to the end
            // as waveform, T3, T4, T1.
            if (StartsWithT1Enabled)
            {
                outData = Function.Concat(emptyData1, waveformData, emptyData2, emptyData3);
                // Example with t1 = 5, 10000 waveform samples and t3 = 5: MarkerPattern is
                // "1,10010", covering everything up to the end of the T3 gap. WaveformStart is
                // "6,105", a 100-sample window starting at the first waveform sample.
                MarkerPattern = string.Format("1,{0}", (emptyData1.Length + waveformData.Length) + emptyData2.Length);
                WaveformStart = string.Format("{0},{1}", emptyData1.Length + 1, emptyData1.Length + 100);
            }
            else
            {
                outData = Function.Concat(waveformData, emptyData2, emptyData3, emptyData1);
                // Example with 10000 waveform samples, t3 = 5, t4 = 5000 and t1 = 5, for a total
                // of 15010: MarkerPattern is "1,10005;15005,15010", two ranges separated by a
                // semicolon.
                MarkerPattern = string.Format("1,{0};{1},{2}", waveformData.Length + emptyData2.Length, waveformData.Length + emptyData2.Length + emptyData3.Length, outData.Length);
                // The waveform is first here, so its 100-sample start window is always samples 1
                // to 100.
                WaveformStart = string.Format("{0},{1}", 1, 100);
            }

            var outputFile = CreateOutputIQFile();
            outputFile.WriteComplex64(outData);
        }

        /// <summary>
        /// Throws IOException when the name is empty or the file does not exist. The extension test
        /// ignores case, and any extension other than .mat, .txt or .csv returns null.
        /// </summary>
        IQFile CreateInputIQFile()
        {
            IQFile file = null;
            if (string.IsNullOrEmpty(InputFileName) ||
                !File.Exists(InputFileName))
                throw new IOException("File is not found");

            if (InputFileName.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
                file = new IQMatlabFile(InputFileName, "");
            else if (InputFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                     InputFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                file = new IQTextFile(InputFileName);

            return file;
        }

        /// <summary>
        /// Only an empty name is rejected, with InvalidOperationException; the file need not exist
        /// yet. As for input, an unrecognized extension returns null.
        /// </summary>
        IQFile CreateOutputIQFile()
        {
            if (string.IsNullOrEmpty(OutputFileName))
                throw new InvalidOperationException("Output file name is empty.");

            IQFile file = null;
            if (OutputFileName.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
                file = new IQMatlabFile(OutputFileName, "");
            else if (OutputFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                     OutputFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                file = new IQTextFile(OutputFileName);

            return file;
        }

        /// <summary>
        /// The argument is ignored; all derived burst values are recomputed from the current
        /// settings. Example: 5e6 Hz, 10000 samples, T1 = T3 = 1e-6 s and T4 = 1e-3 s give T2 =
        /// 2e-3 s, sample counts 5, 10000, 5 and 5000, and a duty cycle of 10000 / 15010 × 100 ≈
        /// 66.62 %.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            var sampleRate = SampleRate;
            T2WaveformInterval = WaveformLength / SampleRate;

            var t1Len = (int)Math.Floor(T1LeadInterval * sampleRate);
            var t2Len = (int)WaveformLength;
            var t3Len = (int)Math.Floor(T3LagInterval * sampleRate);
            var t4Len = (int)Math.Floor(T4IdleInterval * sampleRate);

            // The trailing gaps T3 and T4 together must span at least 60 samples, and T4 takes up
            // the shortfall. For example, t3 = 5 and t4 = 0 become t4 = 55. T1 is not counted
            // toward this minimum.
            if (t4Len + t3Len < 60)
                t4Len = 60 - t3Len;

            RFDutyCycle = ((double)t2Len / (double)(t1Len + t2Len + t3Len + t4Len)) * 100.0;
            // Writing the floored counts back snaps each interval to a whole number of samples;
            // for example, T1 = 1.3e-6 s at 5e6 Hz floors to 6 samples and becomes 1.2e-6 s.
            T1LeadInterval = t1Len / sampleRate;
            T3LagInterval = t3Len / sampleRate;
            T4IdleInterval = t4Len / sampleRate;
        }

        /// <summary>
        /// The file filter offers the same three extensions that CreateInputIQFile recognizes.
        /// </summary>
        public StringSetting InputFileNameSetting = new StringSetting("InputFileName")
            .Init(string.Empty)
            .Text("Input File", catBasic, "")
            .Editor(new OpenFileEditor
            {
                Filter = "MAT (*.mat)|*.mat|TXT (*.txt)|*.txt|CSV (*.csv)|*.csv"
            })
            .DisplayIndex(10);

        public DoubleSetting SampleRateSetting = new DoubleSetting("SampleRate")
            .Init(5e6, 1e6, 8e9, 0.0)
            .Text("Sample Rate", catBasic, "")
            .Converter(new Frequency<Digit.D0>())
            .DisplayIndex(20);

        public Int64Setting WaveformLengthSetting = new Int64Setting("WaveformLength")
            .Init(10000L, 0L, 0x40000000L, 0L)
            .Text("Waveform Length", catBasic, "")
            .DisplayIndex(30);

        public StringSetting OutputFileNameSetting = new StringSetting("OutputFileName")
            .Init(string.Empty)
            .Text("Output File", catBasic, "")
            .Editor(new SaveFileEditor
            {
                Filter = "*.mat|*.mat|*.txt|*.txt|*.csv|*.csv",
            })
            .DisplayIndex(40);

        public DoubleSetting ResamplingRatioSetting = new DoubleSetting("ResamplingRatio")
            .Init(2.0, 0.0001, 10000.0, 0.0)
            .Text("Resampling Ratio", catBasic, "")
            .DisplayIndex(50);

        public DoubleSetting NormalizedBandwidthSetting = new DoubleSetting("NormalizedBandwidth")
            .Init(-1.0, -1.0, 1000.0, 0.0)
            .Text("Normalized Bandwidth", catBasic, "")
            .DisplayIndex(60);

        public BoolSetting StartsWithT1EnabledSetting = new BoolSetting("StartsWithT1Enabled")
            .Init(false)
            .Text("Starts With T1", catBurst, "")
            .DisplayIndex(10)
            .Converter(BoolOnOffConverter.Instance);

        /// <summary>
        /// Read-only in the grid, because Couple computes it from the sample counts of the four
        /// intervals.
        /// </summary>
        public DoubleSetting RFDutyCycleSetting = new DoubleSetting("RFDutyCycle")
            .Init(50.0, 0.0, 100.0, 0.0)
            .Text("Duty Cycle", catBurst, "")
            .Converter(new Percent<Digit.D3>())
            .DisplayIndex(20)
            .ReadOnly(true);

        public DoubleSetting T1LeadIntervalSetting = new DoubleSetting("T1LeadInterval")
            .Init(1e-6, 0.0, 100e-6, 0.0)
            .Text("T1 (Lead Interval)", catBurst, "")
            .Converter(new ShortTime())
            .DisplayIndex(30);

        /// <summary>
        /// Read-only in the grid, because Couple and GenerateBurst derive it as WaveformLength /
        /// SampleRate.
        /// </summary>
        public DoubleSetting T2WaveformIntervalSetting = new DoubleSetting("T2WaveformInterval")
            .Init(2e-3, 1e-6, 10.0, 0.0)
            .Text("T2 (Waveform Interval)", catBurst, "")
            .Converter(new ShortTime())
            .DisplayIndex(40)
            .ReadOnly(true);

        public DoubleSetting T3LagIntervalSetting = new DoubleSetting("T3LagInterval")
            .Init(1e-6, 0.0, 10e-6, 0.0)
            .Text("T3 (Lag Interval)", catBurst, "")
            .Converter(new ShortTime())
            .DisplayIndex(50);

        public DoubleSetting T4IdleIntervalSetting = new DoubleSetting("T4IdleInterval")
            .Init(1e-3, 0.0, 60.0, 0.0)
            .Text("T4 (Idle Interval)", catBurst, "")
            .Converter(new ShortTime())
            .DisplayIndex(60);

        /// <summary>
        /// Read only by ProcessingViewModel.GenerateBurst, which copies MarkerPattern to marker 2
        /// only when this is 2.
        /// </summary>
        public Int32Setting MarkerIndexSetting = new Int32Setting("MarkerIndex")
            .Init(2, 1, 4, 0)
            .Text("Marker Index", catBurst, "");

        /// <summary>
        /// WaveformStart and MarkerPattern are outputs filled by GenerateBurst. Each holds 1-based
        /// "start,end" sample ranges, and MarkerPattern may hold two ranges separated by ";".
        /// </summary>
        public StringSetting WaveformStartSetting = new StringSetting("WaveformStart")
            .Init(string.Empty)
            .Text("Waveform Start", catBurst, "");

        public StringSetting MarkerPatternSetting = new StringSetting("MarkerPattern")
            .Init(string.Empty)
            .Text("Marker Pattern", catBurst, "");
    }
}
