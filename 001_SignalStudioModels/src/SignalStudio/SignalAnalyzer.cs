/*
 * Controls a signal analyzer through text commands and queries sent with the Instrument base
 * class's Send, Query, QueryNumber and QueryBlock methods. Most properties map one getter to one
 * query and one setter to one command. AdjustRange and AutoRange build on those properties: they
 * choose the preamplifier state, the mechanical attenuation and, where the EA3 option allows, the
 * electronic attenuation from an expected peak power, the installed option codes and the center
 * frequency. IsAdcOverrange then runs a measurement and reads the integrity status register to
 * check the result. Capture and FastCapture switch the data format to 32-bit binary with swapped
 * byte order, copy binary blocks into float or ComplexF buffers, and then restore the format. The
 * model overrides match a model to this instrument, set and clip ranges, and push a model's
 * settings to the hardware in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SignalStudio
{
    /// <summary>
    /// Exported to MEF as an Instrument with the NonShared creation policy, so each import or
    /// composition gets its own instance and its own triggersource state.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(Instrument))]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class SignalAnalyzer : Instrument, ISignalAnalyzer
    {
        /// <summary>
        /// The parameterless constructor that MEF composition can call; it chains to the address
        /// constructor with an empty address, so the 12-second timeout is set on this path too.
        /// </summary>
        public SignalAnalyzer()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// Option codes passed to HardwareResource.Has. Of these, only EA3 is read in this class:
        /// it decides whether an electronic attenuator may be used.
        /// </summary>
        public const string DP2 = "DP2";
        public const string EA3 = "EA3";
        public const string S40 = "S40";

        /// <summary>
        /// Holds the trigger source most recently written by the TriggerSource setter or read by
        /// the TriggerDelay and TriggerLevel accessors. The getters still ask the instrument each
        /// time and do not read this field back.
        /// </summary>
        SATriggerSource triggersource = SATriggerSource.External1;
        public SignalAnalyzer(string address)
            : base(address)
        {
            // Each constructor sets a 12000 ms timeout, which gives slow queries such as the *OPC?
            // wait time to answer.
            TimeoutInMS = 12000;
        }

        public SignalAnalyzer(HardwareResource resource)
            : base(resource)
        {
            TimeoutInMS = 12000;
        }

        public SignalAnalyzer(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {
            TimeoutInMS = 12000;
        }

        /// <summary>
        /// Hidden from the debugger because each read of these properties sends a query to the
        /// instrument, and a debugger watch would cause traffic.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double Frequency
        {
            get
            {
                // Center frequency in Hz. AdjustRange reads it to decide the band and whether the
                // electronic attenuator may be used.
                double frequency = this.QueryNumber("[:SENSe]:FREQuency:CENTer?");
                return frequency;
            }
            set { this.SendNumber("[:SENSe]:FREQuency:CENTer", value); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool PreamplifierEnabled
        {
            // The instrument answers "1" when gain is on; any other reply, including an empty one,
            // reads as false.
            get
            {
                string value = this.Query(":POW:GAIN?");
                return value == "1";
            }
            set
            {
                // The option checks below need a live connection, so the setter reconnects first
                // if the resource reports it is disconnected.
                if (!this.HardwareResource.Connected)
                {
                    this.HardwareResource.UpdateConnection(this);
                }
                // The preamplifier and the electronic attenuator are kept from being on together:
                // turning gain on or off first disables the electronic attenuator when it is
                // installed and enabled. The ElectronicAttenuationEnabled setter does the reverse.
                if (HardwareResource.Has(EA3) && ElectronicAttenuationEnabled)
                {
                    Send("[:SENSe]:POWer[:RF]:EATTenuation:STATe 0");
                }

                bool p03 = this.HardwareResource.Has("P03");
                bool p07 = this.HardwareResource.Has("P07");
                bool p08 = this.HardwareResource.Has("P08");
                bool p13 = this.HardwareResource.Has("P13");
                bool p26 = this.HardwareResource.Has("P26");
                bool p32 = this.HardwareResource.Has("P32");
                bool p43 = this.HardwareResource.Has("P43");
                bool p44 = this.HardwareResource.Has("P44");
                bool p50 = this.HardwareResource.Has("P50");

                // The gain command is sent only when at least one of the listed P options is
                // installed. P03 on its own is enough, because presel includes it and band1Fwd
                // includes presel. With none of these options the setter sends nothing and the new
                // value is dropped.
                var bmp3 = p08 || p13 || p26 || p43 || p44 || p50 || p07 || p32;
                var presel = p03 || bmp3;
                var band1Fwd = bmp3 || presel;


                if (band1Fwd)
                {
                    this.Send(":POW:GAIN " + (value ? "ON" : "OFF"));
                }
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual Preamplifier Preamplifier
        {
            get
            {
                string value = this.Query(":POW:GAIN:BAND?");
                // Only the exact reply "LOW" maps to Low; every other reply maps to Full.
                return value == "LOW" ? Preamplifier.Low : Preamplifier.Full;
            }
            set
            {
                // The enum name is sent as the band argument, so the Preamplifier member names
                // must match the strings the instrument accepts.
                this.Send(":POW:GAIN:BAND " + value.ToString());
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool AttenuationAuto
        {
            get
            {
                string value = this.Query("[:SENSe]:POWer[:RF]:ATTenuation:AUTO?");
                return value == "1";
            }
            set
            {
                this.Send("[:SENSe]:POWer[:RF]:ATTenuation:AUTO " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool ElectronicAttenuationEnabled
        {
            get
            {
                string value = this.Query("[:SENSe]:POWer[:RF]:EATTenuation:STATe?");
                return value == "1";
            }
            set
            {
                // Disables the preamplifier before the attenuator state changes, whichever value
                // is being set. This reads PreamplifierEnabled, which costs one query.
                if (PreamplifierEnabled)
                {
                    Send(":POW:GAIN 0");
                }
                Send("[:SENSe]:POWer[:RF]:EATTenuation:STATe " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual int ElectronicAttenuation
        {
            get
            {
                string value = this.Query("[:SENSe]:POWer[:RF]:EATTenuation?");
                return (int)value.ToDouble(0);
            }
            set
            {
                this.Send("[:SENSe]:POWer[:RF]:EATTenuation " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual int MechanicalAttenuationStep
        {
            get
            {
                string value = this.Query("[:SENSe]:POWer[:RF]:ATTenuation:STEP[:INCRement]?");
                // AdjustRange treats a step of 10 as too coarse and changes it to 2 before it
                // computes attenuation.
                return (int)value.ToDouble(10);
            }
            set
            {
                this.Send("[:SENSe]:POWer[:RF]:ATTenuation:STEP[:INCRement] " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual int MechanicalAttenuation
        {
            get
            {
                string value = this.Query("[:SENSe]:POWer[:RF]:ATTenuation?");
                return (int)value.ToDouble(0);
            }
            set
            {
                this.Send("[:SENSe]:POWer[:RF]:ATTenuation " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual IFGain SpectrumIFGain
        {
            get
            {
                string value = this.Query("[:SENSe]:SPECtrum:IF:GAIN?");
                // The reply is parsed into an IFGain value, with Auto passed as the fallback.
                return EnumScpi.Parse<IFGain>(value, IFGain.Auto);
            }
            set
            {
                this.Send("[:SENSe]:SPECtrum:IF:GAIN " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual SATriggerSource TriggerSource
        {
            get
            {
                // CONF? returns the name of the current measurement. The trigger command path
                // depends on it: "SAN" uses the plain :TRIG:SOUR, and any other measurement name
                // is placed into :TRIG:<name>:SOUR.
                string current = this.Query("CONF?");
                if (current.Length == 0)
                {
                    // With no measurement reported, the getter assumes free run (Immediate) and
                    // sends no trigger query.
                    return SATriggerSource.Immediate;
                }
                string value = string.Empty;
                if (current.Trim().ToUpper() == "SAN")
                {
                    value = this.Query(string.Format(":TRIG:SOUR?"));
                }
                else
                {
                    value = this.Query(string.Format(":TRIG:{0}:SOUR?", current));
                }
                // The reply is parsed into an SATriggerSource value, with Immediate as the
                // fallback for replies that do not match.
                return EnumScpi.Parse<SATriggerSource>(value, SATriggerSource.Immediate);
            }
            set
            {
                // The field is updated before the instrument is checked, so it holds the requested
                // value even when the method returns early without sending anything.
                triggersource = value;
                string current = this.Query("CONF?");
                if (current.Length == 0)
                {
                    return;
                }
                // The informational messages are written only for the SAN and ACP measurements and
                // only when a Log is attached. Other measurements still get the command below.
                if (Log != null)
                {
                    switch (current)
                    {
                        case "SAN":
                            Log.WriteLine(TraceLevel.Info, "Attention! Current measurement mode is:  Normal Swept SA");
                            break;
                        case "ACP":
                            Log.WriteLine(TraceLevel.Info, "Attention! Current measurement mode is:  ACP");
                            break;
                    }
                }
                if (current.Trim().ToUpper() == "SAN")
                {
                    // The enum value's name is appended to the command, so SATriggerSource member
                    // names must match the instrument's trigger source keywords.
                    this.Send(string.Format(":TRIG:SOUR " + "") + value);
                }
                else
                {
                    // The untrimmed CONF? reply is inserted into the command path, while the
                    // comparison above uses a trimmed, upper-cased copy.
                    this.Send(string.Format(":TRIG:{0}:SOUR ", current) + value);
                }
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerDelay
        {
            get
            {
                double value = 0;
                // Reading TriggerSource sends CONF? and a trigger query, so each read of the delay
                // costs at least three instrument round trips. Sources without a case, such as
                // Immediate, give 0.
                switch (TriggerSource)
                {
                    case SATriggerSource.External1:
                        // For External1, this getter also turns the delay state on, so reading the
                        // delay changes instrument state.
                        this.Send("TRIG:EXT1:DEL:STAT ON");
                        value = this.QueryNumber("TRIG:EXT1:DEL?");
                        break;
                    case SATriggerSource.External2:
                        value = this.QueryNumber("TRIG:EXT2:DEL?");
                        break;
                    case SATriggerSource.External3:
                        value = this.QueryNumber("TRIG:EXT3:DEL?");
                        break;
                    case SATriggerSource.Video:
                        value = this.QueryNumber("TRIG:VID:DEL?");
                        break;
                    case SATriggerSource.Line:
                        value = this.QueryNumber("TRIG:LINE:DEL?");
                        break;
                    case SATriggerSource.RFBurst:
                        value = this.QueryNumber("TRIG:RFB:DEL?");
                        break;
                    case SATriggerSource.Frame:
                        value = this.QueryNumber("TRIG:FRAM:DEL?");
                        break;
                    default:
                        value = 0;
                        break;
                }
                return value;
            }
            set
            {
                // Delay and level commands are written for the IQ waveform measurement. If CONF?
                // does not report WAV, the analyzer is switched to the basic mode and given 300 ms
                // to settle first.
                var current = Query("CONF?");
                if (current != "WAV")
                {
                    Log.WriteLine(TraceLevel.Verbose, "Put signal anzlyer into IQ Basic mode");
                    Send("INST BASIC");
                    Thread.Sleep(300);
                }
                // The trigger source is read from the instrument, not taken from the field. A
                // free-run source has no delay to set, so the method logs a warning and returns.
                triggersource = TriggerSource;
                if (triggersource == SATriggerSource.Immediate)
                {
                    Log.Warning("Current signal analyer is \"Free Run\", trigger level is meaningless");
                    return;
                }
                Log.WriteLine(TraceLevel.Info, "Changing trigger delay of current trigger source: " + triggersource);
                // This reads TriggerSource a second time. Each case turns that source's delay
                // state on and then writes the value, so the delay takes effect. A source with no
                // case leaves the delay unchanged.
                switch (this.TriggerSource)
                {
                    case SATriggerSource.External1:
                        this.Send("TRIG:EXT1:DEL:STAT ON");
                        this.SendNumber("TRIG:EXT1:DEL", value);
                        break;
                    case SATriggerSource.External2:
                        this.Send("TRIG:EXT2:DEL:STAT ON");
                        this.SendNumber("TRIG:EXT2:DEL", value);
                        break;
                    case SATriggerSource.External3:
                        this.Send("TRIG:EXT3:DEL:STAT ON");
                        this.SendNumber("TRIG:EXT3:DEL", value);
                        break;
                    case SATriggerSource.Video:
                        this.Send("TRIG:VID:DEL:STAT ON");
                        this.SendNumber("TRIG:VID:DEL", value);
                        break;
                    case SATriggerSource.Line:
                        this.Send("TRIG:LINE:DEL:STAT ON");
                        this.SendNumber("TRIG:LINE:DEL", value);
                        break;
                    case SATriggerSource.RFBurst:
                        this.Send("TRIG:RFB:DEL:STAT ON");
                        this.SendNumber("TRIG:RFB:DEL", value);
                        break;
                    case SATriggerSource.Frame:
                        this.Send("TRIG:FRAM:DEL:STAT ON");
                        this.SendNumber("TRIG:FRAM:DEL", value);
                        break;
                }
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double SampleRate
        {
            get
            {
                double value = this.QueryNumber("[:SENSe]:WAVeform:SRATe?");
                return value;
            }
            set
            {
                // Sample rate is written only after IF path auto selection has been confirmed on,
                // so the analyzer can pick an IF path that fits the requested rate.
                IFPathAutoOn();
                this.SendNumber("[:SENSe]:WAVeform:SRATe", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double WaveformDigitalIFBandwidth
        {
            get
            {
                double value = this.QueryNumber("[:SENSe]:WAVeform:DIF:BANDwidth?");
                return value;
            }
            set { this.SendNumber("[:SENSe]:WAVeform:DIF:BANDwidth", value); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual WaveformFilterType WaveformFilterType
        {
            get
            {
                string value = this.Query("[:SENSe]:WAVeform:DIF:FILTer:TYPE?");
                return EnumScpi.Parse<WaveformFilterType>(value, WaveformFilterType.Flattop);
            }
            set
            {
                this.Send("[:SENSe]:WAVeform:DIF:FILTer:TYPE " + value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double WaveformSweepTime
        {
            get
            {
                double value = this.QueryNumber("[:SENSe]:WAVeform:SWEep:TIME?");
                return value;
            }
            set { this.SendNumber("[:SENSe]:WAVeform:SWEep:TIME", value); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual IFGain WaveformIFGain
        {
            get
            {
                string value = this.Query("[:SENSe]:WAVeform:IF:GAIN[:STATe]?");
                return EnumScpi.Parse<IFGain>(value, IFGain.Auto);
            }
            set
            {
                this.Send("[:SENSe]:WAVeform:IF:GAIN[:STATe] " + value);
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool WaveformPhNosieOptState
        {
            get
            {
                // The reply is truncated to an int, and only exactly 1 counts as enabled.
                var value = (int)QueryNumber("[:SENSe]:WAVeform:FREQuency:SYNThesis:AUTO[:STATe]?");
                return value == 1;
            }
            set { Send("[:SENSe]:WAVeform:FREQuency:SYNThesis:AUTO[:STATe] " + (value ? "1" : "0")); }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual PhNoiseOpt WaveformPhNosieOpt
        {
            get
            {
                // The number is cast straight to PhNoiseOpt. An integer that has no named member
                // still becomes an enum value.
                int value = (int)this.QueryNumber("[:SENSe]:WAVeform:FREQuency:SYNThesis[:STATe]?");
                PhNoiseOpt pho = (PhNoiseOpt)value;
                return pho;
            }
            // Sent as the enum's underlying integer, the same encoding the getter reads back.
            set { this.SendNumber("[:SENSe]:WAVeform:FREQuency:SYNThesis[:STATe]", (int)value); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double RefLevelOffset
        {
            get
            {
                double value = this.QueryNumber(":DISPlay:WINDow:TRACe:Y:RLEVel:OFFSet?");
                return value;
            }
            set { this.Send(":DISPlay:WINDow:TRACe:Y:RLEVel:OFFSet " + value); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool Continuous
        {
            get
            {
                var value = Query(":INITiate:CONTinuous?");
                // Continuous sweep is on only when the reply is "1". MeasureIQWaveformPower turns
                // it off for a single acquisition and turns it back on afterwards.
                return value == "1";
            }
            set { Send(":INITiate:CONTinuous " + (value ? "1" : "0")); }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerLevel
        {
            get
            {
                double result = 0;
                // Level is read only for External1 to External3. Every other source, including
                // Immediate, returns 0. The field is refreshed from the instrument as a side
                // effect.
                triggersource = TriggerSource;
                switch (triggersource)
                {
                    case SATriggerSource.External1:
                        result = QueryNumber("TRIG:EXT1:LEV?");
                        break;
                    case SATriggerSource.External2:
                        result = QueryNumber("TRIG:EXT2:LEV?");
                        break;
                    case SATriggerSource.External3:
                        result = QueryNumber("TRIG:EXT3:LEV?");
                        break;
                }
                return (double)result;
            }
            set
            {
                // Follows the same steps as the TriggerDelay setter: switch to basic mode unless
                // the measurement is WAV, wait 300 ms, and skip the command for a free-run source.
                var current = Query("CONF?");
                if (current != "WAV")
                {
                    Log.WriteLine(TraceLevel.Verbose, "Put signal anzlyer into IQ Basic mode");
                    Send("INST BASIC");
                    Thread.Sleep(300);
                }
                triggersource = TriggerSource;
                if (triggersource == SATriggerSource.Immediate)
                {
                    Log.Warning("Current signal analyer is \"Free Run\", trigger level is meaningless");
                    return;
                }
                Log.WriteLine(TraceLevel.Info, "Changing trigger level of current trigger source: " + triggersource);
                switch (TriggerSource)
                {
                    case SATriggerSource.External1:
                        // The invariant culture keeps the decimal separator a period, whatever the
                        // host locale. Sources other than External1 to External3 send nothing.
                        Send("TRIG:EXT1:LEV " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case SATriggerSource.External2:
                        Send("TRIG:EXT2:LEV " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case SATriggerSource.External3:
                        Send("TRIG:EXT3:LEV " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                }
            }
        }
        /// <summary>
        /// 是否支持快速功率测量
        /// </summary>
        public bool SupportFastPower
        {
            get
            {
                // Tries to reconnect once. If the resource is still disconnected, fast power is
                // reported as unsupported rather than the option queries being attempted.
                if (!HardwareResource.Connected)
                {
                    HardwareResource.UpdateConnection(this);
                }
                if (!HardwareResource.Connected)
                    return false;
                // Only model numbers that start with N9020 or N9030 can qualify. The comparison is
                // ordinal, so it is case-sensitive.
                bool models = HardwareResource.ModelNumber.StartsWith("N9020", StringComparison.Ordinal) || HardwareResource.ModelNumber.StartsWith("N9030", StringComparison.Ordinal);
                if (!models)return false;

                string firm = HardwareResource.FirmwareRevision;
                //固件
                if (!string.IsNullOrEmpty(firm))
                {
                    // The firmware revision is parsed only when it has exactly three dot-separated
                    // parts, and the second and third parts have at least two characters each. Any
                    // other shape skips this check and goes straight to the option test.
                    string[] firmwarerevision = firm.Split('.');
                    if (firmwarerevision != null && firmwarerevision.Length == 3 && !string.IsNullOrEmpty(firmwarerevision[1])
                        && !string.IsNullOrEmpty(firmwarerevision[2]) && firmwarerevision[1].Length >= 2 && firmwarerevision[2].Length >= 2)
                    {
                        int firmmajorversion = 0;
                        int firmminorversion = 0;
                        // The second part is the major number, and the first two characters of the
                        // third part are the minor number. For example, "A.13.05" gives major 13
                        // and minor 5: 13 < 14 and 5 ≥ 1, so the method returns false. "A.14.00"
                        // passes because 14 is not below 14.
                        if (int.TryParse(firmwarerevision[1], out firmmajorversion)
                         && int.TryParse(firmwarerevision[2].Substring(0, 2), out firmminorversion)
                         && firmmajorversion < 14 && firmminorversion >= 1)
                        {
                            return false;
                        }
                    }
                }
                // Support also requires both the FP2 and B40 options. Either one missing gives
                // false.
                bool fp21 = HardwareResource.Has("FP2");
                bool b40 = HardwareResource.Has("B40");

                if (fp21 && b40)
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        ///快速功率测量带宽
        /// </summary>
        public double FastPowerBandwidth
        {
            get
            {
                // Only B40 together with FP2 gives a bandwidth, 40 MHz (40e6 Hz). FP1 and B25 are
                // queried but do not change the result, which is 0 in all other cases.
                bool fp1 = HardwareResource.Has("FP1");
                bool fp2 = HardwareResource.Has("FP2");
                bool b40 = HardwareResource.Has("B40");
                bool b25 = HardwareResource.Has("B25");
                if (b40 && fp2)
                {
                    return 40 * 1e6;
                }
                return 0;
            }
        }


        /// <summary>
        /// Sets the input range for an expected peak power in dBm. val = peakPower + 10 is the dB
        /// margin above the -10 dBm gain floor. If val ≥ 0, the preamplifier is turned off and
        /// attenuation equal to val is spread over the mechanical and electronic attenuators.
        /// Otherwise, gain is used where the band allows it. Properties are written only when they
        /// differ from the current value.
        /// </summary>
        public virtual void AdjustRange(int peakPower)
        {
            if (!HardwareResource.Connected)
            {
                HardwareResource.UpdateConnection(this);
            }

            bool n9000 = HardwareResource.ModelNumber.StartsWith("N9000", StringComparison.Ordinal);
            bool n9010 = HardwareResource.ModelNumber.StartsWith("N9010", StringComparison.Ordinal);
            bool n9020 = HardwareResource.ModelNumber.StartsWith("N9020", StringComparison.Ordinal);
            bool n9030 = HardwareResource.ModelNumber.StartsWith("N9030", StringComparison.Ordinal);

            // The center frequency decides the band. It is read once here, so later frequency
            // changes are not seen during this call.
            var freq = Frequency;

            var p03 = HardwareResource.Has("P03");
            var p07 = HardwareResource.Has("P07");
            var p08 = HardwareResource.Has("P08");
            var p13 = HardwareResource.Has("P13");
            var p26 = HardwareResource.Has("P26");
            var p32 = HardwareResource.Has("P32");
            var p43 = HardwareResource.Has("P43");
            var p44 = HardwareResource.Has("P44");
            var p50 = HardwareResource.Has("P50");
            bool bmp3 = p08 || p13 || p26 || p43 || p44 || p50 || p07 || p32;
            bool presel = p03 || bmp3;
            bool band1Fwd = bmp3|| presel;

            // band1Below3 holds below 3.59 GHz with any of the P options, including P03.
            // band1Above3 holds at or above 3.59 GHz only with the options other than P03. band1
            // means the preamplifier may be used at this frequency.
            bool band1Below3 = freq < 3.59e9 && band1Fwd; 
            bool band1Above3 = freq >= 3.59e9 && bmp3; 
            bool band1 = band1Below3 || band1Above3;
            int preselGain = 20;
            int band23MechAttDefault = 35;
            // Sets the gain assumed for the upper band. It starts at 35, rises to 40 at or above
            // 26 GHz with P32, P43, P44 or P50, and drops to 20 for N9000 models from 3.6 GHz up
            // to, but not including, 7 GHz. The N9000 check runs last, so it overrides the other
            // values.
            if (freq >= 26E9)
            {
                if (p32 || p43 || p44 || p50)
                {
                    band23MechAttDefault = 40;
                }
            }
            if (n9000 && freq >= 3.6E9 && freq < 7E9)
            {
                band23MechAttDefault = 20;
            }
            //总增益
            int totalGain = 0;
            // band23MechAttDefault is always 20, 35 or 40 here, so this branch is always entered.
            // totalGain is 20 below 3.59 GHz, the band default above it, and 0 when band1 is
            // false.
            if (band1 || band23MechAttDefault > -10)
            {
                if (band1Below3)
                {
                    totalGain = preselGain;
                }
                else if (band1Above3)
                {
                    totalGain = band23MechAttDefault;
                }
            }
            //电子衰减
            bool useElectronicAttenuator = HardwareResource.Has(EA3);
            // Electronic attenuation is used only when EA3 is installed and the frequency is at or
            // below 3.59 GHz. This matches CanUseElectronicAttenuator.
            if (useElectronicAttenuator)
            {
                useElectronicAttenuator = freq <= 3.59e9;
            }

            // The step value is used to round mechanical attenuation. A step of 10 is replaced by
            // 2 and then read back, so mechStep holds the value the instrument actually accepted.
            var mechStep = this.MechanicalAttenuationStep;
            //如果机械衰减步进为10将其调整为2
            if (mechStep == 10)
            {
                MechanicalAttenuationStep = 2;
                mechStep = MechanicalAttenuationStep;
            }
            //最低增益
            int minGain = -10;
            // Example: peakPower = 15 gives val = 25 dB of attenuation needed. peakPower = -20
            // gives val = -10, which takes the gain path below.
            int val = peakPower - minGain;
            //需要的最低增益
            if (val >= 0)
            {
                if (band1 && PreamplifierEnabled)
                {
                    this.PreamplifierEnabled = false;
                }
                var curAtt = this.MechanicalAttenuation;
                var att = 0;

                if (useElectronicAttenuator)//使用电子衰减器
                {
                    // Queries the electronic attenuator's maximum. Enabling the attenuator can
                    // change the mechanical setting, so curAtt is read again after it is switched
                    // on.
                    var maxEleAtt = (int)this.QueryNumber("POWER:EATT? MAX");

                    if (!ElectronicAttenuationEnabled)
                    {
                        ElectronicAttenuationEnabled = true;
                        curAtt = MechanicalAttenuation;
                    }

                    // Example with the instrument reporting a maximum of 24 dB and val = 25. If
                    // curAtt = 10, then 10 ≤ 25 ≤ 34, so the mechanical setting stays at 10 and
                    // electronic = 15. If curAtt = 40, then val < curAtt, so att = Ceil(25 - 24,
                    // 2) = 2 and electronic = 23. If curAtt = 0, then val > 0 + 24, so att =
                    // Ceil(25, 2) - 2 = 24 and electronic = 1.
                    if (curAtt <= val && val <= curAtt + maxEleAtt) //第一种情况
                    {
                        att = curAtt;
                    }
                    else if (val <= maxEleAtt) //第二种情况
                    {
                        att = 0;
                    }
                    else if (val < curAtt) //第三种情况
                    {
                        att = Ceil(val - maxEleAtt, mechStep);
                    }
                    else if (val > curAtt + maxEleAtt) //第四种情况
                    {
                        att = Ceil(val, mechStep) - mechStep;
                    }
                }
                else
                {
                    // Without the electronic attenuator, all of val goes to mechanical
                    // attenuation, rounded up to the step. For example, val 25 with step 2 gives
                    // 26.
                    att = Ceil(val, mechStep);
                }

                var curEleAtt = useElectronicAttenuator ? this.ElectronicAttenuation : 0;
                // Electronic attenuation takes the remainder, val - att, so mechanical plus
                // electronic equals val exactly in the electronic-attenuator path.
                var ele = val - att;
                if (useElectronicAttenuator && ele != curEleAtt)
                {
                    ElectronicAttenuation = ele;
                }
                if (att != curAtt)
                {
                    MechanicalAttenuation = att;
                }
            }
            else
            {
                // On the gain path the electronic attenuator is turned off, and the preamplifier
                // state is set to band1. Its setter also disables electronic attenuation when that
                // is installed.
                if (useElectronicAttenuator)
                {
                    this.ElectronicAttenuationEnabled = false;
                }

                if (this.PreamplifierEnabled != band1)
                {
                    this.PreamplifierEnabled = band1;
                }
                //如果使用前置放大器
                if (band1)
                {
                    // The preamplifier band is Full below 3.59 GHz and Low in the band1Above3
                    // case.
                    Preamplifier preamplifier = band1Below3 ? Preamplifier.Full : Preamplifier.Low;
                    if (preamplifier != Preamplifier)
                    {
                        Preamplifier = preamplifier;
                    }
                    var attCalc = 0;
                    // Mechanical attenuation absorbs the assumed gain. For example, val = -10
                    // below 3.59 GHz gives Ceil(-10 + 20, 2) = 10 dB. A negative sum leaves
                    // attCalc at 0.
                    if (val + totalGain >= 0)
                    {
                        attCalc = Ceil(val + totalGain, mechStep);
                    }

                    if (attCalc != this.MechanicalAttenuation)
                    {
                        this.MechanicalAttenuation = attCalc;
                    }
                }
            }
        }

        /// <summary>
        /// Same range calculation as the single-argument overload, but it writes every setting
        /// unconditionally, without comparing to the current value, and it takes a measurement
        /// command. When the preamplifier ends up enabled and a command is given, attenuation is
        /// then stepped down until the ADC overranges or a limit is reached. Returns whether the
        /// ADC is overranged at the end.
        /// </summary>
        public virtual bool AdjustRange(int peakPower, string measurement)
        {
            if (!HardwareResource.Connected)
            {
                HardwareResource.UpdateConnection(this);
            }

            bool n9000 = HardwareResource.ModelNumber.StartsWith("N9000", StringComparison.Ordinal);
            bool n9010 = HardwareResource.ModelNumber.StartsWith("N9010", StringComparison.Ordinal);
            bool n9020 = HardwareResource.ModelNumber.StartsWith("N9020", StringComparison.Ordinal);
            bool n9030 = HardwareResource.ModelNumber.StartsWith("N9030", StringComparison.Ordinal);

            var freq = Frequency;

            var p03 = HardwareResource.Has("P03");
            var p07 = HardwareResource.Has("P07");
            var p08 = HardwareResource.Has("P08");
            var p13 = HardwareResource.Has("P13");
            var p26 = HardwareResource.Has("P26");
            var p32 = HardwareResource.Has("P32");
            var p43 = HardwareResource.Has("P43");
            var p44 = HardwareResource.Has("P44");
            var p50 = HardwareResource.Has("P50");

            var bmp3 = p08 || p13 || p26 || p43 || p44 || p50 || p07 || p32;
            var presel = p03 || bmp3;
            var band1Fwd = bmp3 || presel;

            bool band1Below3 = freq < 3.59e9 && band1Fwd;
            bool band1Above3 = freq >= 3.59e9 && bmp3;
            bool band1 = band1Below3 || band1Above3;
            int preselGain = 20;
            int band23MechAttDefault = 35;

            if (freq >= 26e9)
            {
                if (p32 || p43 || p44 || p50)
                {
                    band23MechAttDefault = 40;
                }
            }
            if (n9000 && freq >= 3.6e9 && freq < 7e9)
            {
                band23MechAttDefault = 20;
            }

            var totalGain = 0;
            if (band1 || band23MechAttDefault > -10)
            {
                if (band1Below3)
                {
                    totalGain = preselGain;
                }
                else if (band1Above3)
                {
                    totalGain = band23MechAttDefault;
                }
            }
            var useElectronicAttenuator = CanUseElectronicAttenuator(freq);

            int mechStep = MechanicalAttenuationStep;
            if (mechStep == 10)
            {
                MechanicalAttenuationStep = 2;
            }
            // mechStep is re-read after the step is adjusted, so the rounding below uses the value
            // the instrument holds.
            mechStep = MechanicalAttenuationStep;
            int minGain = -10;
            int val = peakPower - minGain;
            if (val >= 0)
            {
                PreamplifierEnabled = false;

                if (useElectronicAttenuator)
                {
                    // If val fits within the electronic attenuator's maximum, it all goes
                    // electronic and mechanical is 0. Otherwise mechanical is rounded up and then
                    // reduced by one step, and electronic takes the rest. For example, val 25 with
                    // step 2 gives mechanical 24 and electronic 1.
                    var maxElectronicAttenuation =(int)QueryNumber("POWER:EATT? MAX");

                    ElectronicAttenuationEnabled = true;

                    if (val <= maxElectronicAttenuation)
                    {
                        ElectronicAttenuation = val;
                        MechanicalAttenuation = 0;
                    }
                    else
                    {
                        var mechAttenValue = Ceil(val, mechStep) - mechStep;
                        var eatt = mechAttenValue > 0 ? val - mechAttenValue : val;
                        MechanicalAttenuation = mechAttenValue > 0 ? mechAttenValue : 0;
                        ElectronicAttenuation = eatt > 0 ? eatt : 0;
                    }
                }
                else
                {
                    MechanicalAttenuation = Ceil(val, mechStep);
                }
            }
            else
            {
                if (useElectronicAttenuator)
                {
                    ElectronicAttenuationEnabled = false;
                }

                this.PreamplifierEnabled = band1;
                if (band1)
                {
                    Preamplifier preamplifier = band1Below3 ? Preamplifier.Full : Preamplifier.Low;
                    Preamplifier = preamplifier;
                    // A negative val + totalGain explicitly sets mechanical attenuation to 0. The
                    // single-argument overload leaves it unchanged in that case.
                    if ((val + totalGain) >= 0)
                    {
                        MechanicalAttenuation = Ceil(val + totalGain, mechStep);
                    }
                    else
                    {
                        MechanicalAttenuation = 0;
                    }
                }
            }
            // With no measurement command, or with the preamplifier off, the method only runs one
            // overrange check. The empty-command check sends :INIT.
            if (string.IsNullOrEmpty(measurement))
                return IsAdcOverrange(measurement);
            if (!this.PreamplifierEnabled)
                return IsAdcOverrange(measurement);

            bool eleAtt = false;

            if (useElectronicAttenuator)
            {
                eleAtt = ElectronicAttenuationEnabled;
            }

            bool adcOverrange = IsAdcOverrange(measurement);
            // The loop removes attenuation one step at a time, 1 dB electronic first and then
            // mechStep mechanical, while the ADC is not overranged. It stops once more than 20 dB
            // has been removed in total.
            int maxlop = 20;
            int totalatten = 0;
            while (!adcOverrange && (MechanicalAttenuation > 0 || eleAtt))
            {
                bool atteleAtt = false;

                if (eleAtt && ElectronicAttenuation > 0)
                {
                    ElectronicAttenuation--;
                    atteleAtt = true;
                    totalatten++;
                }
                else if (MechanicalAttenuation > 0)
                {
                    MechanicalAttenuation = MechanicalAttenuation - mechStep;
                    totalatten = totalatten + mechStep;
                }
                else
                {
                    break;
                }

                adcOverrange = IsAdcOverrange(measurement);
                bool restored = false;

                // An overrange puts back the last step, repeating until the check clears. After
                // any restore the outer loop ends, leaving the setting one step below overrange.
                while (adcOverrange)
                {
                    restored = true;
                    if (atteleAtt)
                    {
                        ElectronicAttenuation++;
                    }
                    else
                    {
                        MechanicalAttenuation = MechanicalAttenuation + mechStep;
                    }
                    adcOverrange = IsAdcOverrange(measurement);
                }
                // Example: with step 2, about 11 mechanical steps (22 dB) exceed the 20 dB limit,
                // so the loop ends even if no overrange was seen.
                if (totalatten > maxlop || restored)
                {
                    break;
                }
            }

            return adcOverrange;

        }

        /// <summary>
        /// Returns true only when EA3 is installed and the frequency is at or below 3.59 GHz. Above
        /// that, attenuation is all mechanical.
        /// </summary>
        private bool CanUseElectronicAttenuator(double freq)
        {
            bool useElectronicAttenuator = this.HardwareResource.Has(EA3);

            if (useElectronicAttenuator)
            {
                useElectronicAttenuator = (freq <= 3.59e9);
            }

            return useElectronicAttenuator;
        }

        /// <summary>
        /// Starts the given measurement, or :INIT when the command is null or empty, and then waits
        /// 2 s so a trigger wait can show up.
        /// </summary>
        private bool IsAdcOverrange(string measurement)
        {
            if (!string.IsNullOrEmpty(measurement))
                this.Send(measurement);
            else
                this.Send(":INIT");
            Thread.Sleep(2000);
            // A measurement still waiting for a trigger is switched to free run, and an exception
            // is thrown, so range adjustment does not run without a trigger signal.
            if (IsWaitingForTrigger())
            {
                TriggerSource = SATriggerSource.Immediate;
                throw new InvalidOperationException("Attention! Trigger source switched to free run mode, Because no external trigger signal connected ,make sure cable connected to correct trigger source");
            }
            // Waits up to 15 s for the operation to complete, then reads the questionable
            // integrity condition register. Bit 4 (mask 16) set means overrange. int.Parse throws
            // if the reply is not an integer.
            this.Query("*OPC?", 15000);
            string status = this.Query(":STATus:QUEStionable:INTegrity:CONDition?");
            int statusValue = int.Parse(status);
            return ((statusValue & 16) > 0);
        }

        /// <summary>
        /// Raises the assumed power by 3 dB and retries while the ADC overranges, up to five extra
        /// tries. For example, refPower -5 tries -5, -2, 1, 4, 7 and 10. Returns whether the last
        /// attempt still overranged.
        /// </summary>
        public virtual bool AutoRange(int refPower, string command)
        {
            int power = refPower;
            int index = 0;
            bool overrange = AdjustRange(power, command);
            while (overrange && index < 5)
            {
                index++;
                power = power + 3;
                overrange = AdjustRange(power, command);
            }
            return overrange;
        }
        public virtual bool AutoRange(double sampleRate, int numberOfSamples)
        {
            // Measures for the requested sample count plus 1000 extra samples. For example, 100000
            // samples at 1e6 samples/s gives 0.101 s.
            var time = (numberOfSamples + 1000) / sampleRate;
            dynamic result = MeasureIQWaveformPower(sampleRate, time);
            var peakPower = (double)result.PeakPower;
            // With H1G, 8 dB of headroom is added to the measured peak. Otherwise 0.5 is added
            // before the int cast, which truncates toward zero: 12.7 becomes 13, and -3.7 becomes
            // -3.
            if (this.HardwareResource.Has("H1G"))
            {
                AdjustRange((int)(peakPower + 8));
            }
            else
            {
                AdjustRange((int)(peakPower + 0.5));
            }
            // Returns true when the final waveform acquisition does not overrange. This is the
            // opposite sense from the other AutoRange overload.
            var overrange = this.IsAdcOverrange("INIT:WAV");
            if (overrange)
            {
                return false;
            }
            return true;
        }

        public virtual void ConfigIQWaveform()
        {
            // Selects the basic mode and, if the current measurement is not already WAV, switches
            // to the IQ waveform measurement, so repeated calls do not restart it.
            this.Send("INST:SEL BASIC");
            var current = this.Query("CONF?");
            if (current != "WAV")
            {
                this.Send("CONF:WAV");
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of step, and any negative input gives 0. Examples:
        /// Ceil(23, 2) = 24, Ceil(24, 2) = 24, Ceil(-5, 2) = 0. A step of 0 would divide by zero.
        /// </summary>
        static int Ceil(int value, int step)
        {
            int mod = value;
            var rem = value % step;
            if (rem != 0)
            {
                mod = value + step - rem;
            }
            if (value < 0)
            {
                mod = 0;
            }
            return mod;
        }

        public virtual void FastCapture(float[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length % 4 != 0)
            {
                throw new ArgumentOutOfRangeException("buffer");
            }
            if (buffer.Length == 0)
            {
                return;
            }
            DoFastCapture(buffer);
        }

        /// <summary>
        /// ComplexF buffers must have an even length. An empty array returns without contacting the
        /// instrument.
        /// </summary>
        public virtual void FastCapture(ComplexF[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length % 2 != 0)
            {
                throw new ArgumentOutOfRangeException("buffer");
            }
            if (buffer.Length == 0)
            {
                return;
            }
            DoFastCapture(buffer);
        }

        void DoFastCapture(Array buffer)
        {
            float[] floatBuffer = buffer as float[];
            ComplexF[] complexBuffer = buffer as ComplexF[];
            if (floatBuffer == null && complexBuffer == null)
            {
                throw new InvalidOperationException("The buffer should be array of float or ComplexF.");
            }
            if (!this.HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(this);
            }

            // Auto calibration is turned off first so it cannot interrupt the capture.
            CalibrationOff();
            string maxLength = this.Query("FCAP:LENGTH? MAX");
            int maxlen;
            if (!int.TryParse(maxLength, out maxlen))
            {
                throw new InvalidOperationException("Cannot query fast capture max length on spectrum analyzer.");
            }
            // count is the number of complex samples: half the float array's length, or the
            // ComplexF array's length. The capture length must not exceed the maximum the
            // instrument reports.
            int count = floatBuffer != null ? buffer.Length >> 1 : buffer.Length;
            if (count > maxlen)
            {
                throw new InvalidInstrumentException(string.Format("Maximum fast capture is {0}", maxlen));
            }
            // The original data format and byte order are saved so they can be restored after the
            // capture. Each sample is then read as two 32-bit floats, 8 bytes.
            string orgdformat = this.Query(":FORMat:DATA?");
            bool dformatChanged = false;
            if (orgdformat != "REAL,32")
            {
                Send(":FORMat:DATA REAL,32");
                dformatChanged = true;
            }
            string orgorder = this.Query(":FORMat:BORDer?");
            bool orderChanged = (orgorder != "SWAP");
            // NORM is sent before SWAP, so the order is written as SWAP even when the instrument
            // already reports SWAP. orderChanged only decides whether the saved order is restored
            // at the end.
            Send(":FORMat:BORDer NORM");
            Send(":FORMat:BORDer SWAP");
            Send(":FCAP:LENGth " + count);
            Send(":INITiate:FCAPture");
            // Data is fetched in blocks of at most 4096 samples. For example, count 10000 takes
            // blocks of 4096, 4096 and 1808, and the last block size is sent again before the
            // final fetch.
            int blklen = Math.Min(count, 0x1000);
            Send(":FCAPture:BLOCk " + blklen);
            int offset = 0;
            int zeroCount = 0;
            do
            {
                int left = count - offset;
                if (left < blklen)
                {
                    blklen = left;
                    Send(":FCAPture:BLOCk " + blklen);
                }
                // A null block ends the capture, leaving the rest of the buffer as it was.
                byte[] buf = QueryBlock("FETC:FCAP?", 0);
                if (buf == null)
                {
                    break;
                }
                // If the returned block holds a different number of samples than requested, the
                // returned size is used from then on. Zero samples stops the loop. A reply of 4
                // bytes or less, or a point count that differs from count, increments zeroCount.
                if (blklen != buf.Length >> 3)
                {
                    blklen = buf.Length >> 3;
                    if (blklen == 0)
                    {
                        break;
                    }
                    if (buf.Length <= 4)
                    {
                        zeroCount++;
                    }
                    else
                    {
                        string poin = Query("FCAP:POIN?");
                        int result;
                        if (int.TryParse(poin, out result))
                        {
                            if (result != count)
                            {
                                zeroCount++;
                            }
                        }
                    }
                }

                if (floatBuffer != null)
                {
                    // offset << 3 converts samples to bytes. The copy is capped at the samples
                    // still wanted, so an oversized block cannot write past the end of the buffer.
                    System.Buffer.BlockCopy(buf, 0, floatBuffer, offset << 3, Math.Min(blklen, count - offset) << 3);
                }
                else
                {
                    Function.Copy(buf, 0, complexBuffer, offset, (Math.Min(blklen, count - offset) << 3));
                }
                offset += blklen;
                // More than 10 bad blocks ends the loop with a trace message. No exception is
                // thrown, and the buffer may be only partly filled.
                if (zeroCount > 10)
                {
                    Trace.WriteLine("Fast capture error on spectrum analyzer.");
                    break;
                }
            }
            while (offset < count);
            // Restores the byte order and data format only if they were changed above.
            if (orderChanged)
            {
                Send(":FORMat:BORDer " + orgorder);
            }
            if (dformatChanged)
            {
                Send(":FORMat:DATA " + orgdformat);
            }
        }

        /// <summary>
        /// Reads waveform result n as 64-bit doubles in swapped byte order. It returns an empty
        /// array when the block is missing or shorter than 8 bytes, and otherwise one double per 8
        /// bytes.
        /// </summary>
        public virtual double[] ReadWaveform(int n)
        {
            string value = Query(":FORMat:DATA?");
            bool changed = false;
            if (value != "REAL,64")
            {
                Send(":FORMat:DATA REAL,64");
                changed = true;
            }
            Send(":FORMat:BORDer NORM");
            Send(":FORMat:BORDer SWAP");
            var ret = new double[] { };
            var buf = QueryBlock(":READ:WAVeform" + n + "?", 0);
            if (buf != null && buf.Length >= 8)
            {
                ret = new double[buf.Length >> 3];
                Buffer.BlockCopy(buf, 0, ret, 0, buf.Length);
            }
            // Only the data format is restored. The byte order is left at SWAP.
            if (changed)
            {
                Send(":FORMat:DATA " + value);
            }
            return ret;
        }

        public virtual Complex[] Capture(int numberOfSamples)
        {
            // The sample count must be even and nonzero. The new ComplexF buffer is filled by
            // DoCapture and converted with ToComplexArray.
            if (numberOfSamples % 2 != 0 || numberOfSamples == 0)
            {
                throw new ArgumentException("Invalid buffer Length.");
            }
            var buffer = new ComplexF[numberOfSamples];
            DoCapture(buffer);
            return buffer.ToComplexArray();
        }

        public virtual int Capture(float[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // The length must be a nonzero multiple of 4, two floats per complex sample. The
            // return value is the number of complex samples copied.
            if (buffer.Length % 4 != 0 || buffer.Length == 0)
            {
                throw new ArgumentException("Invalid buffer Length.");
            }
            return DoCapture(buffer);
        }

        public virtual int Capture(ComplexF[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length % 2 != 0 || buffer.Length == 0)
            {
                throw new ArgumentException("Invalid buffer Length.");
            }
            return DoCapture(buffer);
        }

        /// <summary>
        /// Like DoFastCapture, but it takes a single IQ waveform acquisition. It starts
        /// INITiate:WAVeform, then fetches FETCh:WAVeform0 as one block.
        /// </summary>
        int DoCapture(Array buffer)
        {
            float[] floatBuffer = buffer as float[];
            ComplexF[] complexBuffer = buffer as ComplexF[];
            if (floatBuffer == null && complexBuffer == null)
            {
                throw new InvalidOperationException("The buffer should be array of float or ComplexF.");
            }
            if (!this.HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(this);
            }
            CalibrationOff();

            string orgdformat = this.Query(":FORMat:DATA?");
            bool dformatChanged = false;
            if (orgdformat != "REAL,32")
            {
                Send(":FORMat:DATA REAL,32");
                dformatChanged = true;
            }
            string orgorder = this.Query(":FORMat:BORDer?");
            bool orderChanged = (orgorder != "SWAP");
            Send(":FORMat:BORDer NORM");
            Send(":FORMat:BORDer SWAP");

            Send("INITiate:WAVeform");
            int size = 0;
            byte[] buf = this.QueryBlock("FETCh:WAVeform0?", 0);
            // Data is copied only when the block is larger than 8 bytes, that is, at least two
            // samples. The count copied is the smaller of the samples received and the buffer's
            // capacity. For example, 4096 received into a 1024-sample buffer copies 1024, and 0 is
            // returned when nothing was copied.
            if (buf != null && buf.Length > 8)
            {
                var count = buf.Length >> 3;
                var bufsize = floatBuffer != null ? floatBuffer.Length >> 1 : 0;
                bufsize = complexBuffer != null ? complexBuffer.Length : bufsize;
                size = Math.Min(count, bufsize);
                if (floatBuffer != null)
                {
                    Buffer.BlockCopy(buf, 0, floatBuffer, 0, size << 3);
                }
                else
                {
                    Function.Copy(buf, 0, complexBuffer, 0, (size << 3));
                }
            }

            if (orderChanged)
            {
                Send(":FORMat:BORDer " + orgorder);
            }
            if (dformatChanged)
            {
                Send(":FORMat:DATA " + orgdformat);
            }
            return size;
        }

        public virtual void CalibrationOff()
        {
            Send(":CALibration:AUTO OFF");
            // The setting is read back with a 60 s timeout, and the method throws unless the reply
            // is exactly "OFF". The alert setting is sent only after that check passes.
            var c = Query(":CALibration:AUTO?", 60000);
            if (c != "OFF")
            {
                throw new InvalidOperationException(":CALibration:AUTO should be off.");
            }
            Send(":CALibration:AUTO:ALERt NONE");
        }

        public virtual void ConfigAcp()
        {
            // Selects the SA mode and configures the ACP measurement. The TriggerSource accessors
            // then use the ACP trigger command path.
            this.Send("INST:SEL SA");
            Send("CONF:ACP");
        }

        /// <summary>
        /// Matches only when the model is a SignalAnalyzerModel, its supported list contains
        /// "N9020A", and ModelNumberInfo.IsSA accepts the connected instrument's model number.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            var m = model as SignalAnalyzerModel;
            if (m == null)
                return false;
            if (model.SupportedInstruments.Contains("N9020A") && ModelNumberInfo.IsSA(scpi.HardwareResource.ModelNumber))
            {
                return true;
            }
            return false;
        }

        public override string GetExternalOptions()
        {
            // Non-SA models have no external options and return an empty string. The license key
            // list is read as an ASCII block.
            var modelnumber = GetModel();
            if (!ModelNumberInfo.IsSA(modelnumber))
            {
                return string.Empty;
            }
            var result = QueryBlock("SYST:LKEY:LIST?", 0);
            if (result == null || result.Length == 0)
            {
                return string.Empty;
            }
            var meu = new StringBuilder();
            var str = Encoding.ASCII.GetString(result);
            var ss = str.Split(new char[] { '\r', '\n' });
            foreach (var s in ss)
            {
                if (s.Length != 0)
                {
                    // Only the first comma-separated field of each line is kept. It is included
                    // only when its length equals that of the literal "N9077A-2FP", ten
                    // characters; the literal's content plays no part. Kept items are joined with
                    // commas and passed to Instrument.ExpandMeu.
                    var item = s.Split(',')[0].Trim();
                    if (item.Length == "N9077A-2FP".Length)
                    {
                        if (meu.Length > 0)
                        {
                            meu.Append(',');
                        }
                        meu.Append(item);
                    }
                }
            }
            return Instrument.ExpandMeu(meu.ToString());
        }



        /// <summary>
        /// Always shows the fast-capture setting, and shows the reference power setting only in
        /// Manual mode. The trigger source list is narrowed only while connected: H1G allows IF and
        /// External 3, and otherwise Video, Line and RFBurst are allowed.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            var m = model as SignalAnalyzerModel;
            if (m == null)
                return;
            m.FastCaptureEnabledSetting.Visible = true;
            m.RefPowerSetting.Visible = m.RefPowerMode == AutoManual.Manual;
            if (HardwareResource.Connected)
            {
                if (HardwareResource.Has("H1G"))
                {
                    m.TriggerSourceSetting.ValidValues(SATriggerSource.Immediate, SATriggerSource.IF, SATriggerSource.External1, SATriggerSource.External2, SATriggerSource.External3);
                }
                else
                {
                    m.TriggerSourceSetting.ValidValues(SATriggerSource.Immediate, SATriggerSource.Video, SATriggerSource.Line, SATriggerSource.External1, SATriggerSource.External2, SATriggerSource.RFBurst);
                }
            }
            ClipValues(model);
            m.TriggerLevelSetting.Visible(true);
        }

        public override void InitializeRanges(InstrumentModel model)
        {
            var m = model as SignalAnalyzerModel;
            if (m == null)
                return;
            // Sets the frequency setting to this class's default range, -7.9999995e7 to 5.0e10 Hz,
            // and clips its value to that range.
            Ranges.SetAndClip(m.FrequencySetting, -7.9999995e7, 5.0e10);
        }

        public override void QueryRanges(InstrumentModel model, Instrument scpi)
        {
            var m = model as SignalAnalyzerModel;
            if (m == null)
                return;
            if (!HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(scpi);
            }
            // Non-SA instruments fall back to the default range. For SA instruments the basic mode
            // is selected first if needed, and then the center-frequency limits are queried from
            // the scpi instrument.
            if (!ModelNumberInfo.IsSA(HardwareResource.ModelNumber))
            {
                InitializeRanges(model);
                return;
            }
            var mode = scpi.Query("INST:SEL?");
            if (mode != "BASIC")
            {
                scpi.Send("INST:SEL BASIC");
            }
            Ranges.QueryAndClip(m.FrequencySetting, scpi, "[:SENSe]:FREQuency:CENTer");
        }

        /// <summary>
        /// Takes one IQ waveform acquisition and returns a dynamic object with MeanPower,
        /// PeakToAverageRatio and PeakPower. A field stays -999 when the reply is empty or cannot
        /// be parsed. Continuous sweep is paused for the acquisition and turned back on if it was
        /// on.
        /// </summary>
        public virtual dynamic MeasureIQWaveformPower(double sampleRate, double measureTime)
        {
            var sa = this;
            sa.ConfigIQWaveform();
            var n = sa.Continuous;
            if (n)
            {
                sa.Continuous = false;
            }
            sa.WaveformFilterType = WaveformFilterType.Flattop;

            var maxrate = sa.QueryNumber("WAV:SRAT? MAX");

            // When the maximum sample rate is below 46e6, the digital IF bandwidth is set to
            // sampleRate / 1.25, capped at 25e6; for example, 30e6 gives 24e6. Otherwise the
            // sample rate itself is set, limited to the maximum.
            if (maxrate < 46e6)
            {
                var rate = sampleRate / 1.25;
                if (rate > 25e6)
                {
                    sa.SendNumber(":WAV:DIF:BAND", 25e6);
                }
                else
                {
                    sa.SendNumber(":WAV:DIF:BAND", rate);
                }
            }
            else
            {
                sa.SampleRate = Math.Min(sampleRate, maxrate);
            }

            if (measureTime > 0)
            {
                sa.SendNumber("WAV:SWE:TIME ", measureTime);
            }
            // The analyzer's gain correction is set to 0.
            sa.SendNumber("CORR:SA:GAIN ", 0);
            sa.HardwareResource.UpdateConnection(sa);
            // Tries progressively stronger attenuation until the ADC stops overranging:
            // preamplifier off, then maximum electronic attenuation where allowed, then half the
            // maximum mechanical attenuation with electronic attenuation off, then the full
            // mechanical maximum. If the ADC still overranges, the method throws.
            if (sa.IsAdcOverrange("INIT:WAV"))
            {
                sa.PreamplifierEnabled = false;
                var frequency = this.Frequency;
                if (CanUseElectronicAttenuator(frequency))
                {
                    var maxelatten = sa.QueryNumber("[:SENSe]:POWer[:RF]:EATTenuation? MAX");
                    sa.ElectronicAttenuationEnabled = true;
                    sa.ElectronicAttenuation = (int)maxelatten;
                }
                if (sa.IsAdcOverrange("INIT:WAV"))
                {
                    var maxmechatten = (int)sa.QueryNumber("[:SENSe]:POWer[:RF]:ATTenuation? MAX");
                    sa.MechanicalAttenuation = maxmechatten / 2;
                    if (CanUseElectronicAttenuator(frequency))
                    {
                        sa.ElectronicAttenuationEnabled = false;
                    }
                    if (sa.IsAdcOverrange("INIT:WAV"))
                    {
                        sa.MechanicalAttenuation = maxmechatten;
                        if (sa.IsAdcOverrange("INIT:WAV"))
                        {
                            throw new InvalidOperationException("ADC overrange on signal analyzer.");
                        }
                    }
                }
            }

            // Switches to ASCII output so the waveform results can be split on commas. The format
            // is not restored afterwards.
            var readformat = sa.Query(":FORMat:DATA?");
            if (readformat != "ASC,8")
            {
                sa.Send(":FORMat:DATA ASC,8");
            }
            var result = sa.Query("FETCh:WAVeform1?");
            if (n)
            {
                sa.Continuous = n;
            }
            dynamic m = new ExpandoObject();
            m.MeanPower = -999d;
            m.PeakToAverageRatio = -999d;
            m.PeakPower = -999d;
            if (string.IsNullOrEmpty(result))
            {
                return m;
            }
            // At least five fields are required. Field 1 is the mean power and field 4 the
            // peak-to-average ratio, and peak power is their sum: -20.5 and 9.3 give -11.2. If the
            // ratio fails to parse, MeanPower is still set.
            string[] str = result.Split(',');
            double meanpower;
            if (str.Length >= 5)
            {
                if (double.TryParse(str[1], out meanpower))
                {
                    m.MeanPower = meanpower;
                    double ptar;
                    if (double.TryParse(str[4], out ptar))
                    {
                        m.PeakToAverageRatio = ptar;
                        m.PeakPower = meanpower + ptar;
                    }
                }
            }
            return m;
        }

        public override void UpdateModelToInstrument(InstrumentModel model)
        {
            var m = model as SignalAnalyzerModel;
            if (m == null)
                return;
            // The steps run in a fixed order. The frequency is set first, then IF path auto is
            // turned on with 500 ms pauses around the sample rate, so the path fits the rate. The
            // trigger source is set and verified before the delay and level, because those setters
            // read the source back.
            HardwareResource.UpdateConnection(this);
            Frequency = m.Frequency;
            Send("IFP:AUTO ON");
            Thread.Sleep(500);
            SampleRate = m.SampleRate;
            Thread.Sleep(500);
            TriggerSource = m.TriggerSource;
            CheckIFPathTriggerStatus(m.TriggerSource);

            TriggerDelay = m.TriggerDelay;
            TriggerLevel = m.TriggerLevel;
        }

        /// <summary>
        /// ACP calculation is not supported by this class; the explicit interface member always
        /// throws NotSupportedException.
        /// </summary>
        void ISignalAnalyzer.CalculateACP(Dictionary<double, double> offSets, ref double span, ref double rbw, ref double sweepTime, ref double refPower, ref Dictionary<double, double> Result, ref double[] traceData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// All logging and checks run only when Log is set, so with no log the method only waits
        /// 500 ms. It logs the sample rate to IF bandwidth ratio and which trigger sources the
        /// reported IF path allows.
        /// </summary>
        public void CheckIFPathTriggerStatus(SATriggerSource ModeParameter)
        {
            Thread.Sleep(500);
            if (Log != null)
            {
                Log.WriteLine(TraceLevel.Verbose, "Current sample rate: " + SampleRate);
                Log.WriteLine(TraceLevel.Verbose, "Waveform Digital IF Bandwidth: " + WaveformDigitalIFBandwidth);
                Log.WriteLine(TraceLevel.Verbose, "SampleRate/WaveformDigitalIFBandwidth: " + SampleRate / WaveformDigitalIFBandwidth);

                var currentIFpath = this.Query("IFP?");
                Log.WriteLine(TraceLevel.Verbose, "Current IF Path: " + currentIFpath);
                if (currentIFpath == "B10M" || currentIFpath == "B25M" || currentIFpath == "B40M" || currentIFpath == "B85M" || currentIFpath == "B125M" || currentIFpath == "B140M" || currentIFpath == "B160M" || currentIFpath == "B255M" || currentIFpath == "B510M")
                {
                    Log.WriteLine(TraceLevel.Verbose, "With current sample rate and IF Path option available trigger source is: \"External 1\"; \"External 2\"; \"Free Run\"");
                    Log.WriteLine(TraceLevel.Verbose, "\"External 3\" not available inside signal analyzer");
                }
                if (currentIFpath == "B1G")
                {
                    Log.WriteLine(TraceLevel.Verbose, "With current sample rate and IF Path available trigger source is: \"External 3\"; \"Free Run\"");
                    Log.WriteLine(TraceLevel.Verbose, "\"External 1\" and \"External 2\" not available inside signal analyzer");
                }

                // Reads the source back from the instrument and throws if it differs from the
                // requested one. A free-run result only logs warnings.
                if (TriggerSource != ModeParameter)
                {
                    Log.Warning("Attention! Current trigger source is: " + TriggerSource);
                    throw new InvalidOperationException("Failed to set " + ModeParameter.ToString() + " as trigger source");
                }
                if (ModeParameter == SATriggerSource.Immediate)
                {
                    Log.WriteLine(TraceLevel.Warning, "Attention! Current trigger source is: Free Run, which may cause DPD failure");
                    Log.WriteLine(TraceLevel.Warning, "To switch to wanted trigger source, firstly disconnect signal analyzer then choose wanted trigger source");
                    return;
                }
                else
                {
                    Log.WriteLine(TraceLevel.Info, "Trigger source set up ok: " + ModeParameter);
                }
            }
        }

        // 测试IF PATH功能是否开启
        public void IFPathAutoOn()
        {
            // Any reply without a "1" counts as off. In that case auto IF path selection is turned
            // on, followed by a 500 ms pause, before a sample rate is written.
            var ifpath = Query("IFP:AUTO?");
            if (!ifpath.Contains("1"))
            {
                Send("IFP:AUTO ON");
                Thread.Sleep(500);
                Log.WriteLine(TraceLevel.Info, "make IF Path AUTO ");
            }
        }
    }
}
