/*
 * Plays I/Q waveforms through an RF signal generator, with every generator setting held by one
 * SignalGeneratorModel that the overridden properties forward to. Build puts a SignalGenerator
 * driver into a Connection, either as SG and SignalGenerator or at slot ChannelIndex of SGArray
 * when multichannel is on, and GetSignalGenerator reads it back by the same rule, so a connection
 * must come from Build before Connect, Prepare, Play or SelectWaveform use it. Both Download
 * overloads build their own connection, call Prepare to clear errors and send the settings, run a
 * downloader, then call Start to turn on the ARB and RF output. Start also runs the power search
 * or DC calibration when the model asks for them.
 */
namespace SignalStudio.Hardware.Playback
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Reflection;
    using SignalStudio.Engine;

    /// <summary>
    /// Playback through an RF signal generator (MXG/EXG/ESG/PSG, SCPI): the I/Q waveform is downloaded to the
    /// generator's ARB and played at its RF output. With several channels (MultiBand) each channel is one generator
    /// of the connection's <see cref="Connection.SGArray"/>.
    /// </summary>
    [Export(typeof(PlaybackModel))]
    public class SGPlaybackModel : PlaybackModel
    {
        /// <summary>
        /// The generator model lives in a Setting so it can be coupled and stored like other
        /// settings; replacing its Value changes what every forwarding property below reads and
        /// writes.
        /// </summary>
        public Setting<SignalGeneratorModel> SignalGeneratorModelSetting = CreateModelSetting<SGPlaybackModel, SignalGeneratorModel>(x => x.SignalGeneratorModel)
            .Init(new SignalGeneratorModel());

        /// <summary>
        /// These overrides keep no state of their own: a value set here goes into
        /// SignalGeneratorModel and reaches the instrument only when Prepare or
        /// UpdateModelToInstrument sends the model.
        /// </summary>
        public override string Address
        {
            get { return SignalGeneratorModel.Address; }
            set { SignalGeneratorModel.Address = value; }
        }

        public override double Frequency
        {
            get { return SignalGeneratorModel.Frequency; }
            set { SignalGeneratorModel.Frequency = value; }
        }

        public override double Amplitude
        {
            get { return SignalGeneratorModel.Amplitude; }
            set { SignalGeneratorModel.Amplitude = value; }
        }

        public override double SampleClock
        {
            get { return SignalGeneratorModel.SampleClock; }
            set { SignalGeneratorModel.SampleClock = value; }
        }

        public override bool RFOutputEnabled
        {
            get { return SignalGeneratorModel.RFOutputEnabled; }
            set { SignalGeneratorModel.RFOutputEnabled = value; }
        }

        public override bool AlcEnabled
        {
            get { return SignalGeneratorModel.AlcEnabled; }
            set { SignalGeneratorModel.AlcEnabled = value; }
        }

        public override bool DCCalibrationEnabled
        {
            get { return SignalGeneratorModel.DCCalibrationEnabled; }
            set { SignalGeneratorModel.DCCalibrationEnabled = value; }
        }

        public SignalGeneratorModel SignalGeneratorModel
        {
            get { return SignalGeneratorModelSetting.Value; }
            set { SignalGeneratorModelSetting.Value = value; }
        }

        /// <summary>
        /// Follows the model's flag, which Connect sets through the model and Disconnect clears.
        /// </summary>
        public override bool IsConnected
        {
            get { return SignalGeneratorModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get { return true; }
        }

        public SGPlaybackModel()
            : base()
        {
            DisplayName = "RF Signal Generator";
            Name = RFSignalGeneratorConfigurationType.RFSignalGenerator;
            this.Sequence = 0;
        }

        public override DoubleSetting GetFrequencySetting()
        {
            return SignalGeneratorModel.FrequencySetting;
        }

        // The MXG plays the envelope tracking players' I/Q waveform (AwgMxgPlayer, MxgMxgPlayer).
        public override bool CanSupportEnvelopeTracking()
        {
            return true;
        }

        // The MXG hosts the real-time PA Test application (RealtimeEngine).
        public override bool CanSupportRealtime()
        {
            return true;
        }

        // The burst shape mask plays as an ARB sequence on the generator (WaveformGenerator.SequenceProcessing).
        public override bool CanSupportBurstShapeMasking()
        {
            return true;
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return SignalGeneratorModel;
        }

        /// <summary>
        /// The changed setting is passed first to the base model and then to the generator model,
        /// so couplings on either side react to it.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            SignalGeneratorModel.Couple(currentSetting);
        }

        public override bool Connect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // With a connection, the model connects through this channel's driver, which Build
                // must already have stored there.
                SignalGeneratorModel.Connect(connection == null ? null : GetSignalGenerator(connection));

                return SignalGeneratorModel.IsConnected;
            }
        }

        public override void Disconnect(Connection connection = null)
        {
            using (var log = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                // The driver is closed only when the connection holds one for this channel; the
                // connected flag is cleared either way.
                if (connection != null && GetSignalGenerator(connection) != null)
                {
                    GetSignalGenerator(connection).Close();
                }

                SignalGeneratorModel.IsConnected = false;
            }
        }

        public override Connection Build(Connection connection = null)
        {
            if (connection == null)
                connection = new Connection();

            // Each Build makes a new driver for the model's current resource.
            var signalGenerator = new SignalGenerator(SignalGeneratorModel.CurrentResource);

            if (MultiChannelEnabled)
            {
                // Array.Resize copies the existing entries into a longer array, so slots filled by
                // other channels survive. Example: with three channels and no SGArray, an empty
                // array grows to three, this channel's slot is filled and the others stay null
                // until their models build. An array that is already long enough is kept as it is.
                var signalGenerators = connection.SGArray ?? new SignalGenerator[0];
                if (signalGenerators.Length < NumberOfChannels)
                {
                    Array.Resize(ref signalGenerators, NumberOfChannels);
                }

                signalGenerators[ChannelIndex] = signalGenerator;
                // The array is stored back because a resize makes a new array.
                connection.SGArray = signalGenerators;
            }
            else
            {
                // Single-channel mode puts the same driver in both properties.
                connection.SG = signalGenerator;
                connection.SignalGenerator = signalGenerator;
            }

            return connection;
        }

        public override void UpdateModelToInstrument(Connection connection)
        {
            GetSignalGenerator(connection).UpdateModelToInstrument(SignalGeneratorModel);
        }

        /// <summary>
        /// Makes the application's RF signal generator model show this generator: its settings become the settings of
        /// <see cref="SignalGeneratorModel"/>, and its driver is this generator's driver.
        /// </summary>
        public override void UpdateToModel(InstrumentModel dest)
        {
            // Models of any other type are left unchanged.
            RFSignalGeneratorModel rfgm = dest as RFSignalGeneratorModel;
            if (rfgm == null)
            {
                return;
            }

            // The settings are copied only when the destination isn't already showing this
            // generator; sharing the same FrequencySetting instance marks that it already holds
            // these Setting objects.
            if (rfgm.ConfigurationType != RFSignalGeneratorConfigurationType.RFSignalGenerator ||
                !ReferenceEquals(rfgm.FrequencySetting, SignalGeneratorModel.FrequencySetting))
            {
                rfgm.ConfigurationType = RFSignalGeneratorConfigurationType.RFSignalGenerator;
                rfgm.UpdateSettingList(SignalGeneratorModel.GetSettings());

                // For each setting of the generator model, the field of the same name on the
                // destination is pointed at that Setting instance, so both models then share the
                // settings.
                var desttt = TypeCache.GetItem(rfgm.GetType());
                foreach (var s in SignalGeneratorModel.GetSettings())
                {
                    var sa = desttt.GetFieldAccessor(s.Name);
                    sa.SetValue(rfgm, s);
                }
            }

            // The driver is handed over on every call, even when the settings already match.
            rfgm.Driver = SignalGeneratorModel.Driver;
        }

        public override object CreateViewModel()
        {
            return new SGPlaybackViewModel(this);
        }

        public override IQDownloader CreateDownloader()
        {
            var iqdl = new SGDownloader(this.Get<ExportServiceBase>());
            // The downloader gets this channel's index, so it writes to the same generator that
            // GetSignalGenerator picks.
            iqdl.Index = ChannelIndex;
            return iqdl;
        }

        /// <summary>
        /// Clears the generator's errors and sends the signal generator settings (sample clock, I/Q, ALC, markers,
        /// trigger, frequency and amplitude) before a waveform is downloaded.
        /// </summary>
        public override void Prepare(Connection connection)
        {
            var sg = GetSignalGenerator(connection);

            // *CLS is the standard SCPI command that clears the status and error queue, so the
            // error Start reads after a failed ARB start comes from this run.
            sg.Send("*CLS");

            // Don't use hardware Realtime Application in order to avoid PowerSearch failures.
            sg.RealtimeApplicationEnabled = false;

            sg.UpdateModelToInstrument(SignalGeneratorModel);
        }

        public override bool Download(Complex[] iqWaveform, string instrumentFileName)
        {
            using (var tran = BeginEdit(MethodBase.GetCurrentMethod(), iqWaveform, instrumentFileName))
            {
                // The connection is built only for this download and is disposed when the using
                // block ends.
                using (var conn = Build(null))
                {
                    Prepare(conn);

                    var sw = new SmallWaveform64(iqWaveform);

                    // Marker 0 is set on the first min(100, length) samples; a 40-sample waveform
                    // gets all 40 marked, a 1000-sample one only the first 100.
                    var markerBit0 = sw.MarkerBits[0];
                    for (int i = 0; i < Math.Min(100, iqWaveform.Length); i++)
                    {
                        markerBit0[i] = 1;
                    }
                    // The waveform is tagged with the current sample clock, which Prepare has just
                    // sent to the generator.
                    sw.SampleRate = SampleClock;
                    sw.UpdateExportService(this.Get<ExportServiceBase>());

                    var iqdl = CreateDownloader();

                    iqdl.Waveform = sw;
                    iqdl.Waveform.WaveformName = instrumentFileName;

                    iqdl.Run(conn);

                    Start(GetSignalGenerator(conn));

                    return true;
                }
            }
        }

        /// <summary>
        /// Reads a Signal Studio waveform file, takes its sample rate as the sample clock, and downloads and plays it.
        /// </summary>
        public override bool Download(string pcFileName, string instrumentFileName)
        {
            using (var tran = BeginEdit(MethodBase.GetCurrentMethod(), pcFileName, instrumentFileName))
            {
                var reader = new SignalStudioFileReader(pcFileName);
                reader.Run(null);

                var sw = reader.Output;
                // Writing SampleClock goes into the model, so the Prepare call below sends the
                // file's sample rate to the generator.
                SampleClock = sw.SampleRate;
                sw.UpdateExportService(this.Get<ExportServiceBase>());

                using (var conn = Build(null))
                {
                    Prepare(conn);

                    var iqdl = CreateDownloader();

                    iqdl.Waveform = sw;
                    iqdl.Waveform.WaveformName = instrumentFileName;

                    iqdl.Run(conn);

                    Start(GetSignalGenerator(conn));

                    return true;
                }
            }
        }

        /// <summary>
        /// Selects a waveform that is already on the generator and plays it with the current settings.
        /// </summary>
        public override void SelectWaveform(Connection connection, string waveformName)
        {
            var sg = GetSignalGenerator(connection);

            // Settings are sent before the waveform is selected, so it plays with the current
            // sample clock, frequency and amplitude.
            Prepare(connection);

            if (!sg.SelectWaveform(waveformName))
            {
                throw new InvalidOperationException(string.Format("The waveform {0} can't be selected because it doesn't exist on the signal generator.", waveformName));
            }

            Start(sg);
        }

        /// <summary>
        /// Plays the downloaded waveform: the generator's RMS of the waveform is in its header, so <paramref name="rms"/>
        /// is not needed for the power search.
        /// </summary>
        public override bool Play(Connection connection, double rms)
        {
            // The rms argument is not used here.
            Start(GetSignalGenerator(connection));

            return true;
        }

        public override void SendAmplitude(Connection connection)
        {
            // Only the amplitude is written, not the rest of the model.
            GetSignalGenerator(connection).Amplitude = SignalGeneratorModel.Amplitude;
        }

        public override string GetExtOptions()
        {
            // If the resource isn't connected, it is first connected through the model's driver so
            // that ExtOptions can be read from it.
            HardwareResource resource = SignalGeneratorModel.CurrentResource;
            if (!resource.Connected)
            {
                resource.UpdateConnection(SignalGeneratorModel.Driver);
            }

            return resource.ExtOptions;
        }

        private SignalGenerator GetSignalGenerator(Connection connection)
        {
            // In multichannel mode this indexes SGArray by ChannelIndex; otherwise it returns SG.
            // Either way, Build must have filled the entry.
            return MultiChannelEnabled ? connection.SGArray[ChannelIndex] : connection.SG;
        }

        // Turns the ARB and the RF output on, then runs the power search (ALC off) and the DC calibration as the
        // signal generator model asks.
        private void Start(SignalGenerator sg)
        {
            // The ARB state is read back right after it is set, to check that the generator
            // actually started playing.
            sg.ArbEnabled = true;
            if (!sg.ArbEnabled)
            {
                string err = sg.CheckErrorQueue();
                // An error that begins with "+703," is shown as a message about settings and
                // licenses; any other error text is passed on unchanged.
                string errMessage = err.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : err;

                throw new InvalidInstrumentException(errMessage);
            }

            sg.RFOutputEnabled = SignalGeneratorModel.RFOutputEnabled;

            // The power search runs only when ALC is off.
            if (!SignalGeneratorModel.AlcEnabled)
            {
                sg.DoPowerSearchOnce();
            }

            if (SignalGeneratorModel.DCCalibrationEnabled)
            {
                sg.ExecuteDCCalibration();
            }
        }
    }
}
