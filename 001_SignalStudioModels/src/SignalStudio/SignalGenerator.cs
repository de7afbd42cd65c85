/*
 * Drives a vector signal generator through text commands. Each public property is a live view of
 * one instrument setting: its getter sends a query and maps the text answer onto an enum, bool or
 * number, and its setter formats and sends the matching command, with nothing cached in between.
 * Many members first read InstrumentModelNumber, or the connected HardwareResource model string,
 * to pick a command family or to skip models that lack a feature. UpdateModelToInstrument and
 * UpdateInstrumentToModel copy a SignalGeneratorModel to and from these properties in a fixed
 * order, while Couple and the range methods adjust the model's Setting objects. The waveform
 * helpers upload I/Q data as 4-byte samples under a WFM1: name, read point counts back from the
 * memory catalog, size and send marker bytes, and select the file for playback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using SignalStudio.Visa;

namespace SignalStudio
{
    /// <summary>
    /// MEF exports the class under the Instrument contract. The NonShared creation policy makes the
    /// container build a separate instance for every import, so two importers never share one
    /// SignalGenerator object or its session settings such as TimeoutInMS.
    /// </summary>
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    [System.Reflection.Obfuscation(Exclude = true)]
    [System.ComponentModel.Composition.Export(typeof(Instrument))]
    public class SignalGenerator : Instrument, ISignalGenerator
    {
        #region Category names

        /// <summary>
        /// Category names used by the Category attributes below. A property grid sorts categories
        /// alphabetically, so the numeric prefixes make the groups appear in this order rather than
        /// in the order of their words.
        /// </summary>
        private const string categoryConfig = "1. Configuration";
        private const string categoryBasic = "2. Basic";
        private const string categoryIQ = "3. I/Q";
        private const string categoryAlc = "4. ALC";
        private const string categoryBaseband = "5. Baseband";
        private const string categoryMarker = "6. Dual ARB Marker Utilities";
        private const string categoryTrig = "7. Trigger";
        private const string categoryNoise = "8. Real-time Noise Setup";
        private const string categoryAux = "6. AUX IO Global Controls";

        #endregion

        /// <summary>
        /// Not stored anywhere. Every read calls GetModel and maps the answer through
        /// GetInstrumentModelNumber, and the setter discards its value. Many properties below read
        /// this inside both their getter and setter, so each of those accesses repeats the GetModel
        /// call before the real command is sent.
        /// </summary>
        [Category(categoryConfig)]
        [DefaultValue(InstrumentModelNumber.N5182B)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual InstrumentModelNumber InstrumentModelNumber
        {
            get 
            {
                var model = GetModel();
                return GetInstrumentModelNumber(model);
            }
            set {}
        }

        /// <summary>
        /// Maps a model string to the enum in three stages: exact matches that fold several strings
        /// onto one member, prefix matches that accept any suffix, and finally a case-sensitive
        /// Enum.Parse of the whole string. A string equal to a member name parses directly.
        /// Anything the enum does not name makes Enum.Parse throw ArgumentException, which is
        /// caught, so the result stays NA.
        /// </summary>
        public static InstrumentModelNumber GetInstrumentModelNumber(string model)
        {
            // Checked first so that the comparisons and StartsWith calls below never see null;
            // both null and empty map to NA.
            if (String.IsNullOrEmpty(model)) { return InstrumentModelNumber.NA; }
            // Several model strings share one enum member here. IsMatch groups the same strings
            // into the same families, so the two lists have to change together.
            if (model == "N5162A" || model == "N5182A")
            {
                return InstrumentModelNumber.N5182A;
            }

            if (model == "N5182B" || model == "N5172B" || model == "N5166B")
            {
                return InstrumentModelNumber.N5182B;
            }

            if (model == "E4438C")
            {
                return InstrumentModelNumber.E4438C;
            }

            if (model == "E8267D")
            {
                return InstrumentModelNumber.E8267D;
            }

            // Prefix tests use ordinal comparison, so they are case-sensitive and unaffected by
            // the current culture; any characters after the prefix are accepted.
            if (model.StartsWith("E6607", StringComparison.Ordinal))
            {
                return InstrumentModelNumber.E6607A;
            }

            if (model.StartsWith("N5106", StringComparison.Ordinal))
            {
                return InstrumentModelNumber.N5106A;
            }
            // Starts as NA so that a failed parse leaves a defined value to return.
            var number = InstrumentModelNumber.NA;
            try
            {
                // ignoreCase is false, so the string must match a member name's letter case
                // exactly; only ArgumentException is caught.
                number = (InstrumentModelNumber)Enum.Parse(typeof(InstrumentModelNumber), model, false);
            }
            catch (ArgumentException) { }
            return number;
        }

        /// <summary>
        /// Plain in-memory flag with no instrument traffic. When it is set and IsAppAvailable
        /// confirms RealtimeApplicationName, SampleClock and RuntimeScaling switch to the
        /// application's own commands, and Couple and the model transfer methods swap the ARB
        /// trigger settings for their IQ output counterparts.
        /// </summary>
        [Browsable(false)]
        public virtual bool RealtimeApplicationEnabled {get;set;}
        [Browsable(false)]
        public virtual string RealtimeApplicationName { get; set; }

        #region Frequency and Amplitude

        /// <summary>
        /// Like every numeric property here, nothing is cached. The getter sends the header plus
        /// '?' through QueryNumber, and the setter sends the same header through SendNumber, so
        /// each access is a round trip. Limits come from the instrument itself and from the Ranges
        /// set in InitializeRanges or QueryRanges.
        /// </summary>
        [Category(categoryBasic)]
        [DefaultValue(6e9)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double Frequency
        {
            get
            {
                var value = QueryNumber(":SOURce:FREQuency?");
                return value;
            }
            set
            {
                SendNumber(":SOURce:FREQuency", value);
            }
        }

        /// <summary>
        /// UpdateModelToInstrument writes this directly after Frequency as its very last step, and
        /// UpdateInstrumentToModel reads it last as well.
        /// </summary>
        [Category(categoryBasic)]
        [DefaultValue(-30.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double Amplitude
        {
            get
            {
                var value = QueryNumber(":SOURce:POWer?");
                return value;
            }
            set
            {
                SendNumber(":SOURce:POWer", value);
            }
        }

        /// <summary>
        /// Held only in memory. Unlike the neighbouring properties, RelativeAmplitude and
        /// BasebandChannelAssignment never talk to the instrument; they start as an empty string
        /// and "1" and keep whatever they are given.
        /// </summary>
        private string relativeAmplitude = string.Empty;
        [Category(categoryBasic)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        public virtual string RelativeAmplitude
        {
            get
            {
                return relativeAmplitude;
            }
            set
            {
                relativeAmplitude = value;
            }
        }

        private string basebandChannelAssignment = "1";
        [Category(categoryBasic)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        [DisplayName("Baseband Channel Assignment")]
        public virtual string BasebandChannelAssignment
        {
            get
            {
                return basebandChannelAssignment;
            }
            set
            {
                basebandChannelAssignment = value;
            }
        }

        /// <summary>
        /// Reads true only when the answer parses to exactly 1.0, and any other number reads false.
        /// UpdateModelToInstrument forces this on for every signal generator after it has written
        /// the I/Q and baseband settings.
        /// </summary>
        public virtual bool ModulationEnabled
        {
            get
            {
                var value = QueryNumber(":OUTPut:MODulation:STATe?") == 1.0;
                return value;
            }
            set
            {
                SendNumber(":OUTPut:MODulation:STATe", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Uses the short OUTP header with the same 1/0 mapping as ModulationEnabled; this switch
        /// and the modulation switch are separate commands.
        /// </summary>
        [Category(categoryBasic)]
        [DefaultValue(true)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("RF Output")]
        public virtual bool RFOutputEnabled
        {
            get
            {
                var value = QueryNumber(":OUTP?") == 1.0;
                return value;
            }
            set
            {
                SendNumber(":OUTP", value ? 1 : 0);
            }
        }
        #endregion

        #region IQ

        /// <summary>
        /// Uses raw Query and Send rather than the number helpers, so the answer must be the exact
        /// text "1" to read as true. It is copied to or from the model only when
        /// CanSupportInternalChannelCorrection allows it for the hardware.
        /// </summary>
        public virtual bool IntChannelCorrection
        {
            get
            {
                string v = this.Query("SOURce:DM:INTernal:CHANnel:CORRection:STATe?");
                return v == "1";
            }
            set
            {
                this.Send("SOURce:DM:INTernal:CHANnel:CORRection:STATe " + (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// Gates the I/Q adjustment values. Couple makes the offset, gain, angle, skew-path, skew
        /// and delay settings read-only while the model's copy is false, and
        /// UpdateModelToInstrument sends those values only when it is true.
        /// </summary>
        [Category(categoryIQ)]
        [DefaultValue(false)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Adjustments")]
        public virtual bool IQAdjustmentsEnabled
        {
            get
            {
                var value = QueryNumber(":SOUR:DM:IQAD:STAT?") == 1.0;
                return value;
            }
            set
            {
                SendNumber(":SOUR:DM:IQAD:STAT", value ? 1 : 0);
            }
        } 
        #endregion
              
        /// <summary>
        /// The offsets, gain balance and angle below are plain numeric pass-throughs. Their
        /// fallback limits come from InitializeRanges, for example -20 to 20 for each offset, or
        /// from QueryRanges on a connected signal generator.
        /// </summary>
        [Category(categoryIQ)]
        [DefaultValue(0.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I Offset")]
        public virtual double IOffset 
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:IOFFset?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:IOFFset", value);
            }
        }

        [DefaultValue(0.0)]
        [Category(categoryIQ)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Q Offset")]
        public virtual double QOffset
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:QOFFset?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:QOFFset", value);
            }
        }

        [Category(categoryIQ)]
        [DefaultValue(0.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Gain Balance")]
        public virtual double IQGainBalance
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:GAIN?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:GAIN", value);
            }
        }

        [Category(categoryIQ)]
        [DefaultValue(0.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Quadrature Angle Adjustment")]
        public virtual double QuadratureAngleAdjustment
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:QSKew?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:QSKew", value);
            }
        }

        /// <summary>
        /// Only models for which IsEsgPsg is true get the command; other models read RF and ignore
        /// writes. The getter parses the answer with Enum.Parse ignoring case, so the text must
        /// spell a member name. An answer such as "bb" becomes BB, and any other text throws
        /// ArgumentException to the caller.
        /// </summary>
        [Category(categoryIQ)]
        [DefaultValue(IQTimingSkewPath.RF)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Timing Skew Path")]
        public virtual IQTimingSkewPath IQTimingSkewPath
        {
            get
            {
                var modelNumber = InstrumentModelNumber;
                if (IsEsgPsg(modelNumber))
                {
                    var value = Query("SOUR:DM:IQAD:SKEW:PATH?");
                    return (IQTimingSkewPath)Enum.Parse(typeof(IQTimingSkewPath), value, true);
                }
                return IQTimingSkewPath.RF;
            }
            set
            {
                var modelNumber = InstrumentModelNumber;
                if (IsEsgPsg(modelNumber))
                {
                    // Any value other than BB is sent as RF.
                    var str = value == IQTimingSkewPath.BB ? "BB" : "RF";
                    Send("SOUR:DM:IQAD:SKEW:PATH " + str);
                }
            }
        }
        
        /// <summary>
        /// Mirror case of IQTimingSkewPath: handled only when IsEsgPsg is false. The answer is
        /// upper-cased with the invariant culture, so "rfo" and "RFO" both map to RFOutput. An
        /// unknown answer also reads as RFOutput.
        /// </summary>
        [Category(categoryIQ)]
        [DefaultValue(IQCorrectionOptimizedPath.RFOutput)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Correction Optimized Path")]

        public virtual IQCorrectionOptimizedPath IQCorrectionOptimizedPath
        {
            get
            {
                var modelNumber = InstrumentModelNumber;
                if (!IsEsgPsg(modelNumber))
                {
                    var value = Query("SOUR:DM:CORR:OPT?");
                    switch (value.ToUpper(CultureInfo.InvariantCulture))
                    {
                        case "RFO": return IQCorrectionOptimizedPath.RFOutput;
                        case "EXT": return IQCorrectionOptimizedPath.ExternalIQOutput;
                        default: return IQCorrectionOptimizedPath.RFOutput;
                    }
                }
                return IQCorrectionOptimizedPath.RFOutput;
            }
            set
            {
                var modelNumber = InstrumentModelNumber;
                if (!IsEsgPsg(modelNumber))
                {
                    // Every switch arm assigns str, so the command carries EXT for
                    // ExternalIQOutput and RFO for RFOutput or any other value.
                    var str = "RF";
                    switch (value)
                    {
                        case IQCorrectionOptimizedPath.ExternalIQOutput:
                            str = "EXT";
                            break;
                        case IQCorrectionOptimizedPath.RFOutput:
                        default:
                            str = "RFO";
                            break;
                    }
                    var cmd = "SOUR:DM:CORR:OPT " + str;
                    Send(cmd);
                }
 
            }
        }

        /// <summary>
        /// IQSkew and IQDelay are sent for every model whenever adjustments are enabled.
        /// IQTimingSkewPath, by contrast, is limited to IsEsgPsg models.
        /// </summary>
        [Category(categoryIQ)]
        [DefaultValue(0.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Skew")]
        public virtual double IQSkew
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:SKEW?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:SKEW", value);
            }
        }

        [Category(categoryIQ)]
        [DefaultValue(0.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Delay")]
        public virtual double IQDelay
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAD:DEL?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAD:DEL", value);
            }
        }

        #region ALC Setting
        /// <summary>
        /// Read as a number, where only 1.0 means on, but written with the words ON and OFF. Couple
        /// uses the model's copy of this flag to lock the power-search settings while ALC is on.
        /// </summary>
        [Category(categoryAlc)]
        [DefaultValue(true)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("ALC")]
        public virtual bool AlcEnabled
        {
            get
            {
                var value = QueryNumber(":SOUR:POWer:ALC:STATe?");
                return value == 1.0;
            }
            set
            {
                Send(":SOUR:POWer:ALC:STATe " + (value ? "ON" : "OFF"));
            }
        }

        [Category(categoryAlc)]
        [DefaultValue(AlcBandwidth.BwAuto)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("ALC Bandwidth")]
        public virtual AlcBandwidth AlcBandwidth
        {
            // Reads in two steps. An AUTO query answering 1 short-circuits to BwAuto. Otherwise
            // the bandwidth text itself is read: the literal AUTO also means BwAuto, and anything
            // else goes through int.Parse with the invariant culture. For example 2000 maps to
            // Bw2kHz, an integer missing from the table falls back to BwAuto, and non-integer text
            // makes int.Parse throw FormatException.
            get
            {
                var auto = QueryNumber(":SOUR:POWer:ALC:BWIDth:AUTO?");
                if (auto == 1.0)
                {
                    return AlcBandwidth.BwAuto;
                }

                var alue = Query(":SOUR:POWer:ALC:BWIDth?");
                if (alue == "AUTO")
                {
                    return AlcBandwidth.BwAuto;
                }

                var number = int.Parse(alue, CultureInfo.InvariantCulture);
                switch (number)
                {
                    case 100: return AlcBandwidth.Bw100Hz;
                    case 1000: return AlcBandwidth.Bw1kHz;
                    case 10000: return AlcBandwidth.Bw10kHz;
                    case 100000: return AlcBandwidth.Bw100kHz;
                    case 200: return AlcBandwidth.Bw200Hz;
                    case 2000: return AlcBandwidth.Bw2kHz;
                    case 20000: return AlcBandwidth.Bw20kHz;
                }

                return AlcBandwidth.BwAuto;
            }
            // Auto is a single AUTO ON command. Any other value first sends AUTO OFF and then
            // looks up the hertz figure, so Bw20kHz sends 20000. A member missing from the table
            // leaves number at 0, in which case only the AUTO OFF command goes out.
            set
            {
                if (value == AlcBandwidth.BwAuto)
                {
                    Send(":SOUR:POWer:ALC:BWIDth:AUTO ON");
                    return;
                }

                Send(":SOUR:POWer:ALC:BWIDth:AUTO OFF");

                var number = 0;
                switch (value)
                {
                    case AlcBandwidth.Bw100Hz: number = 100; break;
                    case AlcBandwidth.Bw1kHz: number = 1000; break;
                    case AlcBandwidth.Bw10kHz: number = 10000; break;
                    case AlcBandwidth.Bw100kHz: number = 100000; break;
                    case AlcBandwidth.Bw200Hz: number = 200; break;
                    case AlcBandwidth.Bw2kHz: number = 2000; break;
                    case AlcBandwidth.Bw20kHz: number = 20000; break;
                }

                if (number > 0)
                {
                    Send(":SOUR:POWer:ALC:BWIDth " + number);
                }
            }
        }

        [Category(categoryAlc)]
        [DefaultValue(PowerSearchReference.Fixed)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Power Search Reference")]
        public virtual PowerSearchReference PowerSearchReference
        {
            // Matching is exact and case-sensitive and accepts both the short and long spellings
            // listed. Any other answer, including a known word in different letter case, reads as
            // Fixed.
            get
            {
                var value = Query(":SOUR:POWer:ALC:SEARch:REFerence?");
                switch (value)
                {
                    case "RMS": return PowerSearchReference.Rms;
                    case "FIX":
                    case "FIXed": return PowerSearchReference.Fixed;
                    case "MAN":
                    case "MANual": return PowerSearchReference.Manual;
                    case "MOD":
                    case "MODulated": return PowerSearchReference.Modulated;
                }

                return PowerSearchReference.Fixed;
            }
            set
            {
                var param = string.Empty;
                // Each member is sent in its short form; values outside the named members also
                // send FIX.
                switch (value)
                {
                    case PowerSearchReference.Rms: param = "RMS"; break;
                    case PowerSearchReference.Fixed: param = "FIX"; break;
                    case PowerSearchReference.Manual: param = "MAN"; break;
                    case PowerSearchReference.Modulated: param = "MOD"; break;
                    default: param = "FIX"; break;
                }

                Send(":SOUR:POWer:ALC:SEARch:REFerence " + param);
            }
        }

        [Category(categoryAlc)]
        [DefaultValue(RFDuringPowerSearch.Normal)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("RF During Power Search")]
        public virtual RFDuringPowerSearch RFDuringPowerSearch
        {
            // Text "1" reads as Minimum and anything else as Normal. The setter writes ON for
            // Minimum and OFF for every other value.
            get
            {
                var value = Query(":SOUR:POWer:PROT?");
                return value == "1" ? RFDuringPowerSearch.Minimum : RFDuringPowerSearch.Normal;
            }
            set
            {
                this.Send(":SOUR:POWer:PROT " + (value == RFDuringPowerSearch.Minimum ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Combines two instrument switches into three modes. If the search answer starts with AUTO
        /// or 1, the mode is Auto. If it starts with MANU or 0, the span switch is queried, and "1"
        /// there means Span while anything else means Manual. An answer matching neither prefix
        /// also gives Manual without the second query.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual PowerSearchMode PowerSearchMode
        {
            get
            {
                var value = Query(":POWer:ALC:SEARch?");
                if (value.StartsWith("AUTO") || value.StartsWith("1"))
                {
                    return PowerSearchMode.Auto;
                }

                if (value.StartsWith("MANU") || value.StartsWith("0"))
                {
                    value = Query(":POWer:ALC:SEARch:SPAN?");
                    switch (value)
                    {
                        case "1": return PowerSearchMode.Span;
                        default: return PowerSearchMode.Manual;
                    }
                }
                return PowerSearchMode.Manual;
            }
            set
            {
                // The search switch is always sent before the span switch. Manual explicitly
                // clears span, so a later read through the getter's span query reports Manual
                // rather than Span.
                if (value == PowerSearchMode.Auto)
                {
                    Send(":POWer:ALC:SEARch 1");
                    return;
                }

                if (value == PowerSearchMode.Manual)
                {
                    Send(":POWer:ALC:SEARch 0");
                    Send(":POWer:ALC:SEARch:SPAN 0");
                    return;
                }

                if (value == PowerSearchMode.Span)
                {
                    Send(":POWer:ALC:SEARch 0");
                    Send(":POWer:ALC:SEARch:SPAN 1");
                }
            }
        }
        #endregion

        /// <summary>
        /// Exact text "1" reads as on; the setter sends 1 or 0.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        public virtual bool ArbEnabled
        {
            get
            {
                var value = this.Query("SOURce:RADio:ARB?");
                return value == "1";
            }
            set
            {
                this.Send("SOURce:RADio:ARB " + (value ? "1" : "0"));
            }
        }

        #region Baseband

        [Category(categoryBaseband)]
        [DefaultValue(1e8)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Sample Clock")]
        public virtual double SampleClock
        {
            // Picks one of three command forms on every access. If a real-time application is
            // enabled and IsAppAvailable confirms it, the application's sample-rate command is
            // used; that check may reconnect and sends its own queries. A model whose
            // InstrumentModelNumber is the N5106A member uses the CLOCK:SRATE form. All others use
            // the SCLock:RATE form.
            get
            {
                if (this.RealtimeApplicationEnabled && this.IsAppAvailable(this.RealtimeApplicationName))
                {
                    // The application name is inserted verbatim by string.Format, so a name X
                    // produces :SOURce:RADio:X:SAMPle:RATE?.
                    var value = QueryNumber(string.Format(":SOURce:RADio:{0}:SAMPle:RATE?", RealtimeApplicationName));
                    return value;
                }
                double value1;
                if (this.InstrumentModelNumber == InstrumentModelNumber.N5106A)
                {
                    value1 = QueryNumber(":SOUR:RADIO:ARB:CLOCK:SRATE?");
                }
                else
                {
                    value1 = QueryNumber(":SOURce:RADio:ARB:SCLock:RATE?");
                }
                return value1;
            }
            set
            {
                // The setter repeats the same availability test as the getter, so a value read and
                // then written back goes to the same command form only if the application's state
                // has not changed in between.
                if (this.RealtimeApplicationEnabled && this.IsAppAvailable(this.RealtimeApplicationName))
                {
                    SendNumber(string.Format(":SOURce:RADio:{0}:SAMPle:RATE", RealtimeApplicationName), value);
                }
                else
                {
                    if (this.InstrumentModelNumber == InstrumentModelNumber.N5106A)
                    {
                        SendNumber(":SOUR:RADIO:ARB:CLOCK:SRATE", value);
                    }
                    else
                    {
                        SendNumber(":SOURce:RADio:ARB:SCLock:RATE", value);
                    }
                }
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(VcoClock.Internal)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("VCO Clock")]
        public virtual VcoClock VcoClock
        {
            // Talks to the instrument only when IsOptionInstalled finds "HEC" in the option list;
            // otherwise reads report Internal and writes do nothing. Answers are upper-cased
            // invariantly, so short and long forms in any case map to Internal or External. Any
            // other answer gives Internal.
            get 
            {
                var installedOptions = IsOptionInstalled("HEC");
                if (installedOptions[0])
                {
                    var value = Query(":SOUR:RAD:ARB:VCO:CLOCK:SOURCE?");
                    switch (value.ToUpper(CultureInfo.InvariantCulture))
                    {
                        case null:
                        case "INT":
                        case "INTERNAL":
                            return VcoClock.Internal;
                        case "EXT":
                        case "EXTERNAL":
                            return VcoClock.External;
                    }
                }
                return VcoClock.Internal;
            }

            set 
            {
                var installedOptions = IsOptionInstalled("HEC");
                if (installedOptions[0])
                {
                    var str = ":SOUR:RAD:ARB:VCO:CLOCK:SOURCE ";
                    switch (value)
                    {
                        case VcoClock.Internal:
                            str += "INT"; break;
                        case VcoClock.External:
                            str += "EXT"; break;
                    }
                    Send(str);
                }
            }
        }
        /// <summary>
        /// Returns one flag per requested option, in argument order. It splits GetOptions on commas
        /// and compares each entry with each request exactly, without trimming. For example options
        /// "A,B" and a request for ("B","C") give {true,false}. An empty request returns an empty
        /// array.
        /// </summary>
        private bool[] IsOptionInstalled(params string[] option)
        {
            bool[] ret = new bool[option.Length];
            string[] installedOptions = GetOptions().Split(new char[]{','});
            foreach (string opt in installedOptions)
                for (int i = 0; i < option.Length; ++i)
                    if (opt == option[i])
                        ret[i] = true;
            return ret;
        }

        [Category(categoryBaseband)]
        [DefaultValue(70.0)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Waveform Runtime Scaling")]
        public virtual double RuntimeScaling
        {
            // Same routing as SampleClock without the per-model branch: the application's RSCaling
            // command when a real-time application is active and available, and the ARB RSCaling
            // command otherwise.
            get
            {
                if (this.RealtimeApplicationEnabled && this.IsAppAvailable(this.RealtimeApplicationName))
                {
                    var value = QueryNumber(string.Format(":SOURce:RADio:{0}:RSCaling?", RealtimeApplicationName));
                    return value;
                }

                {
                    var value = QueryNumber(":SOUR:RAD:ARB:RSCaling?");
                    return value;
                }
            }
            set
            {
                if (this.RealtimeApplicationEnabled && this.IsAppAvailable(this.RealtimeApplicationName))
                {
                    SendNumber(string.Format(":SOURce:RADio:{0}:RSCaling", RealtimeApplicationName), value);
                }
                else
                {
                    SendNumber(":SOUR:RAD:ARB:RSCaling", value);
                }
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(IQModFilter.Auto)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Modulation Filter")]
        public virtual IQModFilter IQModFilter
        {
            // Applies to IsEsgPsg models only; other models report Auto and ignore writes. The
            // getter checks the auto switch first, then compares the filter answer with the exact
            // strings "2.100 MHz" and "40.000 MHz". Any other text reads as Through.
            get
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    var value = Query(":SOUR:RAD:ARB:IQ:MOD:FILTER:AUTO?");
                    if (value == "1")
                    {
                        return IQModFilter.Auto;
                    }
                    value = Query(":SOUR:RAD:ARB:IQ:MOD:FILTER?");
                    if (value == "2.100 MHz")
                    {
                        return IQModFilter.Bw2_1MHz;
                    }
                    if (value == "40.000 MHz")
                    {
                        return IQModFilter.Bw40MHz;
                    }
                    return IQModFilter.Through;
                }
                return IQModFilter.Auto;
            }
            set
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    if (value == IQModFilter.Auto)
                    {
                        Send(":SOUR:RAD:ARB:IQ:MOD:FILTER:AUTO ON");
                    }
                    else
                    {
                        // Auto is turned off before the filter value is sent. The doubles are
                        // appended with default formatting, which for 2.1e6 and 40e6 gives the
                        // whole numbers 2100000 and 40000000, and every other value sends THR.
                        var cmd = ":SOUR:RAD:ARB:IQ:MOD:FILTER ";
                        switch (value)
                        {
                            case IQModFilter.Bw2_1MHz:
                                {
                                    cmd += (2.1e6);
                                    break;
                                }
                            case IQModFilter.Bw40MHz:
                                {
                                    cmd += (40e6);
                                    break;
                                }
                            default:
                                {
                                    cmd += "THR";
                                    break;
                                }
                        }
                        Send(":SOUR:RAD:ARB:IQ:MOD:FILTER:AUTO OFF");
                        Send(cmd);
                    }
                }
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(IQOutputFilter.Auto)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("I/Q Output Filter")]
        public virtual IQOutputFilter IQOutputFilter
        {
            // Same pattern as IQModFilter with a single 40.000 MHz choice: the exact text "40.000
            // MHz" reads as Bw40MHz, and any other non-auto answer reads as Through.
            get
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    var value = Query(":SOUR:RAD:ARB:IQ:EXT:FILTER:AUTO?");
                    if (value == "1")
                    {
                        return IQOutputFilter.Auto;
                    }
                    value = Query(":SOUR:RAD:ARB:IQ:EXT:FILTER?");
                    if (value == "40.000 MHz")
                    {
                        return IQOutputFilter.Bw40MHz;
                    }
                    return IQOutputFilter.Through;
                }
                return IQOutputFilter.Auto;
            }
            set
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    // Reads the auto state before deciding, so choosing Auto sends AUTO ON only
                    // when the answer is not already "1". A non-auto choice still makes this query
                    // and then sends AUTO OFF followed by 40000000 or THR.
                    var value1 = Query(":SOUR:RAD:ARB:IQ:EXT:FILTER:AUTO?");
                    if (value == IQOutputFilter.Auto)
                    {
                        if (value1 != "1") Send(":SOUR:RAD:ARB:IQ:EXT:FILTER:AUTO ON");
                    }
                    else
                    {
                        var cmd = ":SOUR:RAD:ARB:IQ:EXT:FILTER ";
                        switch (value)
                        {
                            case IQOutputFilter.Bw40MHz:
                                {
                                    cmd += (40e6);
                                    break;
                                }
                            default:
                                {
                                    cmd += "THR";
                                    break;
                                }
                        }
                        Send(":SOUR:RAD:ARB:IQ:EXT:FILTER:AUTO OFF");
                        Send(cmd);
                    }
                }
            }
        }

        /// <summary>
        /// Auto only when the answer is exactly "1", otherwise Manual. Couple greys out
        /// ModulationAttenuation unless the model's mode is Manual. UpdateModelToInstrument writes
        /// the attenuation value before this mode, and both only when no real-time application is
        /// enabled.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual ModulationAttenuationMode ModulationAttenuationMode
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:IQ:MOD:ATT:AUTO?");
                if (value == "1")
                {
                    return ModulationAttenuationMode.Auto;
                }
                return ModulationAttenuationMode.Manual;
            }
            set
            {
                Send(":SOUR:RAD:ARB:IQ:MOD:ATT:AUTO " + (value == ModulationAttenuationMode.Auto ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double ModulationAttenuation
        {
            get
            {
                var value = QueryNumber(":SOUR:RAD:ARB:IQ:MOD:ATT?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:RAD:ARB:IQ:MOD:ATT", value);
            }
        }

        /// <summary>
        /// Same Auto/Manual mapping as ModulationAttenuationMode, applied to the DM subsystem's
        /// attenuation switch instead of the ARB one.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual ModulationAttenuationMode IQModulationAttenuationMode
        {
            get
            {
                var value = Query(":SOUR:DM:IQAT:AUTO?");
                if (value == "1")
                {
                    return ModulationAttenuationMode.Auto;
                }
                return ModulationAttenuationMode.Manual;
            }
            set
            {
                Send(":SOUR:DM:IQAT:AUTO " + (value == ModulationAttenuationMode.Auto ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double IQModulationAttenuation
        {
            get
            {
                var value = QueryNumber("SOUR:DM:IQAT?");
                return value;
            }
            set
            {
                SendNumber("SOUR:DM:IQAT", value);
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(false)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("High Crest Mode")]
        public virtual bool HighCrestEnabled
        {
            // Applies to IsEsgPsg models only; other models read false and ignore writes.
            get
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    var value = Query(":SOUR:RAD:ARB:HCR?");
                    return value == "1";
                }
                return false;
            }
            set
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    Send(":SOUR:RAD:ARB:HCR " + (value ? "ON" : "OFF"));
                }
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(Reference.Internal)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("ARB Reference")]
        public virtual Reference ArbReference
        {
            // The getter queries every model and maps short and long forms in any case, with
            // unknown answers reading as Internal. The setter builds the command for every model
            // but sends it only when IsEsgPsg is true.
            get
            {
                var value = Query(":SOUR:RAD:ARB:REF:SOUR?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "INT": return Reference.Internal;
                    case "INTERNAL": return Reference.Internal;
                    case "EXT": return Reference.External;
                    case "EXTERNAL": return Reference.External;
                }
                return Reference.Internal;
            }
            set
            {
                string cmd = ":SOUR:RAD:ARB:REF:SOUR ";
                switch (value)
                {
                    case Reference.Internal: cmd += "INT"; break;
                    case Reference.External: cmd += "EXT"; break;
                }
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    Send(cmd);
                }
            }
        }

        [Category(categoryBaseband)]
        [DefaultValue(1e7)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Reference Frequency")]
        public virtual double ReferenceFrequency
        {
            get
            {
                var value = QueryNumber(":SOUR:RAD:ARB:REF:EXT:FREQ?");
                return value;
            }
            // The setter first reads ArbReference back from the instrument and sends the frequency
            // only when that answer is External. ArbReference therefore has to be set to External
            // before a new reference frequency can take effect.
            set
            {
                if (ArbReference == Reference.External)
                {
                    SendNumber(":SOUR:RAD:ARB:REF:EXT:FREQ", value);
                }
            }
        }

        /// <summary>
        /// Hidden from the property grid. This switch and the filter type and factor below are
        /// copied to and from the model only on hardware where ModelNumberInfo.IsMxgB is true and
        /// no real-time application is enabled.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        public virtual bool ModulationFilterEnabled
        {
            get
            {
                var value = QueryNumber("SOUR:RAD:ARB:FILT?");
                return value == 1.0;
            }
            set
            {
                Send("SOUR:RAD:ARB:FILT " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        public virtual ModulationFilter ModulationFilter
        {
            get
            {
                // The filter starts as RootNyquist, so every answer other than the exact text NYQ
                // reads as RootNyquist. This covers RNYQ, null, unknown text and lower-case
                // spellings alike.
                var value = Query("SOUR:RAD:ARB:FILT:TYPE?");
                var filterType = ModulationFilter.RootNyquist;
                switch (value)
                {
                    case null:
                    case "RNYQ":
                        filterType = ModulationFilter.RootNyquist;
                        break;
                    case "NYQ":
                        filterType = ModulationFilter.Nyquist;
                        break;
                }
                return filterType;
            }
            set
            {
                var param = "RNYQ";
                switch (value)
                {
                    case ModulationFilter.RootNyquist: param = "RNYQ"; break;
                    case ModulationFilter.Nyquist: param = "NYQ"; break;
                }
                Send("SOUR:RAD:ARB:FILT:TYPE " + param);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        public virtual double ModulationFilterFactor
        {
            get
            {
                var value = QueryNumber("SOUR:RAD:ARB:FILT:ALPH?");
                return value;
            }
            set
            {
                // Values outside 0 to 1 are ignored without an error. For example 0.35 is sent,
                // while 1.2 or -0.1 sends nothing, so the instrument keeps its previous factor.
                if (value < 0 || value > 1)
                {
                    return;
                }
                SendNumber("SOUR:RAD:ARB:FILT:ALPH", value);
            }
        }
        #endregion

        #region Dual ARB Marker Utilities

        /// <summary>
        /// The routing properties translate through MarkerEnumToScpi and MarkerScpiToEnum.
        /// Download(Complex[]) reads MarkerRoutingPulse and MarkerRoutingAlcHold back from the
        /// instrument to decide which marker bits it builds.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(MarkerRouting.None)]
        [DisplayName("Pulse/RF Blanking")]
        public virtual MarkerRouting MarkerRoutingPulse
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:MDES:PULS?");
                return MarkerScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MDES:PULS " + MarkerEnumToScpi(value));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(MarkerRouting.None)]
        [DisplayName("ALC Hold")]
        public virtual MarkerRouting MarkerRoutingAlcHold
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:MDES:ALCH?");
                return MarkerScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MDES:ALCH " + MarkerEnumToScpi(value));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(MarkerRouting.None)]
        [DisplayName("Alternate Amplitude")]
        public virtual MarkerRouting MarkerRoutingAlternateAmplitude
        {
            get
            {
                // Applies to IsEsgPsg models only. The model transfer methods also require "UNB"
                // in the hardware option string, and Couple shows the setting only when that
                // string appears.
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    var value = Query(":SOUR:RAD:ARB:MDES:AAMP?");
                    return MarkerScpiToEnum(value);
                }
                return MarkerRouting.None;
            }
            set
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    Send(":SOUR:RAD:ARB:MDES:AAMP " + MarkerEnumToScpi(value));
                }
            }
        }

        private static string MarkerEnumToScpi(MarkerRouting m)
        {
            // Marker1 to Marker4 become M1 to M4; None and any other value become NONE.
            switch (m)
            {
                case MarkerRouting.Marker1: return "M1";
                case MarkerRouting.Marker2: return "M2";
                case MarkerRouting.Marker3: return "M3";
                case MarkerRouting.Marker4: return "M4";
                default: return "NONE";
            }
        }

        private static MarkerRouting MarkerScpiToEnum(string s)
        {
            // Made case-insensitive by invariant upper-casing. Anything other than M1 to M4, NONE
            // included, maps to None.
            switch (s.ToUpper(CultureInfo.InvariantCulture))
            {
                case "M1": return MarkerRouting.Marker1;
                case "M2": return MarkerRouting.Marker2;
                case "M3": return MarkerRouting.Marker3;
                case "M4": return MarkerRouting.Marker4;
                default: return MarkerRouting.None;
            }
        }

        private static string PolarityEnumToScpi(Polarity m)
        {
            // Values outside the two named members are sent as POS.
            switch (m)
            {
                case Polarity.Positive: return "POS";
                case Polarity.Negative: return "NEG";
                default: return "POS";
            }
        }

        private static Polarity PolarityScpiToEnum(string s)
        {
            // Accepts short and long forms in any letter case; unrecognised text reads as
            // Positive.
            switch (s.ToUpper(CultureInfo.InvariantCulture))
            {
                case "POS":
                case "POSITIVE":
                    return Polarity.Positive;
                case "NEG":
                case "NEGATIVE":
                    return Polarity.Negative;
                default: return Polarity.Positive;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Marker1 Polarity")]
        public virtual Polarity Marker1Polarity
        {
            // The four marker polarity properties differ only in the marker number in the command
            // header. Each uses the shared polarity helpers in both directions.
            get
            {
                var value = Query(":SOUR:RAD:ARB:MPOL:MARKER1?");
                return PolarityScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MPOL:MARKER1 " + PolarityEnumToScpi(value));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Marker2 Polarity")]
        public virtual Polarity Marker2Polarity
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:MPOL:MARKER2?");
                return PolarityScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MPOL:MARKER2 " + PolarityEnumToScpi(value));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Marker3 Polarity")]
        public virtual Polarity Marker3Polarity
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:MPOL:MARKER3?");
                return PolarityScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MPOL:MARKER3 " + PolarityEnumToScpi(value));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryMarker)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Marker4 Polarity")]
        public virtual Polarity Marker4Polarity
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:MPOL:MARKER4?");
                return PolarityScpiToEnum(value);
            }
            set
            {
                Send(":SOUR:RAD:ARB:MPOL:MARKER4 " + PolarityEnumToScpi(value));
            }
        }
        #endregion

        #region Trigger

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(TriggerType.Continuous)]
        [DisplayName("Trigger Type")]
        public virtual TriggerType TriggerType
        {
            get
            {
                // Accepts the short and long answer forms in any case, and unrecognised text reads
                // as Continuous. The setter always sends the short form. Because the default label
                // shares the Continuous arm, values outside the enum send CONT.
                var value = Query(":SOUR:RAD:ARB:TRIG:TYPE?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "SING": return TriggerType.Single;
                    case "SINGLE": return TriggerType.Single;
                    case "GATE": return TriggerType.Gated;
                    case "SADV": return TriggerType.SegmentAdvance;
                    case "SADVANCE": return TriggerType.SegmentAdvance;
                    case "CONT": return TriggerType.Continuous;
                    case "CONTINUOUS": return TriggerType.Continuous;
                }

                return TriggerType.Continuous;
            }
            set
            {
                var cmd = "CONT";
                switch (value)
                {
                    case TriggerType.Single: cmd = "SING"; break;
                    case TriggerType.Gated: cmd = "GATE"; break;
                    case TriggerType.SegmentAdvance: cmd = "SADV"; break;
                    default:
                    case TriggerType.Continuous: cmd = "CONT"; break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:TYPE " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(TriggerSource.External)]
        [DisplayName("Trigger Source")]
        public virtual TriggerSource TriggerSource
        {
            get
            {
                // Only the short forms EXT, BUS and KEY are recognised, in any case; anything else
                // reads as External. The setter sends EXT for External and for any unnamed value.
                var value = Query(":SOUR:RAD:ARB:TRIG:SOUR?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "EXT": return TriggerSource.External;
                    case "BUS": return TriggerSource.Bus;
                    case "KEY": return TriggerSource.TriggerKey;
                }
                return TriggerSource.External;
            }
            set
            {
                var cmd = "EXT";
                switch (value)
                {
                    case TriggerSource.Bus: cmd = "BUS"; break;
                    case TriggerSource.TriggerKey: cmd = "KEY"; break;
                    case TriggerSource.External:
                    default:
                        cmd = "EXT";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:SOUR " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(ExternalSource.PatternTriggerIn1)]
        [DisplayName("External Source")]
        public virtual ExternalSource ExternalSource
        {
            get
            {
                // Both pattern-trigger inputs accept short and long names in any case; anything
                // else reads as input 1.
                var value = Query(":SOUR:RAD:ARB:TRIG:EXT?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "EPT1": return ExternalSource.PatternTriggerIn1;
                    case "EPTRIGGER1": return ExternalSource.PatternTriggerIn1;
                    case "EPT2":
                    case "EPTRIGGER2":
                        return ExternalSource.PatternTriggerIn2;
                }
                return ExternalSource.PatternTriggerIn1;
            }
            set
            {
                var cmd = "EPT1"; ;
                switch (value)
                {
                    case ExternalSource.PatternTriggerIn2: cmd = "EPT2"; break;
                    case ExternalSource.PatternTriggerIn1:
                    default:
                        cmd = "EPT1";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:EXT " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(Polarity.Negative)]
        [DisplayName("External Polarity")]
        public virtual Polarity ExternalPolarity
        {
            get
            {
                // Accepts POS, POSITIVE, NEG and NEGATIVE in any case; any other answer reads as
                // Positive. The setter sends NEG only for Negative.
                var value = Query(":SOUR:RAD:ARB:TRIG:EXT:SLOP?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "POS": return Polarity.Positive;
                    case "POSITIVE": return Polarity.Positive;
                    case "NEG": return Polarity.Negative;
                    case "NEGATIVE": return Polarity.Negative;
                }

                return Polarity.Positive;
            }
            set
            {
                var cmd = "POS";
                switch (value)
                {
                    case Polarity.Negative: cmd = "NEG"; break;
                    case Polarity.Positive:
                    default:
                        cmd = "POS";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:EXT:SLOP " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(false)]
        [DisplayName("External Delay")]
        public virtual bool ExternalDelayEnabled
        {
            get
            {
                // The query is sent for every model, but the answer is judged per model. On
                // IsEsgPsg models only the text TIME counts as enabled, and elsewhere only "1".
                // The setter sends ON or OFF to every model.
                var value = Query(":SOUR:RAD:ARB:TRIG:EXT:DEL:STAT?");
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    return value == "TIME";
                }
                return value == "1";
            }
            set
            {
                this.Send(":SOUR:RAD:ARB:TRIG:EXT:DEL:STAT " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Couple greys this out while the model's ExternalDelayEnabled is false, and
        /// UpdateModelToInstrument sends it only when the delay is enabled. InitializeRanges sets
        /// the fallback range from 5.0E-9 to 41.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(0.001)]
        [DisplayName("External Delay Time")]
        public virtual double ExternalDelayTime
        {
            get
            {
                var value = QueryNumber(":SOUR:RAD:ARB:TRIG:EXT:DEL?");
                return value;
            }
            set
            {
                this.SendNumber(":SOUR:RAD:ARB:TRIG:EXT:DEL", value);
            }
        }

        /// <summary>
        /// Submode used with TriggerType Continuous. UpdateModelToInstrument writes it only in that
        /// case, while UpdateInstrumentToModel reads it regardless of the trigger type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(Continuous.FreeRun)]
        [DisplayName("Continuous")]
        public virtual Continuous Continuous
        {
            get 
            {
                var value = Query(":SOUR:RAD:ARB:TRIG:TYPE:CONT?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "FREE": return Continuous.FreeRun;
                    case "TRIG": return Continuous.TriggerAndRun;
                    case "TRIGGER": return Continuous.TriggerAndRun;
                    case "RES": return Continuous.ResetAndRun;
                    case "RESET": return Continuous.ResetAndRun;
                }
                return Continuous.FreeRun;
            }
            set 
            {
                var cmd = "FREE";
                switch(value)
                {
                    case Continuous.TriggerAndRun: cmd = "TRIG"; break;
                    case Continuous.ResetAndRun: cmd = "RES"; break;
                    case Continuous.FreeRun:
                    default:
                        cmd = "FREE";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:TYPE:CONT " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(SingleTrigger.BufferedTrigger)]
        [DisplayName("Single")]
        public virtual SingleTrigger SingleTrigger
        {
            get
            {
                // Maps the retrigger answer: ON reads as BufferedTrigger, OFF as NoRetrigger, and
                // IMM or IMMEDIATE as RestartOnTrigger. Unknown answers read as BufferedTrigger.
                var value = Query(":SOUR:RAD:ARB:RETR?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "ON": return SingleTrigger.BufferedTrigger;
                    case "OFF": return SingleTrigger.NoRetrigger;
                    case "IMMEDIATE": return SingleTrigger.RestartOnTrigger;
                    case "IMM": return SingleTrigger.RestartOnTrigger;
                }
                return SingleTrigger.BufferedTrigger;
            }
            set 
            {
                var cmd = "ON";
                switch(value)
                { 
                    case SingleTrigger.NoRetrigger: cmd = "OFF"; break;
                    case SingleTrigger.RestartOnTrigger: cmd = "IMM"; break;
                    case SingleTrigger.BufferedTrigger:
                    default:
                        cmd = "ON";
                        break;                   
                }

                cmd = ":SOUR:RAD:ARB:RETR " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(SegmentAdvance.Continuous)]
        [DisplayName("Segment Advance")]
        public virtual SegmentAdvance SegmentAdvance
        {
            get
            {
                // Short and long forms of continuous and single are accepted in any case; anything
                // else reads as Continuous.
                var value = Query(":SOUR:RAD:ARB:TRIG:TYPE:SADV?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "CONT": return SegmentAdvance.Continuous;
                    case "CONTINUOUS": return SegmentAdvance.Continuous;
                    case "SING": return SegmentAdvance.Single;
                    case "SINGLE": return SegmentAdvance.Single;
                }
                return SegmentAdvance.Continuous;
            }
            set 
            {
                var cmd = "CONT";
                switch(value)
                {
                    case SegmentAdvance.Single: cmd = "SING"; break;
                    case SegmentAdvance.Continuous:
                    default:
                        cmd = "CONT";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:TYPE:SADV " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(Gated.ActiveHigh)]
        [DisplayName("Gated")]
        public virtual Gated Gated
        {
            get 
            {
                // Only HIGH and LOW are recognised. UpdateModelToInstrument writes this only when
                // the trigger type is Gated and the hardware is a signal generator.
                var value = Query(":SOUR:RAD:ARB:TRIG:TYPE:GATE?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "HIGH": return Gated.ActiveHigh;
                    case "LOW": return Gated.ActiveLow;
                }
                return Gated.ActiveHigh;
            }
            set 
            {
                var cmd = "HIGH";
                switch (value)
                {
                    case Gated.ActiveLow: cmd = "LOW"; break;
                    case Gated.ActiveHigh:
                    default:
                        cmd = "HIGH";
                        break;
                }

                cmd = ":SOUR:RAD:ARB:TRIG:TYPE:GATE " + cmd;
                this.Send(cmd);
            }
        }


        [Category(categoryTrig)]
        [DefaultValue(MultiBbgSync.Off)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DisplayName("Multi BBG Sync")]
        public virtual MultiBbgSync MultiBbgSync
        {
            get
            {
                // Only the short answers OFF, MAST and SLAV are recognised; any other text reads
                // as Off. UpdateModelToInstrument always sends Off on IsMxgA or IsMxgB hardware
                // rather than copying the model's value.
                var value = Query(":SOUR:RAD:ARB:MBSync?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "OFF":
                        return MultiBbgSync.Off; 
                    case "MAST":
                        return MultiBbgSync.Master;
                    case "SLAV":
                        return MultiBbgSync.Slave;
                }
                return MultiBbgSync.Off;
            }
            set 
            {
                string cmd = "OFF";
                switch (value)
                {
                    case MultiBbgSync.Off: cmd = "OFF"; break;
                    case MultiBbgSync.Master: cmd = "MAST"; break;
                    case MultiBbgSync.Slave: cmd = "SLAV"; break;
                }
                string m = ":SOUR:RAD:ARB:MBSync " + cmd;
                this.Send(m);
            }
        }

        #endregion

        #region Real-time Noise Setup

        /// <summary>
        /// These ARB noise settings move between model and instrument only when the hardware option
        /// string contains "403", and the numeric ones only while noise is enabled in the model.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(false)]
        [DisplayName("Real-time AWGN")]
        public virtual bool RealtimeAwgnEnabled
        {
            get
            {
                var value = Query(":SOUR:RAD:ARB:NOIS?");
                return value == "1";
            }
            set
            {
                Send(":SOUR:RAD:ARB:NOIS " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(0.0)]
        [DisplayName("Carrier to Noise Ratio")]
        public virtual double CarrierToNoiseRatio
        {
            get
            {
                var value = QueryNumber(":SOUR:RAD:ARB:NOIS:CN?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:RAD:ARB:NOIS:CN", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(1.0)]
        [DisplayName("Carrier Bandwidth")]
        public virtual double CarrierBandwidth
        {
            get
            {
                var value = QueryNumber(":SOUR:RAD:ARB:NOIS:CBW?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:RAD:ARB:NOIS:CBW", value);
            }
        }

        /// <summary>
        /// Applies to IsEsgPsg models only; others read 1.0 and ignore writes. Couple also resets
        /// the model's factor to 1.0 whenever the model's sample clock is above 50000000.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(1.0)]
        [DisplayName("Noise Bandwidth Factor")]
        public virtual double NoiseBandFactor
        {
            get
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    var value = QueryNumber(":SOUR:RAD:ARB:NOIS:BFAC?");
                    return value;
                }
                return 1.0;
            }
            set
            {
                if (IsEsgPsg(InstrumentModelNumber))
                {
                    SendNumber(":SOUR:RAD:ARB:NOIS:BFAC", value);
                }
            }
        }

        /// <summary>
        /// Complement of NoiseBandFactor: only models for which IsEsgPsg is false use this command,
        /// and IsEsgPsg models read 1.0.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(1.0)]
        [DisplayName("Noise Bandwidth")]
        public virtual double NoiseBandwidth
        {
            get
            {
                if (!IsEsgPsg(InstrumentModelNumber))
                {
                    var value = QueryNumber(":SOUR:RAD:ARB:NOIS:BAND?");
                    return value;
                }
                return 1.0;
            }
            set
            {
                if (!IsEsgPsg(InstrumentModelNumber))
                {
                    SendNumber(":SOUR:RAD:ARB:NOIS:BAND", value);
                }
            }
        }
        #endregion

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryAux)]
        [DefaultValue(AuxOperatingMode.Multiplexed)]
        [DisplayName("Operating Mode")]
        public virtual AuxOperatingMode AuxOperatingMode
        {
            get
            {
                // The answer is compared with exact, case-sensitive strings, so any unrecognised
                // answer leaves the Dedicated starting value. The setter sends DED for Dedicated
                // and MULT for every other value.
                AuxOperatingMode mode = AuxOperatingMode.Dedicated;
                var value = Query("SOURce:IQ:AUX:OPERating:MODE?");
                if (value.Equals("DED") || value.Equals("DEDicated"))
                {
                    mode = AuxOperatingMode.Dedicated;
                }
                else if (value.Equals("MULT") || value.Equals("MULTiplexed"))
                {
                    mode = AuxOperatingMode.Multiplexed;
                }

                return mode;
            }
            set
            {
                var m = value == AuxOperatingMode.Dedicated ? "DED" : "MULT";
                this.Send("SOURce:IQ:AUX:OPERating:MODE " + m);
            }
        }
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryAux)]
        [DefaultValue(AuxInputStrobe.FreeRun)]
        [DisplayName("Input Strobe")]
        public virtual AuxInputStrobe AuxInputStrobe
        {
            get
            {
                // FREE or FREErun reads as FreeRun and USER as User; any other answer keeps the
                // FreeRun starting value.
                AuxInputStrobe s = AuxInputStrobe.FreeRun;
                var value = Query("SOURce:IQ:AUX:INPut:STRobe?");
                if(value.Equals("FREE") || value.Equals("FREErun"))
                {
                    s = AuxInputStrobe.FreeRun;
                }
                else if (value.Equals("USER"))
                {
                    s = AuxInputStrobe.User;
                }

                return s;
            }
            set
            {
                var strobe = value == AuxInputStrobe.FreeRun ? "FREE" : "USER";
                this.Send("SOURce:IQ:AUX:INPut:STRobe " + strobe);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryAux)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Input Strobe Polarity")]
        public virtual Polarity InputStrobePolarity
        {
            get
            {
                // Exact, case-sensitive comparison; unknown answers keep Positive. The output
                // strobe polarity below follows the same rules on its own command.
                Polarity p = Polarity.Positive;
                var value = this.Query("SOURce:IQ:AUX:INPut:STRobe:SLOPe?");
                if(value.Equals("POS") || value.Equals("POSitive"))
                {
                    p = Polarity.Positive;
                }
                else if(value.Equals("NEG") || value.Equals("NEGative"))
                {
                    p = Polarity.Negative;
                }

                return p;
            }
            set
            {
                var s = value == Polarity.Positive ? "POS" : "NEG";
                this.Send("SOURce:IQ:AUX:INPut:STRobe:SLOPe " + s);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryAux)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("Output Strobe Polarity")]
        public virtual Polarity OutputStrobePolarity
        {
            get
            {
                Polarity p = Polarity.Positive;
                var value = Query("SOURce:IQ:AUX:OUTPut:STRobe:SLOPe?");
                if (value.Equals("POS") || value.Equals("POSitive"))
                {
                    p = Polarity.Positive;
                }
                else if (value.Equals("NEG") || value.Equals("NEGative"))
                {
                    p = Polarity.Negative;
                }

                return p;
            }
            set 
            {
                var param = value == Polarity.Positive ? "POS" : "NEG";
                this.Send("SOURce:IQ:AUX:OUTPut:STRobe:SLOPe " + param);
            }
        }

        /// <summary>
        /// Counterpart of Continuous for the IQ output trigger, shown instead of it when a
        /// real-time application is enabled. Unlike Continuous, an unrecognised answer reads as
        /// TriggerAndRun. FREE is matched only in its short form, and unnamed values are sent as
        /// TRIG.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(Continuous.FreeRun)]
        [DisplayName("Trigger Type")]
        public virtual Continuous IQContinuous
        {
            get
            {
                var value = Query(":SOUR:IQ:OUTP:TRIG:CONT:TYPE?");
                switch(value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "TRIG": return Continuous.TriggerAndRun;
                    case "TRIGGER": return Continuous.TriggerAndRun;
                    case "RES": return Continuous.ResetAndRun;
                    case "RESET": return Continuous.ResetAndRun;
                    case "FREE": return Continuous.FreeRun;
                }

                return Continuous.TriggerAndRun;
            }
            set
            {
                var param = "TRIG";
                switch(value)
                {
                    case Continuous.FreeRun: param = "FREE"; break;
                    case Continuous.TriggerAndRun: param = "TRIG"; break;
                    case Continuous.ResetAndRun: param = "RES"; break;
                }

                var cmd = ":SOUR:IQ:OUTP:TRIG:CONT:TYPE " + param;
                this.Send(cmd);
            }
        }

        /// <summary>
        /// This member and the IQ external source, polarity and delay time below are transferred
        /// only when RealtimeApplicationEnabled is set, IsMxgB is true and the hardware has option
        /// "660".
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(TriggerSource.External)]
        [DisplayName("Trigger Source")]
        public virtual TriggerSource IQTriggerSource
        {
            get
            {
                var value = Query(":SOUR:IQ:OUTP:TRIG:SOUR?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "EXT": return TriggerSource.External;
                    case "BUS": return TriggerSource.Bus;
                    case "KEY": return TriggerSource.TriggerKey;
                }
                return TriggerSource.External;
            }
            set
            {
                var cmd = "EXT";
                switch (value)
                {
                    case TriggerSource.Bus: cmd = "BUS"; break;
                    case TriggerSource.TriggerKey: cmd = "KEY"; break;
                    case TriggerSource.External:
                    default:
                        cmd = "EXT";
                        break;
                }

                cmd = ":SOUR:IQ:OUTP:TRIG:SOUR " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(ExternalSource.PatternTriggerIn1)]
        [DisplayName("External Source")]
        public virtual ExternalSource IQExternalSource
        {
            get
            {
                // Same answer mapping and fallback as ExternalSource, on the IQ output trigger's
                // command.
                var value = Query(":SOUR:IQ:OUTP:TRIG:EXT:SOUR?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "EPT1": return ExternalSource.PatternTriggerIn1;
                    case "EPTRIGGER1": return ExternalSource.PatternTriggerIn1;
                    case "EPT2":
                    case "EPTRIGGER2":
                        return ExternalSource.PatternTriggerIn2;
                }
                return ExternalSource.PatternTriggerIn1;
            }
            set
            {
                var cmd = "EPT1"; ;
                switch (value)
                {
                    case ExternalSource.PatternTriggerIn2: cmd = "EPT2"; break;
                    case ExternalSource.PatternTriggerIn1:
                    default:
                        cmd = "EPT1";
                        break;
                }

                cmd = ":SOUR:IQ:OUTP:TRIG:EXT:SOUR " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(Polarity.Positive)]
        [DisplayName("External Polarity")]
        public virtual Polarity IQExternalPolarity
        {
            get
            {
                // Same mapping as ExternalPolarity. Here the switch has no default arm, so unnamed
                // values keep the initial POS.
                var value = Query(":SOUR:IQ:OUTP:TRIG:EXT:POL?");
                switch (value.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "POS": return Polarity.Positive;
                    case "POSITIVE": return Polarity.Positive;
                    case "NEG": return Polarity.Negative;
                    case "NEGATIVE": return Polarity.Negative;
                }

                return Polarity.Positive;
            }
            set
            {
                var cmd = "POS";
                switch (value)
                {
                    case Polarity.Positive: cmd = "POS"; break;
                    case Polarity.Negative: cmd = "NEG"; break;
                }

                cmd = ":SOUR:IQ:OUTP:TRIG:EXT:POL " + cmd;
                this.Send(cmd);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryTrig)]
        [DefaultValue(0.0)]
        [DisplayName("External Delay Time")]
        public virtual double IQExternalDelayTime
        {
            get
            {
                var value = QueryNumber(":SOUR:IQ:OUTP:TRIG:EXT:DEL?");
                return value;
            }
            set
            {
                this.SendNumber(":SOUR:IQ:OUTP:TRIG:EXT:DEL", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(false)]
        [DisplayName("Real-time AWGN")]
        public virtual bool IQRealtimeAwgnEnabled
        {
            // Same ON/OFF writing and exact "1" reading as RealtimeAwgnEnabled, applied to the IQ
            // output noise command.
            get
            {
                var value = Query(":SOUR:IQ:OUTP:IMP:AWGN:STAT?");
                return value == "1";
            }
            set
            {
                Send(":SOUR:IQ:OUTP:IMP:AWGN:STAT " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(0.0)]
        [DisplayName("Signal to Noise Ratio")]
        public virtual double IQSignalToNoiseRatio
        {
            get
            {
                var value = QueryNumber(":SOUR:IQ:OUTP:IMP:AWGN:SNR?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:IQ:OUTP:IMP:AWGN:SNR", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(1.0)]
        [DisplayName("Flat Noise Bandwidth")]
        public virtual double IQFlatNoiseBandwidth
        {
            get
            {
                var value = QueryNumber(":SOUR:IQ:OUTP:IMP:AWGN:BAND?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:IQ:OUTP:IMP:AWGN:BAND", value);
            }
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(AutoManual.Auto)]
        [DisplayName("Integration Bandwidth")]
        public virtual AutoManual IQIntegrationBandwidthAutoManual
        {
            // Exact "1" reads as Auto and anything else as Manual; the setter sends ON only for
            // Auto.
            get
            {
                var value = Query(":SOUR:IQ:OUTP:IMP:AWGN:IBW:AUTO?");
                return value == "1" ? AutoManual.Auto : AutoManual.Manual;
            }
            set
            {
                Send(":SOUR:IQ:OUTP:IMP:AWGN:IBW:AUTO " + (value == AutoManual.Auto ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryNoise)]
        [DefaultValue(1.0)]
        [DisplayName("Integration Bandwidth")]
        public virtual double IQIntegrationBandwidth
        {
            get
            {
                var value = QueryNumber(":SOUR:IQ:OUTP:IMP:AWGN:IBW?");
                return value;
            }
            set
            {
                SendNumber(":SOUR:IQ:OUTP:IMP:AWGN:IBW", value);
            }
        }

        #region Construct
        /// <summary>
        /// Chains to the address constructor with an empty string. Preset, Local, DoPowerSearchOnce
        /// and ExecuteDCCalibration each do nothing while Address is null or empty.
        /// </summary>
        public SignalGenerator()
            : this(String.Empty)
        { }

        public SignalGenerator(string address)
            : base(address)
        {
            // Every connecting constructor sets the same 6000 ms timeout after the base
            // constructor has run, so a different default has to be set in all four places.
            this.TimeoutInMS = 6000;
        }

        public SignalGenerator(HardwareResource resource)
            : base(resource)
        {
            this.TimeoutInMS = 6000;
        }

        public SignalGenerator(int gpibBoardNumber, int gpibAddress)
            :base(gpibBoardNumber, gpibAddress)
        {
            this.TimeoutInMS = 6000;
        }

        public SignalGenerator(InstrumentIOSession session)
            : base(session)
        {
            this.TimeoutInMS = 6000;
        }
        #endregion

        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            // Anything other than a SignalGeneratorModel never matches.
            var m = model as SignalGeneratorModel;
            if (m == null)
            {
                return false;
            }

            // Each family is tried only if the model's SupportedInstruments names its key string.
            // The hardware's reported model string must then be one of that family's members, so a
            // model listing only the first key also accepts the two other strings grouped with it.
            if (model.SupportedInstruments.Contains("N5182B"))
            {
                if (scpi.HardwareResource.ModelNumber == "N5182B" || scpi.HardwareResource.ModelNumber == "N5172B" || scpi.HardwareResource.ModelNumber == "N5166B")
                {
                    return true;
                }
            }
            if (model.SupportedInstruments.Contains("N5182A"))
            {
                if (scpi.HardwareResource.ModelNumber == "N5182A" || scpi.HardwareResource.ModelNumber == "N5162A")
                {
                    return true;
                }
            };

            if (model.SupportedInstruments.Contains("E4438C"))
            {
                if (scpi.HardwareResource.ModelNumber == "E4438C")
                {
                    return true;
                }
            };

            if (model.SupportedInstruments.Contains("E8267D"))
            {
                if (scpi.HardwareResource.ModelNumber == "E8267D")
                {
                    return true;
                }
            };

            return false;
        }

        #region Download to sg820
        public virtual void DownloadMarker(byte[] markers)
        {
            // Targets whatever waveform QuerySelectedFileName reports. That call returns empty
            // both when nothing is selected and when the selected file fails IsFileExist, and
            // either case throws InvalidOperationException before any data is sent.
            if(markers == null)
            {
                throw new ArgumentNullException("markers");
            }

            var waveformName = QuerySelectedFileName();
            if (string.IsNullOrEmpty(waveformName))
            {
                throw new InvalidOperationException("Waveform not selected");
            }
            DownloadMarker(markers, waveformName);
        }

        public virtual void DownloadMarker(byte[] markers, string waveformName)
        {
            // Null and empty names throw before any instrument traffic, with different exception
            // types for the two cases.
            if (markers == null)
            {
                throw new ArgumentNullException("markers");
            }

            if (waveformName == null)
            {
                throw new ArgumentNullException("waveformName");
            }

            if (waveformName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");
            }

            // Sizes the marker array to the waveform's sample count, one byte per sample. With
            // 2956 samples, a 3000-byte array is cut to its first 2956 bytes and a 2900-byte array
            // gets 56 zero bytes appended. The waveform must already be in the catalog for the
            // count to be found.
            var markerBitPoints = Convert.ToInt32(QueryWaveformPoints(waveformName));
            if(markerBitPoints < markers.Length)
            {
                markers = Function.SubArray(markers, 0, markerBitPoints);
            }
            else if(markerBitPoints > markers.Length)
            {
                markers = Function.Concat(new byte[][]{markers, new byte[markerBitPoints - markers.Length]});
            }

            // Markers go to the MKR1: file with the same name as the waveform, sent with SendBlock
            // and the same 81920 argument used by the waveform uploads.
            var cmd = ":MEM:DATA '" + string.Format(CultureInfo.InvariantCulture, "MKR1:{0}", waveformName) + "', ";
            this.SendBlock(cmd, markers, 81920);
        }

        public virtual void DownloadMarkerBits(params byte[][] markerBits)
        {
            // Like DownloadMarker(byte[]), this overload falls back to the currently selected
            // waveform and throws if none is reported.
            if (markerBits == null)
            {
                throw new ArgumentNullException("markerBits");
            }

            var waveformName = QuerySelectedFileName();
            if (string.IsNullOrEmpty(waveformName))
            {
                throw new InvalidOperationException("Waveform not selected");
            }
            DownloadMarkerBits(waveformName, markerBits);
        }

        public virtual void DownloadMarkerBits(string waveformName, params byte[][] markerBits)
        {
            if (markerBits == null)
            {
                throw new ArgumentNullException("markerBits");
            }
            // Validation order: a null array, then an empty array, then an array whose entries are
            // all null, then a null or empty name. Individual entries may be null as long as at
            // least one is not.
            if (markerBits.Length == 0)
            {
                throw new ArgumentOutOfRangeException("markerBits");
            }

            var hasNotNullMarker = false;
            for (var i = 0; i < markerBits.Length; i++)
            {
                if (markerBits[i] != null)
                {
                    hasNotNullMarker = true;
                }
            }
 
            if (!hasNotNullMarker)
            {
                throw new ArgumentOutOfRangeException("markerBits");
            }

            if (waveformName == null)
            {
                throw new ArgumentNullException("waveformName");
            }

            if (waveformName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");
            }

            // Function.GetMarkers turns the per-marker arrays into the single byte array that
            // DownloadMarker then trims or pads to the waveform length and sends.
            var markers = Function.GetMarkers(markerBits);
            this.DownloadMarker(markers, waveformName);
        }

        //Return # of sample (i.e. 1/4 total points)
        //Ref: Query(":MMEMory:CATalog?") returned $1,$1,"I_1,WFM1,11824",$2,"I_1,MKR1,2956",$2,"ROOT,DIR,0"
        //     11824 points -> 2956 samples
        public virtual long QueryWaveformPoints(string waveformName)
        {
            // A WFM1: or SWFM1: prefix, in any case, is cut off at the first colon so the bare
            // name can be found in the catalog listing. The name is regex-escaped, so dots or
            // brackets in it match literally. The pattern needs the name right after an opening
            // quote and followed by ,WFM1, and digits; no match returns -1.
            if(waveformName.StartsWith("WFM1:", StringComparison.OrdinalIgnoreCase) ||
               waveformName.StartsWith("SWFM1:", StringComparison.OrdinalIgnoreCase))
            {
                waveformName = waveformName.Substring(waveformName.IndexOf(':') + 1);
            }

            var fileList = this.Query(":MMEMory:CATalog? 'WFM1'");
            var regex = new Regex("\"" + Regex.Escape(waveformName) + ",WFM1,(?<number>\\d+)\"", RegexOptions.IgnoreCase);
            var match = regex.Match(fileList);
            var numberPoints = match.Groups["number"].Value;
            if(String.IsNullOrEmpty(numberPoints))
            {
                return -1;
            }
            // Shifting right by two divides by four and drops any remainder, so 11825 also gives
            // 2956.
            var points = numberPoints.ToInt64(0L) >> 2;//waveform length has to match this
            return points;
        }

        public virtual string QuerySelectedFileName()
        {
            // Extracts the name after a quoted WFM1: or SWFM1: prefix, up to the next quote; an
            // answer containing "WFM1:TEST gives TEST. The name is kept only if IsFileExist
            // confirms it. An empty answer, no match or a missing file all return an empty string.
            var waveform = string.Empty;
            var value = Query(":SOUR:RAD:ARB:WAV?");
            if(string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var regex = new Regex("\"(S?)WFM1:(?<name>[^\"]+)", RegexOptions.IgnoreCase);
            var match = regex.Match(value);
            if(match.Success)
            {
                var wav = match.Groups["name"].Value;
                if(IsFileExist(wav))
                {
                    waveform = wav;
                }
            }

            return waveform;
        }

        public virtual bool SelectWaveform(string waveformName)
        {
            // Returns false without sending anything for a null or empty name. It throws when the
            // name ends in a colon, because nothing would follow the prefix.
            if(String.IsNullOrEmpty(waveformName))
            {
                return false;
            }

            var index = waveformName.IndexOf(':');
            if (index == waveformName.Length - 1)
            {
                throw new ArgumentOutOfRangeException("waveformName");
            }

            var arbUrl = waveformName;
            // A name without a colon is sent as WFM1:name, and a name with a colon is sent
            // unchanged, whatever its prefix.
            if (index < 0)
            {
                arbUrl = string.Format(CultureInfo.InvariantCulture, "WFM1:{0}", waveformName);
            }
            this.Send(":SOURce:RADio:ARB:WAV '" + arbUrl + "'");

            // Success is judged by reading the selection back and comparing the part after the
            // first colon, ignoring case. For example SWFM1:abc is sent as given and succeeds if
            // QuerySelectedFileName returns ABC.
            var name = index < 0 ? waveformName : waveformName.Substring(index + 1, waveformName.Length - index - 1);
            var wav = this.QuerySelectedFileName();
            return string.Equals(wav, name, StringComparison.OrdinalIgnoreCase);
        }

        public virtual byte[] QueryFileBytes(string fileName)
        {
            // The IsNullOrEmpty check throws ArgumentNullException for an empty string as well as
            // for null.
            if(string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            // Surrounding double quotes are removed. A name with none of ':', '@', '\' or '/' is
            // taken as a WFM1 file, so "abc" becomes WFM1:abc, while any name containing one of
            // those characters is used as given.
            fileName = fileName.Trim('"');
            if (!fileName.Contains(":") && !fileName.Contains("@") && !fileName.Contains("\\") && !fileName.Contains("/"))
            {
                fileName = "WFM1:" + fileName;
            }

            var cmd = string.Format(CultureInfo.InvariantCulture, "MEM:DATA? '{0}'", fileName);
            return this.QueryBlock(cmd, 0);
        }

        public virtual void Download(ComplexF[] waveform, string waveformName, bool selectWaveform)
        {
            if (waveform == null)
            {
                throw new ArgumentNullException("waveform");
            }

            var max = FindMax(waveform);
            var data = new byte[waveform.Length << 2];

            Function.ConvertToWaveform(waveform, 0, data, 0, waveform.Length, 1.0f / (float)max);
            this.Download(data, waveformName, selectWaveform);
        }
        public virtual void Download(Complex[] iqWaveform, string instrumentFileName, bool selectWaveform)
        {
            if (iqWaveform == null)
            {
                throw new ArgumentNullException("iqWaveform");
            }

            // Reads both routing properties from the instrument and subtracts one to get marker
            // indexes. A result below zero means the enum value is zero or less, and that route is
            // not built.
            var markerTargetIndexA = (int)this.MarkerRoutingAlcHold - 1;
            var markerTargetIndexB = (int)this.MarkerRoutingPulse - 1;
            
            var maxIQ = CalculatePeakValue(iqWaveform);
            // With no routing, the waveform is uploaded and selected in one step, and markers 1
            // and 2 are then set over points 1 to 10 with SetMarker.
            if (markerTargetIndexA < 0 && markerTargetIndexB <0)
            {
                this.DoDownload(iqWaveform, instrumentFileName, true, maxIQ);
                this.SetMarker(instrumentFileName, 1, 1, 10);
                this.SetMarker(instrumentFileName, 2, 1, 10);
                return;
            }

            // One marker byte per sample. BuildMarkers fills each routed index from the I/Q data
            // and is given the peak divided by the fixed constant.
            var markers = new byte[iqWaveform.Length];
            var maxMarker = maxIQ / 46332.538;

            if (markerTargetIndexA >= 0)
            {
                Function.BuildMarkers(iqWaveform, markers, markerTargetIndexA, maxMarker);
            }
            if (markerTargetIndexB >= 0)
            {
                Function.BuildMarkers(iqWaveform, markers, markerTargetIndexB, maxMarker);
            }

            // SetBits is applied for index 0 always, and for index 1 only when neither routed
            // index is 1. When index 1 is routed, its bits are left as BuildMarkers produced them.
            markers.SetBits(0, 0, 10, 1);
            if (markerTargetIndexA != 1 && markerTargetIndexB != 1)
            {
                markers.SetBits(1, 0, 10, 1);
            }

            // Order matters here. The I/Q file is uploaded without selection first because
            // DownloadMarker looks up the waveform's sample count in the instrument catalog.
            // Selection happens only after the marker file is in place.
            this.DoDownload(iqWaveform, instrumentFileName, false, maxIQ);
            this.DownloadMarker(markers, instrumentFileName);
            this.SelectWaveform(instrumentFileName);
        }

        private void DoDownload(Complex[] iqWaveform, string instrumentFileName, bool selectWaveform, double max)
        {
            // Scales by 1/max using the caller's peak, and leaves the upload, RMS header and
            // optional selection to the byte overload.
            var data = new byte[iqWaveform.Length << 2];
            Function.ConvertToWaveform(iqWaveform, 0, data, 0, iqWaveform.Length, 1.0 / max);
            this.Download(data, instrumentFileName, selectWaveform);
        }

        public virtual void Download(byte[] array, string instrumentFileName, bool selectWaveform)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Requires at least 240 bytes, which is 60 samples at 4 bytes each; a 236-byte array
            // throws.
            if (array.Length < 240)
            {
                throw new ArgumentOutOfRangeException("array", "The waveform must have a minimum of 60 samples");
            }

            if (instrumentFileName == null)
            {
                throw new ArgumentNullException("instrumentFileName");
            }

            if (instrumentFileName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("instrumentFileName", "waveformName cannot be empty");
            }

            var fileName = instrumentFileName;
            // A name without a colon gets the WFM1: prefix, and a name with a colon is used as
            // given.
            if (!instrumentFileName.Contains(":"))
            {
                fileName = string.Format(CultureInfo.InvariantCulture, "WFM1:{0}", instrumentFileName);
            }
            var cmd = ":MEM:DATA '" + fileName + "',";
            this.SendBlock(cmd, array, 81920);
            if (selectWaveform)
            {
                // With selection, the RMS value from Function.CalculateRms over the uploaded bytes
                // is written into the file's header before the selection command is sent.
                var rms = Function.CalculateRms(array, null, 10, 10);
                this.Send(":SOURce:RADio:ARB:HEADER:RMS '" + fileName + "', " + rms);
                this.Send(":SOURce:RADio:ARB:WAV '" + fileName + "'");
            }
        }

        public virtual void DownloadAppend(byte[] array, string waveformName)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (waveformName == null)
            {
                throw new ArgumentNullException("waveformName");
            }

            if (waveformName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");
            }
            
            // Same naming rule as the full upload, but the bytes go through the APP form of the
            // memory command. There is no 240-byte minimum, RMS header or selection.
            var fileName = waveformName;
            if (!waveformName.Contains(":"))
            {
                fileName = string.Format(CultureInfo.InvariantCulture, "WFM1:{0}", waveformName);
            }
            var cmd = ":MEM:DATA:APP '" + fileName + "', ";
            this.SendBlock(cmd, array, 81920);
        }

        private static double CalculatePeakValue(Complex[] iqArray)
        {
            // The peak is the largest absolute value over all real and imaginary parts, not the
            // complex magnitude: a sample 3+4i contributes 4, not 5. An empty array gives 0.
            var peakAmplitude = 0.0;
            for (long i = 0; i < iqArray.Length; i++)
            {
                var value = iqArray[i];
                var abs1 = value.Real >= 0 ? value.Real : -value.Real;
                var abs2 = value.Imaginary >= 0 ? value.Imaginary : -value.Imaginary;
                peakAmplitude = peakAmplitude < abs1 ? abs1 : peakAmplitude;
                peakAmplitude = peakAmplitude < abs2 ? abs2 : peakAmplitude;
            }
            return peakAmplitude;
        }

        protected static double FindMax(Complex[] data)
        {
            // Same peak rule as CalculatePeakValue, written with Math.Abs and Math.Max.
            var max = 0.0;
            for (var i = 0; i < data.Length; i++)
            {
                var p = Math.Max(Math.Abs(data[i].Real), Math.Abs(data[i].Imaginary));
                max = Math.Max(max, p);
            }
            return max;
        }

        protected static double FindMax(ComplexF[] data)
        {
            // Single-precision version of the same rule; the float result is widened to double on
            // return.
            var max = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                var r = data[i].Real > 0 ? data[i].Real : -data[i].Real;
                var m = data[i].Imaginary > 0 ? data[i].Imaginary : -data[i].Imaginary;
                var p = r > m ? r : m;
                max = max > p ? max : p;
            }
            return max;
        }

        public virtual void SetMarker(string instrumentFileName, int markerIndex, int firstPoint, int lastPoint)
        {
            if (string.IsNullOrEmpty(instrumentFileName))
            {
                throw new ArgumentException("instrumentFileName");
            }

            // Surrounding single and double quotes are stripped before the name is re-quoted. The
            // marker number and the first and last points are passed as given, followed by a fixed
            // trailing 0, and string.Format uses the current culture.
            instrumentFileName = instrumentFileName.Trim('\'', '"');
            var cmd = string.Format(":SOURce:RADio:ARB:MARKer:SET '{0}', {1}, {2}, {3}, 0", instrumentFileName, markerIndex, firstPoint, lastPoint);
            this.Send(cmd);
        }

        public virtual void RemoveFiles(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("directory");
            }

            // Ensures a trailing slash and lists the directory through GetCatalog. Entries whose
            // full name ends with '/' are handled by recursing into them; every other entry is
            // deleted with one command each. Only files receive the delete command.
            var dir = directory.EndsWith("/") ? directory : directory + "/";
            var files = this.GetCatalog(dir);
            string name;
            foreach (var item in files)
            {
                name = dir + item.Key;
                if (name.EndsWith("/"))
                {
                    this.RemoveFiles(name);
                    continue;
                }
                this.Send(string.Format("MMEM:DEL '{0}'", name));
            }
        }

        public virtual void Download(string pcFileName, string instrumentFileName)
        {
            var selectWaveform = true;

            // Validates both names and checks that the PC file exists, then refreshes the
            // connection so the model checks below see the current hardware.
            if (String.IsNullOrWhiteSpace(pcFileName))
            {
                throw new ArgumentException("Invalid file name.");
            }

            if (String.IsNullOrWhiteSpace(instrumentFileName))
            {
                throw new ArgumentException("The instrument file name should not be empty.");
            }

            if (!System.IO.File.Exists(pcFileName))
            {
                throw new System.IO.FileNotFoundException(String.Format("{0} is not found.", pcFileName));
            }

            this.HardwareResource.UpdateConnection(this);
            var isPxb = ModelNumberInfo.IsPxb(this.HardwareResource.ModelNumber);
            var isExtExm = ModelNumberInfo.IsExtExm(this.HardwareResource.ModelNumber);
            var index = instrumentFileName.IndexOf(':');
            
            // For hardware where IsPxb is true, a bare name gets NVWFM1:, and an NVWFM: prefix is
            // rewritten to NVWFM1 while keeping the rest from the colon on, so NVWFM:abc becomes
            // NVWFM1:abc.
            if (isPxb)
            {
                if (index < 0)
                {
                    instrumentFileName = "NVWFM1:" + instrumentFileName;
                }
                else if (instrumentFileName.StartsWith("NVWFM:", StringComparison.OrdinalIgnoreCase))
                {
                    instrumentFileName = "NVWFM1" + instrumentFileName.Substring(index);
                }
            }
            else if (isExtExm)
            {
                // For IsExtExm hardware, a bare name gets the NVWFM: prefix.
                if (index < 0)
                {
                    instrumentFileName = "NVWFM:" + instrumentFileName;
                }

                // The operation status condition is read next. If it parses and has the bit with
                // value 32 set, the method throws InvalidOperationException saying the instrument
                // is waiting for trigger. An unparsable answer gives -1, which skips the test.
                var operationStatus = this.Query(":STATus:OPERation:CONDition?");
                int operation = operationStatus.ToInt32(-1);
                if (operation != -1)
                {
                    var isBitSet = 32;
                    if ((operation & isBitSet) > 0)
                    {
                        throw new InvalidOperationException("The instrument is waiting for trigger.");
                    }
                }
            }

            // The file size is scaled by four fifths before the space check, so a 1000-byte file
            // counts as 800 bytes.
            var byte_length = new System.IO.FileInfo(pcFileName).Length;
            byte_length = (byte_length * 4) / 5;
            if (!this.HasEnoughDiskSpace(instrumentFileName, byte_length))
            {
                throw new InvalidOperationException("No enough space on instrument memory.");
            }

            // selectWaveform is always true here, so a call that passes the space check ends with
            // SelectWaveform on the adjusted instrument name.
            if (selectWaveform)
            {
                this.SelectWaveform(instrumentFileName);
            }
        }

	    public virtual bool HasEnoughDiskSpace(string instrumentFileName, long byteLength)
	    {
            // Decides in stages. IsPxb hardware only checks that byteLength/4 is below 512e6, and
            // hardware that is not a signal generator always passes.
            if (ModelNumberInfo.IsPxb(this.HardwareResource.ModelNumber))
            {
                return (byteLength / 4) < (512 * 1e6);
            }

            //Download file check only applied to signal generators
            if (!ModelNumberInfo.IsSG(this.HardwareResource.ModelNumber))
            {
                return true;
            }

            // Up to 2048 samples always pass: 8000 bytes gives 2000 and passes without any query.
            if ((byteLength/4) <= 1024 * 2)
	        {
	            return true;
	        }

	        // Passes when the free ARB bytes exceed byteLength plus 2048.
	        var windowsFreeBytes = QueryArbFreeBytes();
            if (windowsFreeBytes > (byteLength + 1024 * 2))
			{
				return true;
			}

	        // Before the last check, the ARB is switched off if its state reads "1".
	        var state = Query(":SOURce:RADio:ARB:STATe?");
	        var isArbOn = state == "1";
	        if (isArbOn)
	        {
	            Send(":SOURce:RADio:ARB:STATe OFF");
	        }

            // The last check counts the currently selected waveform as reclaimable, and only when
            // the target name ends with that selected name. With 1,000,000 free bytes and a
            // selected 500,000-sample file (2,000,000 bytes), up to 2,997,951 bytes pass. No
            // selected file, or a different target, returns false.
            var selectedFile = QuerySelectedFileName();
			if (String.IsNullOrEmpty(selectedFile))
			{
				return false;
			}

			if (instrumentFileName.EndsWith(selectedFile, StringComparison.OrdinalIgnoreCase))
			{
				var already = QueryWaveformPoints(selectedFile) * 4;
				return (windowsFreeBytes + already) > (byteLength + 1024 * 2);
			}

			return false;
	    }

		public virtual void Preset()
		{
			// Waits for completion with *OPC? after the preset. The whole call is skipped when
			// Address is null or empty.
			if (!string.IsNullOrEmpty(this.Address))
			{
				Send(":SYSTEM:PRESET");
				this.Query("*OPC?");
			}
		}

	    public virtual void Local()
	    {
	        if (!string.IsNullOrEmpty(this.Address))
	        {
                // Sends the go-to-local command without waiting for completion.
                Send("SYSTEM:COMM:GTL");
	        }
	    }

		public virtual void DoPowerSearchOnce()
		{
			if(!string.IsNullOrEmpty(this.Address))
			{
				// Sends the ONCE form of the search command, then *OPC?, so the call returns only
				// after the instrument answers the completion query.
				this.Send(":POWer:ALC:SEARch ONCE");
				Query("*OPC?");
			}
		}

		public virtual void ExecuteDCCalibration()
		{
			if (!string.IsNullOrEmpty(this.Address))
			{
				// Refreshes the hardware info first so IsSG tests the current model; hardware that
				// is not a signal generator receives no command.
				this.HardwareResource.UpdateConnection(this);		
				if (ModelNumberInfo.IsSG(this.HardwareResource.ModelNumber))
				{
					this.Send(":CAL:IQ:DC");
					Query("*OPC?");
				}
			}
		}	

        protected static bool IsEsgPsg(InstrumentModelNumber modelNumber)
        {
            // True for exactly two enum members. ModelNumberInfo.IsEsgPsg, used in the transfer
            // and range methods, tests the hardware model string instead.
            return (modelNumber == InstrumentModelNumber.E4438C || modelNumber == InstrumentModelNumber.E8267D); 
        }

        #endregion

        #region Coupling

        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            // Adjusts a SignalGeneratorModel's settings to the hardware: it clips values,
            // restricts ALC bandwidth choices, and sets ReadOnly, Gray and Visible flags. Two
            // sources of model identity are mixed. The model's own ModelNumber, mapped through
            // GetInstrumentModelNumber, drives the ALC and read-only rules. HardwareResource
            // drives the option- and family-based visibility.
            var sgModel = model as SignalGeneratorModel;
            if (sgModel == null)
            {
                return;
            }

            this.ClipValues(model);
            // The noise band factor is forced back to 1.0 when the model's sample clock is above
            // 50000000.
            if (sgModel.SampleClock > 50000000.0)
            {
                sgModel.NoiseBandFactor = 1.0;
            }


            // ALC Bandwidth
            var modelNumber = GetInstrumentModelNumber(sgModel.ModelNumber);
            var isMxg = (modelNumber == InstrumentModelNumber.N5182A || modelNumber == InstrumentModelNumber.N5182B);
            var isEsgPsgMxg = (modelNumber == InstrumentModelNumber.N5182A || modelNumber == InstrumentModelNumber.N5182B || modelNumber == InstrumentModelNumber.E4438C || modelNumber == InstrumentModelNumber.E8267D);
            var isEsgPsg = (modelNumber == InstrumentModelNumber.E4438C || modelNumber == InstrumentModelNumber.E8267D);

            // Each model family gets its own list of allowed ALC bandwidths; any other model, NA
            // included, is limited to BwAuto.
            if (modelNumber == InstrumentModelNumber.E8267D)
            {
                sgModel.AlcBandwidthSetting.ValidValues(new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw100Hz, AlcBandwidth.Bw1kHz, AlcBandwidth.Bw10kHz, AlcBandwidth.Bw100kHz });
            }
            else if (modelNumber == InstrumentModelNumber.E4438C)
            {
                sgModel.AlcBandwidthSetting.ValidValues(new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw100Hz, AlcBandwidth.Bw1kHz, AlcBandwidth.Bw10kHz });
            }
            else if (modelNumber == InstrumentModelNumber.N5182B)
            {
                sgModel.AlcBandwidthSetting.ValidValues(new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw200Hz, AlcBandwidth.Bw2kHz, AlcBandwidth.Bw20kHz });
            }
            else
            {
                sgModel.AlcBandwidthSetting.ValidValues(new[] { AlcBandwidth.BwAuto });
            }
            
            // Read-only follows the model's IQAdjustmentsEnabled, so with adjustments off all
            // seven I/Q settings are locked.
            var iQAdjustmentsEnabledList = new List<Setting>();

            iQAdjustmentsEnabledList.Add(sgModel.IOffsetSetting);
            iQAdjustmentsEnabledList.Add(sgModel.QOffsetSetting);
            iQAdjustmentsEnabledList.Add(sgModel.IQGainBalanceSetting);
            iQAdjustmentsEnabledList.Add(sgModel.QuadratureAngleAdjustmentSetting);
            iQAdjustmentsEnabledList.Add(sgModel.IQTimingSkewPathSetting);
            iQAdjustmentsEnabledList.Add(sgModel.IQSkewSetting);
            iQAdjustmentsEnabledList.Add(sgModel.IQDelaySetting);

            iQAdjustmentsEnabledList.ForEach(t =>
            {
                t.ReadOnly = !sgModel.IQAdjustmentsEnabled;
            });

            var alcEnableList = new List<Setting>();
            alcEnableList.Add(sgModel.PowerSearchReferenceSetting);
            alcEnableList.Add(sgModel.RFDuringPowerSearchSetting);

            // The power search settings are locked while ALC is on, and also for any model outside
            // the four named families.
            alcEnableList.ForEach(t =>
            {
                t.ReadOnly = sgModel.AlcEnabled || !isEsgPsgMxg;
            });

            var mxgAModel = new List<Setting>();
            mxgAModel.Add(sgModel.IQCorrectionOptimizedPathSetting);
            mxgAModel.Add(sgModel.NoiseBandwidthSetting);

            mxgAModel.ForEach(t =>
                {
                    t.ReadOnly = !isMxg;
                });

            // IQTimingSkewPathSetting is also in the I/Q adjustments list above. This later pass
            // runs after it, so its final ReadOnly depends only on isEsgPsg.
            var mxmEsgPsgModel = new List<Setting>();
            mxmEsgPsgModel.Add(sgModel.IQTimingSkewPathSetting);
            mxmEsgPsgModel.Add(sgModel.IQModFilterSetting);
            mxmEsgPsgModel.Add(sgModel.IQOutputFilterSetting);
            mxmEsgPsgModel.Add(sgModel.HighCrestEnabledSetting);
            mxmEsgPsgModel.Add(sgModel.NoiseBandFactorSetting);

            mxmEsgPsgModel.ForEach(t =>
            {
                t.ReadOnly = !isEsgPsg;
            });


            // Gray mirrors some of the rules for display. ALC bandwidth is grey outside the four
            // families, external delay time while the delay is disabled, and modulation
            // attenuation unless its mode is Manual.
            sgModel.AlcBandwidthSetting.Gray = !isEsgPsgMxg;
            sgModel.PowerSearchReferenceSetting.Gray = sgModel.AlcEnabled || !isEsgPsgMxg;
            sgModel.ExternalDelayTimeSetting.Gray = !sgModel.ExternalDelayEnabled;
            sgModel.ModulationAttenuationSetting.Gray = sgModel.ModulationAttenuationMode != ModulationAttenuationMode.Manual;
            // The alternate-amplitude routing is shown only when IndexOf finds "UNB" anywhere in
            // the hardware option string.
            sgModel.MarkerRoutingAlternateAmplitudeSetting.Visible = (this.HardwareResource.Options.IndexOf("UNB") >= 0);
            var isMxgB = ModelNumberInfo.IsMxgB(this.HardwareResource.ModelNumber);
            var isMxgA = ModelNumberInfo.IsMxgA(this.HardwareResource.ModelNumber);
            sgModel.IntChannelCorrectionSetting.Visible = CanSupportInternalChannelCorrection(isMxgB, isMxgA);

            // With a real-time application enabled, the ARB trigger settings are hidden and their
            // IQ output counterparts shown, and the reverse otherwise. Each ARB/IQ pair is then
            // passed to currentSetting.SameValue.
            var isBuiltinHardware = RealtimeApplicationEnabled;
            sgModel.TriggerTypeSetting.Visible = !isBuiltinHardware;
            sgModel.SingleTriggerSetting.Visible = !isBuiltinHardware;
            sgModel.SegmentAdvanceSetting.Visible = !isBuiltinHardware;
            sgModel.GatedSetting.Visible = !isBuiltinHardware;
            sgModel.TriggerSourceSetting.Visible = !isBuiltinHardware;
            sgModel.ContinuousSetting.Visible = !isBuiltinHardware;
            sgModel.ExternalSourceSetting.Visible = !isBuiltinHardware;
            sgModel.ExternalPolaritySetting.Visible = !isBuiltinHardware;
            sgModel.ExternalDelayTimeSetting.Visible = !isBuiltinHardware;
            sgModel.ExternalDelayEnabledSetting.Visible = !isBuiltinHardware;
            sgModel.IQTriggerSourceSetting.Visible = isBuiltinHardware;
            sgModel.IQContinuousSetting.Visible = isBuiltinHardware;
            sgModel.IQExternalSourceSetting.Visible = isBuiltinHardware;
            sgModel.IQExternalPolaritySetting.Visible = isBuiltinHardware;
            sgModel.IQExternalDelayTimeSetting.Visible = isBuiltinHardware;
            currentSetting.SameValue(sgModel.TriggerSourceSetting, sgModel.IQTriggerSourceSetting);
            currentSetting.SameValue(sgModel.ContinuousSetting, sgModel.IQContinuousSetting);
            currentSetting.SameValue(sgModel.ExternalSourceSetting, sgModel.IQExternalSourceSetting);
            currentSetting.SameValue(sgModel.ExternalPolaritySetting, sgModel.IQExternalPolaritySetting);
            currentSetting.SameValue(sgModel.ExternalDelayTimeSetting, sgModel.IQExternalDelayTimeSetting);

            // The noise settings are hidden in real-time mode. The factor also needs an IsEsgPsg
            // model, and the bandwidth needs a model from the two MXG enum members.
            sgModel.RealtimeAwgnEnabledSetting.Visible = !isBuiltinHardware;
            sgModel.CarrierToNoiseRatioSetting.Visible = !isBuiltinHardware;
            sgModel.CarrierBandwidthSetting.Visible = !isBuiltinHardware;
            sgModel.NoiseBandFactorSetting.Visible = isEsgPsg && !isBuiltinHardware;
            sgModel.NoiseBandwidthSetting.Visible = isMxg && !isBuiltinHardware;

            sgModel.RuntimeScalingSetting.Visible = !isBuiltinHardware;
            sgModel.ModulationAttenuationModeSetting.Visible = !isBuiltinHardware;
            sgModel.ModulationAttenuationSetting.Visible = !isBuiltinHardware;
            // These later unconditional assignments decide the final state.
            // ModulationAttenuationSetting and PowerSearchReferenceSetting end up visible and
            // PowerSearchModeSetting hidden, whatever the mode.
            sgModel.ModulationAttenuationSetting.Visible = true;

            sgModel.PowerSearchReferenceSetting.Visible = true;
            sgModel.PowerSearchModeSetting.Visible = false;
        }
        #endregion

		#region Upload and Download Model

		public override void UpdateModelToInstrument(InstrumentModel model)
		{
			// Writes the model to the instrument in a fixed order, connecting first if needed. The
			// sample clock goes first and is read back. Features are then written only for the
			// hardware families and options that have them, trigger type precedes its submode, and
			// frequency and amplitude are written last.
			var sgModel = model as SignalGeneratorModel;
			if (sgModel == null)
			{
				return;
			}

			if (!this.HardwareResource.Connected)
			{
				this.HardwareResource.UpdateConnection(this);
			}

			var scpi = this;
			// The readback tolerance is 0.001 in the clock's own units. Setting 100000000 and
			// reading 99999999.9995 passes, while reading 99999900 throws and stops the whole
			// update before any other setting is sent.
			scpi.SampleClock = sgModel.SampleClock;
			// Check whether set sample clock is valid
			if (Math.Abs(scpi.SampleClock - sgModel.SampleClock) >= 0.001)
			{
				throw new InvalidOperationException("Failed to set the RF Signal Generator sample clock");
			}
			
            var isSignalGenerator = ModelNumberInfo.IsSG(this.HardwareResource.ModelNumber);
            var isMxgB = ModelNumberInfo.IsMxgB(this.HardwareResource.ModelNumber);
            var isMxgA = ModelNumberInfo.IsMxgA(this.HardwareResource.ModelNumber);
            var isESG = ModelNumberInfo.IsEsgPsg(this.HardwareResource.ModelNumber);

			if (isSignalGenerator)
			{
				// The adjustment values are sent only when the model enables them, and always
				// after the enable flag itself.
				scpi.IQAdjustmentsEnabled = sgModel.IQAdjustmentsEnabled;
				if (sgModel.IQAdjustmentsEnabled)
				{
					scpi.IQDelay = sgModel.IQDelay;
					scpi.IQSkew = sgModel.IQSkew;
					scpi.IOffset = sgModel.IOffset;
					scpi.QOffset = sgModel.QOffset;
					scpi.IQGainBalance = sgModel.IQGainBalance;
					scpi.QuadratureAngleAdjustment = sgModel.QuadratureAngleAdjustment;
				}

				if(CanSupportInternalChannelCorrection(isMxgB, isMxgA))
				{
					scpi.IntChannelCorrection = sgModel.IntChannelCorrection;
				}


				// Modulation attenuation and, on IsMxgB hardware, the modulation filter switch,
				// type and factor are skipped while a real-time application is enabled.
				var isBuiltin = this.RealtimeApplicationEnabled;
				if (!isBuiltin)
				{
					scpi.ModulationAttenuation = sgModel.ModulationAttenuation;
					scpi.ModulationAttenuationMode = sgModel.ModulationAttenuationMode;
					if (isMxgB)
					{
						scpi.ModulationFilterEnabled = sgModel.ModulationFilterEnabled;
						scpi.ModulationFilter = sgModel.ModulationFilter;
						scpi.ModulationFilterFactor = sgModel.ModulationFilterFactor;
					}
				}

				if(isMxgA || isMxgB)
				{
					scpi.IQCorrectionOptimizedPath = sgModel.IQCorrectionOptimizedPath;
				}

				if (isESG)
				{
					scpi.IQTimingSkewPath = sgModel.IQTimingSkewPath;
					scpi.IQOutputFilter = sgModel.IQOutputFilter;
					scpi.IQModFilter = sgModel.IQModFilter;
					scpi.HighCrestEnabled = sgModel.HighCrestEnabled;				
				}

				// Modulation output is forced on for every signal generator, whatever the model
				// holds.
				scpi.ModulationEnabled = true;
			}

			scpi.AlcEnabled = sgModel.AlcEnabled;
			if (isSignalGenerator)
			{
				if (sgModel.AlcEnabled)
				{
					// The model's ALC bandwidth is checked against GetValidAlcBandwidthValues for
					// the hardware model string and replaced by BwAuto if that list lacks it.
					// Bandwidth is sent only while ALC is on.
					var validAlcBandwidthValues = GetValidAlcBandwidthValues(this.HardwareResource.ModelNumber);
					var validAlcBandwidthEvalue = validAlcBandwidthValues.Contains(sgModel.AlcBandwidth) ? sgModel.AlcBandwidth : AlcBandwidth.BwAuto;
					scpi.AlcBandwidth = validAlcBandwidthEvalue;   
				}

				scpi.PowerSearchReference = sgModel.PowerSearchReference;
				scpi.RFDuringPowerSearch = sgModel.RFDuringPowerSearch;
			}

			scpi.MarkerRoutingPulse = sgModel.MarkerRoutingPulse;
			scpi.MarkerRoutingAlcHold = sgModel.MarkerRoutingAlcHold;
			scpi.Marker1Polarity = sgModel.Marker1Polarity;
			scpi.Marker2Polarity = sgModel.Marker2Polarity;
			scpi.Marker3Polarity = sgModel.Marker3Polarity;
			scpi.Marker4Polarity = sgModel.Marker4Polarity;
            scpi.RuntimeScaling = sgModel.RuntimeScaling;

			if (isMxgA || isMxgB)
			{
				scpi.MultiBbgSync = MultiBbgSync.Off;
			}

            // The IQ output trigger settings are sent only in real-time mode on IsMxgB hardware
            // with option "660". The ARB trigger settings below are sent in every mode.
            var isBuiltInHardWare = this.RealtimeApplicationEnabled;
			if (isBuiltInHardWare)
			{
                if (isMxgB && this.HardwareResource.Has("660"))
                {
                    scpi.IQContinuous = sgModel.IQContinuous;
                    scpi.IQTriggerSource = sgModel.IQTriggerSource;
                    scpi.IQExternalSource = sgModel.IQExternalSource;
                    scpi.IQExternalPolarity = sgModel.IQExternalPolarity;

                    scpi.IQExternalDelayTime = sgModel.IQExternalDelayTime;
                }
			}

            // Trigger type is sent first, then only the submode that matches it; Gated
            // additionally needs a signal generator.
            scpi.TriggerType = sgModel.TriggerType;
            if (sgModel.TriggerType == TriggerType.Continuous)
            {
                scpi.Continuous = sgModel.Continuous;
            }
            else if (sgModel.TriggerType == TriggerType.Gated)
            {
                if (isSignalGenerator)
                {
                    scpi.Gated = sgModel.Gated;
                }
            }
            else if (sgModel.TriggerType == TriggerType.SegmentAdvance)
            {
                scpi.SegmentAdvance = sgModel.SegmentAdvance;
            }
            else if (sgModel.TriggerType == TriggerType.Single)
            {
                scpi.SingleTrigger = sgModel.SingleTrigger;
            }
			scpi.TriggerSource = sgModel.TriggerSource;
			if (isSignalGenerator)
			{
				// Delay time is sent only when the delay is enabled, and after the enable flag.
				scpi.ExternalDelayEnabled = sgModel.ExternalDelayEnabled;
				if (sgModel.ExternalDelayEnabled)
				{
					scpi.ExternalDelayTime = sgModel.ExternalDelayTime;
				}

				scpi.ExternalSource = sgModel.ExternalSource;
				scpi.ExternalPolarity = sgModel.ExternalPolarity;
			}

			if (isSignalGenerator)
			{
				// Noise needs option "403". The bandwidth command goes to the MXG families and the
				// factor to ESG/PSG, which matches the model gates inside those properties' own
				// setters.
				if (this.HardwareResource.Options.IndexOf("403") >= 0)
				{
					scpi.RealtimeAwgnEnabled = sgModel.RealtimeAwgnEnabled;
					if (sgModel.RealtimeAwgnEnabled)
					{
						scpi.CarrierToNoiseRatio = sgModel.CarrierToNoiseRatio;
						scpi.CarrierBandwidth = sgModel.CarrierBandwidth;
						if (isMxgA || isMxgB)
						{
							scpi.NoiseBandwidth = sgModel.NoiseBandwidth;
						}
						else if (isESG)
						{
							scpi.NoiseBandFactor = sgModel.NoiseBandFactor;
						}
					}
				}

				if (this.HardwareResource.Options.IndexOf("UNB") >= 0)
				{
					scpi.MarkerRoutingAlternateAmplitude = sgModel.MarkerRoutingAlternateAmplitude;
				}

			}
			// Frequency and amplitude are the final writes.
			scpi.Frequency = sgModel.Frequency;
			scpi.Amplitude = sgModel.Amplitude;
		}

        private bool CanSupportInternalChannelCorrection(bool isMxgB, bool isMxgA)
        {
            // && binds tighter than ||, so IsMxgB hardware always qualifies. IsMxgA hardware
            // qualifies only when CompareVersion returns zero or more for its firmware revision
            // against "A.01.60".
            var result = isMxgB || isMxgA && StaticMethods.CompareVersion(this.HardwareResource.FirmwareRevision, "A.01.60", false) >= 0;
            return result;
        }

	    public override void UpdateInstrumentToModel(InstrumentModel model)
        {
            // Reverse of UpdateModelToInstrument, with mostly the same family and option gates. It
            // does read the I/Q adjustment values whether or not adjustments are enabled, reads
            // ALC bandwidth even with ALC off, and reads every trigger submode and the external
            // delay time regardless of trigger type or delay state. The sample clock is read first
            // and frequency and amplitude last.
            var sgModel = model as SignalGeneratorModel;
            if (sgModel == null)
            {
                return;
            }

			if (!this.HardwareResource.Connected)
			{
				this.HardwareResource.UpdateConnection(this);
			}

            var scpi = this;
            var isSignalGenerator = ModelNumberInfo.IsSG(this.HardwareResource.ModelNumber);
            var isMxgB = ModelNumberInfo.IsMxgB(this.HardwareResource.ModelNumber);
            var isMxgA = ModelNumberInfo.IsMxgA(this.HardwareResource.ModelNumber);
            var isESG = ModelNumberInfo.IsEsgPsg(this.HardwareResource.ModelNumber);
            sgModel.SampleClock = scpi.SampleClock;
            if (isSignalGenerator)
            {
                // Every one of these assignments is a separate instrument query, so the duration
                // of this method grows with the number of gated features the hardware has.
                sgModel.IQAdjustmentsEnabled = scpi.IQAdjustmentsEnabled;
                sgModel.IQDelay = scpi.IQDelay;
                sgModel.IQSkew = scpi.IQSkew;
                sgModel.IOffset = scpi.IOffset;
                sgModel.QOffset = scpi.QOffset;
                sgModel.IQGainBalance = scpi.IQGainBalance;
                sgModel.QuadratureAngleAdjustment = scpi.QuadratureAngleAdjustment;

                if (this.CanSupportInternalChannelCorrection(isMxgB, isMxgA))
                {
                    sgModel.IntChannelCorrection = scpi.IntChannelCorrection;
                }

                var isBuiltin = this.RealtimeApplicationEnabled;
                if (!isBuiltin)
                {
                    sgModel.ModulationAttenuation = scpi.ModulationAttenuation;
                    sgModel.ModulationAttenuationMode = scpi.ModulationAttenuationMode;
                    if (isMxgB)
                    {
                        sgModel.ModulationFilterEnabled = scpi.ModulationFilterEnabled;
                        sgModel.ModulationFilter = scpi.ModulationFilter;
                        sgModel.ModulationFilterFactor = scpi.ModulationFilterFactor;
                    }
                }

                if(isMxgA || isMxgB)
                {
                    sgModel.IQCorrectionOptimizedPath = scpi.IQCorrectionOptimizedPath;
                }

                if (isESG)
                {
                    sgModel.IQTimingSkewPath = scpi.IQTimingSkewPath;
                    sgModel.IQOutputFilter = scpi.IQOutputFilter;
                    sgModel.IQModFilter = scpi.IQModFilter;
                    sgModel.HighCrestEnabled = scpi.HighCrestEnabled;
                }
            }

            sgModel.AlcEnabled = scpi.AlcEnabled;
            if (isSignalGenerator)
            {
                sgModel.AlcBandwidth = scpi.AlcBandwidth;
                sgModel.PowerSearchReference = scpi.PowerSearchReference;
                sgModel.RFDuringPowerSearch = scpi.RFDuringPowerSearch;
            }

            sgModel.MarkerRoutingPulse = scpi.MarkerRoutingPulse;
            sgModel.MarkerRoutingAlcHold = scpi.MarkerRoutingAlcHold;
            sgModel.Marker1Polarity = scpi.Marker1Polarity;
            sgModel.Marker2Polarity = scpi.Marker2Polarity;
            sgModel.Marker3Polarity = scpi.Marker3Polarity; 
            sgModel.Marker4Polarity = scpi.Marker4Polarity;
            sgModel.RuntimeScaling = scpi.RuntimeScaling;

            if (this.RealtimeApplicationEnabled)
            {
                if (isMxgB && this.HardwareResource.Has("660"))
                {
                    sgModel.IQContinuous = scpi.IQContinuous;
                    sgModel.IQTriggerSource = scpi.IQTriggerSource;
                    sgModel.IQExternalSource = scpi.IQExternalSource;
                    sgModel.IQExternalPolarity = scpi.IQExternalPolarity;

                    sgModel.IQExternalDelayTime = scpi.IQExternalDelayTime;
                }
            }

            sgModel.TriggerType = scpi.TriggerType;
            sgModel.Continuous = scpi.Continuous;
            sgModel.SingleTrigger = scpi.SingleTrigger;
            sgModel.SegmentAdvance = scpi.SegmentAdvance;
            if(isSignalGenerator)
            { 
                sgModel.Gated = scpi.Gated;
            }
            sgModel.TriggerSource = scpi.TriggerSource;
            sgModel.ExternalSource = scpi.ExternalSource;
            sgModel.ExternalPolarity = scpi.ExternalPolarity;
            sgModel.ExternalDelayEnabled = scpi.ExternalDelayEnabled;
            sgModel.ExternalDelayTime = scpi.ExternalDelayTime;

            if (isSignalGenerator)
            {
                if (this.HardwareResource.Options.IndexOf("403") >= 0)
                {
                    sgModel.RealtimeAwgnEnabled = scpi.RealtimeAwgnEnabled;
                    if (sgModel.RealtimeAwgnEnabled)
                    {
                        sgModel.CarrierToNoiseRatio = scpi.CarrierToNoiseRatio;
                        sgModel.CarrierBandwidth = scpi.CarrierBandwidth;
                        if (isMxgA || isMxgB)
                        {
                            sgModel.NoiseBandwidth = scpi.NoiseBandwidth;
                        }
                        else if (isESG)
                        {
                            sgModel.NoiseBandFactor = scpi.NoiseBandFactor;
                        }
                    }
                }

                if (this.HardwareResource.Options.IndexOf("UNB") >= 0)
                {
                    sgModel.MarkerRoutingAlternateAmplitude = scpi.MarkerRoutingAlternateAmplitude;
                }

            }
            sgModel.Frequency = scpi.Frequency;
            sgModel.Amplitude = scpi.Amplitude;
        }
        #endregion

        /// <summary>
        /// Keyed on the hardware model string. Both MXG families get the 200 Hz, 2 kHz and 20 kHz
        /// set, the two ESG/PSG enum names get their own sets, and any other string gets only
        /// BwAuto.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<AlcBandwidth> GetValidAlcBandwidthValues(string modelNumber)
        {
            AlcBandwidth[] mxgBBwValues = new[] { AlcBandwidth.BwAuto };
            if (ModelNumberInfo.IsMxgB(modelNumber) || ModelNumberInfo.IsMxgA(modelNumber))
            {
                mxgBBwValues = new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw200Hz, AlcBandwidth.Bw2kHz, AlcBandwidth.Bw20kHz };
            }
            else if (modelNumber == InstrumentModelNumber.E4438C.ToString()) // ESG instruments
            {
                mxgBBwValues = new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw100Hz, AlcBandwidth.Bw1kHz, AlcBandwidth.Bw10kHz };
            }
            else if (modelNumber == InstrumentModelNumber.E8267D.ToString())
            {
                mxgBBwValues = new[] { AlcBandwidth.BwAuto, AlcBandwidth.Bw100Hz, AlcBandwidth.Bw1kHz, AlcBandwidth.Bw10kHz, AlcBandwidth.Bw100kHz };
            }

            return mxgBBwValues;
        }

        public override void InitializeRanges(InstrumentModel model)
        {
            var sgModel = model as SignalGeneratorModel;
            if (sgModel == null)
            {
                return;
            }

            // Fixed fallback limits applied through Ranges.SetAndClip. They are used directly, and
            // by QueryRanges when the hardware is not a signal generator; for example frequency
            // runs from 9e3 to 6e9 and sample clock from 0.1 to 20e9.
            this.Ranges.SetAndClip(sgModel.FrequencySetting, 9.0 * 1e3, 6.0 * 1e9);
            this.Ranges.SetAndClip(sgModel.AmplitudeSetting, -144, +25);
            this.Ranges.SetAndClip(sgModel.IOffsetSetting, -20.0, 20.0);
            this.Ranges.SetAndClip(sgModel.QOffsetSetting, -20.0, 20.0);
            this.Ranges.SetAndClip(sgModel.IQGainBalanceSetting, -1.0, 1.0);
            this.Ranges.SetAndClip(sgModel.IQDelaySetting, -4e-7, 4e-7);
            this.Ranges.SetAndClip(sgModel.IQSkewSetting, -500e-9, 500e-9);
            this.Ranges.SetAndClip(sgModel.QuadratureAngleAdjustmentSetting, -10.0, 10.0);
            this.Ranges.SetAndClip(sgModel.ExternalDelayTimeSetting, 5.0E-9, 41);
            this.Ranges.SetAndClip(sgModel.ModulationAttenuationSetting, 0, 50);
            this.Ranges.SetAndClip(sgModel.SampleClockSetting, 0.1, 20e9);
        }

        public override void QueryRanges(InstrumentModel model, Instrument scpi)
        {
            // Connects if needed, then asks the instrument for each setting's limits through
            // Ranges.QueryAndClip, using the bare command headers. Hardware that is not a signal
            // generator falls back to InitializeRanges.
            var sgModel = model as SignalGeneratorModel;
            if (sgModel == null)
            {
                return;
            }

            if (!this.HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(scpi);
            }

            if (!ModelNumberInfo.IsSG(this.HardwareResource.ModelNumber))
            {
                this.InitializeRanges(model);
                return;
            }

            this.Ranges.QueryAndClip(sgModel.FrequencySetting, scpi, ":SOURce:FREQuency");
            this.Ranges.QueryAndClip(sgModel.AmplitudeSetting, scpi, ":SOURce:POWer");
            this.Ranges.QueryAndClip(sgModel.IOffsetSetting, scpi, "SOUR:DM:IQAD:IOFFset");
            this.Ranges.QueryAndClip(sgModel.QOffsetSetting, scpi, "SOUR:DM:IQAD:QOFFset");
            this.Ranges.QueryAndClip(sgModel.IQGainBalanceSetting, scpi, "SOUR:DM:IQAD:GAIN");
            this.Ranges.QueryAndClip(sgModel.IQDelaySetting, scpi, "SOUR:DM:IQAD:DEL");
            this.Ranges.QueryAndClip(sgModel.IQSkewSetting, scpi, "SOUR:DM:IQAD:SKEW");
            this.Ranges.QueryAndClip(sgModel.QuadratureAngleAdjustmentSetting, scpi, "SOUR:DM:IQAD:QSKew");

            // ARB-dependent limits are queried only when HasArb is true, and noise limits only
            // with option "403" on the MXG or ESG/PSG families.
            if (this.HasArb())
            {
                this.Ranges.QueryAndClip(sgModel.ExternalDelayTimeSetting, scpi, ":SOUR:RAD:ARB:TRIG:EXT:DEL");
                // The sample clock range always uses the CLOCK:SRATE header, whichever header
                // SampleClock itself uses for the connected model.
                this.Ranges.QueryAndClip(sgModel.SampleClockSetting, scpi, ":SOUR:RADIO:ARB:CLOCK:SRATE");
                if (ModelNumberInfo.IsMxgA(this.HardwareResource.ModelNumber) || ModelNumberInfo.IsMxgB(this.HardwareResource.ModelNumber))
                {
                    if (this.HardwareResource.Has("403"))
                    {
                        this.Ranges.QueryAndClip(sgModel.CarrierBandwidthSetting, scpi, ":SOUR:RAD:ARB:NOIS:CBW");
                        this.Ranges.QueryAndClip(sgModel.NoiseBandwidthSetting, scpi, ":SOUR:RAD:ARB:NOIS:BAND");
                    }
                }
                else if (ModelNumberInfo.IsEsgPsg(this.HardwareResource.ModelNumber))
                {
                    if (this.HardwareResource.Has("403"))
                    {
                        this.Ranges.QueryAndClip(sgModel.CarrierBandwidthSetting, scpi, ":SOUR:RAD:ARB:NOIS:CBW");
                    }
                }

            }
        }

        public virtual bool HasArb()
        {
            // Returns true when the hardware is disconnected, and for any model not listed. Listed
            // families need at least one of their option strings, checked by HasAny against the
            // comma-separated list.
            if (!this.HardwareResource.Connected)
            {
                return true;
            }

            var info = this.HardwareResource;
            if (ModelNumberInfo.IsEsgPsg(info.ModelNumber))
            {
                return info.HasAny("001,002,601,602");
            }

            if (ModelNumberInfo.IsMxgA(info.ModelNumber))
            {
                return info.HasAny("652,654");
            }

            if ("N5172B" == info.ModelNumber)
            {
                return info.HasAny("653,655");
            }

            if ("N5182B" == info.ModelNumber)
            {
                return info.HasAny("656,657");
            }

            return true;
        }

        public virtual bool IsAppAvailable(string applicationId)
        {
            // Returns false for an empty name, for hardware that is not IsMxgB with option "660",
            // when the application connection query does not answer exactly "1", or when the name
            // is missing from the application list. It reconnects first if the hardware is not
            // connected.
            if(string.IsNullOrEmpty(applicationId))
            {
                return false;
            }

            var scpi = this;
            if (!scpi.HardwareResource.Connected)
            {
                scpi.HardwareResource.UpdateConnection(scpi);
            }

            if (!(ModelNumberInfo.IsMxgB(scpi.HardwareResource.ModelNumber) && scpi.HardwareResource.Has("660") == true))
            {
                return false;
            }

            var hasApp = scpi.Query(":DIAGnostic:APPS:CONNect?") == "1";
            if (!hasApp)
            {
                return false;
            }

            // The list answer loses its outer double quotes, is split on commas, and each entry is
            // trimmed. An answer "A, B" yields A and B, and the requested name must equal one of
            // them exactly, letter case included.
            var query = scpi.Query(":SOUR:RAD:LIST:ALL?").Trim('"');
            var available = query.Split(new char[]{','});
            var list = available.Select(x => 
            {
                return x.Trim();
            }).ToArray();

            if (!list.Contains(applicationId))
            {
                return false;
            }

            return true;
        }

        private string SafeRealtimeApplicationName()
        {
            // Returns the configured application name only when real-time mode is on and
            // IsAppAvailable confirms it, and an empty string otherwise. Each call repeats the
            // instrument queries made by IsAppAvailable.
            if (RealtimeApplicationEnabled && IsAppAvailable(RealtimeApplicationName))
            {
                return RealtimeApplicationName;
            }
            return string.Empty;
        }

    }
}
