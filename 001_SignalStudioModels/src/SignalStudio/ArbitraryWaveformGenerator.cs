/*
 * Drives a two-output arbitrary waveform generator over SCPI: each property getter sends a query
 * and parses the reply, and each setter sends one or more commands, so every read or write goes to
 * the instrument. IsMatch decides whether this driver serves a given instrument model.
 * InitializeRanges and Couple bound and clip the model's values. UpdateModelToInstrument then
 * pushes a whole ArbitraryWaveformGeneratorModel to the hardware in a fixed order. Download clears
 * volatile memory, checks free space, sends the sample bytes as a block and can then select the
 * new waveform for playback.
 */
namespace SignalStudio
{
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Exported to MEF as an Instrument with a shared creation policy, so a container hands out one
    /// instance of this driver rather than a new one per import.
    /// </summary>
    [Export(typeof(Instrument))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Obfuscation(Exclude = true)]
    public class ArbitraryWaveformGenerator : Instrument
    {
        #region Constructors

        /// <summary>
        /// The constructors only forward to Instrument; unlike Awg33611A, this class sets no
        /// timeout of its own.
        /// </summary>
        public ArbitraryWaveformGenerator()
            : base()
        {
        }

        public ArbitraryWaveformGenerator(string address)
            : base(address)
        {
        }

        public ArbitraryWaveformGenerator(HardwareResource resource)
            : base(resource)
        {
        }

        public ArbitraryWaveformGenerator(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Needs both a model of type ArbitraryWaveformGeneratorModel and a pairing between the
        /// model's supported list and the connected hardware's family. For example, a model listing
        /// "33522B" matches only if IsAwg33522 accepts the connected model number. Any other model
        /// type returns false at once.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            var arb = model as ArbitraryWaveformGeneratorModel;
            if (arb == null)
                return false;

            if (model.SupportedInstruments.Contains("33522B") &&
                ModelNumberInfo.IsAwg33522(scpi.HardwareResource.ModelNumber))
                return true;

            if (model.SupportedInstruments.Contains("33622A") &&
                ModelNumberInfo.IsAwg33622(scpi.HardwareResource.ModelNumber))
                return true;

            return false;
        }

        #endregion

