using System;
using System.Globalization;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Measurement.ChannelPower
{
    /// <summary>
    /// Channel power of the PA output: the power integrated over the in-channel bandwidth of the measurement
    /// settings, at the frequency of the capture model. The result is the power at the analyzer input (dBm);
    /// the callers add the output loss themselves to get the PA output power.
    /// </summary>
    public class ChannelPowerMeasurement : EngineBase
    {
        private PATestApplication m_Application;

        public ChannelPowerMeasurement(PATestApplication app)
            : base(app)
        {
            m_Application = app;
            // double.MinValue marks that no measurement has run yet.
            Result = double.MinValue;
        }

        /// <summary>
        /// The measured channel power, dBm at the analyzer input.
        /// </summary>
        public double Result { get; private set; }

        /// <summary>
        /// connection may be null only when the capture model has an Acp engine, because the
        /// analyzer path below reads connection.SA.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            CaptureModel captureModel = m_Application.CaptureManager.CurrentModel;
            MeasurementModel measurementModel = m_Application.MeasurementModel;

            #region multi cores measurement

            // Analyzers with their own ACP engine (89600 VSA, PXI): the reference channel of an ACP with no
            // adjacent channel is the channel power.
            Acp cpu = captureModel.GetEngine<Acp>();
            if (cpu != null)
            {
                cpu.ReferenceBW = measurementModel.MeasureNoiseBandwidth;
                cpu.ReferenceOffset = 0;
                // With zero offset and no adjacent channels, the reference channel is the only one
                // measured.
                cpu.AdjacentChannels.Clear();

                cpu.Run(connection);

                Result = cpu.Result.ReferencePower;
                return;
            }

            #endregion

            #region signal analyzer measurement

            SignalAnalyzer sa = connection.SA;

            sa.Send("INST:SEL SA");
            sa.Send("CONF:CHP");
            // Single-sweep mode makes READ:CHP? below start one acquisition. Continuous mode is
            // switched back on at the end.
            sa.Send(":INIT:CONT OFF");

            // the power at the analyzer input: the output loss the ACP measurement puts into the
            // reference level offset is added by the callers.
            sa.RefLevelOffset = 0;

            sa.SendNumber("FREQ:CENT", captureModel.Frequency);
            sa.SendNumber("[:SENSe]:CHPower:BANDwidth:INTegration", measurementModel.MeasureNoiseBandwidth);

            // The trigger source's enum name is sent as the command node, so its names must be
            // analyzer mnemonics. The delay node is built the same way and is skipped for
            // Immediate.
            sa.Send(":TRIGger:CHPower:SOURce " + captureModel.TriggerSource);
            if (captureModel.TriggerSource != SATriggerSource.Immediate)
            {
                sa.SendNumber(":TRIGger[:SEQuence]:" + captureModel.TriggerSource + ":DELay", captureModel.TriggerDelay);
            }

            // Waits until the settings have finished before the range is optimized on them.
            sa.Query("*OPC?");
            sa.Send(":POW:RF:RANG:OPT IMM");

            // Results are read as ASCII text and parsed with the invariant culture. The format is
            // only resent when it differs.
            string resultFormat = sa.Query(":FORMat:DATA?");
            if (resultFormat != "ASC,8")
            {
                sa.Send(":FORMat:DATA ASC,8");
            }

            // READ:CHP? gives the channel power (dBm) and its power spectral density (dBm/Hz).
            string channelPowerStr = sa.Query("READ:CHP?");
            string[] values = channelPowerStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length < 1)
            {
                throw new InvalidOperationException("Incorrect channel power result: " + channelPowerStr);
            }
            // Only the first value, the channel power, is kept. The spectral density is ignored.
            Result = double.Parse(values[0], CultureInfo.InvariantCulture);

            Log.Info("Channel power {0:F3} dBm in {1} Hz.", Result, measurementModel.MeasureNoiseBandwidth);

            sa.Send(":INIT:CONT ON");

            #endregion
        }
    }
}
