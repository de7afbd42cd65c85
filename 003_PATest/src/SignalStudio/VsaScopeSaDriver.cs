/*
 * Drives a vector signal analysis application so that one run captures a two-channel power-supply
 * waveform through an oscilloscope and an RF waveform through a signal analyzer. Connect must run
 * first: it creates the application instance and makes sure hardware configurations named PAE_Sim,
 * PAE_Scope and PAE_SA exist and point at the given addresses. Setup then binds the "PowerSupply"
 * and "RF" measurements to those configurations and deletes every other measurement. It applies
 * the caller's bandwidth, capture length and impedance values, and auto-ranges each input by
 * stepping the range up while a status bit stays set. run restarts both measurements together,
 * waits for the power-supply averaging to finish, and copies display traces 0–2 back into the
 * caller's measurement objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.Vsa;
using System.Diagnostics;
using System.Threading;
using System.Collections.ObjectModel;
using Caliburn.Micro;
using System.IO;
using System.Xml.Serialization;


namespace SignalStudio
{
    public class VsaScopeSaDriver : MultiChannelVsa
    { 
        /// <summary>
        /// Either a bare host or a full VISA resource string; Connect rewrites a bare value in
        /// place, so after Connect these hold the wrapped form.
        /// </summary>
        public string ScopeAddress { set; get; }
        public string SaAddress { set; get; }

        public SignalStudio.Hardware.MultiChannelAnalyzer.CurrentProblingEnum CurrentProblingType { set; get; }
        /// <summary>
        /// Position of the PowerSupply and RF measurements in app.Measurements, kept as text. Setup
        /// sets them to "0" or "1", and they become the prefix of trace DataName strings such as
        /// "1:Main Time1", which binds each trace to the right measurement.
        /// </summary>
        string PowerSupplyIndex = "0";
        string RFIndex = "0";
        public List<Instrument> drivers = new List<Instrument>();

        /// <summary>
        /// Single-bit mask (2^21) tested against the measurement's Status value; while that bit is
        /// set, the auto-range loops keep raising the input range.
        /// </summary>
        private const int RangingStatusMask = 2097152;

        public VsaScopeSaDriver()
        {

        }

        public override void Connect()
        {
            if (ScopeAddress == string.Empty)
            {
                throw new Exception("Scope address is empty");
            }
            if (SaAddress == string.Empty)
            {
                throw new Exception("Signal analyzer address is empty");
            }

            // Any address lacking either the "TCPIP0" part or the "inst0::INSTR" part is wrapped
            // as a TCP/IP resource, e.g. "X" becomes "TCPIP0::X::inst0::INSTR"; the same rule is
            // applied to the scope address next.
            if ((!SaAddress.Contains("TCPIP0")) || (!SaAddress.Contains("inst0::INSTR")))
            {
                SaAddress = "TCPIP0::" + SaAddress + "::inst0::INSTR";
            }
            if ((!ScopeAddress.Contains("TCPIP0")) || (!ScopeAddress.Contains("inst0::INSTR")))
            {
                ScopeAddress = "TCPIP0::" + ScopeAddress + "::inst0::INSTR";
            }
            try
            {
                bool noNeedStartNewCopy = false;
                // The running instances are only checked when StartNewCopy is false; if at least
                // one exists, Create is asked not to start a new copy, otherwise a new copy is
                // requested.
                if (!StartNewCopy)
                {
                    ApplicationIdentifier[] alreadyStartedInstance = ApplicationFactory.GetRunningInstances();
                    noNeedStartNewCopy = alreadyStartedInstance.Length > 0;
                }
                // create VSA on screen
                app = ApplicationFactory.Create(!noNeedStartNewCopy, null, null, -1);
                app.IsVisible = true;

                // Each flag records whether a named hardware configuration was found, so the
                // creation blocks after the loops run only for configurations that were missing.
                bool alreadyExistVSAConfigurationForSA = false;
                bool alreadyExistVSAConfigurationForScope = false;
                bool alreadyExistVSAConfigurationForStream = false;
                foreach (HardwareConfiguration histHardwareConfig in app.Hardware.Configurations)
                {
                    if (histHardwareConfig.Name == "PAE_Sim")
                    {
                        alreadyExistVSAConfigurationForStream = true;
                        app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                        break;
                    }
                }
                // PAE_Sim holds a single TCP/IP instrument with the id "USR::Stream". It becomes
                // the analyzer of the currently selected measurement whether it was found above or
                // just created here.
                if (!alreadyExistVSAConfigurationForStream)
                {
                    app.Hardware.Configurations.Create("PAE_Sim");
                    app.Hardware.Configurations["PAE_Sim"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, "USR::Stream") });
                    app.Hardware.Configurations["PAE_Sim"].Groups.ApplyChanges();
                    app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                }
    
                // An existing PAE_Scope is kept only if its first group's first instrument already
                // has the scope's TCP/IP id. An id mismatch, an empty first group or no groups at
                // all each cause it to be removed and built again from the current ScopeAddress.
                foreach (HardwareConfiguration histHardwareConfig in app.Hardware.Configurations)
                {
                    if (histHardwareConfig.Name == "PAE_Scope")
                    {
                        if ((app.Hardware.Configurations["PAE_Scope"].Groups.Count > 0) && (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments.Count > 0))
                        {
                            if (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments[0].Id != new InstrumentId(InstrumentType.Tcpip, ScopeAddress))
                            {
                                app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                                app.Hardware.Configurations.Create("PAE_Scope");
                                app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, ScopeAddress) });
                                app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                            }
                        }
                        else if ((app.Hardware.Configurations["PAE_Scope"].Groups.Count > 0) && (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments.Count == 0))
                        {
                            app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                            app.Hardware.Configurations.Create("PAE_Scope");
                            app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, ScopeAddress) });
                            app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                        }
                        else
                        {
                            app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                            app.Hardware.Configurations.Create("PAE_Scope");
                            app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, ScopeAddress) });
                            app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                        }
                        // Set after a rebuild as well, so the fallback creation further down is
                        // skipped; break ends the enumeration right after the configuration
                        // collection may have been changed by Remove and Create.
                        alreadyExistVSAConfigurationForScope = true;
                        break;
                    }
                }
                // Same check-and-rebuild rule as for PAE_Scope, here compared against SaAddress.
                foreach (HardwareConfiguration histHardwareConfig in app.Hardware.Configurations)
                {
                    if (histHardwareConfig.Name == "PAE_SA")
                    {
                        if ((app.Hardware.Configurations["PAE_SA"].Groups.Count > 0) && (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments.Count > 0))
                        {
                            if (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments[0].Id != new InstrumentId(InstrumentType.Tcpip, SaAddress))
                            {
                                app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                                app.Hardware.Configurations.Create("PAE_SA");
                                app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, SaAddress) });
                                app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                            }
                        }
                        else if ((app.Hardware.Configurations["PAE_SA"].Groups.Count > 0) && (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments.Count == 0))
                        {
                            app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                            app.Hardware.Configurations.Create("PAE_SA");
                            app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, SaAddress) });
                            app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                        }
                        else
                        {
                            app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                            app.Hardware.Configurations.Create("PAE_SA");
                            app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, SaAddress) });
                            app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                        }
                        alreadyExistVSAConfigurationForSA = true;
                        break;
                    }
                }

                // Fallbacks for configurations not found above; each gets one group holding one
                // TCP/IP instrument, and ApplyChanges commits that group.
                if (!alreadyExistVSAConfigurationForScope)
                {
                    app.Hardware.Configurations.Create("PAE_Scope");
                    app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, ScopeAddress) });
                    app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                }
                if (!alreadyExistVSAConfigurationForSA)
                {
                    app.Hardware.Configurations.Create("PAE_SA");
                    app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Tcpip, SaAddress) });
                    app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                }
                
            }
            catch (Exception ex)
            {
                // A failure in any application or configuration call is logged and rethrown as a
                // plain Exception carrying the original message, so callers see one exception
                // type.
                Log.WriteLine(TraceLevel.Error, "failed to configure the VSA to connect scope and SA");
                throw new Exception("failed to configure the VSA to connect scope and SA: " + ex.Message);
            }
            Log.WriteLine(TraceLevel.Info, "Both scope and signal analyzer are connected");
        }

        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            // nothing to coupling here
        }

        public override void Setup(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {

            // Exactly two entries are expected. Index 0 describes the power-supply capture and
            // must have at least two Channels, and index 1 describes the RF capture. Any other
            // count stops here, before the application is touched.
            if (vsaMeasuerments.Count != 2)
            {
                Log.WriteLine(TraceLevel.Error, "Wrong configuration for measurements setup");
                throw new Exception("Wrong configuration for measurements setup");
            }

            try
            {
                //clear existing measurements other than power and RF
                bool powerSupplyMeasurementExist = false;
                bool RFMeasurementExist = false;

                // Existing PowerSupply and RF measurements are reused and only re-pointed when
                // bound to a different analyzer, so repeated Setup calls do not duplicate them.
                // The PAE_Scope and PAE_SA configurations looked up here are the ones Connect
                // creates.
                foreach (Measurement measure in app.Measurements)
                {
                    String name = measure.Name;
                    if (measure.Name == "PowerSupply")
                    {

                        if (measure.SelectedAnalyzer != app.Hardware.Configurations["PAE_Scope"])
                        {
                            app.Measurements["PowerSupply"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                        }
                        
                        powerSupplyMeasurementExist = true;
                    }
                    if (measure.Name == "RF")
                    {
                        if (measure.SelectedAnalyzer != app.Hardware.Configurations["PAE_SA"])
                        {
                            app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                        }
                        RFMeasurementExist = true;
                    }             
                }

                if (!powerSupplyMeasurementExist)
                {
                    // create it for power supply signal
                    app.Measurements.Create(typeof(VectorMeasurement), "PowerSupply");
                    app.Measurements["PowerSupply"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                }

                if (!RFMeasurementExist)
                {
                    // create it for RF signal
                    app.Measurements.Create(typeof(VectorMeasurement), "RF");
                    app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                }

                // Every measurement not named PowerSupply or RF is deleted, leaving exactly two,
                // so the index test below only has to look at position 0.
                foreach (Measurement measure in app.Measurements)
                {
                    String nameA = measure.Name;
                    if (measure.Name != "PowerSupply" && measure.Name != "RF")
                    {
                        app.Measurements.Remove(measure);
                    }
                }

                // Example: if RF was created first, it sits at position 0, which gives RFIndex "0"
                // and PowerSupplyIndex "1".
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


                ResetDisplays();

                app.Measurements.SelectedItem = app.Measurements["PowerSupply"];
                // Two logical channels feed the power-supply measurement; their hardware channel
                // numbers come from the first two Channels of entry 0.
                app.Measurements["PowerSupply"].Input.ChangeLogicalChannels(new int[] { 1, 2 });
                app.Measurements["PowerSupply"].Input.ChangeMeasurementChannels(new int[] { vsaMeasuerments[0].Channels[0].channelNumber, vsaMeasuerments[0].Channels[1].channelNumber });
                // Every frequency channel of the power-supply measurement is centered at 0, while
                // span and capture length are taken from entry 0.
                foreach (FrequencyChannel freqchannel in app.Measurements["PowerSupply"].Frequency.Channels)
                {
                    freqchannel.Center = 0;
                }
                app.Measurements["PowerSupply"].Frequency.IsPointsAuto = true;
                app.Measurements["PowerSupply"].Frequency.Span = vsaMeasuerments[0].BandWidth;
                app.Measurements["PowerSupply"].Time.Length = vsaMeasuerments[0].CaptureTimeLength;
                // Impedance is 1e6 ohms only for the _1_MOhms setting; any other enum value falls
                // back to 50 ohms.
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Impedance = vsaMeasuerments[0].Channels[0].inputImpedance == Hardware.MultiChannelAnalyzer.InputImpedanceEnum._1_MOhms ? 1e6 : 50;
                app.Measurements["PowerSupply"].Input.Analog.Channels[1].Impedance = vsaMeasuerments[0].Channels[1].inputImpedance == Hardware.MultiChannelAnalyzer.InputImpedanceEnum._1_MOhms ? 1e6 : 50;

                foreach (AnalogChannel analog in app.Measurements["PowerSupply"].Input.Analog.Channels)
                {
                    analog.Coupling = AnalogChannelCoupling.Dc;
                    analog.Connection = AnalogChannelConnection.Direct;
                    analog.RefImpedanceIsConnection = false;
                }
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["PowerSupply"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["PowerSupply"].Input.Trigger.Style = TriggerStyle.Manual;
                app.Measurements["PowerSupply"].Input.Trigger.ExternalLevel = 0.5;

#region setup the RF signal SA 
                // The RF measurement uses one logical channel on hardware channel 0 and is
                // centered at the frequency of entry 1, unlike the power-supply measurement, which
                // is centered at 0.
                app.Measurements.SelectedItem = app.Measurements["RF"];

                app.Measurements["RF"].Input.ChangeLogicalChannels(new int[] { 1 });
                app.Measurements["RF"].Input.ChangeMeasurementChannels(new int[] { 0 });
                app.Measurements["RF"].Frequency.Center = vsaMeasuerments[1].Frequency;
                app.Measurements["RF"].Frequency.IsPointsAuto = true;
                app.Measurements["RF"].Frequency.Span = vsaMeasuerments[1].BandWidth;
                app.Measurements["RF"].Time.Length = vsaMeasuerments[1].CaptureTimeLength;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Auto;
                app.Measurements["RF"].Input.Trigger.Style = TriggerStyle.Manual;
                app.Measurements["RF"].Input.Trigger.ExternalLevel = 0.5;


                app.Measurements["RF"].Input.Analog.Coupling = AnalogChannelCoupling.Dc;
                app.Measurements["RF"].Input.Analog.Impedance = 50;
                app.Measurements["RF"].Input.Analog.Connection = AnalogChannelConnection.Direct;
                app.Measurements["RF"].Input.Analog.RefImpedance = 50;

#endregion

                // Power-supply ranging runs first and binds traces 0 and 1, then RF ranging binds
                // trace 2; run later reads exactly these three trace slots.
                AutoRangeForPowerSupplySignalMeasurement();

                AutoRangeForRFSignalMeasurement();

                // Any trace whose DataName is "No Data" is hidden.
                foreach (Agilent.SA.Vsa.Trace trace in app.Display.Traces)
                {
                    if (trace.DataName == "No Data")
                    {
                        trace.IsVisible = false;
                    }
                }
  

            }
            catch (Exception e)
            {
                // Errors are logged and rethrown as a plain Exception carrying the same message.
                Log.WriteLine(TraceLevel.Error, e.Message);
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Each power-supply channel goes through the same sequence. Bind a trace, run
        /// continuously, auto-range, set the range just above the captured peak, auto-range again,
        /// then step the range up while the status mask bit stays set. Trace 0 shows the first
        /// channel and trace 1 shows the second.
        /// </summary>
        private void AutoRangeForPowerSupplySignalMeasurement()
        {
            app.Display.Traces[0].DataName = PowerSupplyIndex + ":Main Time1";
            app.Display.Traces[0].Format = TraceFormatType.Adc1;

            app.Measurements["PowerSupply"].IsContinuous = true;
            app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply"].Resume();
            Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.Channels[0].AutoRange();
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            // The range is set just above the peak of the captured samples, e.g. a peak of 1.3
            // gives 1.5; this value goes to the measurement-wide analog range. Max throws if the
            // trace holds no samples.
            double dMax1 = app.Display.Traces[0].MeasurementData.DoubleData.Max();
            app.Measurements["PowerSupply"].Input.Analog.Range = dMax1 + 0.2;
            Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.Channels[0].AutoRange();
            Thread.Sleep(1000);

            // Status.Value is cast to int and masked; a nonzero result keeps the loop below
            // raising the range.
            bool flag = (((int)app.Measurements["PowerSupply"].Status.Value) & RangingStatusMask) != 0;
            double input1 = app.Measurements["PowerSupply"].Input.Analog.Range;
            // Each pass adds 0.05 to the requested range. The measurement is rerun and the status
            // rechecked only when the instrument actually changed the range; otherwise the next
            // pass simply tries a higher value. The loop ends once the bit clears or the value has
            // passed 5, so the largest value requested is at most one step above 5.
            while (flag)
            {
                if (input1 > 5)
                {
                    break;
                }
                input1 = input1 + 0.05;
                double oldRange1 = app.Measurements["PowerSupply"].Input.Analog.Range;
                app.Measurements["PowerSupply"].Input.Analog.Channels[0].Range = input1;
                if (app.Measurements["PowerSupply"].Input.Analog.Channels[0].Range != oldRange1)
                {
                    app.Measurements["PowerSupply"].Resume();
                    if (!WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }

                    flag = (((int)app.Measurements["PowerSupply"].Status.Value) & RangingStatusMask) != 0;
                }


            }

            app.Display.Traces[0].YScaleAuto();
            Thread.Sleep(1000);


            // Same sequence for the second channel on trace 1. Here the margin over the peak is
            // 0.002 rather than 0.2 and is applied to Channels[1] only, e.g. a peak of 0.010 gives
            // 0.012.
            app.Display.Traces[1].DataName = PowerSupplyIndex + ":Main Time2";
            app.Display.Traces[1].Format = TraceFormatType.Adc1;

            app.Measurements["PowerSupply"].IsContinuous = true;
            app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply"].Resume();
            Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.Channels[1].AutoRange();
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            double dMax2 = app.Display.Traces[1].MeasurementData.DoubleData.Max();
            app.Measurements["PowerSupply"].Input.Analog.Channels[1].Range = dMax2 + 0.002;
            Thread.Sleep(500);
            app.Measurements["PowerSupply"].Input.Analog.Channels[1].AutoRange();
            Thread.Sleep(1000);

            flag = (((int)app.Measurements["PowerSupply"].Status.Value) & RangingStatusMask) != 0;
            double input2 = app.Measurements["PowerSupply"].Input.Analog.Channels[1].Range;
            while (flag)
            {
                if (input2 > 5)
                {
                    break;
                }
                input2 = input2 + 0.05;
                double oldRange2 = app.Measurements["PowerSupply"].Input.Analog.Channels[1].Range;
                app.Measurements["PowerSupply"].Input.Analog.Channels[1].Range = input2;
                if (app.Measurements["PowerSupply"].Input.Analog.Range != oldRange2)
                {
                    app.Measurements["PowerSupply"].Resume();
                    if (!WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }
                    flag = (((int)app.Measurements["PowerSupply"].Status.Value) & RangingStatusMask) != 0;
                }


            }

            app.Display.Traces[1].YScaleAuto();
            Thread.Sleep(1000);

            // Continuous mode is turned off again; run switches it back on before restarting the
            // capture.
            app.Measurements["PowerSupply"].IsContinuous = false;
        }

        /// <summary>
        /// The RF input is ranged as one analog input on trace 2. It uses a 0.3 margin over the
        /// peak and a coarser 0.5 step in the loop, e.g. starting at 1.0 the loop can request 1.5,
        /// 2.0, and so on up to 5.5 before it stops.
        /// </summary>
        private void AutoRangeForRFSignalMeasurement()
        {
            app.Display.Traces[2].DataName = RFIndex + ":Main Time1";
            app.Display.Traces[2].Format = TraceFormatType.Adc1;

            app.Measurements["RF"].IsContinuous = true;

            app.Measurements["RF"].Resume();
            Thread.Sleep(500);
            app.Measurements["RF"].Input.Analog.AutoRange();
            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            app.Display.Traces[2].YScaleAuto();
            double dMax1 = app.Display.Traces[2].MeasurementData.DoubleData.Max();
            app.Measurements["RF"].Input.Analog.Range = dMax1 + 0.3;
            app.Display.Traces[2].YScaleAuto();
            Thread.Sleep(500);

            // Same mask test as for the power supply; the loop only rechecks the status after the
            // instrument accepted a new range, and stops once the requested value exceeds 5.
            bool flag = (((int)app.Measurements["RF"].Status.Value) & RangingStatusMask) != 0;
            double input1 = app.Measurements["RF"].Input.Analog.Range;
            while (flag)
            {
                if (input1 > 5)
                {
                    break;
                }
                input1 = input1 + 0.5;
                double oldRange1 = app.Measurements["RF"].Input.Analog.Range;
                app.Measurements["RF"].Input.Analog.Range = input1;
                if (app.Measurements["RF"].Input.Analog.Range != oldRange1)
                {
                    app.Measurements["RF"].Resume();
                    if (!WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }
                    flag = (((int)app.Measurements["RF"].Status.Value) & RangingStatusMask) != 0;
                }

            }
            app.Measurements["RF"].IsContinuous = false;
            app.Display.Traces[0].YScaleAuto();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Setup must have run first. run reads traces 0–2 and writes into the same two-entry list
        /// shape: entry 0 needs two channels and entry 1 needs one.
        /// </summary>
        public override void run(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            // use the ArrangeWindow interface
            app.Display.Traces.ArrangeWindows(ArrangeWindowHints.All, 3, 1);
            app.Display.Traces.RemoveExtra();
            // RF uses a single repeating average, while the power supply averages 100 captures
            // exponentially, so the power-supply side is the one the wait loop below waits on.
            app.Measurements["RF"].Average.Count = 1;
            app.Measurements["RF"].Average.IsRepeat = true;

            app.Measurements["RF"].IsContinuous = true;
            app.Measurements["PowerSupply"].IsContinuous = true;
            app.Measurements["PowerSupply"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply"].Average.Count = 100;
        
            // Both measurements are restarted together in one Restart call.
            app.Measurements.Restart(new ReadOnlyCollection<Measurement>(
                new Measurement[] { app.Measurements["PowerSupply"], app.Measurements["RF"] }));
            
            // IsMeasurementDone is polled once a second for at most 50 passes, about 50 s in
            // total. The flag is read before the sleep, so even a done result costs one more
            // second.
            int waitTime = 50;
            Boolean avaregingFinish;
            do
            {

                avaregingFinish = app.Measurements["PowerSupply"].IsMeasurementDone;
                waitTime--;
                             
                Thread.Sleep(1000);
                Log.WriteLine(TraceLevel.Info, "Waiting for the avaeraging of power supply signal to improve the result repeatbility");

            } while ((!avaregingFinish) && (waitTime > 0));

            // The flag is read again after the loop; if averaging is still running after 50
            // passes, run throws instead of returning partial data.
            if (!app.Measurements["PowerSupply"].IsMeasurementDone)
            {
                Log.WriteLine(TraceLevel.Error, "waiting time is not enough");
                throw new InvalidOperationException("waiting time is not enough");
            }
            
            try
            {
                // A further bounded wait; any failure is rethrown with a prefix that names the
                // averaged read.
                app.Measurements["PowerSupply"].WaitForMeasurementDone(10000);

            }
            catch (Exception e)
            {
                throw new Exception("Failed to read average data from vsa: " + e.Message);
            }
           

            // RF is waited for without a timeout argument. Both measurements then leave continuous
            // mode before the traces are read.
            app.Measurements["RF"].WaitForMeasurementDone();
            app.Measurements["PowerSupply"].IsContinuous = false;
            app.Measurements["RF"].IsContinuous = false;
          
            // Traces 0 and 1 hold the two power-supply channels and are halved, e.g. a sample of
            // 3.2 is stored as 1.6. Trace 2 holds the RF capture and is stored as read.
            double[] data1 = app.Display.Traces[0].MeasurementData.DoubleData;
            vsaMeasuerments[0].Channels[0].rawIQData = data1.Select(i => i * 0.5).ToArray();
            double[] data2 = app.Display.Traces[1].MeasurementData.DoubleData;
            vsaMeasuerments[0].Channels[1].rawIQData = data2.Select(i => i * 0.5).ToArray();
            vsaMeasuerments[1].Channels[0].rawIQData = app.Display.Traces[2].MeasurementData.DoubleData;
           
        }
    }
}
