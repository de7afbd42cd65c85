/*
 * Drives a two-instrument playback setup in which an arbitrary waveform generator produces
 * baseband IQ and a separate signal generator upconverts it to RF. The generic playback properties
 * are passed to one of the two sub-models: frequency, amplitude and RF output go to the
 * upconverter, and sample clock and mirror spectrum go to the AWG. Build creates a Connection
 * holding fresh drivers for both instruments and keeps it for SetupForEt. The Download,
 * SelectWaveform and Play methods follow one sequence: abort the upconverter, push both models to
 * the instruments, start the AWG, apply the RF output state, then run a power search when RF is on
 * and ALC is off. Download caches each waveform's RMS so that SelectWaveform can repeat the power
 * search without recalculating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.Composition;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// The MEF export lets a composition container find this class among the PlaybackModel
    /// implementations.
    /// </summary>
    [Export(typeof(PlaybackModel))]
    public class AxieAwgAndPsgPlaybackModel : PlaybackModel
    {
        /// <summary>
        /// Holds the AWG sub-model, initialised to a new instance; the AxieAwgModel property reads
        /// and writes its Value.
        /// </summary>
        public Setting<AxieAwgModel> AxieAwgModelSetting = ModelBase.CreateModelSetting<AxieAwgAndPsgPlaybackModel, AxieAwgModel>(x => x.AxieAwgModel).Init(new AxieAwgModel());

        public Setting<UpconverterModel> UpconverterModelSetting = ModelBase.CreateModelSetting<AxieAwgAndPsgPlaybackModel, UpconverterModel>(x => x.UpconverterModel).Init(new UpconverterModel());

        public override bool CanSupportEnvelopeTracking()
        {
            return true;
        }

        public override double Frequency
        {
            get
            {
                return UpconverterModel.Frequency;
            }
            set
            {
                UpconverterModel.Frequency = value;
            }
        }

        public override DoubleSetting GetFrequencySetting()
        {
            return UpconverterModel.FrequencySetting;
        }

        public override double Amplitude
        {
            get
            {
                return UpconverterModel.Amplitude;
            }
            set
            {
                UpconverterModel.Amplitude = value;
            }
        }

        /// <summary>
        /// The user-facing clock is the AWG's internal rate divided by the oversampling ratio, and
        /// the setter does the reverse. For example, an internal rate of 8e9 with a ratio of 4
        /// reads as 2e9, and setting 1e9 with that ratio writes 4e9.
        /// </summary>
        public override double SampleClock
        {
            get
            {
                return AxieAwgModel.InternalSampleFrequency / AxieAwgModel.OversamplingRatio;
            }
            set
            {
                AxieAwgModel.InternalSampleFrequency = value * AxieAwgModel.OversamplingRatio;
            }
        }

        public override bool RFOutputEnabled
        {
            get
            {
                return UpconverterModel.RFOutputEnabled;
            }
            set
            {
                UpconverterModel.RFOutputEnabled = value;
            }
        }

        public override bool MirrorSpectrumEnabled
        {
            get
            {
                return AxieAwgModel.MirrorSpectrumEnabled;
            }
            set
            {
                AxieAwgModel.MirrorSpectrumEnabled = value;
            }
        }

        public AxieAwgModel AxieAwgModel
        {
            get
            {
                return AxieAwgModelSetting.Value;
            }
            set
            {
                AxieAwgModelSetting.Value = value;
            }
        }

        public UpconverterModel UpconverterModel
        {
            get
            {
                return UpconverterModelSetting.Value;
            }
            set
            {
                UpconverterModelSetting.Value = value;
            }
        }

        /// <summary>
        /// True only when both sub-models report that they are connected.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return AxieAwgModel.IsConnected && UpconverterModel.IsConnected;
            }
        }
        
        public override bool IsScpi
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// Maps an instrument waveform name to the RMS computed when that waveform was downloaded,
        /// and SelectWaveform reads it back. The shown code never removes entries.
        /// </summary>
        public IDictionary<string, double> RmsDict { get; private set; }

        /// <summary>
        /// Each sub-model gets its own driver object here, so the drivers exist before any Connect,
        /// Build or UpdateToModel call.
        /// </summary>
        public AxieAwgAndPsgPlaybackModel()
        {
            Name = "AwgAndUpConverter";
            DisplayName = "M8190A + PSG";
            Sequence = 1;
            AxieAwgModel.Driver = new AxieAwg();
            UpconverterModel.Driver = new Upconverter();
            RmsDict = new Dictionary<string, double>();
        }

        public override bool CanSupportBurstShapeMasking()
        {
            return true;
        }

        /// <summary>
        /// The order is fixed with the AWG first, and GetExtOptions depends on index 0 being the
        /// AWG.
        /// </summary>
        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return AxieAwgModel;
            yield return UpconverterModel;
        }

        /// <summary>
        /// When the frequency setting changes, mirror spectrum is enabled only for frequencies
        /// above 20 GHz and up to 28.5 GHz. For example, 24e9 enables it while exactly 20e9
        /// disables it, and the warning is logged only when the value actually flips.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            if (currentSetting == UpconverterModel.FrequencySetting)
            {
                bool enabled = Frequency > 20e9 && Frequency <= 28.5e9;
                if (enabled != MirrorSpectrumEnabled)
                {
                    MirrorSpectrumEnabled = enabled;
                    this.Get<Log>().Warning("AXIe AWG Mirror Spectrum is changed. Please make sure the setting is correct.");
                }
            }

            AxieAwgModel.MirrorSpectrumEnabledSetting.Visible = true;

            base.Couple(currentSetting);
            AxieAwgModel.Couple(currentSetting);
            UpconverterModel.Couple(currentSetting);

            // This runs after the sub-models couple, so channel 2's direct mode always ends up
            // locked to channel 1's, overriding anything their Couple calls set.
            AxieAwgModel.Channel2Model.OutputDirectModeSetting.ReadOnly = true;
            AxieAwgModel.Channel2Model.OutputDirectMode = AxieAwgModel.Channel1Model.OutputDirectMode;
        }

        public override bool Connect(Connection connection = null)
        {
            // A null connection passes null to both sub-models; otherwise each gets its matching
            // driver from the connection.
            AxieAwgModel.Connect(connection == null ? null : connection.Get<AxieAwg>());
            UpconverterModel.Connect(connection == null ? null : connection.Get<Upconverter>());
            // Returns false before any hardware checks if either instrument failed to connect.
            if (IsConnected == false)
            {
                return false;
            }

            // The upconverter must report exactly one accepted model number; any other model
            // throws.
            if (UpconverterModel.Driver.HardwareResource.ModelNumber != "E8267D")
            {
                throw new InvalidInstrumentException("Only E8267D can be used as upconverter.");
            }
            // The results of the CheckAny calls are discarded by this method.
            UpconverterModel.Driver.HardwareResource.CheckAny("016", true);

            HardwareResource rec = AxieAwgModel.Driver.HardwareResource;
            if (ModelNumberInfo.IsAxieAwg(rec.ModelNumber))
            {
                rec.CheckAny("002", true);

                rec.CheckAny("12G, 14B", true);

                string minimumFw = "5.1.0.0";
                string instrFw = AxieAwgModel.Driver.GetFirmwareRevision();
                int ret = StaticMethods.CompareVersion(instrFw, minimumFw, false);
                if (ret < 0)
                {
                    throw new InvalidInstrumentException(string.Format("The minimum required firmware version is {0}.", minimumFw));
                }
            }
            else
            {
                // A non-AWG model number in the generator slot is rejected outright.
                throw new InvalidInstrumentException("Only M8190A can be used as IQ waveform generator.");
            }
            
            return IsConnected;
        }

        /// <summary>
        /// Closes the drivers found in the given connection, then always marks both sub-models as
        /// disconnected, even when the connection is null.
        /// </summary>
        public override void Disconnect(Connection connection = null)
        {
            if (connection != null)
            {
                if (connection.Get<AxieAwg>() != null)
                {
                    connection.Get<AxieAwg>().Close();
                }
                
                if (connection.Get<Upconverter>() != null)
                {
                    connection.Get<Upconverter>().Close();
                }
            }
            AxieAwgModel.IsConnected = false;
            UpconverterModel.IsConnected = false;
        }

        /// <summary>
        /// Copies this configuration into a signal generator model. When its configuration type
        /// differs, each Setting object is written by name into the destination sub-models' fields
        /// through cached accessors, so the destination holds these same Setting instances. The
        /// drivers are copied whenever the destination is a signal generator model, even if the
        /// type already matched.
        /// </summary>
        public override void UpdateToModel(InstrumentModel dest)
        {
            RFSignalGeneratorModel rfgm = dest as RFSignalGeneratorModel;
            if (rfgm != null && rfgm.ConfigurationType != "AwgAndUpConverter")
            {
                rfgm.ConfigurationType = "AwgAndUpConverter";
                rfgm.AxieAwgModel.UpdateSettingList(AxieAwgModel.SettingList);
                rfgm.UpconverterModel.UpdateSettingList(UpconverterModel.SettingList);

                var desttt = TypeCache.GetItem(rfgm.AxieAwgModel.GetType());
                foreach (var s in AxieAwgModel.SettingList)
                {
                    var sa = desttt.GetFieldAccessor(s.Name);
                    sa.SetValue(rfgm.AxieAwgModel, s);
                }

                var desttt2 = TypeCache.GetItem(rfgm.UpconverterModel.GetType());
                foreach (var s in UpconverterModel.SettingList)
                {
                    var sa = desttt2.GetFieldAccessor(s.Name);
                    sa.SetValue(rfgm.UpconverterModel, s);
                }
            }
            // Destinations that are not signal generator models receive nothing.
            if (rfgm == null)
            {
                return;
            }
            rfgm.AxieAwgModel.Driver = AxieAwgModel.Driver;
            rfgm.UpconverterModel.Driver = UpconverterModel.Driver;
        }

        public override object CreateViewModel()
        {
            return new AxieAwgAndPsgPlaybackViewModel(this);
        }

        /// <summary>
        /// For each channel in Direct output mode, sets that trace's DAC width on the driver from
        /// the channel's direct mode; other output modes leave the width unchanged.
        /// </summary>
        public override void Prepare(Connection connection)
        {
            AxieAwg awg = connection.Get<AxieAwg>();
            AxieAwgModel awgModel = AxieAwgModel;

            if (awgModel.Channel1Model.OutputMode == AxieAwgOutputMode.Direct)
            {
                awg.Trace1DWidth = AxieAwg.OutputDirectModeToOutputDacWidth(awgModel.Channel1Model.OutputDirectMode);
            }

            if (awgModel.Channel2Model.OutputMode == AxieAwgOutputMode.Direct)
            {
                awg.Trace2DWidth = AxieAwg.OutputDirectModeToOutputDacWidth(awgModel.Channel2Model.OutputDirectMode);
            }
        }

        public override bool Download(Complex[] iqWaveform, string instrumentFileName)
        {
            // Everything here runs inside the edit scope opened with this method and its
            // arguments, and that scope is disposed on return.
            using (var tran = BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), iqWaveform, instrumentFileName))
            {
                using (var conn = Build(null))
                {
                    Prepare(conn);

                    Upconverter upc = conn.Get<Upconverter>();

                    AxieAwg awg = conn.Get<AxieAwg>();
                    // The upconverter is aborted before either model is pushed to the hardware.
                    upc.Abort();
                    awg.UpdateModelToInstrument(AxieAwgModel);
                    upc.UpdateModelToInstrument(UpconverterModel);

                    var sw = new SmallWaveform64(iqWaveform);

                    // Sets marker bit 0 high on the first 100 samples.
                    var markerBit0 = sw.MarkerBits[0];
                    for (int i = 0; i < 100; i++)
                    {
                        markerBit0[i] = 1;
                    }
                    // Uses the derived sample clock, so the waveform rate matches the internal AWG
                    // rate divided by the oversampling ratio.
                    sw.SampleRate = SampleClock;
                    sw.UpdateExportService(this.Get<ExportServiceBase>());

                    var iqdl = CreateDownloader();

                    iqdl.Waveform = sw;
                    iqdl.Waveform.WaveformName = instrumentFileName;

                    iqdl.Run(conn);
                    
                    // In the coupled state one command starts both channels; otherwise each
                    // channel is started separately.
                    if (awg.InstrumentCoupleState)
                    {
                        awg.Send(":INIT:IMM");
                    }
                    else
                    {
                        awg.Send(":INIT:IMM1");
                        awg.Send(":INIT:IMM2");
                    }

                    upc.RFOutputEnabled = UpconverterModel.RFOutputEnabled;
                    // The RMS is stored under the instrument file name before the power search so
                    // that SelectWaveform can reuse it.
                    if (UpconverterModel.RFOutputEnabled && !UpconverterModel.AlcEnabled)
                    {
                        double rms = iqdl.Waveform.CalculateRms(-1);
                        RmsDict[iqdl.Waveform.WaveformName] = rms;

                        if (ModelNumberInfo.IsEsgPsg(upc.HardwareResource.ModelNumber))
                        {
                            // there is a bug in PSG.
                            // when it receives a new wfm, it need time to reset ALC.
                            System.Threading.Thread.Sleep(1000);
                        }

                        // The larger of the two channel output amplitudes is passed along with the
                        // RMS.
                        upc.DoPowerSearch(UpconverterModel,
                            rms,
                            Math.Max(AxieAwgModel.Channel1Model.OutputAmplitude, AxieAwgModel.Channel2Model.OutputAmplitude));
                    }

                    if (UpconverterModel.DCCalibrationEnabled)
                    {
                        upc.ExecuteDCCalibration(true);
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Works like the IQ-array overload, but reads the waveform from a PC file through the
        /// WaveformReader service and also adjusts the AWG clock to the file's sample rate. It
        /// returns false if that service is not available.
        /// </summary>
        public override bool Download(string pcFileName, string instrumentFileName)
        {
            using (var tran = BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), pcFileName, instrumentFileName))
            {
                var awgSwfm = this.Get<SignalStudio.Engine.WaveformReader>();
                if (awgSwfm == null)
                {
                    return false;
                }

                var conn = Build(null);

                Prepare(conn);

                Upconverter upc = conn.Get<Upconverter>();

                AxieAwg awg = conn.Get<AxieAwg>();
                upc.Abort();
                awg.UpdateModelToInstrument(AxieAwgModel);
                upc.UpdateModelToInstrument(UpconverterModel);

                // The reader's file path is set by reflection through the first string property
                // declared on its concrete type.
                var fileNameProp = awgSwfm.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly).FirstOrDefault(x => x.PropertyType == typeof(string));

                fileNameProp.SetValue(awgSwfm, pcFileName, null);

                awgSwfm.Run(null);

                var sw = awgSwfm.Output;

                var markerBit0 = sw.MarkerBits[0];

                for (int i = 0; i < 100; i++)
                {
                    markerBit0[i] = 1;
                }

                // Update sample clock and internal sample clock
                if (sw.SampleRate * AxieAwgModel.OversamplingRatio < 1.25e8)
                {
                    // Raises the oversampling ratio so that the internal rate reaches at least
                    // 1.25e8. For example, 30e6 at ratio 1 gives 3e7, which is too low, so the
                    // ratio becomes ceil(4.17) = 5 and the internal rate becomes 1.5e8.
                    AxieAwgModel.OversamplingRatio = (int)Math.Ceiling(1.25e8 / sw.SampleRate);
                }
                // This makes SampleClock equal to the file's sample rate.
                AxieAwgModel.InternalSampleFrequency = sw.SampleRate * AxieAwgModel.OversamplingRatio;

                sw.UpdateExportService(this.Get<ExportServiceBase>());

                var iqdl = CreateDownloader();

                iqdl.Waveform = sw;
                iqdl.Waveform.WaveformName = instrumentFileName;

                iqdl.Run(conn);
                
                if (awg.InstrumentCoupleState)
                {
                    awg.Send(":INIT:IMM");
                }
                else
                {
                    awg.Send(":INIT:IMM1");
                    awg.Send(":INIT:IMM2");
                }

                upc.RFOutputEnabled = UpconverterModel.RFOutputEnabled;
                if (UpconverterModel.RFOutputEnabled && !UpconverterModel.AlcEnabled)
                {
                    double rms = iqdl.Waveform.CalculateRms();
                    RmsDict[iqdl.Waveform.WaveformName] = rms;

                    if (ModelNumberInfo.IsEsgPsg(upc.HardwareResource.ModelNumber))
                    {
                        // there is a bug in PSG.
                        // when it receives a new wfm, it need time to reset ALC.
                        System.Threading.Thread.Sleep(1000);
                    }

                    upc.DoPowerSearch(UpconverterModel,
                        rms,
                        Math.Max(AxieAwgModel.Channel1Model.OutputAmplitude, AxieAwgModel.Channel2Model.OutputAmplitude));
                }

                if (UpconverterModel.DCCalibrationEnabled)
                {
                    upc.ExecuteDCCalibration(true);
                }

                return true;
            }
        }

        public override void SelectWaveform(Connection connection, string waveformName)
        {
            AxieAwg awg = connection.Get<AxieAwg>();
            Upconverter upc = connection.Get<Upconverter>();

            upc.Abort();

            awg.Abort();

            awg.Send(":TRACe1:DELete:ALL");
            awg.Send(":TRACe2:DELete:ALL");

            Prepare(connection);

            // The quotes around the directory reply are removed before the file path is built.
            string cdir = awg.Query(":MMEMory:CDIRectory?").Replace("\"", "");
            awg.Send(string.Format(":TRAC{0}:IQIM 1, \"{1}\\{2}\", LICensed, IONLY, ON, ALEN", 1, cdir, waveformName));
            awg.Send(string.Format(":TRAC{0}:IQIM 1, \"{1}\\{2}\", LICensed, QONLY, ON, ALEN", 2, cdir, waveformName));
            
            awg.Abort();

            awg.UpdateModelToInstrument(AxieAwgModel);
            upc.UpdateModelToInstrument(UpconverterModel);
            
            if (awg.InstrumentCoupleState)
            {
                awg.Send(":INIT:IMM");
            }
            else
            {
                awg.Send(":INIT:IMM1");
                awg.Send(":INIT:IMM2");
            }
            
            upc.RFOutputEnabled = UpconverterModel.RFOutputEnabled;
            if (UpconverterModel.RFOutputEnabled && !UpconverterModel.AlcEnabled)
            {
                double rms;
                if (RmsDict.TryGetValue(waveformName, out rms))
                {
                    upc.DoPowerSearch(UpconverterModel,
                        rms,
                        Math.Max(AxieAwgModel.Channel1Model.OutputAmplitude, AxieAwgModel.Channel2Model.OutputAmplitude));
                }
            }

            if (UpconverterModel.DCCalibrationEnabled)
            {
                upc.ExecuteDCCalibration(true);
            }
        }

        /// <summary>
        /// Restarts output with the current settings and a caller-supplied RMS, without loading any
        /// waveform.
        /// </summary>
        public override bool Play(Connection connection, double rms)
        {
            var awg = connection.Get<AxieAwg>();
            var upc = connection.Get<Upconverter>();

            upc.Abort();
            awg.UpdateModelToInstrument(AxieAwgModel);
            upc.UpdateModelToInstrument(UpconverterModel);

            if (awg.InstrumentCoupleState)
            {
                awg.Send(":INIT:IMM");
            }
            else
            {
                awg.Send(":INIT:IMM1");
                awg.Send(":INIT:IMM2");
            }

            upc.RFOutputEnabled = UpconverterModel.RFOutputEnabled;
            if (UpconverterModel.RFOutputEnabled && !UpconverterModel.AlcEnabled)
            {
                if (ModelNumberInfo.IsEsgPsg(upc.HardwareResource.ModelNumber))
                {
                    // there is a bug in PSG.
                    // when it receives a new wfm, it need time to reset ALC.
                    System.Threading.Thread.Sleep(1000);
                }

                upc.DoPowerSearch(UpconverterModel,
                    rms,
                    Math.Max(AxieAwgModel.Channel1Model.OutputAmplitude, AxieAwgModel.Channel2Model.OutputAmplitude));
            }

            if (UpconverterModel.DCCalibrationEnabled)
            {
                upc.ExecuteDCCalibration(true);
            }

            return true;
        }

        public override IQDownloader CreateDownloader()
        {
            var iqdl = new AxieAwgAndPsgDownloader(this.Get<ExportServiceBase>(), this);
            return iqdl;
        }

        /// <summary>
        /// Holds the connection returned by the most recent Build, so SetupForEt needs Build to
        /// have run first.
        /// </summary>
        Connection connection2;
        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }

            // Each call creates new drivers at the sub-models' current addresses.
            connection.AddService(typeof(AxieAwg), new AxieAwg(AxieAwgModel.Address));
            connection.AddService(typeof(Upconverter), new Upconverter(UpconverterModel.Address));

            connection2 = connection;

            return connection;
        }

        public override void SendAmplitude(Connection connection)
        {
            connection.Get<Upconverter>().Amplitude = UpconverterModel.Amplitude;
        }

        /// <summary>
        /// Returns the upconverter's address.
        /// </summary>
        public override string Address
        {
            get { return SubModels().OfType<UpconverterModel>().FirstOrDefault().Address; }
        }

        /// <summary>
        /// Turns on RF output and the arb, then plays on the last built connection with an RMS of
        /// 1.
        /// </summary>
        public override void SetupForEt()
        {
            RFOutputEnabled = true;
            ArbEnabled = true;

            Play(connection2, 1);
        }

        public override string GetExtOptions()
        {
            // Index 0 is the AWG, so the extended options come from the AWG driver, whose
            // connection is refreshed first if it is not connected.
            Instrument inst = SubModels().ToArray()[0].Driver;
            if (!inst.HardwareResource.Connected)
            {
                inst.HardwareResource.UpdateConnection(inst);
            }
            string opts = inst.HardwareResource.ExtOptions;

            return opts;
        }
    }
}
