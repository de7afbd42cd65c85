/*
 * Two ACP rules that log the adjacent-channel power result for the envelope-tracking delay in
 * effect. AcpRule opens its own SCPI signal analyzer. Its Initialize matches the capture frequency
 * to playback and sets the reference level from the expected peak output power. Each Run then asks
 * the measurement manager for a simple ACP measurement, flagged as first only on the first Run
 * after Initialize. PxiAcpRule takes the analyzer driver from the capture instrument's first
 * sub-model and lets the manager measure through the given connection. Both set Result to the mean
 * of the lower and upper first-offset relative powers when the result is valid. Otherwise they
 * only log an error, leaving Result unchanged.
 */
using System;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Measurement.ACP;
using SignalStudio.PATest.Models;
using System.Linq;
using System.Threading;

namespace SignalStudio.PATest.Engine
{
    public class AcpRule : MeasurementRule
    {
        #region Constructors

        public AcpRule(PATestApplication app)
            : base(app)
        {
            Limit = 10;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 初始化sa,amp
        /// </summary>
        public override void Initialize()
        {
            // The capture frequency follows the playback frequency so that the analyzer looks at
            // the signal being played.
            PlaybackModel signal = App.PlaybackManager.CurrentModel as PlaybackModel;
            CaptureModel capture = App.CaptureManager.CurrentModel as CaptureModel;
            if (capture.Frequency != signal.Frequency)
            {
                capture.Frequency = signal.Frequency;
            }
            sa = new SignalAnalyzer(capture.Address);

            // isFirst is static, so setting it here re-arms the first-run flag for every AcpRule
            // instance, not just this one.
            isFirst = true;

            WaveformGenerator signalGenerator = (App.Get<Storage>()["Waveform Generator"] as WaveformGenerator);
            if (signalGenerator != null)
            {
                //根据分析得到的信号功率去调整SA的参考功率，得到足以分析信号的ACP功率的dynamic range

                double refPower = signalGenerator.ActiveWaveformPAPR + signal.Amplitude + App.PAModel.PAGain - App.PAModel.LossIn - App.PAModel.LossOut + 3;
                // The reference level is the expected peak output plus 3 dB: PAPR + amplitude + PA
                // gain - input loss - output loss + 3. Example: 8 + (-10) + 30 - 1 - 2 + 3 = 28.
                // The cast truncates toward zero, so 27.6 becomes 27 and -2.7 becomes -2.
                int refPower_Integer = (int)refPower;

                App.CaptureManager.CurrentModel.RefPower = refPower_Integer;
            }
        }

        /// <summary>
        /// Conditional("DEBUG") removes every call to this method from builds without DEBUG. It
        /// resets the analyzer, selects ACP, and sets the carrier bandwidth, the first offset
        /// frequency and all six offset bandwidths to the waveform bandwidth. The other five offset
        /// frequencies are set to 0.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void BasicInitialize(SignalAnalyzerModel saModel, int peakPower)
        {
            sa.Send(":INIT:CONT OFF");
            sa.Send("*RST");

            sa.ConfigAcp();

            sa.Frequency = saModel.Frequency;
            sa.TriggerSource = saModel.TriggerSource;

            // 根据带宽设置ACP相关数据

            double band = App.WaveformModel.Bandwidth;
            sa.SendNumber("ACP:CARR1:LIST:BAND", band);
            sa.Send(string.Format("ACP:OFFS1:LIST {0},0,0,0,0,0", band));
            sa.Send(string.Format("ACP:OFFS1:LIST:BAND {0},{0},{0},{0},{0},{0}", band));

            sa.AdjustRange(peakPower, ":INITiate:ACP");
            sa.TriggerSource = saModel.TriggerSource;
        }

        /// <summary>
        /// 运行测试项目，完成后，SA做好设置,IQ回放开始.
        /// </summary>
        /// <param name="connection"></param>
        public override void Run(Connection connection = null)
        {
            // Lower and Upper are zeroed first, so an invalid result leaves them at 0 while Result
            // keeps its previous value.
            Lower = 0;
            Upper = 0;
            var delay = App.EnvelopeTrackingModel.Delay;

            // The last argument asks for intermediate GUI updates when TempGuiUpdate is set, or
            // when intermediate results are both requested and enabled.
            App.MeasurementManager.MeasureSimpleACP(isFirst,
                sa,
                TempGuiUpdate || (App.MeasurementModel.IntermediateResults && App.MeasurementModel.Enabled));
            isFirst = false;
            var avaResult = App.MeasurementManager.NoneDpdMeasureResult.AcpResult;
            if (avaResult.IsResultsValid)
            {
                Lower = avaResult.Offset[0].LowerOffsetRelativePower;
                Upper = avaResult.Offset[0].UpperOffsetRelativePower;
                App.Log.WriteLine(string.Format("Delay {0} ns, ACP: Channel {1} dBm; Lower {2} dBc; Upper {3} dBc.",
                    (string.Format("{0:F3}", delay * 1e9)),
                    string.Format("{0:F3}", avaResult.ChannelResult[0].ChannelAbsolutePower),
                    string.Format("{0:F3}", Lower), string.Format("{0:F3}", Upper)));
                ChannelPower = avaResult.ChannelResult[0].ChannelAbsolutePower;
                // Only offset 0 is used. Lower -45 dBc and upper -47 dBc give a Result of -46.
                Result = (Lower + Upper) / 2;
            }
            else
                App.Log.WriteLine(String.Format("Delay: {0}, ACP error.", delay));
        }

        /// <summary>
        /// Also DEBUG-only. It makes at most three attempts. While the analyzer still waits for a
        /// trigger after 200 ms plus twice the waveform play time in milliseconds, Delay is written
        /// back with its own value. This is the step the warning describes as re-triggering the AWG
        /// and signal generator.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void BasicMeausre(double delay)
        {
            sa.Send(":INITiate:ACP");
            for (int i = 0; i < 3; i++)
            {
                if (!sa.IsWaitingForTrigger()) break;

                // 加入粗略等待时间

                int cellTime = (int)((App.WaveformModel.WaveformLength / App.WaveformModel.SampleRate) * 1000);
                System.Threading.Thread.Sleep(200 + cellTime * 2);

                // 等待单次执行完成

                if (!sa.IsWaitingForTrigger()) break;

                App.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, "Waiting for trigger. Re-trig AWG and Signal Generator.");
                System.Threading.Thread.Sleep(100);
                App.EnvelopeTrackingModel.Delay = delay;
                System.Threading.Thread.Sleep(100);
            }

            string retString = sa.Query("FETCH:ACP?");
            App.Log.WriteLine(string.Format("Delay: {0}, ACP:{1}", delay, retString));
            // Fields 1 and 2 of the comma-separated reply are the lower and upper offset powers,
            // so a reply with fewer than three fields throws.
            string[] ss = retString.Split(',');
            if (ss.Length < 3)
            {
                throw new InvalidOperationException("Incorrect ACP result.");
            }

            Lower = ss[1].ToDouble();
            Upper = ss[2].ToDouble();
            Result = (Lower + Upper) / 2;
        }

