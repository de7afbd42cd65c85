/*
 * Captures an I/Q waveform from a signal analyzer over a Connection and stores it as Complex
 * samples. CaptureIQWaveform sets up waveform mode, frequency, sample rate and trigger. It then
 * queries the analyzer's maximum sample rate and chooses one of four capture routines: direct,
 * fast, low-rate capture with resampling, or a filter-based path for analyzers below 50 MHz. After
 * capture it calculates PAPR and average power, stores their sum as IQMeasurePeakPower, and
 * mirrors the spectrum on request by negating the imaginary parts. PxiWaveformCapture replaces
 * this with a shorter sequence that captures straight from the connection's SignalAnalyzer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SignalStudio.Engine;

namespace SignalStudio
{
    public class WaveformCapture : EngineBase
    {
        public double Frequency { get; set; }
        public SATriggerSource TriggerSource { get; set; }
        public double TriggerDelay { get; set; }
        public int NumberOfSamples { get; set; }
        public double SampleRate { get; private set; }
        public int RefPower { get; private set; }
        public AutoManual RefPowerMode { get; private set; }
        public bool MirrorSpectrumEnabled { get; set; }
        public bool FastCaptureEnabled { get; set; }
        public bool RangeWithRefPower { get; set; }
        public Complex[] Output { get; protected set; }
        public double IQMeasurePeakPower { get; protected set; }

        /// <summary>
        /// Trigger level sent with every external trigger source. The invariant culture keeps a '.'
        /// decimal separator in the command text.
        /// </summary>
        private double _triggerLevel = 0.8;
        public WaveformCapture(IServiceProvider serviceProvider,
            double frequency, SATriggerSource triggerSource, double triggerDelay, double sampleRate,
            AutoManual refPowerMode, int refPower, long capturedLength, bool mirrorSpectrumEnabled, bool fastCaptureEnabled, double triggerLevel = 0.8)
            : base(serviceProvider)
        {
            Frequency = frequency;
            TriggerSource = triggerSource;
            TriggerDelay = triggerDelay;
            SampleRate = sampleRate;
            RefPowerMode = refPowerMode;
            RefPower = refPower;
            // Stored as int, so the requested length must fit in an int.
            NumberOfSamples = (int)capturedLength;
            MirrorSpectrumEnabled = mirrorSpectrumEnabled;
            FastCaptureEnabled = fastCaptureEnabled;
            // Always true after construction, so each capture routine sets the analyzer range from
            // RefPowerMode unless a caller clears it.
            RangeWithRefPower = true;
            _triggerLevel = triggerLevel;
        }

        /// <summary>
        /// Only replaces RefPower, which later sets the auto-range peak or the manual range.
        /// </summary>
        public void Initialize(int refPower)
        {
            RefPower = refPower;
        }

        public override void Run(Connection connection = null)
        {
            // Stores the captured samples in Output for callers that read them after Run.
            Output = CaptureIQWaveform(connection, NumberOfSamples);
        }

        public virtual Complex[] CaptureIQWaveform(Connection connection, int numSamples)
        {
            var output = new Complex[numSamples];
            
            var sa = connection.SA;
            sa.Log = Log;
            sa.HardwareResource.UpdateConnection(sa);
            sa.TimeoutInMS = 20 * 1000;
            sa.Send("INST:SEL BASIC");
            sa.Send("CONF:WAV");
            sa.Frequency = Frequency;
            sa.WaveformFilterType = WaveformFilterType.Flattop;
            sa.SampleRate = SampleRate;
            sa.TriggerSource = TriggerSource;
            // Trigger source and delay are set again inside each capture routine after the sample
            // rate changes.
            sa.CheckIFPathTriggerStatus(TriggerSource);
            sa.TriggerDelay = TriggerDelay;
            // Logs the trigger source read back from the analyzer and notes when it differs from
            // the requested one.
            Log.WriteLine(TraceLevel.Verbose, "Trigger source of signal analyzer: " + sa.TriggerSource + "," + (sa.TriggerSource == TriggerSource ? " " : "failed to set"));

            if (sa.TriggerSource == SATriggerSource.External1)
            {
                sa.Send("TRIG:EXT1:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External2)
            {
                sa.Send("TRIG:EXT2:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External3)
            {
                sa.Send("TRIG:EXT3:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            Thread.Sleep(500);

            // RefPower is passed as the peak level to each routine's AutoRange call.
            var peak = RefPower;
            sa.SendNumber("CORR:SA:GAIN ", 0);


            if (sa.HardwareResource.ModelNumber.ToUpper() == "N9020A")
            {
                if (sa.HardwareResource.Has("EP2"))
                {
                    sa.Send(":WAVeform:FREQuency:SYNT 3");
                }
            }

            double maxSupportedSampleRate = sa.QueryNumber("WAV:SRAT? MAX");
            var captureSampleRate = SampleRate;

            // Rejects a rate of 1 or less, whether requested or reported, before it is used in
            // divisions and ratios.
            if (maxSupportedSampleRate <= 1 || captureSampleRate <= 1)
                throw new InvalidOperationException("The sample rate is incorrect.");

            // Example: with a maximum of 160 MHz and a request of 100 MHz, canItDoIt is true. With
            // a maximum of 300 MHz, fastCapture is false even when enabled, because it requires a
            // maximum below 300 MHz.
            var canItDoIt = maxSupportedSampleRate >= 50e6 
                && captureSampleRate <= maxSupportedSampleRate;
            var fastCapture = FastCaptureEnabled && 50e6 <= maxSupportedSampleRate 
                && maxSupportedSampleRate < 300e6;

            // This branch is reached when the maximum is below 50 MHz or the request exceeds it.
            // The size warning is logged only in the second case.
            if (!canItDoIt)
            {
                if (captureSampleRate > maxSupportedSampleRate) Log.Warning("The signal analyzer maximum sample rate {0}. Please use a signal analyzer that can support {1} sample rate.", ((double)maxSupportedSampleRate).To<SampleRate>(-1), SampleRate);
                if (fastCapture)
                {
                    CaptureWithLowSampleRate(sa, output, maxSupportedSampleRate, peak, true);
                }
                else if(maxSupportedSampleRate < 50e6)
                {
                    Log.Warning("The signal analyzer needs option B40 or above.");
                    // Below 50 MHz the fast flag is ignored, because fastCapture already requires
                    // a maximum of at least 50 MHz.
                    CaptureWithLowSampleRateOld(sa, output, captureSampleRate, peak);
                }
                else
                {
                    CaptureWithLowSampleRate(sa, output, maxSupportedSampleRate, peak, false);
                }
            }
            else
            {
                if (fastCapture)
                {
                    FastCapture(sa, output, captureSampleRate, peak);
                }
                else
                {
                    Capture(sa, output, captureSampleRate, peak);
                }
            }
            
            double papr, avgpower;
            StaticMethods.CalculatePAPR(output, out papr, out avgpower);
            // Both values are in dB units, so peak power is the average power in dBm plus PAPR in
            // dB. For example, -10 dBm plus 8 dB gives -2 dBm.
            IQMeasurePeakPower =  avgpower + papr;  
            Log.Info("The PAPR of captured signal is {0:F3} dB.", papr);
            Log.Info("The average power of captured signal is {0:F3} dBm.", avgpower);

            if (MirrorSpectrumEnabled)
            {
                // Negating the imaginary part conjugates each sample, which mirrors the spectrum
                // around the center frequency.
                for (int i = 0; i < output.Length; i++)
                {
                    output[i].Imaginary = -output[i].Imaginary;
                }
            }

            return output;
        }

        /// <summary>
        /// Direct capture at the requested rate, which the analyzer supports. One analyzer sample
        /// maps to each output sample with no resampling.
        /// </summary>
        private void Capture(
            SignalAnalyzer sa,
            Complex[] output,
            double captureSampleRate,
            int PeakPowerInDb)
        {
            sa.Send("IFP:AUTO ON");
            Thread.Sleep(500);
            sa.SampleRate = captureSampleRate;
            Thread.Sleep(500);
            sa.TriggerSource = TriggerSource;
            sa.CheckIFPathTriggerStatus(TriggerSource);
            sa.TriggerDelay = TriggerDelay;
            if (sa.TriggerSource == SATriggerSource.External1)
            {
                sa.Send("TRIG:EXT1:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External2)
            {
                sa.Send("TRIG:EXT2:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External3)
            {
                sa.Send("TRIG:EXT3:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            Thread.Sleep(500);
            // The sweep time covers all samples at the requested rate plus 10 µs. For example,
            // 100000 samples at 100 MHz give 0.00101 s.
            var duration = ((double)output.Length) / SampleRate + 0.00001;
            sa.Send("WAV:SWE:TIME " + duration.ToString(CultureInfo.InvariantCulture));
            sa.Send(":INIT:CONT OFF");

            // Auto mode ranges from the peak value and logs when AutoRange reports ADC overrange.
            // Manual mode applies RefPower directly.
            if (RangeWithRefPower)
            {
                if (RefPowerMode == AutoManual.Auto)
                {
                    if (sa.AutoRange(PeakPowerInDb, String.Empty))
                    {
                        Log.Info("Signal analyzer ADC overrange!");
                    }
                }
                else
                {
                    sa.AdjustRange(RefPower);
                }
            }

            var captureSampleCount = output.Length;
            var captureOut = new ComplexF[captureSampleCount];
            Log.Info("Start capturing the I/Q waveform.");
            sa.Capture(captureOut);
            Log.Info("{0} samples are captured.", captureOut.Length);

            var _output = captureOut;
            // Copies the single-precision capture into the caller's Complex array element by
            // element.
            for (int i = 0; i < output.Length; i++)
            {
                output[i].Real = _output[i].Real;
                output[i].Imaginary = _output[i].Imaginary;
            }
        }

        private void CaptureWithLowSampleRateOld(
            SignalAnalyzer sa,
            Complex[] output,
            double captureSampleRate,
            int PeakPowerInDb)
        {
            // 输入采样率中间速率不足, 可以抽取; 但是小于10MHz,抽取时滤波器系数不准确.
            // 所以现在暂时直接升采样到15MHz捕获,捕获完后降采样.
            double filterBW = (SampleRate < 10e6) ? 10e6 : 25e6;

            // The bandwidth is read back after setting it, and the exact value that comes back
            // decides the capture rate. A bandwidth other than 10 MHz or 25 MHz leaves the
            // requested rate unchanged.
            sa.WaveformDigitalIFBandwidth = filterBW;
            sa.WaveformFilterType = WaveformFilterType.Flattop;
            filterBW = sa.WaveformDigitalIFBandwidth;

            if (filterBW == 10.0e6)
            {
                captureSampleRate = 15.0e6;
            }
            else if (filterBW == 25.0e6)
            {
                captureSampleRate = 45.0e6;
            }
            sa.SampleRate = captureSampleRate;

            // The sweep time is based on the requested SampleRate, not on the raised capture rate.
            var duration = ((double)output.Length) / SampleRate + 0.00001;
            sa.Send("WAV:SWE:TIME " + duration.ToString(CultureInfo.InvariantCulture));
            sa.Send(":INIT:CONT OFF");

            if (RangeWithRefPower)
            {
                if (RefPowerMode == AutoManual.Auto)
                {
                    if (sa.AutoRange(PeakPowerInDb, String.Empty))
                    {
                        Log.Info("Signal analyzer ADC overrange!");
                    }
                }
                else
                {
                    sa.AdjustRange(RefPower);
                }
            }

            // The two numbers are approximated as a ratio of small integers within 1e-6. For a
            // pair (64, 125), which fits 7.68 MHz output from a 15 MHz capture, an odd second
            // number is doubled together with the first, giving (128, 250).
            var inputOutputRatio = SampleRate / captureSampleRate;
            Tuple<int, int> temp;
            temp = Function.RationalApproximate(inputOutputRatio, 1.0e-6);

            int numberOfInput = temp.Item1;
            int numberOfOutput = temp.Item2;
            if ((numberOfOutput % 2) == 1)
            {
                numberOfOutput = numberOfOutput * 2;
                numberOfInput = numberOfInput * 2;
            }
            // The capture is rounded up to whole blocks. For 10000 outputs with (128, 250):
            // ceil(10000 / 128) = 79 blocks, so 79 × 250 = 19750 samples are captured.
            int captureSampleCount = (int)Math.Ceiling(((double)output.Length) / numberOfInput) * numberOfOutput;
            var captureOut = new ComplexF[captureSampleCount];
            Log.Info("Start capturing the I/Q waveform.");
            sa.Capture(captureOut);
            Log.Info("{0} samples are captured.", captureOut.Length);

            var _output = captureOut;
            if (output.Length != captureSampleCount)
            {
                // The resampled buffer holds whole blocks of outputs, 79 × 128 = 10112 in the
                // example. Only the first output.Length of them are copied. The third argument, 10
                // MHz / 15 MHz ≈ 0.667, scales the resampling filter to the captured bandwidth.
                _output = new ComplexF[captureSampleCount / numberOfOutput * numberOfInput];
                DspMethods.Resample(captureOut, _output, filterBW / captureSampleRate);
            }

            for (int i = 0; i < output.Length; i++)
            {
                output[i].Real = _output[i].Real;
                output[i].Imaginary = _output[i].Imaginary;
            }
        }

        /// <summary>
        /// Captures at a rate no higher than the analyzer maximum and resamples the result to
        /// output.Length samples at the requested rate.
        /// </summary>
        private void CaptureWithLowSampleRate(SignalAnalyzer sa, Complex[] output, double maxSupportedSampleRate, int PeakPowerInDb, bool fastCaptureEnabled)
        {
            var inputOutputRatio = maxSupportedSampleRate / SampleRate; 
            Tuple<int, int> temp;
            // Only the second number of the approximated ratio is used. It sets how large the
            // block of output samples must be.
            temp = Function.RationalApproximate(inputOutputRatio, 1.0e-3);

            int numberOfOutput = temp.Item2;
            
            int[] factors = new int[] { 2, 3, 5};
            var factors2 = Function.Factorize(output.Length).Reverse().ToArray();
            
            int minIQSampleRatio = 1;
            // Multiplies factors of output.Length, in the reverse of the order Function.Factorize
            // returns them, until the product reaches numberOfOutput or the factors run out. The
            // product therefore always divides output.Length exactly.
            for (int i = 0; i < factors2.Length; ++i)
            {
                if (minIQSampleRatio >= numberOfOutput) break;
                minIQSampleRatio = minIQSampleRatio * factors2[i];
                
            }
            
            // The number of captured samples per block, rounded down so the capture rate never
            // exceeds the maximum. It then moves down, by at most 10%, to the first count that
            // Function.Divide with 2, 3 and 5 reduces to 1. If none is found, the rounded value is
            // kept.
            var restSampleRate = (int)Math.Floor(minIQSampleRatio * maxSupportedSampleRate / SampleRate);
            var lowerBound = (int)Math.Floor(0.9 * restSampleRate);
            int divisor_restSampleRate = restSampleRate;
            for (int i = restSampleRate; i >= lowerBound; --i)
            {
                if (Function.Divide(i, factors) == 1)
                {
                    divisor_restSampleRate = i;
                    break;
                }
            }

            //扩展采样点
            int capturesampleCnt = output.Length / minIQSampleRatio * divisor_restSampleRate;

            // Example: request 200 MHz, maximum 160 MHz, output 10000, ratio 4/5, and factors
            // starting with 5. That gives minIQSampleRatio 5 and restSampleRate floor(5 × 160 /
            // 200) = 4. If 4 is accepted, 10000 / 5 × 4 = 8000 samples are captured at 200 × 4 / 5
            // = 160 MHz.
            var captureSampleRate = SampleRate * divisor_restSampleRate / minIQSampleRatio;

            sa.Send("IFP:AUTO ON");
            Thread.Sleep(500);
            sa.SampleRate = captureSampleRate;
            Thread.Sleep(500);
            sa.TriggerSource = TriggerSource;
            sa.CheckIFPathTriggerStatus(TriggerSource);
            sa.TriggerDelay = TriggerDelay;
            if (sa.TriggerSource == SATriggerSource.External1)
            {
                sa.Send("TRIG:EXT1:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External2)
            {
                sa.Send("TRIG:EXT2:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External3)
            {
                sa.Send("TRIG:EXT3:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            Thread.Sleep(500);
            sa.Send(":INIT:CONT OFF");

            if (RangeWithRefPower)
            {
                if (RefPowerMode == AutoManual.Auto)
                {
                    if (sa.AutoRange(PeakPowerInDb, String.Empty))
                    {
                        Log.Info("Signal analyzer ADC overrange!");
                    }
                }
                else
                {
                    sa.AdjustRange(RefPower);
                }
            }
            var captureOut = new ComplexF[capturesampleCnt];
            Log.Info("Start capturing the I/Q waveform.");
            if (fastCaptureEnabled)
            {
                sa.FastCapture(captureOut);
            }
            else
            {
                sa.Capture(captureOut);
            }
            Log.Info("{0} samples are captured.", captureOut.Length);

            ComplexF[] _output = new ComplexF[output.Length];
            // Resamples the captured count to exactly output.Length samples, for example 8000 to
            // 10000.
            DspMethods.Resample(captureOut, _output, -1.0);

            for (int i = 0; i < output.Length; i++)
            {
                output[i].Real = _output[i].Real;
                output[i].Imaginary = _output[i].Imaginary;
            }
        }

        /// <summary>
        /// Same sequence as Capture, but it sets no sweep time and reads through the analyzer's
        /// FastCapture, one sample per output sample.
        /// </summary>
        private void FastCapture(
            SignalAnalyzer sa,
            Complex[] output,
            double captureSampleRate,
            int PeakPowerInDb)
        {
            sa.Send("IFP:AUTO ON");
            Thread.Sleep(500);
            sa.SampleRate = captureSampleRate;
            Thread.Sleep(500);
            sa.TriggerSource = TriggerSource;
            sa.CheckIFPathTriggerStatus(TriggerSource);
            sa.TriggerDelay = TriggerDelay;
            if (sa.TriggerSource == SATriggerSource.External1)
            {
                sa.Send("TRIG:EXT1:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External2)
            {
                sa.Send("TRIG:EXT2:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (sa.TriggerSource == SATriggerSource.External3)
            {
                sa.Send("TRIG:EXT3:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            Thread.Sleep(500);
            sa.Send(":INIT:CONT OFF");

            if (RangeWithRefPower)
            {
                if (RefPowerMode == AutoManual.Auto)
                {
                    if (sa.AutoRange(PeakPowerInDb, String.Empty))
                    {
                        Log.Info("Signal analyzer ADC overrange!");
                    }
                }
                else
                {
                    sa.AdjustRange(RefPower);
                }
            }
            var captureSampleCount = output.Length;
            var captureOut = new ComplexF[captureSampleCount];
            Log.Info("Start capturing the I/Q waveform.");
            sa.FastCapture(captureOut);
            Log.Info("{0} samples are captured.", captureOut.Length);

            var _output = captureOut;
            for (int i = 0; i < output.Length; i++)
            {
                output[i].Real = _output[i].Real;
                output[i].Imaginary = _output[i].Imaginary;
            }
        }
    }


    /// <summary>
    /// PXI variant: it ignores the trigger level and the reference power settings and resets the
    /// instrument before each capture.
    /// </summary>
    public class PxiWaveformCapture : WaveformCapture
    {
        public PxiWaveformCapture(IServiceProvider serviceProvider,
            double frequency, SATriggerSource triggerSource, double triggerDelay, double sampleRate,
            AutoManual refPowerMode, int refPower, int capturedLength, bool mirrorSpectrumEnabled, bool fastCaptureEnabled)
            : base(serviceProvider,frequency, triggerSource, triggerDelay, sampleRate,
                 refPowerMode, refPower, capturedLength, mirrorSpectrumEnabled, fastCaptureEnabled)
        {
        }

        public override Complex[] CaptureIQWaveform(Connection connection, int numSamples)
        {
            // Uses connection.SignalAnalyzer rather than connection.SA, and expects it to also be
            // an Instrument so it can be reset.
            var sa = connection.SignalAnalyzer;
            var instrument = sa as Instrument;
                        
            instrument.Reset();
            sa.Frequency = Frequency;
            sa.TriggerSource = TriggerSource;
            sa.TriggerDelay = TriggerDelay;
            sa.SampleRate = SampleRate;
            // The capture length is always NumberOfSamples; the numSamples argument is not used
            // here.
            sa.AutoRange(SampleRate, NumberOfSamples);
            // Output is assigned here, and the mirroring below changes it in place. Run then
            // assigns the same array again.
            Output = sa.Capture(NumberOfSamples);

            double PAPR_out;
            double Leveldbm;
            StaticMethods.CalculatePAPR(Output, out  PAPR_out, out Leveldbm);
            Log.WriteLine("Average power of I/Q data: " + Leveldbm + " dBm");
            Log.WriteLine("PAPR of I/Q data: " + PAPR_out);
            IQMeasurePeakPower = Leveldbm + PAPR_out;
            
            if (MirrorSpectrumEnabled)
            {
                for (int i = 0; i < Output.Length; i++)
                {
                    Output[i].Imaginary = -Output[i].Imaginary;
                }
            }

            return Output;
        }
    }
}