        #region Instrument Configuration Settings

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool OutputEnabled
        {
            // Only channel 1 is read back, while the setter writes both outputs, so the result
            // reflects output 2 only if nothing else changed it.
            get
            {
                var state = Query("OUTPut1?");
                return state == "1";
            }
            set
            {
                // Both outputs are switched together, one command per channel, with "1" or "0" as
                // the SCPI boolean.
                Send("OUTPut1 " + (value ? "1" : "0"));
                Send("OUTPut2 " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double OutputLoad
        {
            get
            {
                var outputLoad = Query("OUTPut1:LOAD?");
                // An infinite (high-impedance) load is reported as a token starting with "INF",
                // not as a number, so it is mapped to PositiveInfinity before numeric parsing is
                // tried.
                if (outputLoad.StartsWith("INF", StringComparison.Ordinal))
                    return double.PositiveInfinity;

                var result = outputLoad.ToDouble(50.0);
                return result;
            }
            set
            {
                // Infinity cannot be sent as a number, so it is routed through OutputLoadInfinity,
                // which sends the INFinity keyword instead.
                if (double.IsInfinity(value))
                {
                    OutputLoadInfinity = true;
                    return;
                }

                SendNumber("OUTPut1:LOAD", value);
                SendNumber("OUTPut2:LOAD", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool OutputLoadInfinity
        {
            get
            {
                var outputLoad = Query("OUTPut1:LOAD?");
                return outputLoad.StartsWith("INF", StringComparison.Ordinal);
            }
            // The assigned value is not read: any assignment sends INFinity to both outputs.
            set
            {
                Send("OUTPut1:LOAD INFinity");
                Send("OUTPut2:LOAD INFinity");
            }
        }

        /// <summary>
        /// The enum properties share one pattern. The getter passes the reply to EnumScpi.Parse
        /// with a default for the fallback case. The setter sends the enum member name from
        /// ToString, so each member name has to be a token the instrument accepts.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgOutputMode OutputMode
        {
            get
            {
                var mode = Query("OUTPut1:MODE?");
                return EnumScpi.Parse<AwgOutputMode>(mode, AwgOutputMode.Normal);
            }
            set
            {
                Send("OUTPut1:MODE " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgPolarity OutputPolarity
        {
            get
            {
                var polarity = Query("OUTPut1:POLarity?");
                return EnumScpi.Parse<AwgPolarity>(polarity, AwgPolarity.Normal);
            }
            set
            {
                Send("OUTPut1:POLarity " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool OutputSyncEnabled
        {
            get
            {
                var state = Query("OUTPut:SYNC?");
                return state == "1";
            }
            set
            {
                Send("OUTPut:SYNC " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgOutputSyncMode OutputSyncMode
        {
            get
            {
                var mode = Query("OUTPut1:SYNC:MODE?");
                return EnumScpi.Parse<AwgOutputSyncMode>(mode, AwgOutputSyncMode.Normal);
            }
            set
            {
                Send("OUTPut1:SYNC:MODE " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgPolarity OutputSyncPolarity
        {
            get
            {
                var polarity = Query("OUTPut1:SYNC:POLarity?");
                return EnumScpi.Parse<AwgPolarity>(polarity, AwgPolarity.Normal);
            }
            set
            {
                Send("OUTPut1:SYNC:POLarity " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgChannel OutputSyncSource
        {
            get
            {
                var source = Query("OUTPut:SYNC:SOURce?");
                return EnumScpi.Parse<AwgChannel>(source, AwgChannel.Ch1);
            }
            set
            {
                Send("OUTPut:SYNC:SOURce " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool OutputTriggerEnabled
        {
            get
            {
                var state = Query("OUTPut:TRIGger?");
                return state == "1";
            }
            set
            {
                Send("OUTPut:TRIGger " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual Polarity OutputTriggerSlope
        {
            get
            {
                var polarity = Query("OUTPut:TRIGger1:SLOPe?");
                return EnumScpi.Parse<Polarity>(polarity, Polarity.Positive);
            }
            set
            {
                Send("OUTPut:TRIGger1:SLOPe " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgChannel OutputTriggerSource
        {
            get
            {
                var source = Query("OUTPut:TRIGger:SOURce?");
                return EnumScpi.Parse<AwgChannel>(source, AwgChannel.Ch1);
            }
            set
            {
                Send("OUTPut:TRIGger:SOURce " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgFunction Function
        {
            get
            {
                var function = Query("SOUR1:FUNC?");
                return EnumScpi.Parse<AwgFunction>(function, AwgFunction.Sinusoid);
            }
            set
            {
                Send("SOUR1:FUNC " + value.ToString());
            }
        }

        /// <summary>
        /// UpdateModelToInstrument writes this and then reads it back, so a rate the instrument
        /// adjusts or refuses shows up as a mismatch there.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double SampleRate
        {
            get
            {
                var sampleRate = QueryNumber("SOUR1:FUNC:ARB:SRAT?");
                return sampleRate;
            }
            set
            {
                SendNumber("SOUR1:FUNC:ARB:SRAT", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgFilter Filter
        {
            get
            {
                var filter = Query("SOUR1:FUNC:ARB:FILT?");
                return EnumScpi.Parse<AwgFilter>(filter, AwgFilter.Off);
            }
            set
            {
                Send("SOUR1:FUNC:ARB:FILT " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual string ArbName
        {
            get
            {
                // The instrument returns the name in double quotes; both ends are stripped, so a
                // reply of "\"WAVE1\"" gives WAVE1.
                var name = Query("SOUR1:FUNC:ARB?").Trim(new char[] { '"' });
                return name;
            }
            set
            {
                // The value is sent as given, with no quoting added.
                Send("SOUR1:FUNC:ARB " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerDelay
        {
            get
            {
                var delay = QueryNumber("TRIGger1:DELay?");
                return delay;
            }
            set
            {
                SendNumber("TRIGger1:DELay", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgTriggerSlope TriggerSlope
        {
            get
            {
                var slope = Query("TRIGger1:SLOPe?");
                return EnumScpi.Parse<AwgTriggerSlope>(slope, AwgTriggerSlope.Positive);
            }
            set
            {
                Send("TRIGger1:SLOPe " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgTriggerSource TriggerSource
        {
            get
            {
                var source = Query("TRIGger1:SOURce?");
                return EnumScpi.Parse<AwgTriggerSource>(source, AwgTriggerSource.Bus);
            }
            set
            {
                Send("TRIGger1:SOURce " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerLevel
        {
            get
            {
                var level = QueryNumber("TRIGger1:LEVel?");
                return level;
            }
            set
            {
                // InvariantCulture keeps '.' as the decimal separator on any locale, so 1.5 is
                // sent as "1.5" and never "1,5".
                Send("TRIGger1:LEVel " + value.ToString(CultureInfo.InvariantCulture));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgPolarity BurstGatePolarity
        {
            get
            {
                var polarity = Query("SOURce1:BURSt:GATE:POLarity?");
                return EnumScpi.Parse<AwgPolarity>(polarity, AwgPolarity.Normal);
            }
            set
            {
                Send("SOURce1:BURSt:GATE:POLarity " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double BurstInternalPeriod
        {
            get
            {
                var burstPeriod = QueryNumber("SOURce1:BURSt:INTernal:PERiod?");
                return burstPeriod;
            }
            set
            {
                SendNumber("SOURce1:BURSt:INTernal:PERiod", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgBurstMode BurstMode
        {
            get
            {
                var burstMode = Query("SOURce1:BURSt:MODE?");
                return EnumScpi.Parse<AwgBurstMode>(burstMode, AwgBurstMode.Triggered);
            }
            set
            {
                Send("SOURce1:BURSt:MODE " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual int BurstCycles
        {
            get
            {
                var cycles = Query("SOURce1:BURSt:NCYCles?");
                // An infinite burst count is reported as the keyword, which maps to int.MaxValue
                // as a sentinel; the setter maps it back the same way.
                if (cycles == "INF" || cycles == "INFinity")
                    return int.MaxValue;

                var result = 1;
                // A reply that is neither keyword nor an integer gives 1; for example "5" gives 5
                // and "abc" gives 1.
                if (!int.TryParse(cycles, out result))
                    return 1;

                return result;
            }
            set
            {
                // int.MaxValue is sent as INFinity, and any other value is sent as an
                // invariant-culture integer.
                var stringValue = value == int.MaxValue ? "INFinity" : value.ToString(CultureInfo.InvariantCulture);
                Send("SOURce1:BURSt:NCYCles " + stringValue);
            }
        }

        /// <summary>
        /// Sends the INF keyword directly instead of going through the int.MaxValue sentinel of
        /// BurstCycles.
        /// </summary>
        public virtual void BurstCycleInfinity()
        {
            Send("SOURce1:BURSt:NCYCles INF");
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double BurstPhase
        {
            get
            {
                var phase = QueryNumber("SOURce1:BURSt:PHASe?");
                return phase;
            }
            set
            {
                SendNumber("SOURce1:BURSt:PHASe", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool BurstState
        {
            get
            {
                var burstState = Query("SOURce1:BURSt:STATe?");
                return burstState == "1";
            }
            set
            {
                Send("SOURce1:BURSt:STATe " + (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// The amplitude is interpreted in the unit chosen by VoltageUnit, which
        /// UpdateModelToInstrument sets to Vpp before writing this.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double Voltage
        {
            get
            {
                var voltage = QueryNumber("SOURce1:VOLTage?");
                return voltage;
            }
            set
            {
                SendNumber("SOURce1:VOLTage ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool VoltageCoupleState
        {
            get
            {
                var voltageCouple = Query("SOURce1:VOLTage:COUPle:STATe?");
                return voltageCouple == "1";
            }
            set
            {
                Send("SOURce1:VOLTage:COUPle:STATe " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double VoltageHigh
        {
            get
            {
                var voltage = QueryNumber("SOURce1:VOLTage:HIGH?");
                return voltage;
            }
            set
            {
                SendNumber("SOURce1:VOLTage:HIGH ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double VoltageLimitHigh
        {
            get
            {
                var voltage = QueryNumber("SOURce1:VOLTage:LIMit:HIGH?");
                return voltage;
            }
            set
            {
                SendNumber("SOURce1:VOLTage:LIMit:HIGH ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double VoltageLow
        {
            get
            {
                var voltage = QueryNumber("SOURce1:VOLTage:LOW?");
                return voltage;
            }
            set
            {
                SendNumber("SOURce1:VOLTage:LOW ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double VoltageLimitLow
        {
            get
            {
                var voltage = QueryNumber("SOURce1:VOLTage:LIMit:LOW?");
                return voltage;
            }
            set
            {
                SendNumber("SOURce1:VOLTage:LIMit:LOW ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool VoltageLimitState
        {
            get
            {
                // The command header spells LIMIt with a capital final I, unlike the
                // VoltageLimitHigh and VoltageLimitLow headers.
                var voltageState = Query("SOURce1:VOLTage:LIMIt:STATe?");
                return voltageState == "1";
            }
            set
            {
                Send("SOURce1:VOLTage:LIMIt:STATe " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double VoltageOffset
        {
            get
            {
                var offset = QueryNumber("SOURce1:VOLTage:OFFSet?");
                return offset;
            }
            set
            {
                SendNumber("SOURce1:VOLTage:OFFSet ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool VoltageRangeAuto
        {
            get
            {
                var rangeAuto = Query("SOURce1:VOLTage:RANGe:AUTO?");
                return rangeAuto == "1";
            }
            set
            {
                Send("SOURce1:VOLTage:RANGe:AUTO " + (value ? "1" : "0"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgVoltageUnit VoltageUnit
        {
            get
            {
                var voltageUnit = Query("VOLTage:UNIT?");
                return EnumScpi.Parse<AwgVoltageUnit>(voltageUnit, AwgVoltageUnit.Vpp);
            }
            set
            {
                Send("VOLTage:UNIT " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual AwgTrack Track
        {
            get
            {
                var track = Query("SOURce1:TRACk?");
                return EnumScpi.Parse<AwgTrack>(track, AwgTrack.Off);
            }
            set
            {
                Send("SOURce1:TRACk " + value.ToString());
            }
        }

        #endregion

        #region Instrument Options

        /// <summary>
        /// Returns the raw *OPT? reply without splitting it into single options.
        /// </summary>
        public override string GetOptions()
        {
            var options = Query("*OPT?");
            return options;
        }

        public override string GetExternalOptions()
        {
            return string.Empty;
        }

        #endregion


        #region Download

        /// <summary>
        /// Preconditions: data must be non-null and at least 8 bytes long, and instrumentFileName
        /// must be non-null and non-empty; each check throws before any command is sent.
        /// </summary>
        public virtual void Download(byte[] data, string instrumentFileName, bool selectWaveform = true)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (data.Length < 8)
                throw new ArgumentOutOfRangeException("data", "The waveform must have a minimum of 2 samples");

            if (instrumentFileName == null)
                throw new ArgumentNullException("waveformName");

            if (instrumentFileName.Length == 0)
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");

            var waveformName = instrumentFileName;
            // Clears the channel's volatile waveform memory first, so the free-space figure read
            // next covers the whole memory and not what earlier downloads left behind.
            Send("DATA:VOL:CLE");
            // Waits on *OPC?, passing 60000 as the second Query argument, so that the clear has
            // finished before free space is read.
            Query("*OPC?", 60000);
            // The free count is doubled before it is compared with the byte length of data; a
            // reply of 1000 gives 2000, so a 2400-byte waveform throws here. A reply that is not a
            // number gives 0, so any data is rejected.
            var freeBytes = Query("SOUR1:DATA:VOLatile:FREE?").ToInt32(0) * 2;
            if (data.Length > freeBytes)
                throw new InvalidInstrumentException(
                    "The ARB memory of the arbitrary waveform generator is too small to play the waveform.");

            var command = "SOUR1:DATA:ARB1:DAC " + waveformName;
            // The samples go out as a block under the DAC-format data command, with 20480 passed
            // as the third SendBlock argument.
            SendBlock(command, data, 20480);

            // With selectWaveform set, the downloaded waveform is chosen by name and the function
            // is then switched to ARB; the name must be selected before the function switches
            // over, so ARB plays this waveform.
            if (selectWaveform)
            {
                Send(string.Format("SOUR1:FUNC:ARB '{0}'", waveformName));
                Send("SOUR1:FUNC ARB");
            }
        }

        /// <summary>
        /// *TRG is the common SCPI software trigger.
        /// </summary>
        public override void Trig()
        {
            Send("*TRG");
        }

        public virtual void Abort()
        {
            Send("ABORt");
        }

        #endregion


        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            ClipValues(model);
        }

        /// <summary>
        /// Only ArbitraryWaveformGeneratorModel is handled; other models are ignored. The
        /// sample-rate setting is bounded to 1 Sa/s through 1 GSa/s.
        /// </summary>
        public override void InitializeRanges(InstrumentModel model)
        {
            var awg = model as ArbitraryWaveformGeneratorModel;
            if (awg == null)
                return;

            Ranges.SetAndClip(awg.SampleRateSetting, 1.0, 1e9);
        }

        /// <summary>
        /// For this model type it only makes sure the connection is open; no ranges are read from
        /// the instrument.
        /// </summary>
        public override void QueryRanges(InstrumentModel model, Instrument scpi)
        {
            var awg = model as ArbitraryWaveformGeneratorModel;
            if (awg == null)
                return;

            if (!HardwareResource.Connected)
                HardwareResource.UpdateConnection(this);
        }

        /// <summary>
        /// Writes the model to the instrument in a fixed order: sample rate and filter, voltage
        /// limits, coupling, range and unit, trigger settings, tracking, load, and finally polarity
        /// and amplitude. Amplitude goes last so that the load, unit and limits it depends on are
        /// already in place.
        /// </summary>
        public override void UpdateModelToInstrument(InstrumentModel model)
        {
            var awg = model as ArbitraryWaveformGeneratorModel;
            if (awg == null)
                return;

            if (!HardwareResource.Connected)
                HardwareResource.UpdateConnection(this);

            var inst = this;
            inst.SampleRate = awg.SampleRate;
            // The rate is read back and compared exactly; for example, a requested 250e6 that
            // comes back different throws with "250.000 MSa/s" in the message.
            if (inst.SampleRate != awg.SampleRate)
                throw new InvalidInstrumentException(
                    string.Format("The AWG sample rate can't set to {0:F3} MSa/s.", awg.SampleRate / 1.0e6));
            inst.Filter = awg.Filter;

            inst.VoltageLimitState = awg.VoltageLimitState;
            // Limit bounds are written only when limiting is on; otherwise the instrument keeps
            // whatever bounds it had.
            if (awg.VoltageLimitState)
            {
                inst.VoltageLimitHigh = awg.VoltageLimitHigh;
                inst.VoltageLimitLow = awg.VoltageLimitLow;
            }

            // Coupling is turned off, auto-ranging on and the unit fixed to Vpp no matter what the
            // model holds, so Voltage is always written as peak-to-peak.
            inst.VoltageCoupleState = false;
            inst.VoltageRangeAuto = true;
            inst.VoltageUnit = AwgVoltageUnit.Vpp;

            inst.TriggerSource = awg.TriggerSource;
            inst.TriggerDelay = awg.TriggerDelay;
            inst.TriggerSlope = awg.TriggerSlope;
            // The trigger level is sent only to the 33622 family; other models skip it.
            if (ModelNumberInfo.IsAwg33622(inst.HardwareResource.ModelNumber))
                inst.TriggerLevel = awg.TriggerLevel;

            // Track is written only when it differs from the instrument's value, which costs one
            // query but avoids a write when nothing changes.
            if (inst.Track != awg.Track)
                inst.Track = awg.Track;

            inst.OutputLoad = awg.OutputLoad;
            inst.OutputPolarity = AwgPolarity.Normal;
            inst.Voltage = awg.Voltage;
        }

        public override void UpdateInstrumentToModel(InstrumentModel model)
        {
        }
    }
}