        public override void SetAverage(bool state)
        {
            sa.Send("ACP:AVER " + (state ? "1" : "0"));
        }

        #endregion

        #region Fields

        protected SignalAnalyzer sa;

        /// <summary>
        /// Shared by all AcpRule instances: Initialize sets it and the first Run clears it.
        /// </summary>
        private static bool isFirst = true;

        #endregion

        #region Protected Properties And Methods

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (sa != null)
                {
                    try
                    {
                        // Restores continuous sweep before the session is released. finally
                        // disposes sa even if this send throws.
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
    public class PxiAcpRule : MeasurementRule
    {
        #region Constructors

        public PxiAcpRule(PATestApplication app)
            : base(app)
        {
            Limit = 10;
        }

        #endregion

        #region Public Methods

        public override void Initialize()
        {
            PlaybackModel signal = App.PlaybackManager.CurrentModel as PlaybackModel;
            CaptureModel capture = App.CaptureManager.CurrentModel as CaptureModel;
            if (capture.Frequency != signal.Frequency)
            {
                capture.Frequency = signal.Frequency;
            }

            // Only the first sub-model is used. It must be a SignalAnalyzerModel, and an empty
            // sub-model list throws here.
            var subInstrumentModel = (from s in App.CaptureManager.CurrentModel.SubModels() select s).ToArray();
            var saModel = subInstrumentModel[0] as SignalAnalyzerModel;
            signalAnalyzer = saModel.Driver as ISignalAnalyzer;
        }

        public override void Run(Connection connection = null)
        {
            Lower = 0;
            Upper = 0;
            var delay = App.EnvelopeTrackingModel.Delay;

            var avaResult = new AcpMeasurmentResult();

            // The manager fills avaResult through the given connection, which is null when Run is
            // called without one.
            App.MeasurementManager.MeasureAcp(connection, ref avaResult, false);



            if (avaResult.IsResultsValid)
            {
                Lower = avaResult.Offset[0].LowerOffsetRelativePower;
                Upper = avaResult.Offset[0].UpperOffsetRelativePower;
                App.Log.WriteLine(string.Format("Delay {0} ns, ACP: Channel {1} dBm; Lower {2} dBc; Upper {3} dBc.",
                    (string.Format("{0:F3}", delay * 1e9)),
                    string.Format("{0:F3}", avaResult.ChannelResult[0].ChannelAbsolutePower),
                    string.Format("{0:F3}", Lower), string.Format("{0:F3}", Upper)));
                ChannelPower = avaResult.ChannelResult[0].ChannelAbsolutePower;
                Result = (Lower + Upper) / 2;
            }
            else
                App.Log.WriteLine(String.Format("Delay: {0}, ACP error.", delay));
        }

        #endregion

        #region Fields

        protected ISignalAnalyzer signalAnalyzer;

        private static bool isFirst = true;

        #endregion


        #region Protected Properties And Methods

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

        }
        #endregion
    }

}
