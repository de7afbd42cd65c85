/*
 * Measures the AM-AM delta-EVM of a power amplifier by comparing the captured output IQ with the
 * waveform that was played into it. Initialize sets the capture frequency to the playback
 * frequency and opens a single-sweep analyzer session. Run captures IQ, adds back the output loss,
 * and scales the played reference to the expected PA input level. It then aligns the two vectors
 * coarsely and then finely, and hands both to the measurement manager for AM-AM analysis. A valid
 * delta-EVM becomes Result and is logged with the envelope-tracking delay in effect; Dispose puts
 * the analyzer back into continuous sweep.
 */
using System;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    //用于VSG测量的AM_AM delta-EVM RULE
    public class DeltaEvmRule : MeasurementRule
    {
        #region Constructors

        public DeltaEvmRule(PATestApplication app)
            : base(app)
        {
            //返回给Engine判断是否收敛的指标
            DeltaEVM = 1;
        }

        //收敛指标,默认是1%
        public double DeltaEVM { get; private set; }

        #endregion

        #region Public Methods

        //初始化SA
        public override void Initialize()
        {
            // Both models are cast with as, so a current model of any other type gives null here.
            PlaybackModel signal = App.PlaybackManager.CurrentModel as PlaybackModel;
            CaptureModel capture = App.CaptureManager.CurrentModel as CaptureModel;
            if (capture.Frequency != signal.Frequency)
            {
                capture.Frequency = signal.Frequency;
            }

            sa = new SignalAnalyzer(capture.Address);
            // The reset comes before single-sweep mode and the trigger source are set, because
            // *RST would put both back to their defaults.
            sa.Send("*RST");
            sa.Send(":INIT:CONT OFF");
            sa.TriggerSource = capture.TriggerSource;
        }

        //根据PA的增益和衰减器调整输入输出功率
        private void AjustPaOutputPower(ref Complex[] output)
        {
            // The dB loss becomes an amplitude factor through 10^(dB/20), and samples are scaled
            // in place. For 6 dB the factor is about 1.995.
            var LOut = (double)App.PAModel.LossOut;
            var LOut_scaler = Math.Pow(10, LOut / 20.0f);

            for (int i = 0; i < output.Length; i++)
            {
                output[i].Real *= LOut_scaler;
                output[i].Imaginary *= LOut_scaler;
            }
        }

        private int AjustPaInputPower(Complex[] input, double average, out Complex[] result)
        {
            double amp = App.SignalGeneratorModel.Amplitude;
            double loss = App.PAModel.LossIn;
            // Moves the played waveform, whose average is given in dB, to the generator amplitude
            // minus the input loss. Example: amplitude 0, loss 1 and average -11 give 10^((0 - 1 +
            // 11) / 20), about 3.162.
            double scaler = Math.Pow(10, (amp - loss - average) / 20);
            var len = input.Length;
            result = new Complex[len];

            for (var i = 0; i < len; i++)
            {
                result[i].Real = input[i].Real * scaler;
                result[i].Imaginary = input[i].Imaginary * scaler;
            }

            return len;
        }

        private void RawSync(Complex[] refV, Complex[] sigV, out Complex[] outrefV, out Complex[] outsigV)
        {
            // Time Align
            RawSyncAlg rawsync = new RawSyncAlg();
            rawsync.Run(refV, sigV, out outrefV, out outsigV);
        }

        private void FineSync(
                     Complex[] refV,
                 Complex[] sigV,
                 out Complex[] outrefV,
                 out Complex[] outsigV)
        {
            // Fine Time Align
            int length = refV.Length;
            FineSyncAlg finesync = new FineSyncAlg();
            // Takes the signal first and the reference second, and the aligned vectors are read
            // back from its properties afterwards.
            finesync.Initialize(length,
                App.DigitalPredistortionModel.PowerBackOff,
                App.DigitalPredistortionModel.Threshold);
            finesync.Run(sigV, refV);
            outrefV = finesync.SychronizedRefSignal;
            outsigV = finesync.AjustedSignalV;
        }

        //得到测量数据后抓取IQ，并做Delta-Evm分析
        public override void Run(Connection connection = null)
        {
            var signalGenerator = App.Get<Storage>()["Waveform Generator"] as WaveformGenerator;
            var captureIQ = App.CaptureManager.CurrentModel.Capture();
            AjustPaOutputPower(ref captureIQ);

            Complex[] refV = null;
            AjustPaInputPower(signalGenerator.PlayedWaveform, signalGenerator.PlayedWaveformAverage, out refV);

            Complex[] outrefV, outsigV;
            // The coarse alignment's outputs are the inputs of FineSync, so this order matters.
            RawSync(refV, captureIQ, out outrefV, out outsigV);

            Complex[] ref_sync, sig_sync;
            FineSync(outrefV, outsigV, out ref_sync, out sig_sync);

            App.MeasurementManager.UpdateBaseBandIQ(ref_sync, 0, ref_sync.Length);
            App.MeasurementManager.UpdateNoneDpdIQ(sig_sync, 0, sig_sync.Length);

            // AM-AM DeltaEvm
            App.MeasurementManager.MeasureNoneDpdAM(1, false);
            double delay = App.EnvelopeTrackingModel.Delay;
            // Result changes only on a valid AM result; otherwise it keeps its earlier value.
            // DeltaEvm is a fraction, so 0.0123 is logged as 1.230%, and a delay of 2.5e-9 s is
            // logged as 2.500 ns.
            if (App.MeasurementManager.NoneDpdMeasureResult.AmResult.IsResultsValid)
            {
                Result = App.MeasurementManager.NoneDpdMeasureResult.AmResult.DeltaEvm;
                App.Log.WriteLine(
                    String.Format("Delay {0} ns, Delta-EVM : {1}%", String.Format("{0:F3}", delay * 1e9),
                        String.Format("{0:F3}", Result * 100)));
            }
            else
                App.Log.WriteLine(String.Format("Delay: {0}, AM-AM caculate error.", delay));
        }

        public override void SetAverage(bool state)
        {
            // Initialize must run first, since sa is created there.
            sa.Send("WAV:AVER " + (state ? "1" : "0"));
        }

        #endregion

        #region Fields

        protected SignalAnalyzer sa;

        #endregion

        #region Protected Properties And Methods

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The null check together with clearing sa lets Dispose run more than once.
                // finally releases the analyzer even if restoring continuous sweep throws.
                if (sa != null)
                {
                    try
                    {
                        sa.Send(":INITiate:CONTinuous  1");
                    }
                    finally
                    {
                        sa.Dispose();
                        sa = null;
                    }
                }
            }
        }

        #endregion
    }
}
