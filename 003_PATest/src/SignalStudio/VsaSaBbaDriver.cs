/*
 * Drives a vector signal analysis application attached to a signal analyzer to capture two
 * time-domain measurements: a "PowerSupply" measurement on baseband channels and an "RF"
 * measurement on one channel. Connect checks the analyzer's option string, then attaches to or
 * launches the application and rebuilds the "PAE_SA" hardware configuration around the analyzer
 * address. Setup or Setup2 then keeps exactly the "PowerSupply" and "RF" measurements bound to
 * "PAE_SA", sets their channels, spans, triggers and ranges, and auto-ranges each one against the
 * overload status bit. run or run2 then restarts each measurement with averaging and copies trace
 * data into the caller's measurement list, scaled by each channel's external gain and offset.
 * Calls must go Connect, then Setup or Setup2, then the matching run or run2, because they share
 * the fixed trace slots (0 and 1 for the supply, 2 for RF) and the index prefixes that
 * SetupHardwareConnection sets.
 */
using System;
using Agilent.SA.Vsa;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Models;
using System.Collections.ObjectModel;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// Specialises MultiChannelVsa for this two-measurement arrangement; the app object it drives
    /// is inherited from the base class, and every public step after Connect assumes Connect has
    /// already assigned it.
    /// </summary>
    public class VsaSaBbaDriver : MultiChannelVsa
    {
        /// <summary>
        /// Mask tested against each measurement's Status.Value after ranging; a nonzero result is
        /// treated as an ADC overload by the auto-range loops below.
        /// </summary>
        const int OverloadStatusBit = 0x200000;
        /// <summary>
        /// Resource string rebuilt from SaAddress in the constructor and used as the instrument id
        /// when the "PAE_SA" hardware group is created in Connect.
        /// </summary>
        public string VsaAddress;
        /// <summary>
        /// Bare host part of the constructor argument with the resource-string pieces stripped;
        /// Connect refuses to run when it is empty.
        /// </summary>
        public string SaAddress { get; set; }
        /// <summary>
        /// Prefix for trace data names of the "PowerSupply" measurement, e.g. "0:Main Time1";
        /// SetupHardwareConnection sets it to "0" or "1" from the measurement's position.
        /// </summary>
        string PowerSupplyIndex = "0";
        /// <summary>
        /// Same kind of prefix for the "RF" measurement; it always holds the other value of the
        /// pair, so the two never match after setup.
        /// </summary>
        string RFIndex = "0";
        /// <summary>
        /// The base class receives the raw address; only the derived fields below are normalised.
        /// </summary>
        public VsaSaBbaDriver(string address)
            :
            base(address)
        {
            // Upper-cases, then strips the pieces in this order: "TCPIP0::A::INST0::INSTR" becomes
            // "::A::INST0::INSTR", then "::A::::INSTR", then "::A::::", then "A". Because the
            // input is upper-cased first, "inst0" in lower case is also removed. A null argument
            // throws here.
            SaAddress = address.ToUpper().Replace("TCPIP0", "").Replace("INST0", "").Replace("INSTR", "").Replace("::", "");
            // Rebuilds the full resource string from the stripped host, so the short form "A" and
            // the full form give the same VsaAddress.
            VsaAddress = "TCPIP0::" + SaAddress + "::inst0::INSTR";
        }

        /// <summary>
        /// Sends the IEEE 488.2 "*OPT?" query through the inherited Query and returns the reply
        /// unchanged; Connect calls it only after base.Connect.
        /// </summary>
        string GetOptions()
        {
            string options = Query("*OPT?");
            return options;
        }

        /// <summary>
        /// Returns whatever span the "PowerSupply" measurement holds right now, which after Setup
        /// or Setup2 is the first list entry's BandWidth.
        /// </summary>
        public double maxmialSpan()

        {
            return app.Measurements ["PowerSupply"].Frequency.Span;
        }
       
        /// <summary>
        /// Connects to the analyzer, checks its options, gets an application instance and builds
        /// the hardware configurations the Setup methods rely on. Any failure inside the
        /// configuration block leaves as an InvalidOperationException carrying only the original
        /// message.
        /// </summary>
        public override void Connect()
        {
            
            // Checked before any connection is attempted, so a constructor argument that reduced
            // to nothing fails fast with a plain Exception.
            if (SaAddress == string.Empty)
            {
                throw new Exception("Signal analyzer address is empty");
            }
            // The options query below goes through the instrument connection opened here, so the
            // order of these two calls matters.
            base.Connect();
            string options = GetOptions();
            Log.WriteLine(TraceLevel.Info, "Options installed on signal analyzer: " + options);
            // Case-insensitive substring match on the whole option reply; the check runs before
            // any application is launched, so an unsuitable analyzer never starts one.
            if (!options.ToUpper().Contains("BBA"))
            {
                Log.WriteLine(TraceLevel.Error, "Signal Analyzer has no option BBA");
                throw new InvalidOperationException("Signal Analyzer has no option BBA");
            }
            bool existing = false;
            // StartNewCopy comes from the base class; when it is set, running instances are not
            // looked for and existing stays false.
            if (!StartNewCopy)
            {
                Log.WriteLine(TraceLevel.Info, "Trying to access currently runing VSA");
                ApplicationIdentifier[] instances = ApplicationFactory.GetRunningInstances();
                // Any running instance counts; there is no choice among several.
                existing = instances.Length > 0;
                Log.WriteLine(TraceLevel.Info, "Accessed currently runing VSA");
            }
            Log.WriteLine(TraceLevel.Info, "Trying to lunch a new VSA application");
            // Asks for a new instance only when no running one was found, e.g. StartNewCopy false
            // with one instance running gives newInstance false and reuses it.
            app = ApplicationFactory.Create(newInstance: !existing);
            app.IsVisible = true;
            Log.WriteLine(TraceLevel.Info, "New VSA application is lunched");
            bool configurationPlugin = false;
            bool systemPlugin = false;
            try
            {
                Log.WriteLine(TraceLevel.Info, "Configuring VSA hardware");
                // Points the selected measurement at "PAE_Sim" if that configuration exists, so
                // that measurement no longer uses "PAE_SA" when the removal loop below runs.
                foreach (HardwareConfiguration configuration in app.Hardware.Configurations)
                {
                    if (configuration.Name == "PAE_Sim")
                    {
                        configurationPlugin = true;
                        app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                        break;
                    }
                }
                if (!configurationPlugin)
                {
                    // Creates "PAE_Sim" with a single user-defined "USR::Stream" instrument group
                    // and applies it before selecting it, since the group must exist for the
                    // configuration to be usable.
                    app.Hardware.Configurations.Create("PAE_Sim");
                    app.Hardware.Configurations["PAE_Sim"].Groups.Create(new[] { new InstrumentId(InstrumentType.UserDefined, "USR::Stream") });
                    app.Hardware.Configurations["PAE_Sim"].Groups.ApplyChanges();
                    app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                }
                // Drops every measurement still bound to "PAE_SA", pausing it and waiting 300 ms
                // before removal, so the configuration can be rebuilt from scratch.
                foreach (Agilent.SA.Vsa.Measurement measurement in app.Measurements)
                {
                    if (measurement.SelectedAnalyzer == app.Hardware.Configurations["PAE_SA"])
                    {
                        measurement.Pause();
                        Thread.Sleep(300);
                        app.Measurements.Remove(measurement);
                    }
                }
                // Removes the old "PAE_SA" so the one created next uses the current VsaAddress
                // rather than an address from an earlier session.
                foreach (HardwareConfiguration configuration in app.Hardware.Configurations)
                {
                    if (configuration.Name == "PAE_SA")
                    {
                        app.Hardware.Configurations.Remove(configuration);
                    }
                }
                systemPlugin = false;
                // systemPlugin was just set to false, so this block runs on every Connect.
                if (!systemPlugin)
                {
                    app.Hardware.Configurations.Create("PAE_SA");
                    try
                    {
                        {
                            // Creates one user-defined instrument group from VsaAddress and
                            // applies it; a failure here falls through to a retry after hardware
                            // discovery.
                            app.Hardware.Configurations["PAE_SA"].Groups.Create(new[] { new InstrumentId(InstrumentType.UserDefined, VsaAddress) });
                            app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Runs a hardware discovery and repeats the same two steps once; if
                            // that also fails, a fixed message replaces the underlying error.
                            app.Hardware.Discover();
                            app.Hardware.Configurations["PAE_SA"].Groups.Create(new[] { new InstrumentId(InstrumentType.UserDefined, VsaAddress) });
                            app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                        }
                        catch
                        {
                            throw new InvalidOperationException("Can not find the instrument, need to find it and connect it firtly with keysight IO library suite tool");
                        }
                    }
                }
                Log.WriteLine(TraceLevel.Info, "VSA hardware configuration ready");
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                Log.WriteLine(TraceLevel.Error, "please check whether VSA has valid license");
                // Rewraps as InvalidOperationException with the message only, so the caller loses
                // the original exception type and stack.
                throw new InvalidOperationException(e.Message);
            }
        }
        /// <summary>
        /// Empty override: this driver applies no coupling between an instrument model and the
        /// current setting.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
        }
        /// <summary>
        /// Makes the application hold exactly the "PowerSupply" and "RF" measurements, both bound
        /// to "PAE_SA", and records their positions. The caller's list must have exactly two
        /// entries; the Setup methods treat entry 0 as the supply and entry 1 as RF.
        /// </summary>
        private void SetupHardwareConnection(List<Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            if (vsaMeasuerments.Count != 2)
            {
                Log.WriteLine(TraceLevel.Error, "Wrong configuration for measurements setup");
                throw new Exception("Wrong configuration for measurements setup");
            }
            try
            {
                bool isSetupPowerSupplyMeasurement = false;
                bool isSetupRFMeasurement = false;
                // Existing measurements with the expected names are kept and only re-pointed at
                // "PAE_SA" if they use another configuration; the flags record which ones were
                // found.
                foreach (Agilent.SA.Vsa.Measurement measurement in app.Measurements)
                {
                    string name = measurement.Name;
                    if (measurement.Name == "PowerSupply")
                    {
                        if (measurement.SelectedAnalyzer != app.Hardware.Configurations["PAE_SA"])
                        {
                            app.Measurements["PowerSupply"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                        }
                        isSetupPowerSupplyMeasurement = true;
                    }
                    if (measurement.Name == "RF")
                    {
                        if (measurement.SelectedAnalyzer != app.Hardware.Configurations["PAE_SA"])
                        {
                            app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                        }
                        isSetupRFMeasurement = true;
                    }
                }
                // Missing measurements are created as vector measurements and bound to "PAE_SA"
                // right away.
                if (!isSetupPowerSupplyMeasurement)
                {
                    app.Measurements.Create(typeof(VectorMeasurement), "PowerSupply");
                    app.Measurements["PowerSupply"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                }
                if (!isSetupRFMeasurement)
                {
                    app.Measurements.Create(typeof(VectorMeasurement), "RF");
                    app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                }
                // Removes any measurement with another name, leaving only the two expected ones.
                foreach (Agilent.SA.Vsa.Measurement measurement in app.Measurements)
                {
                    string name = measurement.Name;
                    if (measurement.Name != "PowerSupply" && measurement.Name != "RF")
                    {
                        app.Measurements.Remove(measurement);
                    }
                }
                // Position in the collection decides the trace-name prefix: if "RF" sits at
                // position 0, PowerSupplyIndex becomes "1" and the supply traces read "1:Main
                // Time1" and "1:Main Time2".
                if (app.Measurements[0].Name == "PowerSupply")
                {
                    PowerSupplyIndex = "0";
                    RFIndex = "1";
                }
                else
                {
                    PowerSupplyIndex = "1";
                    RFIndex = "0";
                }
                // Called only after the measurement set is final, so the display works from the
                // two measurements that remain.
                ResetDisplays();
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new InvalidOperationException(e.Message);
            }
        }

        /// <summary>
        /// Configures the two-channel supply arrangement: entry 0 of the list drives the supply
        /// measurement and entry 1 the RF one. Auto-ranging runs at the end, so every failure,
        /// including overload, comes back as InvalidOperationException.
        /// </summary>
        public override void Setup(List<Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            try
            {
                SetupHardwareConnection(vsaMeasuerments);
                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                // Maps logical input channels 2 and 3 onto the supply measurement's channels 0 and
                // 1, the two channels whose impedance is set below.
                app.Measurements["PowerSupply"].Input.ChangeLogicalChannels(new[] { 2, 3 });
                app.Measurements["PowerSupply"].Input.ChangeMeasurementChannels(new[] { 0, 1 });
                // Centre 0 on every channel makes the supply capture a baseband measurement around
                // DC.
                foreach (var channel in app.Measurements["PowerSupply"].Frequency.Channels)
                {
                    channel.Center = 0;
                }
                app.Measurements["PowerSupply"].Frequency.IsPointsAuto = true;
                // Span and capture length come from list entry 0; IsPointsAuto is set first so the
                // point count follows the span.
                app.Measurements["PowerSupply"].Frequency.Span = vsaMeasuerments[0].BandWidth;
                app.Measurements["PowerSupply"].Time.Length = vsaMeasuerments[0].CaptureTimeLength;
                // 1 MΩ when the caller's channel asks for _1_MOhms, otherwise 50 Ω; e.g. channel 0
                // at _1_MOhms and channel 1 at any other value give 1000000 and 50.
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Impedance = vsaMeasuerments[0].Channels[0].inputImpedance == InputImpedanceEnum._1_MOhms ? 1000000 : 50;
                app.Measurements["PowerSupply"].Input.Analog.Channels[1].Impedance = vsaMeasuerments[0].Channels[1].inputImpedance == InputImpedanceEnum._1_MOhms ? 1000000 : 50;
                // DC coupling with normal connection on both supply channels;
                // RefImpedanceIsConnection false keeps the reference impedance from following the
                // connection setting.
                foreach (var channel in app.Measurements["PowerSupply"].Input.Analog.Channels)
                {
                    channel.Coupling = AnalogChannelCoupling.Dc;
                    channel.Connection = AnalogChannelConnection.Normal;
                    channel.RefImpedanceIsConnection = false;
                }
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                // Both measurements use an external trigger at level 0.5, so captures wait on the
                // same external event.
                app.Measurements["PowerSupply"].Input.Trigger.Style = TriggerStyle.External;
                app.Measurements["PowerSupply"].Input.Trigger.ExternalLevel = .5;
                app.Measurements.SelectedItem = app.Measurements["RF"];
                // RF uses logical channel 1 alone as measurement channel 0, with centre frequency,
                // span and capture length taken from list entry 1.
                app.Measurements["RF"].Input.ChangeLogicalChannels(new[] { 1 });
                app.Measurements["RF"].Input.ChangeMeasurementChannels(new[] { 0 });
                app.Measurements["RF"].Frequency.Center = vsaMeasuerments[1].Frequency;
                app.Measurements["RF"].Frequency.IsPointsAuto = true;
                app.Measurements["RF"].Frequency.Span = vsaMeasuerments[1].BandWidth;
                app.Measurements["RF"].Time.Length = vsaMeasuerments[1].CaptureTimeLength;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["RF"].Input.Trigger.Style = TriggerStyle.External;
                app.Measurements["RF"].Input.Trigger.ExternalLevel = .5;
                // The RF input is set as a whole at 50 Ω, DC coupled, normal connection.
                app.Measurements["RF"].Input.Analog.Coupling = AnalogChannelCoupling.Dc;
                app.Measurements["RF"].Input.Analog.Impedance = 50;
                app.Measurements["RF"].Input.Analog.Connection = AnalogChannelConnection.Normal;
                app.Measurements["RF"].Input.Analog.RefImpedance = 50;
                // Supply first, then RF; each routine selects its own measurement and assigns its
                // own trace slots, 0 and 1 for the supply and 2 for RF.
                AutoRangeForPowerSupplySignalMeasurement();
                AutoRangeForRFSignalMeasurement();
                // Hides every trace left without data so only the assigned traces show.
                foreach (Agilent.SA.Vsa.Trace trace in app.Display.Traces)
                {
                    if (trace.DataName == "No Data")
                    {
                        trace.IsVisible = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new InvalidOperationException(e.Message);
            }
        }

        /// <summary>
        /// Single-channel variant of Setup: the supply measurement gets only logical channel 2 and
        /// only trace 0. It pairs with run2, which later measures the same channel a second way to
        /// fill the supply's second channel.
        /// </summary>
        public void Setup2(List<Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            try
            {
                SetupHardwareConnection(vsaMeasuerments);
                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                app.Measurements["PowerSupply"].Input.ChangeLogicalChannels(new[] { 2 });
                app.Measurements["PowerSupply"].Input.ChangeMeasurementChannels(new[] { 0 });
                app.Measurements["PowerSupply"].Frequency.Channels[0].Center = 0;
                app.Measurements["PowerSupply"].Frequency.IsPointsAuto = true;
                app.Measurements["PowerSupply"].Frequency.Span = vsaMeasuerments[0].BandWidth;
                app.Measurements["PowerSupply"].Time.Length = vsaMeasuerments[0].CaptureTimeLength;
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Impedance = vsaMeasuerments[0].Channels[0].inputImpedance == InputImpedanceEnum._1_MOhms ? 1000000 : 50;
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Coupling = AnalogChannelCoupling.Dc;
                // Normal connection is set here on each call, which undoes the Differential
                // connection that run2 leaves on this channel.
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Connection = AnalogChannelConnection.Normal;
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].RefImpedanceIsConnection = false;
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["PowerSupply"].Input.Trigger.Style = TriggerStyle.External;
                app.Measurements["PowerSupply"].Input.Trigger.ExternalLevel = .5;
                app.Measurements.SelectedItem = app.Measurements["RF"];
                app.Measurements["RF"].Input.ChangeLogicalChannels(new[] { 1 });
                app.Measurements["RF"].Input.ChangeMeasurementChannels(new[] { 0 });
                app.Measurements["RF"].Frequency.Center = vsaMeasuerments[1].Frequency;
                app.Measurements["RF"].Frequency.IsPointsAuto = true;
                app.Measurements["RF"].Frequency.Span = vsaMeasuerments[1].BandWidth;
                app.Measurements["RF"].Time.Length = vsaMeasuerments[1].CaptureTimeLength;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.None;
                app.Measurements["RF"].Input.Trigger.Style = TriggerStyle.External;
                app.Measurements["RF"].Input.Trigger.ExternalLevel = .5;
                app.Measurements["RF"].Input.Analog.Coupling = AnalogChannelCoupling.Dc;
                app.Measurements["RF"].Input.Analog.Impedance = 50;
                app.Measurements["RF"].Input.Analog.Connection = AnalogChannelConnection.Normal;
                app.Measurements["RF"].Input.Analog.RefImpedance = 50;
                // Uses the one-trace supply routine, since only one supply channel exists in this
                // arrangement.
                AutoRangeForPowerSupplySignalMeasurement2();
                AutoRangeForRFSignalMeasurement();
                foreach (Agilent.SA.Vsa.Trace trace in app.Display.Traces)
                {
                    if (trace.DataName == "No Data")
                    {
                        trace.IsVisible = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new InvalidOperationException(e.Message);
            }
        }

        /// <summary>
        /// Ranges the supply input in three steps: instrument auto-range, a range set from the
        /// measured peak, then a second auto-range followed by overload checks. Trace 0 and trace 1
        /// show the two supply channels in Log format, and the measurement runs continuously with
        /// 10-sample exponential averaging until the end.
        /// </summary>
        private void AutoRangeForPowerSupplySignalMeasurement()
        {
            app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
            app.Display.Traces[0].DataName = PowerSupplyIndex + ":Main Time1";
            app.Display.Traces[1].DataName = PowerSupplyIndex + ":Main Time2";
            app.Display.Traces[0].Format = TraceFormatType.Log;
            app.Display.Traces[1].Format = TraceFormatType.Log;
            app.Measurements["PowerSupply"].IsContinuous = true;
            app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply"].Average.Count = 10;
            app.Measurements["PowerSupply"].Resume();
            System.Threading.Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.AutoRange();
            // WaitForMeasurementDone comes from the base class; a false result aborts ranging
            // before any trace data is read.
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            // Only trace 0 sets the peak, so the second channel relies on the following
            // auto-range. Max throws if the trace holds no samples.
            double max = app.Display.Traces[0].MeasurementData.DoubleData.Max();
            // Peak plus 0.1 as headroom, e.g. a peak of 1.2 sets a range of 1.3.
            app.Measurements["PowerSupply"].Input.Analog.Range = max + .1;
            System.Threading.Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.AutoRange();
            Thread.Sleep(1000);
            // Overload is read after a fixed 1 s wait rather than after a completion wait.
            bool isOverloaded = ((int)app.Measurements["PowerSupply"].Status.Value & OverloadStatusBit) != 0;
            var range = app.Measurements["PowerSupply"].Input.Analog.Range;
            // Raises the range by 0.1 per pass until the overload clears or the range passes 5.
            // Starting at 4.9 and still overloaded, the passes try 5.0 and then 5.1, and the next
            // check exits the loop.
            while (isOverloaded)
            {
                if (range > 5)
                {
                    break;
                }
                range = range + .1;
                var oldRange = app.Measurements["PowerSupply"].Input.Analog.Range;
                {
                    app.Measurements["PowerSupply"].Input.Analog.Range = range;
                    // If the instrument keeps the old range, for example by rounding the request,
                    // no new capture is taken and the overload flag stays as it was, so the next
                    // pass asks for a larger value.
                    if (app.Measurements["PowerSupply"].Input.Analog.Range != oldRange)
                    {
                        app.Measurements["PowerSupply"].Resume();
                        if (!WaitForMeasurementDone())
                        {
                            throw new InvalidOperationException("Failed to auto range.");
                        }
                        isOverloaded = ((int)app.Measurements["PowerSupply"].Status.Value & OverloadStatusBit) != 0;
                    }
                }
            }
            // Leaving the loop by the range limit while still overloaded is the only way this
            // throws.
            if (isOverloaded)
            {
                throw new InvalidOperationException("ADC of signal analyzer is overloaded,  please adjust the scalling circuits");
            }
            app.Display.Traces[0].YScaleAuto();
            app.Display.Traces[1].YScaleAuto();
            Thread.Sleep(2000);
            // Continuous mode ends only after the 2 s display settle, leaving the measurement
            // stopped for run.
            app.Measurements["PowerSupply"].IsContinuous = false;
        }

        /// <summary>
        /// Same ranging steps as AutoRangeForPowerSupplySignalMeasurement, but only trace 0 is
        /// assigned and rescaled, matching the single supply channel Setup2 configures.
        /// </summary>
        private void AutoRangeForPowerSupplySignalMeasurement2()
        {
            app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
            app.Display.Traces[0].DataName = PowerSupplyIndex + ":Main Time1";
            app.Display.Traces[0].Format = TraceFormatType.Log;
            app.Measurements["PowerSupply"].IsContinuous = true;
            app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply"].Average.Count = 10;
            app.Measurements["PowerSupply"].Resume();
            System.Threading.Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.AutoRange();
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            double max = app.Display.Traces[0].MeasurementData.DoubleData.Max();
            app.Measurements["PowerSupply"].Input.Analog.Range = max + .1;
            System.Threading.Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.AutoRange();
            Thread.Sleep(1000);
            bool isOverloaded = ((int)app.Measurements["PowerSupply"].Status.Value & OverloadStatusBit) != 0;
            var range = app.Measurements["PowerSupply"].Input.Analog.Range;
            while (isOverloaded)
            {
                if (range > 5)
                {
                    break;
                }
                range = range + .1;
                var oldRange = app.Measurements["PowerSupply"].Input.Analog.Range;
                {
                    app.Measurements["PowerSupply"].Input.Analog.Range = range;
                    if (app.Measurements["PowerSupply"].Input.Analog.Range != oldRange)
                    {
                        app.Measurements["PowerSupply"].Resume();
                        if (!WaitForMeasurementDone())
                        {
                            throw new InvalidOperationException("Failed to auto range.");
                        }
                        isOverloaded = ((int)app.Measurements["PowerSupply"].Status.Value & OverloadStatusBit) != 0;
                    }
                }
            }
            if (isOverloaded)
            {
                throw new InvalidOperationException("ADC of signal analyzer is overloaded,  please adjust the scalling circuits");
            }
            app.Display.Traces[0].YScaleAuto();
            Thread.Sleep(2000);
            app.Measurements["PowerSupply"].IsContinuous = false;
        }

        /// <summary>
        /// Ranges the RF input on trace 2 with a single instrument auto-range, then sets the range
        /// to the peak plus 0.3, e.g. a peak of 0.8 gives 1.1. Any remaining overload is stepped
        /// away in 0.5 increments up to the same limit of 5.
        /// </summary>
        private void AutoRangeForRFSignalMeasurement()
        {
            app.Measurements.SelectedItem = app.Measurements["RF"];
            app.Display.Traces[2].DataName = RFIndex + ":Main Time1";
            app.Display.Traces[2].Format = TraceFormatType.Log;
            app.Measurements["RF"].IsContinuous = true;
            app.Measurements["RF"].Average.Style = AverageStyle.Exponential;
            app.Measurements["RF"].Average.Count = 10;
            app.Measurements["RF"].Resume();
            System.Threading.Thread.Sleep(500);
            app.Measurements["RF"].Input.Analog.AutoRange();
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            // The trace is rescaled before and after the range change so the display follows the
            // new range.
            app.Display.Traces[2].YScaleAuto();
            double max = app.Display.Traces[2].MeasurementData.DoubleData.Max();
            app.Measurements["RF"].Input.Analog.Range = max + .3;
            app.Display.Traces[2].YScaleAuto();
            System.Threading.Thread.Sleep(500);
            // Status is read 500 ms after the range change, without a completion wait.
            bool isOverloaded = ((int)app.Measurements["RF"].Status.Value & OverloadStatusBit) != 0;
            var range = app.Measurements["RF"].Input.Analog.Range;
            while (isOverloaded)
            {
                if (range > 5)
                {
                    break;
                }
                range = range + .5;
                var oldRange = app.Measurements["RF"].Input.Analog.Range;
                {
                    app.Measurements["RF"].Input.Analog.Range = range;
                    if (app.Measurements["RF"].Input.Analog.Range != oldRange)
                    {
                        app.Measurements["RF"].Resume();
                        if (!WaitForMeasurementDone())
                        {
                            throw new InvalidOperationException("Failed to auto range.");
                        }
                        isOverloaded = ((int)app.Measurements["RF"].Status.Value & OverloadStatusBit) != 0;
                    }
                }
            }
            // Unlike the supply routines, this does not throw if the overload remains after the
            // loop; it stops continuous mode and rescales trace 0.
            app.Measurements["RF"].IsContinuous = false;
            app.Display.Traces[0].YScaleAuto();
            System.Threading.Thread.Sleep(500);
        }


        /// <summary>
        /// Captures both measurements one after another and writes the results into the caller's
        /// list: supply traces 0 and 1 go to entry 0's two channels, and trace 2 goes to entry 1's
        /// channel. Each capture uses 30-sample TRMS averaging and a fixed 2 s wait instead of a
        /// completion check.
        /// </summary>
        public override void run(List<Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            try
            {
                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                app.Measurements["PowerSupply"].Average.Style = AverageStyle.TRMS;
                app.Measurements["PowerSupply"].Average.Count = 30;
                app.Measurements["PowerSupply"].IsContinuous = true;
                app.Measurements["PowerSupply"].Resume();
                // Restarts only the supply measurement so averaging begins again under the new
                // settings without touching RF.
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["PowerSupply"] }));
                Thread.Sleep(2000);
                var data = app.Display.Traces[0].MeasurementData.DoubleData;
                // Each sample becomes sample × gain + offset for that channel, e.g. 0.5 with gain
                // 2 and offset 0.1 gives 1.1.
                vsaMeasuerments[0].Channels[0].rawIQData = data.Select<double, double>(i => i * vsaMeasuerments[0].Channels[0].ExternalCircuitsGain + vsaMeasuerments[0].Channels[0].ExternalCircuitsOffset).ToArray();
                data = app.Display.Traces[1].MeasurementData.DoubleData;
                vsaMeasuerments[0].Channels[1].rawIQData = data.Select<double, double>(i => i * vsaMeasuerments[0].Channels[1].ExternalCircuitsGain + vsaMeasuerments[0].Channels[1].ExternalCircuitsOffset).ToArray();
                app.Measurements.SelectedItem = app.Measurements["RF"];
                app.Measurements["RF"].Average.Style = AverageStyle.TRMS;
                app.Measurements["RF"].Average.Count = 30;
                app.Measurements["RF"].IsContinuous = true;
                app.Measurements["RF"].Resume();
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["RF"] }));
                Thread.Sleep(2000);
                // RF data is stored as read, with no external gain or offset applied.
                vsaMeasuerments[1].Channels[0].rawIQData = app.Display.Traces[2].MeasurementData.DoubleData;
                // The RF measurement is left running continuously when this returns.
                app.Measurements["RF"].IsContinuous = true;
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new InvalidOperationException(e.Message);
            }
        }

        /// <summary>
        /// Counterpart of run for the Setup2 arrangement: the first supply channel and RF are
        /// captured as in run. Then the same supply channel is switched to Differential connection,
        /// re-ranged and captured again, and that second capture fills entry 0's second channel.
        /// </summary>
        public void run2(List<Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            try
            {
                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                app.Measurements["PowerSupply"].Average.Style = AverageStyle.TRMS;
                app.Measurements["PowerSupply"].Average.Count = 30;
                app.Measurements["PowerSupply"].IsContinuous = true;
                app.Measurements["PowerSupply"].Resume();
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["PowerSupply"] }));
                Thread.Sleep(2000);
                var data = app.Display.Traces[0].MeasurementData.DoubleData;
                vsaMeasuerments[0].Channels[0].rawIQData = data.Select<double, double>(i => i * vsaMeasuerments[0].Channels[0].ExternalCircuitsGain + vsaMeasuerments[0].Channels[0].ExternalCircuitsOffset).ToArray();
                app.Measurements.SelectedItem = app.Measurements["RF"];
                app.Measurements["RF"].Average.Style = AverageStyle.TRMS;
                app.Measurements["RF"].Average.Count = 30;
                app.Measurements["RF"].IsContinuous = true;
                app.Measurements["RF"].Resume();
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["RF"] }));
                Thread.Sleep(2000);
                vsaMeasuerments[1].Channels[0].rawIQData = app.Display.Traces[2].MeasurementData.DoubleData;
                app.Measurements["RF"].IsContinuous = true;
                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                // From here on the single supply channel is measured with Differential connection;
                // it stays that way until Setup2 sets it back to Normal.
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Connection = AnalogChannelConnection.Differential;
                // Exponential averaging runs while the input settles and auto-ranges; TRMS is set
                // again before the final restart, so the stored data is a TRMS average.
                app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
                app.Measurements["PowerSupply"].Average.Count = 30;
                app.Measurements["PowerSupply"].IsContinuous = true;
                app.Measurements["PowerSupply"].Resume();
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["PowerSupply"] }));
                System.Threading.Thread.Sleep(500);
                app.Measurements["PowerSupply"].Input.Analog.AutoRange();
                app.Measurements["PowerSupply"].Average.Style = AverageStyle.TRMS;
                app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new[] { app.Measurements["PowerSupply"] }));
                System.Threading.Thread.Sleep(2000);
                app.Display.Traces[0].YScaleAuto();
                System.Threading.Thread.Sleep(1000);
                data = app.Display.Traces[0].MeasurementData.DoubleData;
                // The differential capture is scaled with channel 1's gain and offset, so each
                // channel entry keeps its own calibration even though both come from trace 0.
                vsaMeasuerments[0].Channels[1].rawIQData = data.Select<double, double>(i => i * vsaMeasuerments[0].Channels[1].ExternalCircuitsGain + vsaMeasuerments[0].Channels[1].ExternalCircuitsOffset).ToArray();
            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new InvalidOperationException(e.Message);
            }
        }
  
    }
}
