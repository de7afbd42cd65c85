/*
 * Drives the upconverter signal generator over SCPI: each property getter sends a query and parses
 * the reply, and each setter sends the matching command. UpdateModelToInstrument reconnects if
 * needed, checks IsMatch, writes an UpconverterModel's settings in a fixed order and leaves RF
 * output off. DoPowerSearch is a separate single search that loads the reference level when ALC is
 * off. The two calibration methods run I/Q calibrations with long completion waits. Methods that
 * need a target return early when Address is empty, which is the state the parameterless
 * constructor creates.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// MEF exports this class as an Instrument and, being NonShared, gives every import its own
    /// instance, so session and timeout state are not shared between importers.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Obfuscation(Exclude = true)]
    [Export(typeof(Instrument))]
    public class Upconverter : SignalGenerator
    {
        /// <summary>
        /// Delegates with an empty address, so DoPowerSearch and both calibration methods do
        /// nothing until an address is set.
        /// </summary>
        public Upconverter() : this(string.Empty)
        {
        }

        /// <summary>
        /// Every constructor sets TimeoutInMS to 6000 after the base constructor has run, replacing
        /// whatever value the base left.
        /// </summary>
        public Upconverter(string address) : base(address)
        {
            TimeoutInMS = 6000;
        }

        public Upconverter(HardwareResource resource) : base(resource)
        {
            TimeoutInMS = 6000;
        }

        public Upconverter(int gpibBoardNumber, int gpibAddress) : base(gpibBoardNumber, gpibAddress)
        {
            TimeoutInMS = 6000;
        }

        public Upconverter(Visa.InstrumentIOSession session) : base(session)
        {
            TimeoutInMS = 6000;
        }

        /// <summary>
        /// Matches only when the model is an UpconverterModel that lists the model string and the
        /// connected hardware reports that same model number; a model of another type or any other
        /// hardware yields false.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            UpconverterModel upconverterModel = model as UpconverterModel;
            if (upconverterModel == null)
            {
                return false;
            }

            if (upconverterModel.SupportedInstruments.Contains("E8267D") && scpi.HardwareResource.ModelNumber == "E8267D")
            {                
                return true;
            }

            return false;
        }

        public void Abort()
        {
            RFOutputEnabled = false;
            ModulationEnabled = false;
        }

        public virtual LowBandRFPath LowBandRFPath
        {
            // The reply must be exactly NORM to count as Normal; any other reply, including one
            // with padding, is read as Wide.
            get
            {
                string lbPath = Query(":SOUR:FREQ:LBPath?");

                if (lbPath == "NORM")
                {
                    return LowBandRFPath.Normal;
                }
                else
                {
                    return LowBandRFPath.Wide;
                }
            }
            set
            {
                Send(":SOUR:FREQ:LBPath " + value.ToString());
            }
        }

        public virtual bool WideIQEnable
        {
            // Only a numeric reply of exactly 1 reads as true. The setter maps true to 1 and false
            // to 0, and the other on/off properties below follow the same rule.
            get
            {
                return (QueryNumber(":SOUR:WDM:STAT?") == 1);
            }
            set
            {
                SendNumber(":SOUR:WDM:STAT", (value == true) ? 1 : 0);
            }
        }

        public virtual bool WideIQAdjustmentsEnabled
        {
            get
            {
                return QueryNumber(":SOUR:WDM:IQAD:STAT?") == 1;
            }
            set
            {
                SendNumber(":SOUR:WDM:IQAD:STAT", (value == true) ? 1 : 0);
            }
        }

        public virtual double WideIOffset
        {
            get
            {
                return QueryNumber("SOUR:WDM:IQAD:IOFFset?");
            }
            set
            {
                SendNumber("SOUR:WDM:IQAD:IOFFset", value);
            }
        }

        public virtual double WideQOffset
        {
            get
            {
                return QueryNumber("SOUR:WDM:IQAD:QOFFset?");
            }
            set
            {
                SendNumber("SOUR:WDM:IQAD:QOFFset", value);
            }
        }

        public virtual double WideQuadratureAngleAdjustment
        {
            get
            {
                return QueryNumber("SOUR:WDM:IQAD:QSK?");
            }
            set
            {
                SendNumber("SOUR:WDM:IQAD:QSK", value);
            }
        }

        public virtual bool IQMixerLevelAdjustmentEnabled
        {
            get
            {
                return (QueryNumber(":SOUR:WDM:MADJ:STAT?") == 1);
            }
            set
            {
                SendNumber(":SOUR:WDM:MADJ:STAT", (value == true) ? 1 : 0);
            }
        }

        public virtual double IQMixerLevel
        {
            get
            {
                return QueryNumber("SOUR:WDM:MADJ?");
            }
            set
            {
                SendNumber("SOUR:WDM:MADJ", value);
            }
        }

        public override PowerSearchMode PowerSearchMode
        {
            // The search state may come back as a word (AUTO or MANU...) or as a digit. An off
            // state needs a second query of the span flag, where 1 means Span and anything else
            // means Manual. Unrecognized replies fall back to Manual.
            get
            {
                string alc = Query(":POWer:ALC:SEARch?");

                if (alc.StartsWith("AUTO") || alc.StartsWith("1"))
                {
                    return PowerSearchMode.Auto;
                }
                else if (alc.StartsWith("MANU") || alc.StartsWith("0"))
                {
                    string manualType = Query(":POWer:ALC:SEARch:SPAN?");

                    if (manualType == "1")
                    {
                        return PowerSearchMode.Span;
                    }
                    else
                    {
                        return PowerSearchMode.Manual;
                    }
                }
                else
                {
                    return PowerSearchMode.Manual;
                }
            }
            // Manual and Span both turn the automatic search off and differ only in the span flag
            // written second; any other enum value sends nothing.
            set
            {
                if (value == PowerSearchMode.Auto)
                {
                    Send(":POWer:ALC:SEARch 1");
                }
                else if (value == PowerSearchMode.Manual)
                {
                    Send(":POWer:ALC:SEARch 0");
                    Send(":POWer:ALC:SEARch:SPAN 0");
                }
                else if (value == PowerSearchMode.Span)
                {
                    Send(":POWer:ALC:SEARch 0");
                    Send(":POWer:ALC:SEARch:SPAN 1");
                }
            }
        }

        public virtual double PowerSearchManualLevel
        {
            get
            {
                return QueryNumber(":SOUR:POW:ALC:SEAR:REF:LEV?");
            }
            set
            {
                SendNumber(":SOUR:POW:ALC:SEAR:REF:LEV", value);
            }
        }

        /// <summary>
        /// Returns without touching the instrument when the model is not an UpconverterModel or
        /// IsMatch fails. IsMatch is checked only after a reconnection attempt when the hardware
        /// was disconnected.
        /// </summary>
        public override void UpdateModelToInstrument(InstrumentModel model)
        {
            UpconverterModel upconverterModel = model as UpconverterModel;
            if (upconverterModel == null)
            {
                return;
            }

            if (!HardwareResource.Connected)
            {
                HardwareResource.UpdateConnection(this);
            }

            Upconverter upconverterInstrument = this;

            bool isMatch = IsMatch(model, this);

            if (!isMatch)
            {
                return;
            }

            // Wide offsets are written before frequency and amplitude here, and again inside the
            // wide path below once baseband adjustments are off.
            if (upconverterModel.WideIQAdjustmentsEnabled)
            {
                upconverterInstrument.WideIOffset = upconverterModel.WideIOffset;
                upconverterInstrument.WideQOffset = upconverterModel.WideQOffset;
                upconverterInstrument.WideQuadratureAngleAdjustment = upconverterModel.WideQuadratureAngleAdjustment;
            }

            upconverterInstrument.Frequency = upconverterModel.Frequency;
            upconverterInstrument.Amplitude = upconverterModel.Amplitude;
            // Modulation is enabled unconditionally here, before the wide path below turns off the
            // digital, pulse and ARB sources.
            upconverterInstrument.ModulationEnabled = true;

            // IQPath is read-only and starts as Wide in UpconverterModel, so this branch runs
            // unless code assigns IQPath another value.
            if (upconverterModel.IQPath == IQPath.Wide)
            {
                //turn off before enabling greater than 2732
                SendNumber(":SOUR:DM:STAT", 0);

                //turn off pulse modulation prior to enabling I/Q
                if (upconverterInstrument.HardwareResource.Options.Contains("UNW") || upconverterInstrument.HardwareResource.Options.Contains("UNU"))
                {
                    upconverterInstrument.Send(":SOURce:PULM:STATe OFF");
                }

                //disable baseband modulation 
                upconverterInstrument.Send(":SOURce:RADio:ARB:STATe OFF");

                // turn off baseband generator I/Q adjustments
                upconverterInstrument.IQAdjustmentsEnabled = false;

                if (upconverterModel.WideIQAdjustmentsEnabled)
                {
                    upconverterInstrument.WideIOffset = upconverterModel.WideIOffset;
                    upconverterInstrument.WideQOffset = upconverterModel.WideQOffset;
                    upconverterInstrument.WideQuadratureAngleAdjustment = upconverterModel.WideQuadratureAngleAdjustment;
                }

                upconverterInstrument.WideIQAdjustmentsEnabled = upconverterModel.WideIQAdjustmentsEnabled;

                upconverterInstrument.WideIQEnable = upconverterModel.WideIQEnabled;

                upconverterInstrument.LowBandRFPath = upconverterModel.LowBandRFPath;

                // The mixer adjustment state is written first. When it is off, the level is still
                // reset to 0, so no earlier level stays on the instrument.
                upconverterInstrument.IQMixerLevelAdjustmentEnabled = upconverterModel.IQMixerLevelAdjustmentEnabled;

                if (upconverterModel.IQMixerLevelAdjustmentEnabled)
                {
                    upconverterInstrument.IQMixerLevel = upconverterModel.IQMixerLevel;
                }
                else
                {
                    upconverterInstrument.IQMixerLevel = 0;
                }
            }

            //set the marker to 'full power' because blanking has no meaning at this point.
            upconverterInstrument.Send(":SOURce:RADio:ARB:MARKer:RFBLank OFF");

            // With ALC on, only the bandwidth is sent; with it off, the power search mode and
            // reference are sent instead, matching the read-only states UpconverterModel.Couple
            // applies.
            upconverterInstrument.AlcEnabled = upconverterModel.AlcEnabled;

            if (upconverterModel.AlcEnabled)
            {
                upconverterInstrument.AlcBandwidth = upconverterModel.AlcBandwidth;
            }
            else
            {
                upconverterInstrument.PowerSearchMode = upconverterModel.PowerSearchMode;

                // A Peak reference is sent to the instrument as Manual; DoPowerSearch later
                // computes the peak voltage and writes it as the manual level.
                if (upconverterModel.PowerSearchReference == PowerSearchReference.Peak)
                {
                    upconverterInstrument.PowerSearchReference = PowerSearchReference.Manual;
                }
                else
                {
                    upconverterInstrument.PowerSearchReference = upconverterModel.PowerSearchReference;
                }

                // Only a Manual reference pushes the stored level here; for Peak the level comes
                // from DoPowerSearch.
                if (upconverterModel.PowerSearchReference == PowerSearchReference.Manual)
                {
                    upconverterInstrument.PowerSearchManualLevel = upconverterModel.PowerSearchManualLevel;
                }
            }

            upconverterInstrument.RFDuringPowerSearch = upconverterModel.RFDuringPowerSearch;            
            // *WAI holds later commands until earlier ones finish, so RF output is turned off only
            // after the configuration above has been processed; the model's RFOutputEnabled is not
            // applied here.
            upconverterInstrument.Send("*WAI;*IDN?");
            upconverterInstrument.RFOutputEnabled = false;
        }

        // single shot
        public void DoPowerSearch(InstrumentModel model,
            double rms,
            double awgOutputVoltage            
            )
        {            
            // Does nothing for a non-UpconverterModel, an empty Address or an ALC-enabled model,
            // so a search runs only on an addressed instrument with ALC off.
            UpconverterModel upconverterModel = model as UpconverterModel;
            if (upconverterModel == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(Address))
            {
                return;
            }

            // The peak level is rms times the AWG output voltage. For example, rms 0.7071 and 0.5
            // V give about 0.354, which replaces the stored manual level only for a Peak
            // reference.
            double peakVoltage = rms * awgOutputVoltage;

            if(upconverterModel.AlcEnabled)
            {
                return;
            }

            Send(":SOURce:POWer:Alc OFF");

            //If RF During Power Search is approximate, you *should* be able to just use
            //output voltage. Limitations are poor domain crossing in 81180B, combined with difficulty of accounting
            //for filtering without applying a constant offset.
            double psearchRefVoltage = upconverterModel.PowerSearchManualLevel;

            if (upconverterModel.PowerSearchReference == PowerSearchReference.Peak)
            {
                psearchRefVoltage = peakVoltage;
            }

            // For an Rms reference no level is written, and the instrument keeps whatever
            // reference level it already holds.
            if (upconverterModel.PowerSearchReference == PowerSearchReference.Peak ||
                upconverterModel.PowerSearchReference == PowerSearchReference.Manual)
            {                     
                PowerSearchManualLevel = psearchRefVoltage;
            }

            // The first *OPC? waits up to 20000 ms for earlier commands to finish, and the second
            // waits for the single search triggered between them to complete.
            Query("*OPC?", 20000);
            Send(":SOUR:POWer:ALC:SEARch ONCE");            
            Query("*OPC?", 20000);
        }

        /// <summary>
        /// A partial but quicker calibration that can be done as frequency bands change. Up to 2 minutes.
        /// </summary>
        public virtual void ExecuteDCCalibration(bool wideBand)
        {
            // Reconnects before calibrating and sends the command only when ModelNumberInfo.IsSG
            // accepts the model number; an empty Address makes the call a no-op.
            if (!string.IsNullOrEmpty(Address))
            {
                HardwareResource.UpdateConnection(this);

                if (ModelNumberInfo.IsSG(HardwareResource.ModelNumber))
                {
                    // wideBand true sends :CAL:WBIQ:DC and false sends :CAL:IQ:DC. The wait is
                    // 120000 ms, or TimeoutInMS when that is larger; with the default 6000 it is
                    // 120000.
                    Send(string.Format(":CAL:{0}IQ:DC", wideBand ? "WB" : ""));
                    Query("*OPC?", Math.Max(TimeoutInMS, 120000));
                }
            }
        }

        /// <summary>
        /// Same flow as ExecuteDCCalibration with the FULL command. For example, wb true gives
        /// :CAL:WBIQ:FULL, and the wait is the larger of TimeoutInMS and 100000 ms.
        /// </summary>
        public virtual void ExecuteFullCalibration(bool wb)
        {
            if (!string.IsNullOrEmpty(Address))
            {
                HardwareResource.UpdateConnection(this);

                if (ModelNumberInfo.IsSG(HardwareResource.ModelNumber))
                {
                    Send(string.Format(":CAL:{0}IQ:FULL", wb ? "WB" : ""));
                    Query("*OPC?", Math.Max(TimeoutInMS, 100000));  //100s max
                }
            }
        }




    }
}
