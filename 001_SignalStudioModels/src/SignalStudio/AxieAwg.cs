/*
 * Controls a two-channel AXIe arbitrary waveform generator through SCPI text commands. The class
 * is exported to MEF as an Instrument. Each property wrapper turns a read into Query or
 * QueryNumber and a write into Send or SendNumber, and the class keeps no instrument state of its
 * own, so every access is a round trip. Couple clips and corrects an AxieAwgModel against the
 * sample frequency and the installed options. UpdateModelToInstrument then writes that model to
 * the hardware in a fixed order: abort, outputs off, clocks, DAC settings, delays, routes,
 * outputs, markers, sequencing and triggers. Download stores a byte waveform in instrument memory
 * after deleting any catalog entry with the same name.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using SignalStudio.Visa;
using System.Reflection;


namespace SignalStudio
{
    /// <summary>
    /// Represents an M8190A AXIe arbitrary waveform generator
    /// </summary>
    [Export(typeof(Instrument))]
    [Obfuscation(Exclude = true)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AxieAwg : SignalGenerator
    {
        /// <summary>
        /// Category heading for the InstrumentModelNumber property when it is shown in a property
        /// grid; in this class only that property uses it.
        /// </summary>
        const string categoryConfig = "1. Configuration";

        /// <summary>
        /// Constructs a AxieAwg
        /// </summary>
        public AxieAwg()
            : this(string.Empty)
        { }
        
        /// <summary>
        /// Constructs a AxieAwg
        /// </summary>
        public AxieAwg(string address)
            : base(address)
        {
            // Each constructor that takes a connection target raises the I/O timeout to 10000 ms.
            // The parameterless constructor gets the same timeout by chaining to this overload
            // with an empty address.
            this.TimeoutInMS = 10000;
        }
        
        /// <summary>
        /// Constructs a AxieAwg
        /// </summary>
        public AxieAwg(HardwareResource resource)
            : base(resource)
        {
            // Same 10000 ms timeout as the address overload, applied after the base class has
            // taken the hardware resource.
            this.TimeoutInMS = 10000;
        }
        
        /// <summary>
        /// Constructs a AxieAwg
        /// </summary>
        /// <param name="gpibBoardNumber">The gpib board number the instrument communicates through.</param>
        /// <param name="gpibAddress">The gpib device address of the instrument.</param>
        public AxieAwg(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {
            // Same 10000 ms timeout, applied after the base class has set up the board and device
            // address pair.
            this.TimeoutInMS = 10000;
        }

        /// <summary>
        /// Constructs a AxieAwg
        /// </summary>
        /// <param name="session"></param>
        public AxieAwg(InstrumentIOSession session)
            : base(session)
        {
            // Same 10000 ms timeout, applied to an already opened I/O session.
            this.TimeoutInMS = 10000;
        }
        #region Signal Generator members

        /// <summary>
        /// Gets the external options for this instrument, as determined by the most recent call to connect
        /// </summary>
        /// <returns></returns>
        public override string GetExternalOptions()
        {
            // An empty string is the result for any model the prefix test below rejects, so
            // callers must treat "" as "no extended options known".
            string options = string.Empty;
            // GetModel is asked on every call, so the answer follows whatever the most recent
            // connection reported.
            string AxieAwgModel = GetModel();
            // An ordinal prefix test, so the match is case-sensitive and any suffix after the five
            // characters is accepted.
            if (AxieAwgModel.StartsWith("M8190", StringComparison.Ordinal))
            {
                // The license list arrives as one quoted string. Trim strips quote characters only
                // at the two ends, and Replace then removes every space. For example, a reply of
                // "12G, 14B" (with its quotes) becomes 12G,14B.
                options = Query(":SYSTem:LICense:EXTended:LIST?").Trim(new char[] { '"' }).Replace(" ", "");
            }

            return options;
        }

        /// <summary>
        /// Indicates whether the supplied instrument is a match for this one.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            // Only an AxieAwgModel can describe this driver, so any other model type is rejected
            // before the hardware is looked at.
            var genModel = model as AxieAwgModel;

            if (genModel == null)
                return false;

            // A match needs both sides to agree: the model must list the exact model string, and
            // the connected hardware must report exactly the same model number. A hardware number
            // with any suffix fails.
            if (model.SupportedInstruments.Contains("M8190A") && scpi.HardwareResource.ModelNumber == "M8190A")
                return true;

            // Every other combination, including a supported list that names only other
            // instruments, returns false.
            return false;
        }

        /// <summary>
        /// Connects to the instrument and ensures we are in a sane state, throws on failure
        /// </summary>
        public override void Connect(HardwareResource resource)
        {
            // The base connection has to be open first, because the width reads just below are
            // instrument queries.
            base.Connect(resource);

            // Two round trips, one for each channel's DAC width. Unrecognised replies come back as
            // WPRecision because of the getter's default.
            AxieAwgOutputDacWidth trace1DacWidth = Trace1DWidth;
            AxieAwgOutputDacWidth trace2DacWidth = Trace2DWidth;

            // The block below runs only when both channels report the same width, both WPRecision
            // or both WSPeed. Mixed widths or any interpolation mode skip it entirely.
            bool shouldWorkaroud12Bit = trace1DacWidth == AxieAwgOutputDacWidth.WPRecision && trace2DacWidth == AxieAwgOutputDacWidth.WPRecision;
            bool shouldWorkaroud14Bit = trace1DacWidth == AxieAwgOutputDacWidth.WSPeed && trace2DacWidth == AxieAwgOutputDacWidth.WSPeed;

            // Inside this block both channels are aborted, raster source 1 is switched to
            // external, and the connection is refreshed before the width is written. Raster source
            // 1 is switched back to internal afterwards, even when no width was written.
            if (shouldWorkaroud12Bit || shouldWorkaroud14Bit)
            {
                // Both channels are stopped before the raster source and widths change. These are
                // the same two commands Abort sends.
                Send(":ABOR1");
                Send(":ABOR2");
                //Set Frequency Raster Source to EXT while the DAC widths are changed
                Send(":FREQ:RAST:SOUR1 EXT");

                //update connection to ensure reference clock settings are in place
                resource.UpdateConnection(this);

                // Option 14B wins over 12G. With both options present, both channels end on
                // WPRecision. Example: both channels report WSPeed and 14B is installed, so both
                // are rewritten to WPRecision.
                if (resource.Has("14B"))
                {
                    // Channel 1 is written before channel 2, and each write is a separate Send.
                    Trace1DWidth = AxieAwgOutputDacWidth.WPRecision;
                    Trace2DWidth = AxieAwgOutputDacWidth.WPRecision;
                }
                else if (resource.Has("12G"))
                {
                    // Reached only without 14B. Both channels then go to WSPeed. With neither
                    // option installed, no width command is sent at all.
                    Trace1DWidth = AxieAwgOutputDacWidth.WSPeed;
                    Trace2DWidth = AxieAwgOutputDacWidth.WSPeed;
                }
                
                //Set back the internal Frequency Raster Source
                Send(":FREQ:RAST:SOUR1 INT");
            }
        }

        #region Instrument members

        /// <summary>
        /// Determines the instrument model
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryConfig)]
        [DefaultValue(InstrumentModelNumber.M8190A)]
        public override InstrumentModelNumber InstrumentModelNumber
        {
            // No value is stored, so each read issues a model query and converts the reply.
            get
            {
                // The model text from the connection is the only input to the conversion below.
                string axieawgModel = GetModel();
                return GetInstrumentModelNumber2(axieawgModel);
            }
            // The setter discards its value. Assigning this property has no effect, and the number
            // always comes from the connected hardware.
            set { }
        }

        /// <summary>
        /// Converts model text to the enum. Null or empty text gives NA, the known model string has
        /// a direct branch, and any other text is tried as an enum member name.
        /// </summary>
        InstrumentModelNumber GetInstrumentModelNumber2(string model)
        {
            // An unconnected or unidentified instrument yields empty text, and this returns NA
            // without attempting a parse.
            if (string.IsNullOrEmpty(model))
                return InstrumentModelNumber.NA;

            // Exact, case-sensitive comparison. A reply in different case falls through to
            // Enum.Parse, which is also case-sensitive here.
            if (model == "M8190A")
                return InstrumentModelNumber.M8190A;

            else
            {
                // NA is kept as the result whenever the parse below throws.
                InstrumentModelNumber instrumentMN = InstrumentModelNumber.NA;
                try
                {
                    // ignoreCase is false, so "m8190a" would not match. Enum.Parse also accepts
                    // numeric text, turning a string such as "3" into that underlying value even
                    // if no member has it.
                    instrumentMN = (InstrumentModelNumber)Enum.Parse(typeof(InstrumentModelNumber), model, false);
                }
                catch (ArgumentException)
                {
                    //This means the axieawg type doesn't belong to a Enum type, it just returns NA, and we can continue.
                }
                // Either the parsed member or NA. No exception escapes this method for text that
                // is not a member name.
                return instrumentMN;
            }
        }

        #endregion /* Instrument members */
            
        #endregion /* Signal Generator members */
        #region AxieAwg members

        #region SCPI Property Wraps

        /// <summary>
        /// Stops both channels with two separate commands. UpdateModelToInstrument calls this
        /// before anything else, and Connect sends the same pair before changing DAC widths.
        /// </summary>
        public void Abort()
        {
            Send(":ABOR1");
            Send(":ABOR2");
        }

        /// <summary>
        /// Boolean wrappers in this class share one rule: the reply is read as a number, only
        /// exactly 1 counts as true, and writes send ON or OFF.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool InstrumentCoupleState
        {
            // A reply of 0, or any value other than 1, reads as false.
            get
            {
                // Queries whether the two channels are coupled. UpdateModelToInstrument writes the
                // model's coupling flag here first among the configuration settings.
                double value = QueryNumber(":INST:COUP:STAT?");
                return (value == 1);
            }
            set
            {

                // The value is sent as the text ON or OFF rather than as 1 or 0.
                Send(":INST:COUP:STAT " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Maps the reference oscillator source between instrument text and AxieAwgReferenceSource
        /// by prefix.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgReferenceSource ReferenceSource
        {
            // Matching is by prefix, so both abbreviated and long-form replies are accepted.
            get
            {
                // Example: a reply of "INT" skips the EXT test and returns Internal.
                string val = Query(":ROSC:SOUR?");
                if (val.StartsWith("EXT"))
                    return AxieAwgReferenceSource.External;

                if (val.StartsWith("INT"))
                    return AxieAwgReferenceSource.Internal;

                if (val.StartsWith("AXI"))
                    return AxieAwgReferenceSource.Axi;

                // A reply that matches none of the three prefixes is reported as External.
                return AxieAwgReferenceSource.External;
            }
            // Only the three known members send a command. Any other enum value writes nothing and
            // raises no error.
            set
            {
                // AXI is checked first, but the branches are exclusive, so their order has no
                // effect on which command is sent.
                if (value == AxieAwgReferenceSource.Axi)
                    Send(":ROSC:SOUR AXI");
                else if (value == AxieAwgReferenceSource.External)
                    Send(":ROSC:SOUR EXT");
                else if (value == AxieAwgReferenceSource.Internal)
                    Send(":ROSC:SOUR INT");
            }
        }

        /// <summary>
        /// Reference clock frequency in whatever unit the instrument reports. No range check is
        /// done here, so limits are left to the instrument.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double ReferenceFrequency
        {
            get
            {
                // One numeric query per read; the value is returned without conversion.
                double value = QueryNumber(":ROSC:FREQ?");
                return value;
            }
            set
            {
                // The trailing space in the header separates it from the number that SendNumber
                // appends.
                SendNumber(":ROSC:FREQ ", value);
            }
        }

        /// <summary>
        /// Gets or sets M8190A Frequency Raster
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double FrequencyRaster
        {
            // Sample clock raster. UpdateModelToInstrument writes the model's
            // InternalSampleFrequency through this property.
            get
            {
                // The header has no leading colon, unlike most commands in this class.
                double value = QueryNumber("FREQuency:RASTer?");
                return value;
            }
            set
            {
                SendNumber("FREQuency:RASTer ", value);
            }
        }

        /// <summary>
        /// Gets or sets internal Sample Frequency.
        /// This is just an alias of Frequency Raster in current version.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double InternalSampleFrequency
        {
            // Alias of FrequencyRaster. Each read or write goes through that property, so it costs
            // the same single round trip.
            get
            {
                // No separate command exists for the internal sample frequency; the raster value
                // is returned.
                return FrequencyRaster;
            }
            set
            {
                FrequencyRaster = value;
            }
        }

        /// <summary>
        /// External sample clock raster. Nothing else in this class writes it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ExternalFrequencyRaster
        {
            get
            {
                // Read on demand. The value matters to the instrument only when a channel's raster
                // source is external.
                double value = QueryNumber("FREQuency:RASTer:EXTernal?");
                return value;
            }
            set
            {
                SendNumber("FREQuency:RASTer:EXTernal ", value);
            }
        }

        /// <summary>
        /// Raster clock source for channel 1. Connect bypasses this property and sends the EXT and
        /// INT commands for source 1 directly.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgChannelClockSource FrequencyRasterSource1
        {
            get
            {
                // Prefix test on the reply. EXT is tried first, then INT.
                string val = Query(":FREQuency:RASTer:SOURce1?");
                if (val.StartsWith("EXT"))
                    return AxieAwgChannelClockSource.External;

                else if (val.StartsWith("INT"))
                    return AxieAwgChannelClockSource.Internal;


                // An unrecognised reply reads as Internal, which is the opposite default from
                // ReferenceSource.
                return AxieAwgChannelClockSource.Internal;
            }
            // Only Internal and External produce a command; any other enum value leaves the
            // instrument untouched.
            set
            {
                // Short forms INT and EXT are sent, so reads return the same prefixes the getter
                // tests for.
                if (value == AxieAwgChannelClockSource.Internal)
                    Send(":FREQuency:RASTer:SOURce1 INT");
                else if (value == AxieAwgChannelClockSource.External)
                    Send(":FREQuency:RASTer:SOURce1 EXT");
            }
        }

        /// <summary>
        /// Same mapping as channel 1, applied to raster source 2.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgChannelClockSource FrequencyRasterSource2
        {
            get
            {
                // Reply handling and the Internal default match FrequencyRasterSource1.
                string val = Query(":FREQuency:RASTer:SOURce2?");
                if (val.StartsWith("EXT"))
                    return AxieAwgChannelClockSource.External;

                else if (val.StartsWith("INT"))
                    return AxieAwgChannelClockSource.Internal;

                return AxieAwgChannelClockSource.Internal;
            }
            set
            {
                if (value == AxieAwgChannelClockSource.Internal)
                    Send(":FREQuency:RASTer:SOURce2 INT");
                else if (value == AxieAwgChannelClockSource.External)
                    Send(":FREQuency:RASTer:SOURce2 EXT");
            }
        }

        /// <summary>
        /// Output relay state for channel 1. It is virtual, so derived drivers may change how the
        /// state is read or written.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool Output1Enabled
        {
            get
            {
                // Only a reply of exactly 1 counts as enabled.
                double value = QueryNumber(":OUTP1?");
                return (value == 1);
            }
            set
            {
                // UpdateModelToInstrument sets this false before reconfiguring and restores the
                // model's state after the routes are written.
                Send(":OUTP1 " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool Output2Enabled
        {
            get
            {
                double value = QueryNumber(":OUTP2?");
                return (value == 1);
            }
            set
            {
                Send(":OUTP2 " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Complementary output state for channel 1. UpdateModelToInstrument does not write it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool Output1ComplementEnabled
        {
            get
            {
                // Reads the same way as the main output flag: only 1 is true.
                double value = QueryNumber(":OUTP1:COMPlement?");
                return (value == 1);
            }
            set
            {
                Send(":OUTP1:COMPlement " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool Output2ComplementEnabled
        {
            get
            {
                double value = QueryNumber(":OUTP2:COMPlement?");
                return (value == 1);
            }
            set
            {
                Send(":OUTP2:COMPlement " + (value ? "ON" : "OFF"));
            }
        }


        /// <summary>
        /// Output path for channel 1, mapping reply prefixes DAC, AC and DC to AxieAwgOutputRoute
        /// members.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgOutputRoute Output1Route
        {
            get
            {
                // The DAC test comes first. The three prefixes do not overlap, so each reply
                // matches at most one branch.
                string val = Query(":OUTPut1:ROUTe?");
                if (val.StartsWith("DAC"))
                    return AxieAwgOutputRoute.Direct;

                if (val.StartsWith("AC"))
                    return AxieAwgOutputRoute.AC;

                if (val.StartsWith("DC"))
                    return AxieAwgOutputRoute.DC;

                // An unknown reply is treated as the Direct route.
                return AxieAwgOutputRoute.Direct;
            }
            // Direct is written as DAC, the same text the getter maps back to Direct.
            set
            {
                // An enum value outside the three known members sends nothing.
                if (value == AxieAwgOutputRoute.Direct)
                    Send(":OUTPut1:ROUTe DAC");
                else if (value == AxieAwgOutputRoute.AC)
                    Send(":OUTPut1:ROUTe AC");
                else if (value == AxieAwgOutputRoute.DC)
                    Send(":OUTPut1:ROUTe DC");
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgOutputRoute Output2Route
        {
            get
            {
                string val = Query(":OUTPut2:ROUTe?");
                if (val.StartsWith("DAC"))
                    return AxieAwgOutputRoute.Direct;

                if (val.StartsWith("AC"))
                    return AxieAwgOutputRoute.AC;

                if (val.StartsWith("DC"))
                    return AxieAwgOutputRoute.DC;


                return AxieAwgOutputRoute.Direct;
            }
            set
            {
                if (value == AxieAwgOutputRoute.Direct)
                    Send(":OUTPut2:ROUTe DAC");
                else if (value == AxieAwgOutputRoute.AC)
                    Send(":OUTPut2:ROUTe AC");
                else if (value == AxieAwgOutputRoute.DC)
                    Send(":OUTPut2:ROUTe DC");
            }
        }


        /// <summary>
        /// DAC output format for channel 1, converting between reply prefixes and AxieAwgDacFormat.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgDacFormat Dac1Format
        {
            get
            {
                // The reply is tested against DNRZ, DOUB, NRZ and RZ in that order. None of these
                // prefixes is a prefix of another, so for example "NRZ" cannot be taken as RZ.
                string val = Query("DAC1:FORM?");
                if (val.StartsWith("DNRZ"))
                    return AxieAwgDacFormat.DNRZ;

                if (val.StartsWith("DOUB"))
                    return AxieAwgDacFormat.Doublet;

                if (val.StartsWith("NRZ"))
                    return AxieAwgDacFormat.NRZ;

                if (val.StartsWith("RZ"))
                    return AxieAwgDacFormat.RZ;

                // Unknown text falls back to DNRZ, the same format Couple forces at low sample
                // rates.
                return AxieAwgDacFormat.DNRZ;
            }
            // Each branch returns right after its command, so at most one format is sent per
            // write.
            set
            {
                // Doublet is sent as DOUBlet, and the getter recognises it back by the DOUB
                // prefix.
                if (value == AxieAwgDacFormat.DNRZ)
                { Send("DAC1:FORM DNRZ"); return; }

                if (value == AxieAwgDacFormat.Doublet)
                { Send("DAC1:FORM DOUBlet"); return; }

                if (value == AxieAwgDacFormat.NRZ)
                { Send("DAC1:FORM NRZ"); return; }

                if (value == AxieAwgDacFormat.RZ)
                { Send("DAC1:FORM RZ"); return; }

            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgDacFormat Dac2Format
        {
            get
            {
                string val = Query("DAC2:FORM?");
                if (val.StartsWith("DNRZ"))
                    return AxieAwgDacFormat.DNRZ;

                if (val.StartsWith("DOUB"))
                    return AxieAwgDacFormat.Doublet;

                if (val.StartsWith("NRZ"))
                    return AxieAwgDacFormat.NRZ;

                if (val.StartsWith("RZ"))
                    return AxieAwgDacFormat.RZ;

                return AxieAwgDacFormat.DNRZ;
            }
            set
            {
                if (value == AxieAwgDacFormat.DNRZ)
                { Send("DAC2:FORM DNRZ"); return; }

                if (value == AxieAwgDacFormat.Doublet)
                { Send("DAC2:FORM DOUBlet"); return; }

                if (value == AxieAwgDacFormat.NRZ)
                { Send("DAC2:FORM NRZ"); return; }

                if (value == AxieAwgDacFormat.RZ)
                { Send("DAC2:FORM RZ"); return; }

            }
        }


        /// <summary>
        /// DAC output amplitude for channel 1, passed through unscaled.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Dac1Voltage
        {
            get
            {
                // One numeric query per read.
                double val = QueryNumber(":DAC1:VOLTage:AMPLitude?");
                return val;
            }
            set
            {
                SendNumber(":DAC1:VOLTage:AMPLitude ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Dac2Voltage
        {
            get
            {
                double val = QueryNumber(":DAC2:VOLTage:AMPLitude?");
                return val;
            }
            set
            {
                SendNumber(":DAC2:VOLTage:AMPLitude ", value);
            }
        }

        /// <summary>
        /// DAC offset voltage for channel 1, written by UpdateModelToInstrument after the
        /// amplitude.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Dac1VoltageOffset
        {
            get
            {
                double val = QueryNumber(":DAC1:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":DAC1:VOLT:OFFS ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Dac2VoltageOffset
        {
            get
            {
                double val = QueryNumber(":DAC2:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":DAC2:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// Differential offset for output 1, sent as a raw number with no limits applied here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Output1DiffOffset
        {
            get
            {
                double val = QueryNumber(":OUTP1:DIOF?");
                return val;
            }
            set
            {
                SendNumber(":OUTP1:DIOF ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Output2DiffOffset
        {
            get
            {
                double val = QueryNumber(":OUTP2:DIOF?");
                return val;
            }
            set
            {
                SendNumber(":OUTP2:DIOF ", value);
            }
        }



        /// <summary>
        /// Fine arm delay for channel 1. Reads return the instrument's current value, which may be
        /// the clamped result of an earlier write.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmDelay1
        {
            get
            {
                // Plain read. UpdateModelToInstrument relies on it to copy the value the
                // instrument actually accepted back into the model.
                double value = QueryNumber(":ARM:DEL1?");
                return value;
            }
            set
            {
                // Each write first asks the instrument for its maximum, so one assignment costs a
                // query plus a command.
                double max = QueryNumber(":ARM:DEL1? max");

                // Only the upper bound is enforced. Example: maximum 30e-12, requested 45e-12,
                // sent 30e-12. Negative values pass through unchanged.
                if (value > max)
                    value = max;

                // The possibly reduced value is sent, so a later read may differ from what was
                // assigned.
                SendNumber(":ARM:DEL1 ", value);
            }
        }

        /// <summary>
        /// Fine arm delay for channel 2, clamped to the instrument's reported maximum in the same
        /// way as ArmDelay1.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmDelay2
        {
            get
            {
                double value = QueryNumber(":ARM:DEL2?");
                return value;
            }
            set
            {
                // Maximum query for channel 2. The clamp below touches only values above it.
                double max = QueryNumber(":ARM:DEL2? max");

                if (value > max)
                    value = max;
                SendNumber(":ARM:DEL2 ", value);
            }
        }



        /// <summary>
        /// Coarse arm delay for channel 1. Couple limits the model's coarse delay setting before it
        /// reaches this setter.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmCoarseDelay1
        {
            get
            {
                double value = QueryNumber(":ARM:CDEL1?");
                return value;
            }
            set
            {
                // Same max-query and clamp pattern as the fine delay. The instrument's own maximum
                // can be lower than the model range set by Couple.
                double max = QueryNumber(":ARM:CDEL1? max");

                if (value > max)
                    value = max;
                SendNumber(":ARM:CDEL1 ", value);
            }
        }

        /// <summary>
        /// Coarse arm delay for channel 2, clamped like channel 1.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmCoarseDelay2
        {
            get
            {
                double value = QueryNumber(":ARM:CDEL2?");
                return value;
            }
            set
            {
                double max = QueryNumber(":ARM:CDEL2? max");

                if (value > max)
                    value = max;
                SendNumber(":ARM:CDEL2 ", value);
            }
        }


        /// <summary>
        /// Waveform DAC width for channel 1. Connect reads it to decide whether to reapply widths,
        /// and UpdateModelToInstrument writes it only in Direct output mode.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgOutputDacWidth Trace1DWidth
        {
            get
            {
                // Prefix tests in order WPR, WSP, then the interpolation modes. "INTX3" is not a
                // prefix of "INTX12" or the other INTX replies, so each reply matches one member.
                string val = Query(":TRAC1:DWID?");
                if (val.StartsWith("WPR"))
                    return AxieAwgOutputDacWidth.WPRecision;
                else if (val.StartsWith("WSP"))
                    return AxieAwgOutputDacWidth.WSPeed;
                else if (val.StartsWith("INTX3"))
                    return AxieAwgOutputDacWidth.INTX3;
                else if (val.StartsWith("INTX12"))
                    return AxieAwgOutputDacWidth.INTX12;
                else if (val.StartsWith("INTX24"))
                    return AxieAwgOutputDacWidth.INTX24;
                else if (val.StartsWith("INTX48"))
                    return AxieAwgOutputDacWidth.INTX48;

                // An unknown reply reads as WPRecision. Connect therefore treats an unrecognised
                // width the same as precision mode.
                return AxieAwgOutputDacWidth.WPRecision;
            }
            // Each member is sent in long form. Reads only check the leading letters, so they
            // still map back to the same member.
            set
            {
                // A value outside the six listed members sends nothing.
                if (value == AxieAwgOutputDacWidth.WPRecision)
                    Send(":TRAC1:DWID WPRecision");
                else if (value == AxieAwgOutputDacWidth.WSPeed)
                    Send(":TRAC1:DWID WSPeed");
                else if (value == AxieAwgOutputDacWidth.INTX3)
                    Send(":TRAC1:DWID INTX3");
                else if (value == AxieAwgOutputDacWidth.INTX12)
                    Send(":TRAC1:DWID INTX12");
                else if (value == AxieAwgOutputDacWidth.INTX24)
                    Send(":TRAC1:DWID INTX24");
                else if (value == AxieAwgOutputDacWidth.INTX48)
                    Send(":TRAC1:DWID INTX48");
            }
        }

        /// <summary>
        /// Same mapping as Trace1DWidth, applied to channel 2's trace.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgOutputDacWidth Trace2DWidth
        {
            get
            {
                string val = Query(":TRAC2:DWID?");
                if (val.StartsWith("WPR"))
                    return AxieAwgOutputDacWidth.WPRecision;
                else if (val.StartsWith("WSP"))
                    return AxieAwgOutputDacWidth.WSPeed;
                else if (val.StartsWith("INTX3"))
                    return AxieAwgOutputDacWidth.INTX3;
                else if (val.StartsWith("INTX12"))
                    return AxieAwgOutputDacWidth.INTX12;
                else if (val.StartsWith("INTX24"))
                    return AxieAwgOutputDacWidth.INTX24;
                else if (val.StartsWith("INTX48"))
                    return AxieAwgOutputDacWidth.INTX48;

                return AxieAwgOutputDacWidth.WPRecision;

            }
            set
            {
                if (value == AxieAwgOutputDacWidth.WPRecision)
                    Send(":TRAC2:DWID WPRecision");
                else if (value == AxieAwgOutputDacWidth.WSPeed)
                    Send(":TRAC2:DWID WSPeed");
                else if (value == AxieAwgOutputDacWidth.INTX3)
                    Send(":TRAC2:DWID INTX3");
                else if (value == AxieAwgOutputDacWidth.INTX12)
                    Send(":TRAC2:DWID INTX12");
                else if (value == AxieAwgOutputDacWidth.INTX24)
                    Send(":TRAC2:DWID INTX24");
                else if (value == AxieAwgOutputDacWidth.INTX48)
                    Send(":TRAC2:DWID INTX48");
            }
        }


        /// <summary>
        /// Reduced noise floor for channel 1. In UpdateModelToInstrument this flag selects which
        /// path writes the delays.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Arm1ReducedNoiseFloor
        {
            get
            {
                // Only 1 reads as on.
                double value = QueryNumber(":ARM:RNO1?");
                return (value == 1);
            }
            set
            {
                Send(":ARM:RNO1 " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Arm2ReducedNoiseFloor
        {
            get
            {
                double value = QueryNumber(":ARM:RNO2?");
                return (value == 1);
            }
            set
            {
                Send(":ARM:RNO2 " + (value ? "ON" : "OFF"));
            }
        }



        /// <summary>
        /// Slope of the arm trigger input, shared by both channels.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgSlope ArmTriggerSlope
        {
            get
            {
                // POS, NEG and EITH prefixes are tested; the reply is case-sensitive as returned.
                string Slope = Query(":ARM:TRIG:SLOP?");
                if (Slope.StartsWith("POS"))
                    return AxieAwgSlope.Positive;

                if (Slope.StartsWith("NEG"))
                    return AxieAwgSlope.Negative;

                if (Slope.StartsWith("EITH"))
                    return AxieAwgSlope.Either;

                // An unrecognised slope reads as Positive.
                return AxieAwgSlope.Positive;
            }
            set
            {
                if (value == AxieAwgSlope.Positive)
                    Send(":ARM:TRIG:SLOP POSitive");
                else if (value == AxieAwgSlope.Negative)
                    Send(":ARM:TRIG:SLOP NEGative");
                else if (value == AxieAwgSlope.Either)
                    Send(":ARM:TRIG:SLOP EITHer");
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmTriggerLevel
        {
            get
            {
                double value = QueryNumber(":ARM:TRIG:LEV?");
                return value;
            }
            set
            {
                SendNumber(":ARM:TRIG:LEV ", value);
            }
        }

        /// <summary>
        /// Input impedance of the arm trigger input.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgImpedance ArmTriggerImpedance
        {
            get
            {
                // HIGH is tested before LOW, and the two cannot overlap.
                string imp = Query(":ARM:TRIG:IMP?");
                if (imp.StartsWith("HIGH"))
                    return AxieAwgImpedance.High;

                if (imp.StartsWith("LOW"))
                    return AxieAwgImpedance.Low;

                // Anything else reads as Low.
                return AxieAwgImpedance.Low;
            }
            set
            {
                if (value == AxieAwgImpedance.High)
                    Send(":ARM:TRIG:IMP HIGH");
                else if (value == AxieAwgImpedance.Low)
                    Send(":ARM:TRIG:IMP LOW");
            }
        }

        /// <summary>
        /// Internal arm trigger frequency, sent as a raw number.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmTriggerFrequency
        {
            get
            {
                double value = QueryNumber(":ARM:TRIG:FREQ?");
                return value;
            }
            set
            {
                SendNumber(":ARM:TRIG:FREQ ", value);
            }
        }

        /// <summary>
        /// Hardware disable for channel 1's enable trigger input. The channel 2 and begin or
        /// advance variants below follow the same on/off pattern.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerEnable1HardwareDisable
        {
            get
            {
                // Only a reply of 1 means the hardware input is disabled.
                double value = QueryNumber(":TRIGger:ENABle1:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:ENABle1:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerEnable2HardwareDisable
        {
            get
            {
                double value = QueryNumber(":TRIGger:ENABle2:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:ENABle2:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Hardware disable for channel 1's begin trigger. UpdateModelToInstrument clears the
        /// channel-less BEGin form directly for external triggering.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerBegin1HardwareDisable
        {
            get
            {
                double value = QueryNumber(":TRIGger:BEGin1:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:BEGin1:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerBegin2HardwareDisable
        {
            get
            {
                double value = QueryNumber(":TRIGger:BEGin2:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:BEGin2:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Hardware disable for the advance trigger inputs, per channel.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerAdvance1HardwareDisable
        {
            get
            {
                double value = QueryNumber(":TRIGger:ADVance1:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:ADVance1:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool TriggerAdvance2HardwareDisable
        {
            get
            {
                double value = QueryNumber(":TRIGger:ADVance2:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":TRIGger:ADVance2:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Source of the advance trigger. Unlike most wrappers here it lacks
        /// DebuggerBrowsable(Never), so a debugger that evaluates properties will issue this query.
        /// </summary>
        public AxieAwgTriggerSourceAdvance TriggerSourceAdvance
        {
            get
            {
                // EVEN, TRIG and INT prefixes map to the three members.
                string src = Query(":TRIGger:SOURce:ADVance?");

                if (src.StartsWith("EVEN"))
                    return AxieAwgTriggerSourceAdvance.Event;

                else if (src.StartsWith("TRIG"))
                    return AxieAwgTriggerSourceAdvance.Trigger;

                else if (src.StartsWith("INT"))
                    return AxieAwgTriggerSourceAdvance.Internal;

                // Unknown text reads as Event.
                return AxieAwgTriggerSourceAdvance.Event;
            }
            set
            {
                if (value == AxieAwgTriggerSourceAdvance.Event)
                    Send(":TRIGger:SOURce:ADVance EVENt");

                else if (value == AxieAwgTriggerSourceAdvance.Trigger)
                    Send(":TRIGger:SOURce:ADVance TRIGger");

                else if (value == AxieAwgTriggerSourceAdvance.Internal)
                    Send(":TRIGger:SOURce:ADVance INTernal");
            }
        }

        /// <summary>
        /// Source of the enable trigger. Only two members are mapped, and it is also visible to a
        /// debugger.
        /// </summary>
        public AxieAwgTriggerSourceEnable TriggerSourceEnable
        {
            get
            {
                // EVEN maps to Event and TRIG to Trigger.
                string src = Query(":TRIGger:SOURce:ENABle?");

                if (src.StartsWith("EVEN"))
                    return AxieAwgTriggerSourceEnable.Event;

                else if (src.StartsWith("TRIG"))
                    return AxieAwgTriggerSourceEnable.Trigger;

                // Anything else reads as Trigger, a different default from TriggerSourceAdvance.
                return AxieAwgTriggerSourceEnable.Trigger;
            }
            set
            {
                if (value == AxieAwgTriggerSourceEnable.Event)
                    Send(":TRIGger:SOURce:ENABle EVENt");

                else if (value == AxieAwgTriggerSourceEnable.Trigger)
                    Send(":TRIGger:SOURce:ENABle TRIGger");

            }
        }

        /// <summary>
        /// Arm trigger source, internal or external.
        /// </summary>
        public AxieAwgArmTriggerSource ArmTriggerSource
        {
            get
            {
                // INT is tested first, then EXT.
                string src = Query(":ARM:TRIGger:SOURce?");

                if (src.StartsWith("INT"))
                    return AxieAwgArmTriggerSource.Internal;

                else if (src.StartsWith("EXT"))
                    return AxieAwgArmTriggerSource.External;

                // An unrecognised reply reads as External. UpdateModelToInstrument sends the
                // external setting as a raw command rather than through this setter.
                return AxieAwgArmTriggerSource.External;
            }
            set
            {
                if (value == AxieAwgArmTriggerSource.Internal)
                    Send(":ARM:TRIGger:SOURce INTernal");

                else if (value == AxieAwgArmTriggerSource.External)
                    Send(":ARM:TRIGger:SOURce EXTernal");

            }
        }

        /// <summary>
        /// Threshold level of the event input.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ArmEventLevel
        {
            get
            {
                double value = QueryNumber(":ARM:EVEN:LEV?");
                return value;
            }
            set
            {
                SendNumber(":ARM:EVEN:LEV ", value);
            }
        }

        /// <summary>
        /// Slope of the event input, with the same prefixes and Positive default as
        /// ArmTriggerSlope.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgSlope ArmEventSlope
        {
            get
            {
                string Slope = Query(":ARM:EVEN:SLOP?");
                if (Slope.StartsWith("POS"))
                    return AxieAwgSlope.Positive;

                if (Slope.StartsWith("NEG"))
                    return AxieAwgSlope.Negative;

                if (Slope.StartsWith("EITH"))
                    return AxieAwgSlope.Either;

                return AxieAwgSlope.Positive;
            }
            set
            {
                if (value == AxieAwgSlope.Positive)
                    Send(":ARM:EVEN:SLOP POSitive");
                else if (value == AxieAwgSlope.Negative)
                    Send(":ARM:EVEN:SLOP NEGative");
                else if (value == AxieAwgSlope.Either)
                    Send(":ARM:EVEN:SLOP EITHer");
            }
        }

        /// <summary>
        /// Impedance of the event input, with the same mapping and Low default as
        /// ArmTriggerImpedance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgImpedance ArmEventImpedance
        {
            get
            {
                string imp = Query(":ARM:EVEN:IMP?");

                if (imp.StartsWith("HIGH"))
                    return AxieAwgImpedance.High;

                if (imp.StartsWith("LOW"))
                    return AxieAwgImpedance.Low;

                return AxieAwgImpedance.Low;
            }
            set
            {
                if (value == AxieAwgImpedance.High)
                    Send(":ARM:EVEN:IMP HIGH");
                else if (value == AxieAwgImpedance.Low)
                    Send(":ARM:EVEN:IMP LOW");
            }
        }




        /// <summary>
        /// Sample marker amplitude for channel 1. The sample and sync markers of each channel have
        /// separate amplitude and offset commands.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker1SampleVoltageAmplitude
        {
            get
            {
                double val = QueryNumber(":MARK1:SAMP:VOLT:AMPL?");
                return val;
            }
            set
            {
                SendNumber(":MARK1:SAMP:VOLT:AMPL ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker2SampleVoltageAmplitude
        {
            get
            {
                double val = QueryNumber(":MARK2:SAMP:VOLT:AMPL?");
                return val;
            }
            set
            {
                SendNumber(":MARK2:SAMP:VOLT:AMPL ", value);
            }
        }

        /// <summary>
        /// Sample marker offset for channel 1, passed through without limits.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker1SampleVoltageOffset
        {
            get
            {
                double val = QueryNumber(":MARK1:SAMP:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":MARK1:SAMP:VOLT:OFFS ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker2SampleVoltageOffset
        {
            get
            {
                double val = QueryNumber(":MARK2:SAMP:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":MARK2:SAMP:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// Sync marker amplitude for channel 1; the offset properties follow the same numeric
        /// pattern.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker1SyncVoltageAmplitude
        {
            get
            {
                double val = QueryNumber(":MARK1:SYNC:VOLT:AMPL?");
                return val;
            }
            set
            {
                SendNumber(":MARK1:SYNC:VOLT:AMPL ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker2SyncVoltageAmplitude
        {
            get
            {
                double val = QueryNumber(":MARK2:SYNC:VOLT:AMPL?");
                return val;
            }
            set
            {
                SendNumber(":MARK2:SYNC:VOLT:AMPL ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker1SyncVoltageOffset
        {
            get
            {
                double val = QueryNumber(":MARK1:SYNC:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":MARK1:SYNC:VOLT:OFFS ", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double Marker2SyncVoltageOffset
        {
            get
            {
                double val = QueryNumber(":MARK2:SYNC:VOLT:OFFS?");
                return val;
            }
            set
            {
                SendNumber(":MARK2:SYNC:VOLT:OFFS ", value);
            }
        }


        /// <summary>
        /// Dynamic sequencing state for channel 1, read as 1 for on.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable1DynamicState
        {
            get
            {
                double value = QueryNumber(":STAB1:DYN?");
                return (value == 1);
            }
            set
            {
                Send(":STAB1:DYN " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable2DynamicState
        {
            get
            {
                double value = QueryNumber(":STAB2:DYN?");
                return (value == 1);
            }
            set
            {
                Send(":STAB2:DYN " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Hardware disable for channel 1's dynamic sequencing input.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable1DynamicHardwareDisableState
        {
            get
            {
                double value = QueryNumber(":STABle1:DYNamic:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":STABle1:DYNamic:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable2DynamicHardwareDisableState
        {
            get
            {
                double value = QueryNumber(":STABle2:DYNamic:HWDisable?");
                return (value == 1);
            }
            set
            {
                Send(":STABle2:DYNamic:HWDisable " + (value ? "ON" : "OFF"));
            }
        }


        /// <summary>
        /// Sequencing mode for channel 1.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgSequenceMode Function1Mode
        {
            get
            {
                // One query; the reply is matched by prefix below.
                string Seq = Query(":FUNC1:MODE?");
                if (Seq.StartsWith("ARB"))
                    return AxieAwgSequenceMode.Arbitrary;


                // STSC must be tested before STS, because a scenario reply also starts with STS.
                // Swapping the two tests would report STSequence for scenario mode.
                if (Seq.StartsWith("STSC"))
                    return AxieAwgSequenceMode.STScenario;

                // Reached only when the reply did not start with STSC.
                if (Seq.StartsWith("STS"))
                    return AxieAwgSequenceMode.STSequence;

                return AxieAwgSequenceMode.Arbitrary;
            }
            set
            {
                if (value == AxieAwgSequenceMode.Arbitrary)
                    Send(":FUNC1:MODE ARBitrary");
                else if (value == AxieAwgSequenceMode.STSequence)
                    Send(":FUNC1:MODE STSequence");
                else if (value == AxieAwgSequenceMode.STScenario)
                    Send(":FUNC1:MODE STSCenario");
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgSequenceMode Function2Mode
        {
            get
            {
                string Seq = Query(":FUNC2:MODE?");
                if (Seq.StartsWith("ARB"))
                    return AxieAwgSequenceMode.Arbitrary;


                if (Seq.StartsWith("STSC"))
                    return AxieAwgSequenceMode.STScenario;

                if (Seq.StartsWith("STS"))
                    return AxieAwgSequenceMode.STSequence;

                return AxieAwgSequenceMode.Arbitrary;
            }
            set
            {
                if (value == AxieAwgSequenceMode.Arbitrary)
                    Send(":FUNC2:MODE ARBitrary");
                else if (value == AxieAwgSequenceMode.STSequence)
                    Send(":FUNC2:MODE STSequence");
                else if (value == AxieAwgSequenceMode.STScenario)
                    Send(":FUNC2:MODE STSCenario");
            }
        }

        /// <summary>
        /// Arming mode for channel 1, read through the continuous-enable query.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgArmMode Arming1Mode
        {
            get
            {
                // SELF is tested first, then ARM.
                string Arming = Query(":INITiate:CONTinuous1:ENABle?");

                if (Arming.StartsWith("SELF"))
                    return AxieAwgArmMode.Self;

                else if (Arming.StartsWith("ARM"))
                    return AxieAwgArmMode.Armed;


                // An unrecognised reply reads as Armed.
                return AxieAwgArmMode.Armed;
            }
            set
            {
                if (value == AxieAwgArmMode.Armed)
                    Send(":INITiate:CONTinuous1:ENABle ARMed");

                else if (value == AxieAwgArmMode.Self)
                    Send(":INITiate:CONTinuous1:ENABle SELF");

            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgArmMode Arming2Mode
        {
            get
            {
                string Arming = Query(":INITiate:CONTinuous2:ENABle?");

                if (Arming.StartsWith("SELF"))
                    return AxieAwgArmMode.Self;

                else if (Arming.StartsWith("ARM"))
                    return AxieAwgArmMode.Armed;


                return AxieAwgArmMode.Armed;
            }
            set
            {
                if (value == AxieAwgArmMode.Armed)
                    Send(":INITiate:CONTinuous2:ENABle ARMed");

                else if (value == AxieAwgArmMode.Self)
                    Send(":INITiate:CONTinuous2:ENABle SELF");
            }
        }

        /// <summary>
        /// Continuous run state for channel 1. UpdateModelToInstrument turns it off again when the
        /// trigger source is external.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Continuous1Mode
        {
            get
            {
                double value = QueryNumber(":INITiate:CONTinuous1?");
                return (value == 1);
            }
            set
            {
                Send(":INITiate:CONTinuous1 " + (value ? "ON" : "OFF"));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Continuous2Mode
        {
            get
            {
                double value = QueryNumber(":INITiate:CONTinuous2?");
                return (value == 1);
            }
            set
            {
                Send(":INITiate:CONTinuous2 " + (value ? "ON" : "OFF"));
            }
        }

        #endregion SCPI Property Wraps

        #region Model Wraps

        /// <summary>
        /// Writes a whole AxieAwgModel to the instrument. The order below keeps outputs off while
        /// clocks, widths and levels change, and re-enables them only after routing is set.
        /// </summary>
        public override void UpdateModelToInstrument(InstrumentModel model)
        {
            // Models of any other type are silently ignored.
            AxieAwgModel particular = model as AxieAwgModel;

            if (particular == null) return;

            // Reconnects first, so that the model number checked next is taken from a live
            // connection.
            if (!HardwareResource.Connected)
                HardwareResource.UpdateConnection(this);

            // Alias for this, used for every property write below.
            AxieAwg scpi = this;
            // Only hardware that ModelNumberInfo classifies as this family is configured. For
            // anything else the method returns before sending any command.
            bool isaxieAwg = ModelNumberInfo.IsAxieAwg(HardwareResource.ModelNumber);
            if (!isaxieAwg) return;

            // Stops both channels and disables both outputs before any setting changes.
            scpi.Abort();
            scpi.Output1Enabled = false;
            scpi.Output2Enabled = false;

            //always update configuration setting
            scpi.InstrumentCoupleState = particular.InstrumentCoupleState;
            // Clock sources are set before the reference frequency, reference source and raster.
            // The raster is written last among the clock settings.
            scpi.FrequencyRasterSource1 = particular.Channel1Model.ClockSource;
            scpi.FrequencyRasterSource2 = particular.Channel2Model.ClockSource;
            // Reference frequency is written before reference source.
            scpi.ReferenceFrequency = particular.ReferenceFrequency;
            scpi.ReferenceSource = particular.ReferenceSource;
            // The model's InternalSampleFrequency is written as the raster frequency.
            scpi.FrequencyRaster = particular.InternalSampleFrequency;

            // Width is written only in Direct output mode. OutputDirectModeToOutputDacWidth throws
            // for direct modes other than Bits12 or Bits14, which stops the update partway.
            if (particular.Channel1Model.OutputMode == AxieAwgOutputMode.Direct)
                scpi.Trace1DWidth = OutputDirectModeToOutputDacWidth(particular.Channel1Model.OutputDirectMode);

            // Channel 2's width is handled independently, so the two channels can end with
            // different widths.
            if (particular.Channel2Model.OutputMode == AxieAwgOutputMode.Direct)
                scpi.Trace2DWidth = OutputDirectModeToOutputDacWidth(particular.Channel2Model.OutputDirectMode);

            // DAC format comes after width. Couple may already have replaced RZ or Doublet with
            // DNRZ in the model.
            scpi.Dac1Format = particular.Channel1Model.OutputDacFormat;
            scpi.Dac2Format = particular.Channel2Model.OutputDacFormat;

            // DAC amplitudes for both channels, followed by offsets and differential offsets.
            scpi.Dac1Voltage = particular.Channel1Model.OutputAmplitude;
            scpi.Dac2Voltage = particular.Channel2Model.OutputAmplitude;

            scpi.Dac1VoltageOffset = particular.Channel1Model.OutputOffset;
            scpi.Dac2VoltageOffset = particular.Channel2Model.OutputOffset;

            scpi.Output1DiffOffset = particular.Channel1Model.OutputDifferencialOffset;
            scpi.Output2DiffOffset = particular.Channel2Model.OutputDifferencialOffset;

            // The noise floor flags are written before the delays, because the branch below
            // depends on them.
            scpi.Arm1ReducedNoiseFloor = particular.Channel1Model.ReducedNoiseFloor;
            scpi.Arm2ReducedNoiseFloor = particular.Channel2Model.ReducedNoiseFloor;

            // The else branch runs when at least one channel has reduced noise floor on, so at
            // most one of its two inner blocks executes and ChannelSkew is assigned once at most.
            if (!particular.Channel1Model.ReducedNoiseFloor && !particular.Channel2Model.ReducedNoiseFloor)
            {
                //if both reduced noise floor are off, translate channel skew knob setting to coarse and fine and adjust each channel
                particular.ApplyChannelSkew(scpi);
            }
            else
            {
                //if either reduced noise floor is on, use regular values
                if (!particular.Channel1Model.ReducedNoiseFloor)
                {
                    // Fine delay is written before coarse delay. Each setter first queries the
                    // instrument's maximum and clamps to it.
                    scpi.ArmDelay1 = particular.Channel1Model.OutputFineDelay;
                    scpi.ArmCoarseDelay1 = particular.Channel1Model.OutputCoarseDelay;
                    // Reads back both delays, so the model holds the clamped values the instrument
                    // accepted.
                    particular.Channel1Model.OutputFineDelay = scpi.ArmDelay1; //update model so it doesn't get called again
                    particular.Channel1Model.OutputCoarseDelay = scpi.ArmCoarseDelay1;
                    // Channel 1's delay counts as negative skew. Example: coarse 20e-12 and fine
                    // 5e-12 give ChannelSkew −25e-12.
                    particular.ChannelSkew = -particular.Channel1Model.OutputCoarseDelay - particular.Channel1Model.OutputFineDelay;
                }

                // Channel 2 gets the same write and read-back treatment when its own noise floor
                // flag is off.
                if (!particular.Channel2Model.ReducedNoiseFloor)
                {
                    scpi.ArmDelay2 = particular.Channel2Model.OutputFineDelay;
                    scpi.ArmCoarseDelay2 = particular.Channel2Model.OutputCoarseDelay;
                    particular.Channel2Model.OutputFineDelay = scpi.ArmDelay2; //update model so it doesn't get called again
                    particular.Channel2Model.OutputCoarseDelay = scpi.ArmCoarseDelay2;
                    // Channel 2's delay counts as positive skew. Example: coarse 20e-12 and fine
                    // 5e-12 give +25e-12.
                    particular.ChannelSkew = particular.Channel2Model.OutputCoarseDelay + particular.Channel2Model.OutputFineDelay;
                }

            }
            // Routes are set before the outputs are re-enabled.
            scpi.Output1Route = particular.Channel1Model.OutputRoute;
            scpi.Output2Route = particular.Channel2Model.OutputRoute;

            // Restores each output to the model's state after the earlier forced disable.
            scpi.Output1Enabled = particular.Channel1Model.OutputState;
            scpi.Output2Enabled = particular.Channel2Model.OutputState;

            // Sample marker amplitudes and offsets are written, then sync marker amplitudes and
            // offsets, with no ordering dependency among them.
            scpi.Marker1SampleVoltageAmplitude = particular.Channel1Model.AuxSampleMarkerAmplitude;
            scpi.Marker2SampleVoltageAmplitude = particular.Channel2Model.AuxSampleMarkerAmplitude;

            scpi.Marker1SampleVoltageOffset = particular.Channel1Model.AuxSampleMarkerOffset;
            scpi.Marker2SampleVoltageOffset = particular.Channel2Model.AuxSampleMarkerOffset;



            // Sync marker levels for both channels.
            scpi.Marker1SyncVoltageAmplitude = particular.Channel1Model.AuxSyncMarkerAmplitude;
            scpi.Marker2SyncVoltageAmplitude = particular.Channel2Model.AuxSyncMarkerAmplitude;


            scpi.Marker1SyncVoltageOffset = particular.Channel1Model.AuxSyncMarkerOffset;
            scpi.Marker2SyncVoltageOffset = particular.Channel2Model.AuxSyncMarkerOffset;



            // Sequencing mode per channel, taken from the model's status control settings.
            scpi.Function1Mode = particular.Channel1Model.StatusControlSequenceMode;
            scpi.Function2Mode = particular.Channel2Model.StatusControlSequenceMode;


            // Arm mode per channel.
            scpi.Arming1Mode = particular.Channel1Model.StatusControlArmMode;
            scpi.Arming2Mode = particular.Channel2Model.StatusControlArmMode;

            // Continuous runs only for the Continuous trigger mode; every other mode writes OFF.
            scpi.Continuous1Mode = particular.Channel1Model.StatusControlTriggerMode == AxieAwgTriggerMode.Continuous;
            scpi.Continuous2Mode = particular.Channel2Model.StatusControlTriggerMode == AxieAwgTriggerMode.Continuous;

            // An external trigger source overrides the continuous settings just written, turning
            // both channels to non-continuous operation.
            if (particular.TriggerSource == AxieAwgTriggerSource.External)
            {
                //Hardware Trigger Source will be also applied immediately after model applying.
                scpi.Continuous1Mode = false;
                // Each *OPC? blocks until the instrument finishes the preceding command, so the
                // gate command follows completion of the continuous change on the same channel.
                scpi.Query("*OPC?"); scpi.Send("INITiate:GATE1 OFF"); scpi.Query("*OPC?");
                scpi.Continuous2Mode = false;
                scpi.Query("*OPC?"); scpi.Send("INITiate:GATE2 OFF"); scpi.Query("*OPC?");
                // The channel-less BEGin form with 0 clears the hardware disable of the begin
                // trigger, waiting for completion afterwards.
                scpi.Send("TRIGger:BEGin:HWDisable 0"); scpi.Query("*OPC?");
                // Finally the arm trigger source is set to external, and completion is awaited
                // once more.
                scpi.Send(":ARM:TRIGger:SOURce EXT"); scpi.Query("*OPC?");
            }
        }

        /// <summary>
        /// Translates the model's direct bit mode into a DAC width command value. The pairing
        /// matches the option checks in Connect and Couple.
        /// </summary>
        public static AxieAwgOutputDacWidth OutputDirectModeToOutputDacWidth(AxieAwgOutputDirectMode mode)
        {
            // 12-bit direct mode maps to WSPeed, the width Connect uses when option 12G is
            // present.
            if (mode == AxieAwgOutputDirectMode.Bits12)
                return AxieAwgOutputDacWidth.WSPeed;

            // 14-bit direct mode maps to WPRecision, the width used with option 14B.
            if (mode == AxieAwgOutputDirectMode.Bits14)
                return AxieAwgOutputDacWidth.WPRecision;

            // Any other mode throws, and the value is included in the message.
            throw new InvalidEnumArgumentException("Invalid M8190A Output Direct Mode value " + mode);

        }

        #endregion Model Wraps

        #region Waveform Upload

        /// <summary>
        /// Complex IQ downloads are refused. Waveforms must be supplied as bytes through the other
        /// overload.
        /// </summary>
        public override void Download(Complex[] iqWaveform, string instrumentFileName, bool selectWaveform = true)
        {
            throw new NotSupportedException("Downloading complex waveforms is not supported by this instrument.");
        }

        /// <summary>
        /// Stores raw waveform bytes in instrument mass memory under a name, after removing an
        /// existing file of that name.
        /// </summary>
        public override void Download(byte[] array, string waveformName, bool selectWaveform)
        {
            // The arguments are checked in order: null array, short array, null name, empty name.
            if (array == null)
                throw new ArgumentNullException("array");

            // The limit is 240 bytes. The message states it as 60 samples, which is four bytes per
            // sample.
            if (array.Length < 240)
                throw new ArgumentOutOfRangeException("array", "The waveform must have a minimum of 60 samples");

            // Name checks come after the array checks, so a null array is reported even when the
            // name is also missing.
            if (waveformName == null)
                throw new ArgumentNullException("waveformName");

            // An empty name is rejected before any instrument query is made.
            if (waveformName.Length == 0)
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");

            // Defaults to the given name, which is used as-is when it already contains a colon.
            string validatedWfmName = waveformName;
            string instCDpath;

            // A colon is taken to mean a full path. Other names are placed in the instrument's
            // current directory.
            if (!waveformName.Contains(":"))//Check if full path was already included
            {
                // Example: a directory reply of "D:\wfm" (with its quotes) is trimmed to D:\wfm,
                // and the name wave.bin becomes D:\wfm\wave.bin.
                instCDpath = (Query(":MMEMory:CDIRectory?").Trim(new char[] { '"' }));//VISA has quotes surrounding path, causing issues
                validatedWfmName = string.Format(
                    CultureInfo.InvariantCulture,
                    @"{0}\{1}",
                    instCDpath,
                    waveformName);
            }

           
            // The catalog check and deletion use the name as passed plus an empty path, so the
            // current directory's catalog is searched.
            RemoveM8190AFiles(waveformName, "");
            // The trailing comma separates the quoted file name from the binary block that
            // SendBlock appends.
            string waveformDownloadCommand = "MMEM:DATA \"" + validatedWfmName + "\",";
            // 80 * 1024 evaluates to 81920, passed as SendBlock's third argument.
            SendBlock(waveformDownloadCommand, array, 80 * 1024);
        }

        /// <summary>
        /// Deletes instFile if a catalog listing shows it, then lists again and throws if it is
        /// still present. A file that is absent costs two catalog queries and no delete.
        /// </summary>
        void RemoveM8190AFiles(string instFile, string instPath)
        {
            string instrumentCDirFormatted = "MMEM:CAT?";
            string M8190ADeleteCommand = ":MMEMory:DELete ";

            // With a non-empty path, the catalog query names that directory, quoted. Otherwise the
            // bare query lists the current one.
            if (!string.IsNullOrEmpty(instPath))
            {
                instrumentCDirFormatted += " ";
                instrumentCDirFormatted += "\"" + instPath + "\"";
            }

            // The reply is lowercased so the name comparison below ignores case.
            string instrumentFileResults = Query(instrumentCDirFormatted).ToLower();

            // Catalog entries are matched as a quote, the lowercased name, then a comma. Example:
            // Wave.bin matches an entry beginning "wave.bin, in the reply. The comma stops
            // wave.bin from matching wave.bin2.
            if (instrumentFileResults.Contains("\"" + instFile.ToLower() + ","))
            {
                // The delete command uses the name in its original case, quoted.
                M8190ADeleteCommand += "\"" + instFile + "\"";
                if (!string.IsNullOrEmpty(instPath))
                    M8190ADeleteCommand += ",\"" + instPath + "\"";
                // The path argument is appended only when a path was given, matching the catalog
                // query form.
                Send(M8190ADeleteCommand);
            }

            // A second listing confirms whether the delete took effect.
            instrumentFileResults = Query(instrumentCDirFormatted).ToLower();
            // The same quote-name-comma test as before. A hit here means the file survived
            // deletion.
            if (instrumentFileResults.Contains("\"" + instFile.ToLower() + ",")) //Delete Failure
            {
                // A plain Exception is thrown, so Download stops before sending any data.
                throw new Exception(string.Format(
                       "The deletion of old waveform before downloading it again fails. It may due to the malfunction of M8190A. Please reboot M8190A. ",
                      instFile));
            }
        }

        #endregion Waveform Upload

        /// <summary>
        /// Apply model coupling settings that involve reads and writes from the instrument.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            // Coupling applies only to AxieAwgModel instances; other model types return without
            // change.
            AxieAwgModel axieAwgModel = model as AxieAwgModel;
            if (axieAwgModel == null)
                return;

            // The coarse delay range is 0 to 10 ns, and the fine delay range starts at 0. The
            // coarse step and fine maximum depend on the sample frequency.
            double coarseMin = 0.0d; //0s
            // 0.01e-6 s equals 10 ns.
            double coarseMax = 0.01e-6; //10ns
            double coarseStep = 0.0d;
            double fineMin = 0.0d; //0s
            double fineMax = 0.01e-6; //10ns
            // Fine delay resolution of 10 fs, the same in every frequency band.
            double fineResolution = 0.01e-12; //10fs

            // Three bands: 6.25e9 and above gives a 10 ps step, below 2.5e9 gives 50 ps, and
            // anything between gives 20 ps. In each band the fine maximum is three times the
            // coarse step.
            if (axieAwgModel.InternalSampleFrequency >= 6.25e9)
            {
                coarseStep = 10e-12;   //10ps
                fineMax = 30e-12; //30ps
            }
            else if (axieAwgModel.InternalSampleFrequency < 2.5e9)
            {
                // Example: 2e9 falls in this band, so the coarse step is 50 ps and the fine
                // maximum 150 ps.
                coarseStep = 50e-12;   //50ps
                fineMax = 150e-12; //150ps
            }
            else
            {
                // Example: 5e9 lands here, giving a 20 ps coarse step and a 60 ps fine maximum.
                coarseStep = 20e-12;   //20ps
                fineMax = 60e-12; //60ps
            }

            // Both channels receive the same limits for their coarse and fine delay settings, with
            // step and resolution passed alongside.
            Ranges.SetAndClip(axieAwgModel.Channel1Model.OutputCoarseDelaySetting, coarseMin, coarseMax, coarseStep);
            Ranges.SetAndClip(axieAwgModel.Channel1Model.OutputFineDelaySetting, fineMin, fineMax, fineResolution);
            Ranges.SetAndClip(axieAwgModel.Channel2Model.OutputCoarseDelaySetting, coarseMin, coarseMax, coarseStep);
            Ranges.SetAndClip(axieAwgModel.Channel2Model.OutputFineDelaySetting, fineMin, fineMax, fineResolution);

            // Option checks need a live driver. Disconnected models skip to the sample-rate check.
            if (model.IsConnected)
            {
                // Queries the hardware resource for the two bit-width options.
                bool has12G = model.Driver.HardwareResource.Has("12G");
                bool has14B = model.Driver.HardwareResource.Has("14B");
                // With neither option the model is marked disconnected and a warning is logged.
                // The two checks below then change nothing, because both need at least one option.
                if (!has12G && !has14B) // both options are unavailable, so we have a problem
                {
                    // Clearing IsConnected here marks the model disconnected while the option
                    // warning is logged.
                    model.IsConnected = false;
                    model.Ancestor<ApplicationBase>().Log.Warning(string.Format("At least one of following options are required on {0}: 12G, 14B.", model.ModelNumber));
                }
                // 14B only: any channel set to Bits12 is moved to Bits14, with one warning per
                // changed channel.
                if (!has12G)
                {
                    if (has14B)
                    {
                        if (axieAwgModel.Channel1Model.OutputDirectMode == AxieAwgOutputDirectMode.Bits12)
                        {
                            axieAwgModel.Channel1Model.OutputDirectMode = AxieAwgOutputDirectMode.Bits14;
                            model.Ancestor<ApplicationBase>().Log.Warning(string.Format("Without option 12G, Bits12 is not available. Direct Mode of Channel1 is set to Bits14."));
                        }
                        if (axieAwgModel.Channel2Model.OutputDirectMode == AxieAwgOutputDirectMode.Bits12)
                        {
                            axieAwgModel.Channel2Model.OutputDirectMode = AxieAwgOutputDirectMode.Bits14;
                            model.Ancestor<ApplicationBase>().Log.Warning(string.Format("Without option 12G, Bits12 is not available. Direct Mode of Channel2 is set to Bits14."));
                        }
                    }
                }
                // 12G only: any channel set to Bits14 is moved to Bits12. With both options
                // installed, neither block changes a mode.
                if (has12G && !has14B)
                {
                    if (axieAwgModel.Channel1Model.OutputDirectMode == AxieAwgOutputDirectMode.Bits14)
                    {
                        axieAwgModel.Channel1Model.OutputDirectMode = AxieAwgOutputDirectMode.Bits12;
                        model.Ancestor<ApplicationBase>().Log.Warning(string.Format("Without option 14B, Bits14 is not available. Direct Mode of Channel1 is set to Bits12."));
                    }
                    if (axieAwgModel.Channel2Model.OutputDirectMode == AxieAwgOutputDirectMode.Bits14)
                    {
                        axieAwgModel.Channel2Model.OutputDirectMode = AxieAwgOutputDirectMode.Bits12;
                        model.Ancestor<ApplicationBase>().Log.Warning(string.Format("Without option 14B, Bits14 is not available. Direct Mode of Channel2 is set to Bits12."));
                    }

                }
            }

            // Runs whether or not the model is connected. Example: at 800e6, RZ or Doublet on
            // either channel is replaced with DNRZ.
            if (axieAwgModel.InternalSampleFrequency < 1e9)
            {
                // Each channel is checked separately, and a warning is logged for each channel
                // that was changed.
                if (axieAwgModel.Channel1Model.OutputDacFormat == AxieAwgDacFormat.RZ || axieAwgModel.Channel1Model.OutputDacFormat == AxieAwgDacFormat.Doublet)
                {
                    axieAwgModel.Channel1Model.OutputDacFormat = AxieAwgDacFormat.DNRZ;
                    model.Ancestor<ApplicationBase>().Log.Warning(string.Format("RZ or Doublet is not allowed when the sampling frequency is below 1Gsa/s!"));
                }
                if (axieAwgModel.Channel2Model.OutputDacFormat == AxieAwgDacFormat.RZ || axieAwgModel.Channel2Model.OutputDacFormat == AxieAwgDacFormat.Doublet)
                {
                    axieAwgModel.Channel2Model.OutputDacFormat = AxieAwgDacFormat.DNRZ;
                    model.Ancestor<ApplicationBase>().Log.Warning(string.Format("RZ or Doublet is not allowed when the sampling frequency is below 1Gsa/s!"));
                }
            }

        }

        #endregion AxieAwg members
    }
}
