/*
 * Builds an envelope voltage waveform from a complex I/Q waveform file and plays it on an envelope
 * source while the RF signal generator plays the I/Q waveform. Run connects, checks licensing,
 * reads the I/Q file and calls Calculate, which either loads a user envelope file or derives one:
 * oversample, take the normalized magnitude, optionally scale to volts, map through the selected
 * shaping table, then remove the supply offset and gain. That derivation stores Swing, MaxAbsVRef
 * and the Vcc limits, and writes the envelope generator sample rate, voltage and offset into the
 * shared model. UpdateToInstruments then pushes those models out, and PlayInstruments chooses the
 * AWG path or the two-signal-generator path from the envelope driver's type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Holds the results of the last derived envelope so that the later play step can read them.
    /// Calculate and PlayInstruments must therefore run on the same instance, in that order.
    /// </summary>
    public class ET : EngineBase
    {
        /// <summary>
        /// Shared application state. The waveform, shaping, supply and instrument models are read
        /// from it and written back to it here.
        /// </summary>
        PATestApplication app;

        /// <summary>
        /// The Vref Swing of envelope (Unit is volt peak)
        /// </summary>
        public double Swing { get; set; } // V_peak

        /// <summary>
        /// The actual Vcc maximum of envelope (Unit is volt peak)
        /// </summary>
        public double ActualVccMax { get; set; } // V_peak

        /// <summary>
        /// The actual Vcc minimum of envelope (Unit is volt peak)
        /// </summary>
        public double ActualVccMin { get; set; } // V_peak

        /// <summary>
        /// Largest absolute Vref value from the last InternalCaculate call. For Vref in [-0.2, 0.6]
        /// it is 0.6, and PlayTwoSGs halves it to get the peak voltage. It stays 0 until an
        /// envelope has been derived, and it is not updated when the envelope comes from a user
        /// file.
        /// </summary>
        public double MaxAbsVRef { get; set; }


        public ET(PATestApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// Nothing to prepare. All work is done per run.
        /// </summary>
        public override void Initialize()
        {
        }

        /// <summary>
        /// The license check runs only when envelope tracking is enabled. The method returns true
        /// either way, and Run ignores the result.
        /// </summary>
        public override bool CheckLicense(Connection connection)
        {
            if (app.EnvelopeTrackingModel.Enabled)
            {
                SignalGenerator sg = connection.SG;
                sg.CheckInstalledLicensesReadyorNot(ApplicationBase.etLicense);
            }
            return true;
        }

        public override void Run(Connection connection)
        {
            // Steps run in this order because Calculate writes sample rates and Swing into the
            // models, and UpdateToInstruments then copies those models to the instruments before
            // PlayInstruments downloads and starts playback.
            app.Connect();

            CheckLicense(connection);
            ComplexF[] waveform = ReadWaveform();
            float[] envelope = Calculate(waveform);

            this.UpdateToInstruments(connection);

            PlayInstruments(connection, new SmallWaveform32(waveform), envelope);
        }

        /// <summary>
        /// Pushes the envelope generator model and, unless told not to, the RF signal generator
        /// model. For the RF generator it first clears RealtimeApplicationEnabled before copying
        /// the model.
        /// </summary>
        public void UpdateToInstruments(Connection connection, bool updateRFSignalGenerator = true)
        {
            ArbitraryWaveformGenerator awg = connection.Awg;
            awg.UpdateModelToInstrument(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel);

            if (updateRFSignalGenerator)
            {
                SignalGenerator sg = connection.SG;
                sg.RealtimeApplicationEnabled = false;
                sg.UpdateModelToInstrument(app.SignalGeneratorModel);
            }
        }

        /// <summary>
        /// Picks the envelope source. A user-defined file is read as-is, with no shaping, offset or
        /// gain applied. Any other source is derived from the I/Q waveform by InternalCaculate. If
        /// the file type matches neither known type, the method returns null.
        /// </summary>
        public float[] Calculate(ComplexF[] waveform)
        {
            float[] envelope = null;
            if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
            {
                if (!File.Exists(app.EnvelopeTrackingModel.FileName))
                {
                    throw new FileNotFoundException("User Defined envelope file is not found.");
                }

                if (app.EnvelopeTrackingModel.EnvelopeFileType == EnvelopeFileTypeEnum.LittleEndian)
                {
                    // The file is read as consecutive 16-bit little-endian signed samples. An odd
                    // trailing byte is ignored because sampleCount is length / 2; for example, 7
                    // bytes give 3 samples.
                    byte[] data = Tools.ReadBytes(app.EnvelopeTrackingModel.FileName);
                    int length = data.Length;

                    int index = 0;
                    int sampleCount = length / 2;
                    envelope = new float[sampleCount];

                    for (int i = 0; i < sampleCount; i++)
                    {
                        // The low byte widens with no sign, and the high byte is shifted in and
                        // the result cast back to short, so it wraps to a negative value. For
                        // example, bytes 0xFF, 0xFF become -1, and 0x00, 0x80 become -32768.
                        short p = data[index++];
                        p = (short)(p | (data[index++] << 8));

                        // normalize
                        envelope[i] = p * 3.051851e-05f;
                    }

                }
                else if (app.EnvelopeTrackingModel.EnvelopeFileType == EnvelopeFileTypeEnum.Matlab)
                {
                    MatlabDataFile file = new MatlabDataFile(app.EnvelopeTrackingModel.FileName);
                    // A MATLAB data file is read as single-precision values taken in the order the
                    // reader returns them.
                    envelope = file.ReadSingle().ToArray();
                }
            }
            else
            {
                envelope = InternalCaculate(waveform);
            }
            return envelope;
        }

        /// <summary>
        /// Derives the envelope in volts for the envelope generator. First it oversamples and
        /// normalizes the magnitude to [0, 1]. It optionally scales to absolute peak volts, then
        /// maps through the shaping table to Vcc. Optional clipping follows, and finally it
        /// converts Vcc to Vref with Vref = (Vcc - VccOffset) / gain. It also sets Swing,
        /// MaxAbsVRef, ActualVccMax and ActualVccMin, and writes the sample rate, offset and
        /// voltage into the envelope generator model.
        /// </summary>
        internal float[] InternalCaculate(ComplexF[] waveform)
        {
            float[] envelope = null;

            double sampleRate = app.WaveformModel.SampleRate;
            // The envelope generator runs at the I/Q sample rate times the combined ratio, so that
            // it plays the oversampled envelope in step with the RF waveform. For example, 100e6
            // with a combined ratio of 8 gives 800e6.
            app.SignalGeneratorModel.SampleClock = sampleRate;
            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate =
                sampleRate * OversamplingRatio();

            // 1. oversampling filtered waveform
            ComplexF[] filterOut = waveform.Interpolate(app.EnvelopeTrackingModel.OversamplingRatio);

            // 2. calculate envelope, normalized to [0..1]
            envelope = CalculateNormalizedEnvelope(filterOut);

            // 3. calculate absolute RF signal level when shaping input type is max+rf, mean+rf, or override rf
            if (app.EnvelopeTrackingModel.ConversionInputType != ConversionInputType.Normalized)
            {
                // Scaling uses the unoversampled waveform's PAPR. Afterwards the envelope runs
                // from 0 up to the absolute peak voltage instead of 0 to 1, so the shaping table's
                // RF axis is read in the same unit.
                ApplyScaling(waveform, envelope);
            }

            // 4. mapping RF to ET, using shaping
            var mappings = GetMappings();
            // Negative RF entries in the shaping table are treated as 0. The RF and ET columns
            // become the x and y arrays passed to ApplyLinearInterpolate.
            float[] x = mappings.Select(mapping => (float)(mapping.RF < 0 ? 0 : mapping.RF)).ToArray();
            float[] y = mappings.Select(mapping => (float)mapping.ET).ToArray();

            float maxX = x.Max();
            float minX = x.Min();
            float maxEnvelope = envelope.Max();
            float minEnvelope = envelope.Min();
            // This is only a warning. Envelope values outside the table's RF span are still
            // mapped, extrapolated along the first or last table segment.
            if (maxEnvelope > maxX)
            {
                app.Log.Warning(
                    string.Format(
                        "Current shaping table can't include the actual RF power setting. Envelope Max = {0:F3}, Shaping Table Max = {1:F3}.",
                        maxEnvelope, maxX));
            }

            if (minEnvelope < minX)
            {
                app.Log.Warning(
                    string.Format(
                        "Current shaping table can't include the actual RF power setting. Envelope Min = {0:F3}, Shaping Table Min = {1:F3}.",
                        minEnvelope, minX));
            }

            // Replaces each envelope value in place with its interpolated ET value from the
            // shaping table.
            ApplyLinearInterpolate(x, y, envelope);

            if (app.EtpsModel.VccClippingEnabled)
            {
                // Clipping is applied in the Vcc domain, before offset and gain are removed, so
                // the limits are in the same unit as the shaping table's ET column.
                float vccMax = (float) app.EtpsModel.VccMax;
                float vccMin = (float) app.EtpsModel.VccMin;

                for (int i = 0; i < envelope.Length; i++)
                {
                    envelope[i] = envelope[i].Clip(vccMin, vccMax);
                }
            }

            float vccOffset = (float)app.EtpsModel.VccOffset;
            // The gain is given in dB and converted to a voltage ratio. For example, 6 dB gives
            // about 1.995 and 0 dB gives 1.
            float gain = (float)Math.Pow(10.0, app.EtpsModel.EtpsGain / 20.0);

            for (int i = 0; i < envelope.Length; i++)
            {
                // This inverts Vcc = VccOffset + gain * Vref. For example, with offset 1.0, gain 2
                // and Vcc 1.6, Vref is 0.3.
                envelope[i] = (envelope[i] - vccOffset) / gain;
            }

            // The max and min value after normalization of envelope (Unit is unit)
            var vRefMax = envelope.Max();
            var vRefMin = envelope.Min();

            // Swing is half the peak-to-peak Vref. For Vref from -0.2 to 0.6, Swing is 0.4 and
            // MaxAbsVRef is 0.6.
            this.Swing = (vRefMax - vRefMin) / 2.0;
            this.MaxAbsVRef = Math.Max(Math.Abs(vRefMax), Math.Abs(vRefMin));

            // Reapplies the offset and gain to the Vref limits, so these report the Vcc actually
            // produced after any clipping.
            this.ActualVccMax = vccOffset + gain * vRefMax;
            this.ActualVccMin = vccOffset + gain * vRefMin;

            // The envelope generator is centered on the supply model's Vcm, with Swing as its
            // voltage. PlayAwgSG later reads the same two values again for the derived source.
            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = app.EtpsModel.Vcm;
            app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = Swing;



            app.Log.WriteLine($"VccMin  = {ActualVccMin:F3}, VccMax  = {ActualVccMax:F3}");
            app.Log.WriteLine($"VrefMin = {vRefMin:F3}, VrefMax = {vRefMax:F3}, Swing = {Swing:F3}");

            // This only logs. The envelope is returned whether or not Vref reaches -1 or 1.
            if (vRefMin <= -1.0 || vRefMax >= 1.0d)
            {
                app.Log.WriteLine("Vref range exceed (-1, 1)");
            }

            return envelope;
        }

        /// <summary>
        /// Compiled calls to this method exist only when DEBUG is defined. It logs the Vref RMS and
        /// an absolute range computed as half of Vref plus Vcm.
        /// </summary>
        [Conditional("DEBUG")]
        private void WriteDebugInfo(float[] et, float vRefMax, float vRefMin)
        {
            app.Log.WriteLine(
                $"Vref RMS = {Math.Sqrt(et.Sum(x => x * x) / et.Length):F3}");

            // Each Vref limit is halved before Vcm is added. The result is compared against the
            // fixed bounds below, and only a log line is written.
            double vccMax = vRefMax / 2.0 + app.EtpsModel.Vcm;
            double vccMin = vRefMin / 2.0 + app.EtpsModel.Vcm;

            app.Log.WriteLine(
                $"Absolute maximum voltage range is [{vccMin:F3}, {vccMax:F3}].");

            if (vccMin < -0.4 || vccMax > 2.2)
            {
                app.Log.WriteLine("Absolute maximum voltage range exceeds [-0.4, 2.2]");
            }
        }

        /// <summary>
        /// Also DEBUG-only. It takes the peak as 1, which holds for output of
        /// CalculateNormalizedEnvelope, so the PAPR is 1 / RMS. For example, RMS 0.5 gives a peak
        /// of 2 and a PAPR of about 6.02 dB.
        /// </summary>
        [Conditional("DEBUG")]
        private void WriteOversampledPapr(float[] et)
        {
            double rms = Math.Sqrt(et.Sum(x => x * x) / et.Length);
            double peak = 1.0 / rms;
            double peakInDb = 20.0 * Math.Log10(peak);
            app.Log.Info($"RMS  = {rms:F3} before ET.");
            app.Log.Info($"PAPR = {peakInDb:F3} dB before ET.");

            // The peak power in dBm is the RF amplitude plus the PAPR in dB. It is converted to
            // peak volts into 50 ohms with the same formula used in GetAbsolutePeakVoltage.
            double dbPower = app.SignalGeneratorModel.Amplitude + peakInDb;
            double volt = Math.Sqrt(Math.Pow(10.0, (dbPower / 10.0)) / 1000.0 * 50.0 * 2.0); // Volt_from spectrum analyzer
            app.Log.Info($"PA Input Peak Voltage = {volt:F3}");
        }

        /// <summary>
        /// Multiplies the normalized envelope in place, so a sample of 1.0 becomes the absolute
        /// peak voltage and 0.5 becomes half of it.
        /// </summary>
        private void ApplyScaling(ComplexF[] waveform, float[] et)
        {
            double papr = CalculatePapr(waveform);

            float max = (float)GetAbsolutePeakVoltage(app, papr);

            for (int i = 0; i < et.Length; i++)
            {
                et[i] *= max;
            }
        }

        /// <summary>
        /// Returns the waveform peak voltage into 50 ohms. It takes the power in dBm (RF amplitude
        /// minus PA input loss, or the override value when that conversion type is chosen),
        /// converts it with V = sqrt(2 * 50 * P), and multiplies by the linear PAPR. For example, 0
        /// dBm gives sqrt(0.1) ≈ 0.316 V, and a PAPR of 4 gives about 1.265 V.
        /// </summary>
        public static double GetAbsolutePeakVoltage(PATestApplication app, double papr)
        {
            double dBm = app.SignalGeneratorModel.Amplitude - app.PAModel.LossIn;

            if (app.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF)
            {
                dBm = app.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude;
            }

            double volt = Math.Sqrt(Math.Pow(10.0, (dBm / 10.0)) / 1000.0 * 50.0 * 2.0);
            double max = volt * papr;
            return max;
        }

        /// <summary>
        /// Returns the linear peak-to-RMS magnitude ratio and logs it along with its dB value. For
        /// example, peak 1 and RMS 0.25 give 4, about 12.04 dB.
        /// </summary>
        private double CalculatePapr(ComplexF[] waveform)
        {
            double rms = Math.Sqrt((double)waveform.Sum(sample => sample.MagnitudeSquared) / waveform.Length);
            double max = Math.Sqrt(waveform.Max(sample => sample.MagnitudeSquared));
            double papr = max / rms;
            double paprInDB = 20.0 * Math.Log10(papr);
            app.Log.WriteLine($"RMS =  {rms}");
            app.Log.WriteLine($"PAPR = {paprInDB} dB");
            return papr;
        }

        /// <summary>
        /// Combined ratio between the envelope rate and the I/Q file rate: the waveform resampling
        /// ratio times the envelope oversampling ratio. For example, 2 * 4 gives 8.
        /// </summary>
        private double OversamplingRatio()
        {
            double ratio = app.WaveformModel.ResamplingRatio * app.EnvelopeTrackingModel.OversamplingRatio;
            return ratio;
        }

        /// <summary>
        /// Loads the I/Q file as four bytes per ComplexF sample, so 4000 bytes give 1000 samples.
        /// The waveform is interpolated only when the resampling ratio is above 1.
        /// </summary>
        private ComplexF[] ReadWaveform()
        {
            ComplexF[] waveform;
            string path = app.WaveformModel.FileName;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException();
            }

            byte[] data = WaveformLoader.ReadByteWaveform(path);
            waveform = new ComplexF[data.Length >> 2];
            Function.ConvertToArray(data, 0, waveform);

            if (app.WaveformModel.ResamplingRatio > 1.0)
            {
                waveform = waveform.Interpolate((float)app.WaveformModel.ResamplingRatio);
            }
            return waveform;
        }

        /// <summary>
        /// Both connection checks run before any instrument is touched. The AWG path is chosen only
        /// when the driver's type is exactly ArbitraryWaveformGenerator. The two-generator path is
        /// chosen for EnvelopeSignalGenerator and its subtypes. Any other driver type plays
        /// nothing.
        /// </summary>
        public void PlayInstruments(Connection connection, SmallWaveform32 smallWaveform, float[] et)
        {
            if (!app.PlaybackManager.CurrentModel.IsConnected)
            {
                string message = "The RF signal generator is not connected.";
                throw new InstrumentConnectionException(message);
            }

            if (!app.EnvelopePlaybackManager.CurrentModel.IsConnected)
            {
                string message = "The arbitrary waveform generator is not connected.";
                throw new InstrumentConnectionException(message);
            }

            Instrument driver = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Driver;

            if (driver.GetType() == typeof(ArbitraryWaveformGenerator))
            {
                PlayAwgSG(connection, smallWaveform, et);
            }
            else if (driver is EnvelopeSignalGenerator)
            {
                PlayTwoSGs(connection, smallWaveform, et);
            }
        }

        /// <summary>
        /// Sets the RF generator's sample clock and, for a derived envelope, the AWG sample rate.
        /// It couples the delays, then turns off the RF arb and RF output. Next it configures the
        /// AWG and plays the I/Q waveform on the RF generator in parallel, waits for the AWG to
        /// finish, enables the outputs and fires the master trigger. Parallel.Invoke rethrows
        /// failures from either branch wrapped in an AggregateException.
        /// </summary>
        private void PlayAwgSG(Connection connection, SmallWaveform32 smallWaveform, float[] et)
        {
            // required properties
            double sampleRate = app.WaveformModel.SampleRate;
            app.SignalGeneratorModel.SampleClock = sampleRate;

            // envelope source is user defined, the sample clock will determined by user
            if (app.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate =
                    sampleRate * OversamplingRatio();
            }
                      
            // Polarity is forced to Normal in the model, and the SG branch below copies it to the
            // instrument.
            app.SignalGeneratorModel.ExternalPolarity = Polarity.Normal;

            DelayAdjuster delayAdjustment = DelayAdjuster.Create(app);
            delayAdjustment.CoupleDelay();

            // check properties
            if (string.IsNullOrEmpty(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
            {
                string message = "The instrument address is empty.";
                throw new InstrumentConnectionException(message);
            }



            // base files name
            string sgFileName = app.WaveformModel.WaveformName;
            string awgFileName = "Envelope";

            // create two instruments
            ArbitraryWaveformGenerator awg = connection.Awg;
            SignalGenerator sg = connection.SG;
            bool isAwgMasterTrigger =
                app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;

            // The RF arb and RF output stay off until both branches finish, so nothing plays while
            // the instruments are still being set up.
            sg.ArbEnabled = false;
            sg.RFOutputEnabled = false;

            Parallel.Invoke(
                () =>
                {
                    awg.OutputEnabled = false;
                    awg.Abort();
                    // The AWG is aborted and must report operation complete before its function,
                    // waveform and levels are changed.
                    if (!awg.QueryOpc(10000, 6))
                    {
                        throw new InstrumentConnectionException($"*OPC? timeout for {awg.Address}.");
                    }
                    // When the AWG was in the Func mode, voltage and offset are zeroed before it
                    // switches to arbitrary waveform mode.
                    if (awg.Function == AwgFunction.Func)
                    {
                        awg.Voltage = 0;
                        awg.VoltageOffset = 0;
                    }
                    awg.Function = AwgFunction.ArbWaveForm;
                    awg.OutputEnabled = false;

                    // download envelone to awg
                    awg.Download(et.ToWaveform(), awgFileName, true);
                    if (!awg.QueryOpc(10000, 6))
                    { // add more wait time for download 20201125
                        throw new InstrumentConnectionException($"*OPC? timeout for {awg.Address}.");
                    }

                    awg.SampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;

                    awg.VoltageLimitState = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel
                        .VoltageLimitState;
                    awg.VoltageLimitHigh = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel
                        .VoltageLimitHigh;
                    awg.VoltageLimitLow = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel
                        .VoltageLimitLow;

                    double voltage = 0;
                    double offset = 0;
                    // A user-defined envelope keeps the user's voltage and offset. A derived
                    // envelope uses Swing and Vcm from the last InternalCaculate call.
                    if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
                    {
                        app.Log.Warning(
                            "Envelope Source is UserDefined. Voltage and voltage offset under Envelope Signal Generator block also need to be set by user.");
                        voltage = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage;
                        offset = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset;
                    }
                    else
                    {
                        voltage = Swing;
                        offset = app.EtpsModel.Vcm;
                    }

                    awg.Voltage = voltage;
                    awg.VoltageOffset = offset;

                    // The instrument value is read back and compared within 1 mV. On a mismatch,
                    // the values the AWG actually holds are copied into the model before throwing,
                    // so the model matches the hardware.
                    if (Math.Abs(awg.Voltage - voltage) >= 0.001)
                    {
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = awg.Voltage;
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset =
                            awg.VoltageOffset;

                        throw new InvalidInstrumentException(
                            $"The AWG Voltage can't set to {voltage:F3} Vpp.");
                    }
                    if (Math.Abs(awg.VoltageOffset - offset) >= 0.001)
                    {
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = awg.Voltage;
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset =
                            awg.VoltageOffset;
                        // The offset is shown in millivolts. For example, 0.9 V reads as 900.000
                        // mV.
                        throw new InvalidInstrumentException(
                            $"The AWG Offset can't set to {offset * 1000.0:F3} mV.");
                    }

                    awg.Track = AwgTrack.AmAllWaveforms;
                    awg.BurstMode = AwgBurstMode.Triggered;

                    awg.TriggerSource = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel
                        .TriggerSource;
                    awg.TriggerDelay = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay;
                    awg.TriggerSlope = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSlope;

                    // The trigger level is written only for the model family that this check
                    // recognizes.
                    if (ModelNumberInfo.IsAwg33622(awg.HardwareResource.ModelNumber))
                    {
                        awg.TriggerLevel = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel
                            .TriggerLevel;
                    }

                    awg.BurstState = true;
                    awg.BurstPhase = 0;
                    awg.BurstCycleInfinity();
                },
                () =>
                {
                    // The I/Q waveform is stored on the RF generator under the waveform model's
                    // name. The envelope is stored on the AWG under the fixed name Envelope.
                    smallWaveform.WaveformName = sgFileName;
                    WaveformPlayer player = new WaveformPlayer(app, sg, smallWaveform);

                    player.Run(null);
                    sg.RealtimeApplicationEnabled = false;
                    sg.UpdateModelToInstrument(app.SignalGeneratorModel);

                    sg.SampleClock = app.SignalGeneratorModel.SampleClock;
                    sg.TriggerType = TriggerType.Swept;
                    sg.Continuous = Continuous.Continuous;

                    sg.TriggerSource = app.SignalGeneratorModel.TriggerSource;
                    // The RF generator's external trigger input, polarity and delay are taken from
                    // the model. Together with the delay coupling above, they determine how the
                    // two playbacks line up.
                    sg.ExternalSource = ExternalSource.Source2;
                    sg.ExternalPolarity = app.SignalGeneratorModel.ExternalPolarity;

                    sg.ExternalDelayEnabled = app.SignalGeneratorModel.ExternalDelayEnabled;
                    sg.ExternalDelayTime = app.SignalGeneratorModel.ExternalDelayTime;

                    sg.IQAdjustmentsEnabled = app.SignalGeneratorModel.IQAdjustmentsEnabled;
                    sg.IQDelay = app.SignalGeneratorModel.IQDelay;

                    sg.Frequency = app.SignalGeneratorModel.Frequency;
                    sg.Amplitude = app.SignalGeneratorModel.Amplitude;
                });


            // The second QueryOpc argument grows with envelope length. For example, 3.5e6 samples
            // give timeout = 1 + 2 * 3 = 7, which is passed as 70.
            if (et.Length > 1e6)
            {
                int timeout = 1 + 2 * (int)(et.Length / 1e6);
                awg.QueryOpc(1000, timeout * 10);
            }
            else
            {
                awg.QueryOpc(8000, -1);
            }

            if (app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.OutputEnabled)
            {
                awg.OutputEnabled = true;
            }

            // RF output follows the model, and the arb is then turned on. Reading ArbEnabled back
            // is what detects a failed start.
            sg.RFOutputEnabled = app.SignalGeneratorModel.RFOutputEnabled;
            sg.ArbEnabled = true;

            if (!sg.ArbEnabled)
            {
                string message = sg.CheckErrorQueue();

                // An error starting with +703 is replaced by a generic play-failure message. Any
                // other error text is reported unchanged.
                string text = message.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : message;
                throw new InvalidInstrumentException(text);
            }

            // A power search runs only when ALC is off, and the DC calibration runs only when the
            // model enables it. Both run before the final operation-complete waits.
            if (!app.SignalGeneratorModel.AlcEnabled)
            {
                sg.DoPowerSearchOnce();
            }

            if (app.SignalGeneratorModel.DCCalibrationEnabled)
            {
                sg.ExecuteDCCalibration();
            }

            sg.QueryOpc(5000, -1);
            awg.QueryOpc(5000, -1);

            // Only the master instrument is triggered here, and only when its trigger source needs
            // a software trigger: internal for the AWG, one-shot for the RF generator.
            if (isAwgMasterTrigger && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Internal)
            {
                awg.Trig();
            }
            else if (!isAwgMasterTrigger && app.SignalGeneratorModel.TriggerSource == TriggerSource.OneShot)
            {
                sg.Trig();
            }
        }

        /// <summary>
        /// Works like PlayAwgSG, except that the envelope source is a second signal generator. Its
        /// IQ modulation attenuation is held at 40 during setup and reset to 0 at the end. Its
        /// level is set through runtime scaling instead of a voltage, and the two generators are
        /// aligned by MxgMxgDelayAdjuster.Synchronize after both outputs are enabled.
        /// </summary>
        private void PlayTwoSGs(Connection connection, SmallWaveform32 smallWaveform, float[] et)
        {
            // required properties
            double sampleRate = app.WaveformModel.SampleRate;
            app.SignalGeneratorModel.SampleClock = sampleRate;
            // envelope source is user defined, the sample clock will determined by user
            if (app.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate =
                    sampleRate * OversamplingRatio();
            }
            app.SignalGeneratorModel.ExternalPolarity = Polarity.Normal;

            MxgMxgDelayAdjuster delayAdjustment = new MxgMxgDelayAdjuster(app);
            delayAdjustment.CoupleDelay();

            // check properties
            if (string.IsNullOrEmpty(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
            {
                string message = "The instrument address is empty.";
                throw new InstrumentConnectionException(message);
            }

            // base files name
            string sgFileName = app.WaveformModel.WaveformName;
            string awgFileName = "Envelope";

            // create two instruments
            EnvelopeSignalGenerator awg = connection.Awg as EnvelopeSignalGenerator;
            SignalGenerator sg = connection.SG;
            bool isAwgMasterTrigger =
                app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;

            sg.ArbEnabled = false;
            sg.RFOutputEnabled = false;

            Parallel.Invoke(
                () =>
                {
                    awg.SignalGenerator.IQModulationAttenuationMode =
                        ModulationAttenuationMode.CustomIQModulationAttenuation;
                    awg.SignalGenerator.IQModulationAttenuation = 40.0;

                    awg.OutputEnabled = false;

                    awg.Download(et.ToWaveform(), awgFileName, true);

                    // Create 8 marker for Envelope
                    awg.SignalGenerator.SetMarker("WFM1:" + awgFileName,   1, 1,  60);
                    awg.SignalGenerator.SetMarker("WFM1:" + awgFileName, 2, 1, 60);
                    awg.SignalGenerator.SetMarker("WFM1:" + awgFileName, 3, 1, 60);
                    awg.SignalGenerator.SetMarker("WFM1:" + awgFileName, 4, 1, 10);
                    awg.SampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;

                    double offset = app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined ? 
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset : 
                        app.EtpsModel.Vcm;

                    awg.VoltageOffset = offset;

                    double peakVoltage;

                    if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
                    {
                        peakVoltage = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.PeakVoltage;
                    }
                    else
                    {
                        // For a derived envelope, the peak voltage is half of MaxAbsVRef, falling
                        // back to 0.35 when that is not positive. The value is written back to the
                        // model so the user can see it.
                        peakVoltage = MaxAbsVRef > 0 ? MaxAbsVRef / 2.0 : 0.35;
                        app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.PeakVoltage = peakVoltage;
                    }

                    // Runtime scaling is the peak voltage times 100 times the model's Scaling. For
                    // example, 0.3 with Scaling 1 gives 30.
                    awg.SignalGenerator.RuntimeScaling = peakVoltage * 100.0 * app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling;
                },
                () =>
                {
                    smallWaveform.WaveformName = sgFileName;
                    WaveformPlayer player = new WaveformPlayer(app, sg, smallWaveform);

                    player.Run(null);
                    sg.RealtimeApplicationEnabled = false;
                    sg.UpdateModelToInstrument(app.SignalGeneratorModel);
                }
            );

            awg.OutputEnabled = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.OutputEnabled;
            sg.RFOutputEnabled = app.SignalGeneratorModel.RFOutputEnabled;
            sg.ArbEnabled = true;

            if (!sg.ArbEnabled)
            {
                string message = sg.CheckErrorQueue();

                string text = message.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : message;
                throw new InvalidInstrumentException(text);
            }

            if (!app.SignalGeneratorModel.AlcEnabled)
            {
                sg.DoPowerSearchOnce();
            }

            if (app.SignalGeneratorModel.DCCalibrationEnabled)
            {
                sg.ExecuteDCCalibration();
            }

            // Synchronization runs after the outputs, power search and calibration, and before the
            // trigger, so triggering starts from aligned generators.
            delayAdjustment.Synchronize(awg.SignalGenerator, sg);

            if (isAwgMasterTrigger && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Internal)
            {
                awg.Trig();
            }
            else if (!isAwgMasterTrigger && app.SignalGeneratorModel.TriggerSource == TriggerSource.OneShot)
            {
                sg.Trig();
            }

            // Runs after the trigger, undoing the 40 set at the start of the envelope branch.
            awg.SignalGenerator.IQModulationAttenuation = 0.0;
        }

        /// <summary>
        /// Stops the AWG, pushes the IQ and external delays from the model to the RF generator, and
        /// waits for it. After a further 200 ms pause it triggers the AWG again.
        /// </summary>
        private void ApplyDelay(ArbitraryWaveformGenerator awg, SignalGenerator sg)
        {
            awg.Abort();

            sg.IQDelay = app.SignalGeneratorModel.IQDelay;
            sg.ExternalDelayTime = app.SignalGeneratorModel.ExternalDelayTime;
            sg.Wait();
            System.Threading.Thread.Sleep(200);
            awg.Trig();
        }

        /// <summary>
        /// Uses the selected shaping table when its index is in range; otherwise it logs and falls
        /// back to the first table. With no tables at all it returns the identity mapping (0,0) to
        /// (1,1), so the envelope passes through unchanged.
        /// </summary>
        private IEnumerable<VoltageMapping> GetMappings()
        {
            ShapingModel shaping = null;
            int index = app.EnvelopeTrackingModel.SelectedShapingIndex;
            if (index >= 0 && index < app.EnvelopeTrackingModel.Shapings.Count)
            {
                shaping = app.EnvelopeTrackingModel.Shapings[index];
            }
            else
            {
                app.Log.WriteLine("Warning: Default shaping table is applied.");

                shaping = app.EnvelopeTrackingModel.Shapings.FirstOrDefault();
            }

            IEnumerable<VoltageMapping> result = new[]
            {
                new VoltageMapping(0.0, 0.0),
                new VoltageMapping(1.0, 1.0)
            };

            if (shaping != null)
            {
                result = shaping.Items;
            }

            return result;
        }

        /// <summary>
        /// Takes each sample's magnitude and divides by the largest one, so the result lies in [0,
        /// 1] with the peak at exactly 1. An all-zero waveform throws, because there would be
        /// nothing to divide by.
        /// </summary>
        private static float[] CalculateNormalizedEnvelope(ComplexF[] filterOut)
        {
            float[] result = new float[filterOut.Length];

            float max = 0;
            for (int i = 0; i < result.Length; i++)
            {
                var x = filterOut[i].Real;
                var y = filterOut[i].Imaginary;
                float magnitude = (float)Math.Sqrt(x * x + y * y);
                result[i] = magnitude;

                max = (magnitude > max) ? magnitude : max;
            }

            if (max == 0)
            {
                throw new InvalidOperationException("Incorrect I/Q waveform.");
            }

            float normalization = 1 / max;
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i] * normalization;
            }

            return result;
        }

        /// <summary>
        /// Replaces each data value in place with a piecewise-linear lookup of the (x, y) table.
        /// The table is first sorted by x, so its rows may come in any order. At least two points
        /// are required. Values at or below the first x use the first segment, and values at or
        /// above the last x use the last segment, so both ends are extrapolated.
        /// </summary>
        public static void ApplyLinearInterpolate(float[] x, float[] y, float[] data)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }

            if (y == null)
            {
                throw new ArgumentNullException("y");
            }

            if (x.Length < 2 || x.Length != y.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var pairs = Enumerable.Zip(x, y, (xItem, yItem) => new KeyValuePair<float, float>(xItem, yItem))
                .OrderBy(kvp => kvp.Key);
            x = pairs.Select(kvp => kvp.Key).ToArray();
            y = pairs.Select(kvp => kvp.Value).ToArray();

            // The grid gives a starting position in the sorted x array for each bucket of width
            // (last - first) / x.Length. This shortens the scan for the bracketing segment.
            var grid = BuildGrid(x);

            float first = x[0];
            float last = x[x.Length - 1];
            float unit = (last - first) / x.Length;

            for (int i = 0; i < data.Length; i++)
            {
                float xValue = data[i];
                int gridIndex = (int)((xValue - first) / unit);
                gridIndex = NumericExtensions.Clip(gridIndex, 0, grid.Length - 1, 0);

                int index = -1;
                if (xValue <= first)
                {
                    index = 0;
                }
                else if (xValue >= last)
                {
                    index = x.Length - 2;
                }
                else
                {
                    int result = 0;
                    // The scan starts one entry before the grid guess and keeps the last j with
                    // x[j] <= xValue. For x = [0, 0.5, 1] and xValue 0.6: unit = 1/3, bucket 1,
                    // grid[1] = 1, so the scan starts at 0, ends with result 1, and the segment
                    // runs from 0.5 to 1.
                    for (int j = Math.Max(0, grid[gridIndex] - 1); j < x.Length; j++)
                    {
                        if (xValue < x[j])
                        {
                            break;
                        }
                        result = j;
                    }

                    index = result;
                }


                float x1 = x[index];
                float x2 = x[index + 1];
                float y1 = y[index];
                float y2 = y[index + 1];

                // equals y + yDelta * (xValue - x1) / (x2- x1)
                data[i] = (xValue - x1) * (y2 - y1) / (x2 - x1) + y1;
            }
        }

        /// <summary>
        /// For each bucket k, stores the first index whose x is at least first + unit * k, with x
        /// sorted ascending. For x = [0, 0.5, 1], unit is 1/3 and the grid is [0, 1, 2]. The loop
        /// ends because every bucket start is below the last x.
        /// </summary>
        internal static int[] BuildGrid(float[] x)
        {
            float first = x[0];
            float last = x[x.Length - 1];
            float unit = (last - first) / x.Length;

            int[] grid = new int[x.Length];

            int index = 0;
            int count = 0;
            while (count < grid.Length)
            {
                if (first + unit * count <= x[index])
                {
                    grid[count] = index;
                    count++;
                }
                else
                {
                    index++;
                }
            }

            return grid;
        }




    }
}
