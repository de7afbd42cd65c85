/*
 * Drives a VSA application that captures two power-supply signals through a scope and one RF
 * signal through a signal analyzer, then hands the captured trace values back to the caller's
 * measurement descriptors. Connect must run first: it attaches to or starts the application and
 * makes sure three hardware configurations exist, a stream one plus one bound to each instrument
 * address. Setup then needs exactly three descriptors and builds the PowerSupply1, PowerSupply2
 * and RF measurements on those configurations, records their list positions and auto-ranges them.
 * run relies on that setup, because it reads traces 0, 1 and 2, which the auto-range methods bound
 * to the three measurements.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

using Agilent.SA.Vsa;
using System.Collections.ObjectModel;
using System.Threading;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using System.Numerics;
using Agilent.SA.Vsa.HardwareExtensions.Infiniium;
namespace SignalStudio
{
    /// <summary>
    /// A Driver class for the dual signal analyzer.
    /// </summary>
    public class VsaScopeSaDriver2 : MultiChannelVsa
    {
        /// <summary>
        /// Connect turns a bare host name into a VISA resource string unless it already holds both
        /// markers; for example "scope1" becomes "TCPIP0::scope1::inst0::INSTR". The same rule
        /// applies to SaAddress.
        /// </summary>
        public string ScopeAddress { get; set; }
        public string SaAddress { get; set; }

        public SignalStudio.Hardware.MultiChannelAnalyzer.CurrentProblingEnum CurrentProblingType { get; set; }

        /// <summary>
        /// Positions of the three measurements in the application's measurement list, kept as
        /// strings because they become the prefix of a trace data name such as "1:Main Time1". They
        /// stay "0" until Setup fills them.
        /// </summary>
        string PowerSupply1Index = "0";
        string PowerSupply2Index = "0";
        string RFIndex = "0";


        /// <summary>
        /// Initializes a new instance of VsaScopeSaDriver.
        /// </summary>
        /// <param name="address">The VISA address of the instrument.</param>
        public VsaScopeSaDriver2(string address) : base(address)
        {

        }


        /// <summary>
        /// Connects to the signal analyzer and scope
        /// </summary> 
        public override void Connect()
        {
            // Both addresses are checked before any application is created or attached, so an
            // empty address fails without touching the VSA.
            if (this.ScopeAddress == string.Empty)
            {
                throw new Exception("Scope address is empty");
            }
            if (this.SaAddress == string.Empty)
            {
                throw new Exception("Signal analyzer address is empty");
            }
            if (!this.SaAddress.Contains("TCPIP0") || !this.SaAddress.Contains("inst0::INSTR"))
                this.SaAddress = "TCPIP0::" + SaAddress + "::inst0::INSTR";
            if (!this.ScopeAddress.Contains("TCPIP0") || !this.ScopeAddress.Contains("inst0::INSTR"))
                this.ScopeAddress = "TCPIP0::" + ScopeAddress + "::inst0::INSTR";
            try
            {
                // An existing instance is reused only when StartNewCopy is false and at least one
                // instance is running. Create(false) then attaches to it, and Create(true)
                // launches a new one.
                bool connectToExisting = false;
                ApplicationIdentifier[] appIdentifiers;
                if (!StartNewCopy)
                {
                    appIdentifiers = ApplicationFactory.GetRunningInstances();
                    connectToExisting = appIdentifiers.Length > 0;
                }
                app = ApplicationFactory.Create(!connectToExisting);
                app.IsVisible = true;
                bool PAE_Sim_Config_Found = false;
                bool PAE_Scope_Config_Found = false;
                bool PAE_SA_Config_Found = false;
                // If "PAE_Sim" exists, it becomes the analyzer of the currently selected
                // measurement. If not, it is created below with a single user-defined
                // "USR::Stream" instrument group, and ApplyChanges commits the group before it is
                // selected.
                foreach (var hardwareConfiguration in app.Hardware.Configurations)
                {
                    if (hardwareConfiguration.Name == "PAE_Sim")
                    {
                        PAE_Sim_Config_Found = true;
                        app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                        break; 
                    }
                }
                if (PAE_Sim_Config_Found == false)
                {
                    app.Hardware.Configurations.Create("PAE_Sim");
                    app.Hardware.Configurations["PAE_Sim"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, "USR::Stream") });
                    app.Hardware.Configurations["PAE_Sim"].Groups.ApplyChanges();
                    app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations["PAE_Sim"];
                }
                // An existing "PAE_Scope" is kept only when its first group's first instrument
                // already has the current scope address. It is removed and rebuilt with that
                // address when it has no groups, when its first group is empty, or when the
                // address differs.
                foreach (var hardwareConfiguration in app.Hardware.Configurations)
                {
                    if (hardwareConfiguration.Name == "PAE_Scope")
                    {
                        if (app.Hardware.Configurations["PAE_Scope"].Groups.Count > 0)
                        {
                            if (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments.Count > 0)
                            {
                                if (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments[0].Id != new InstrumentId(InstrumentType.UserDefined, this.ScopeAddress))
                                {
                                    app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                                    app.Hardware.Configurations.Create("PAE_Scope");
                                    app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.ScopeAddress) });
                                    app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                                }
                            }
                            else
                            {
                                if (app.Hardware.Configurations["PAE_Scope"].Groups[0].Instruments.Count == 0)
                                {
                                    app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                                    app.Hardware.Configurations.Create("PAE_Scope");
                                    app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.ScopeAddress) });
                                    app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                                }
                            }
                        }
                        else
                        {
                            if (app.Hardware.Configurations["PAE_Scope"].Groups.Count == 0)
                            {
                                app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_Scope"]);
                                app.Hardware.Configurations.Create("PAE_Scope");
                                app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.ScopeAddress) });
                                app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                            }
                        }
                        // The flag is set on every path through the match, whether or not the
                        // configuration was rebuilt, so the creation step further down is skipped.
                        // The break stops at the first configuration with this name.
                        PAE_Scope_Config_Found = true;
                        break;
                    }
                }
                // Applies the same keep-or-rebuild rule as for "PAE_Scope", this time to "PAE_SA"
                // with the signal analyzer address.
                foreach (var hardwareConfiguration in app.Hardware.Configurations)
                {
                    if (hardwareConfiguration.Name == "PAE_SA")
                    {
                       
                        if (app.Hardware.Configurations["PAE_SA"].Groups.Count > 0)
                        {
                            if (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments.Count > 0)
                            {
                                if (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments[0].Id != new InstrumentId(InstrumentType.UserDefined, this.SaAddress))
                                {
                                    app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                                    app.Hardware.Configurations.Create("PAE_SA");
                                    app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.SaAddress) });
                                    app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                                }
                            }
                            else
                            {
                                if (app.Hardware.Configurations["PAE_SA"].Groups[0].Instruments.Count == 0)
                                {
                                    app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                                    app.Hardware.Configurations.Create("PAE_SA");
                                    app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.SaAddress) });
                                    app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                                }
                            }
                        }
                        else
                        {
                            if (app.Hardware.Configurations["PAE_SA"].Groups.Count == 0)
                            {
                                app.Hardware.Configurations.Remove(app.Hardware.Configurations["PAE_SA"]);
                                app.Hardware.Configurations.Create("PAE_SA");
                                app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.SaAddress) });
                                app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                            }
                        }
                        PAE_SA_Config_Found = true;
                        break;
                    }
                }
                // Creates the configurations that were not found at all, each with a single group
                // holding one instrument at the normalized address.
                if (PAE_Scope_Config_Found == false)
                {
                    app.Hardware.Configurations.Create("PAE_Scope");
                    app.Hardware.Configurations["PAE_Scope"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.ScopeAddress) });
                    app.Hardware.Configurations["PAE_Scope"].Groups.ApplyChanges();
                }
                if (PAE_SA_Config_Found == false)
                {
                    app.Hardware.Configurations.Create("PAE_SA");
                    app.Hardware.Configurations["PAE_SA"].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.UserDefined, this.SaAddress) });
                    app.Hardware.Configurations["PAE_SA"].Groups.ApplyChanges();
                }
            }
            catch (Exception ex)
            {
                this.Log.WriteLine(TraceLevel.Error, "failed to configure the VSA to connect scope and SA");
                throw new Exception("failed to configure the VSA to connect scope and SA: " + ex.Message);
            }
            // Reached only when every configuration step succeeded.
            this.Log.WriteLine(TraceLevel.Info, "Both scope and signal analyzer are connected");
        }
        

        /// <summary>
        /// configures the scope and signal anaylzer
        /// </summary> 
        public override void Setup(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            // The list is positional: index 0 configures PowerSupply1, index 1 PowerSupply2 and
            // index 2 RF. Any other count is rejected before the application is touched.
            if (vsaMeasuerments.Count != 3)
            {
                this.Log.WriteLine(TraceLevel.Error, "Wrong configuration for measurements setup");
                throw new Exception("Wrong configuration for measurements setup");
            }
            try
            {
                bool PowerSupply1Measurement = false;
                bool PowerSupply2Measurement = false;
                bool RFMeasurement = false;
                // Measurements that already exist under one of the three names are reused, and
                // their analyzer is switched when needed: both power-supply measurements go to
                // "PAE_Scope" and RF goes to "PAE_SA".
                foreach (var msmt in app.Measurements)
                {
                    if (msmt.Name == "PowerSupply1") 
                    {
                        if (msmt.SelectedAnalyzer != app.Hardware.Configurations["PAE_Scope"])
                        {
                            app.Measurements["PowerSupply1"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                        }
                        PowerSupply1Measurement = true;
                    }
                    if (msmt.Name == "PowerSupply2")
                    {
                        if (msmt.SelectedAnalyzer != app.Hardware.Configurations["PAE_Scope"])
                        {
                            app.Measurements["PowerSupply2"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                        }

                        PowerSupply2Measurement = true;
                    }
                    if (msmt.Name == "RF")
                    {
                        if (msmt.SelectedAnalyzer != app.Hardware.Configurations["PAE_SA"])
                        {
                            app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                        }
                        RFMeasurement = true;
                    }
                }
                // Any of the three measurements still missing is created as a VectorMeasurement
                // and bound to the same configuration as in the loop above.
                if (PowerSupply1Measurement == false)
                {
                    app.Measurements.Create(typeof(VectorMeasurement), "PowerSupply1");
                    app.Measurements["PowerSupply1"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                }
                if (PowerSupply2Measurement == false)
                {
                    app.Measurements.Create(typeof(VectorMeasurement), "PowerSupply2");
                    app.Measurements["PowerSupply2"].SelectedAnalyzer = app.Hardware.Configurations["PAE_Scope"];
                }
                if (RFMeasurement == false)
                {
                    app.Measurements.Create(typeof(VectorMeasurement), "RF");
                    app.Measurements["RF"].SelectedAnalyzer = app.Hardware.Configurations["PAE_SA"];
                }

                // Every measurement not named PowerSupply1, PowerSupply2 or RF is removed, so the
                // index scan below sees only these three.
                foreach (var msmt in app.Measurements)
                {
                    if (msmt.Name == "PowerSupply1"  || msmt.Name == "PowerSupply2" || msmt.Name == "RF")
                        continue;
                    app.Measurements.Remove(msmt);
                }

                // Records each measurement's position in the list. For example, the order RF,
                // PowerSupply1, PowerSupply2 gives RFIndex "0", PowerSupply1Index "1" and
                // PowerSupply2Index "2".
                int i = 0;
                foreach (var msmt in app.Measurements)
                {
                    if (msmt.Name == "PowerSupply1")
                    {
                        this.PowerSupply1Index = i.ToString();
                    }
                    if (msmt.Name == "PowerSupply2")
                    {
                        this.PowerSupply2Index = i.ToString();
                    }
                    if (msmt.Name == "RF")
                    {
                        this.RFIndex = i.ToString();
                    }
                    i++;
                }
                this.ResetDisplays();
                
                // Each measurement is made the selected item before it is configured. PowerSupply1
                // gets three logical channels, while PowerSupply2 and RF get one, and each one
                // then calls ChangeMeasurementChannels(0).
                app.Measurements.SelectedItem = app.Measurements["PowerSupply1"];
                app.Measurements["PowerSupply1"].Input.ChangeLogicalChannels(3);
                
                Agilent.SA.Vsa.Input input1 = app.Measurements["PowerSupply1"].Input;
                input1.ChangeMeasurementChannels(0);
                // The power-supply captures are centred at 0 Hz on every frequency channel. Span
                // and capture length come from the descriptor's BandWidth and CaptureTimeLength.
                foreach (var frequencyChannel in app.Measurements["PowerSupply1"].Frequency.Channels)
                {
                    frequencyChannel.Center = 0;
                }
                app.Measurements["PowerSupply1"].Frequency.IsPointsAuto = true;
                app.Measurements["PowerSupply1"].Frequency.Span = vsaMeasuerments[0].BandWidth;
                app.Measurements["PowerSupply1"].Time.Length = vsaMeasuerments[0].CaptureTimeLength;
                (app.Measurements["PowerSupply1"].Input.Analog.Channels[0]).Impedance = (vsaMeasuerments[0].Channels[0].inputImpedance == InputImpedanceEnum._1_MOhms) ? 1e6 : 50;
                // The impedance of channel 0, set just above, is 1e6 when the descriptor's first
                // channel asks for _1_MOhms and 50 otherwise. Every analog channel then gets DC
                // coupling and the default connection.
                foreach (var channel in app.Measurements["PowerSupply1"].Input.Analog.Channels)
                {
                    channel.Coupling = AnalogChannelCoupling.DC;
                    channel.Connection = AnalogChannelConnection.Default;
                    channel.RefImpedanceIsConnection = false;
                }
                // Triggering is an external edge at level 0.5, with the time qualification
                // criteria set to Maximum.
                app.Measurements["PowerSupply1"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply1"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply1"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply1"].Input.Trigger.Style = TriggerStyle.EdgeExternal;
                app.Measurements["PowerSupply1"].Input.Trigger.ExternalLevel = 0.5;


                // PowerSupply2 is configured the same way as PowerSupply1 but with one logical
                // channel, using descriptor index 1 for span, time length and impedance.
                app.Measurements.SelectedItem = app.Measurements["PowerSupply2"];
                app.Measurements["PowerSupply2"].Input.ChangeLogicalChannels(1);
                Agilent.SA.Vsa.Input input2 = app.Measurements["PowerSupply2"].Input;
                input2.ChangeMeasurementChannels(0);
                foreach (var frequencyChannel in app.Measurements["PowerSupply2"].Frequency.Channels)
                {
                    frequencyChannel.Center = 0;
                }
                app.Measurements["PowerSupply2"].Frequency.IsPointsAuto = true;
                app.Measurements["PowerSupply2"].Frequency.Span = vsaMeasuerments[1].BandWidth;
                app.Measurements["PowerSupply2"].Time.Length = vsaMeasuerments[1].CaptureTimeLength;
                (app.Measurements["PowerSupply2"].Input.Analog.Channels[0]).Impedance = (vsaMeasuerments[1].Channels[0].inputImpedance == InputImpedanceEnum._1_MOhms) ? 1e6 : 50;
                foreach (var channel in app.Measurements["PowerSupply2"].Input.Analog.Channels)
                {
                    channel.Coupling = AnalogChannelCoupling.DC;
                    channel.Connection = AnalogChannelConnection.Default;
                    channel.RefImpedanceIsConnection = false;
                }
                app.Measurements["PowerSupply2"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply2"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply2"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["PowerSupply2"].Input.Trigger.Style = TriggerStyle.EdgeExternal;
                app.Measurements["PowerSupply2"].Input.Trigger.ExternalLevel = 0.5;

                // RF differs from the power supplies: its centre frequency comes from descriptor
                // 2, and its impedance is not taken from the descriptor but fixed at 50 ohms, set
                // once on Input.Analog rather than per channel.
                app.Measurements.SelectedItem = app.Measurements["RF"];
                app.Measurements["RF"].Input.ChangeLogicalChannels(1);
                Agilent.SA.Vsa.Input input3 = app.Measurements["RF"].Input;
                input3.ChangeMeasurementChannels(0);
                app.Measurements["RF"].Frequency.Center = vsaMeasuerments[2].Frequency;
                app.Measurements["RF"].Frequency.IsPointsAuto = true;
                app.Measurements["RF"].Frequency.Span = vsaMeasuerments[2].BandWidth;
                app.Measurements["RF"].Time.Length = vsaMeasuerments[2].CaptureTimeLength;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["RF"].Input.Trigger.TimeQualificationCriteria = TimeQualificationCriteria.Maximum;
                app.Measurements["RF"].Input.Trigger.Style = TriggerStyle.EdgeExternal;
                app.Measurements["RF"].Input.Trigger.ExternalLevel = 0.5;

                app.Measurements["RF"].Input.Analog.Coupling = AnalogChannelCoupling.DC;
                app.Measurements["RF"].Input.Analog.Impedance = 50;
                app.Measurements["RF"].Input.Analog.Connection = AnalogChannelConnection.Default;
                app.Measurements["RF"].Input.Analog.RefImpedance = 50;
                // The power supplies are ranged before RF. Both methods bind traces 0, 1 and 2 by
                // name, which is the mapping run later reads from.
                this.AutoRangeForPowerSupplySignalMeasurement();
                this.AutoRangeForRFSignalMeasurement();
                // Hides any trace whose data name is still "No Data", which leaves only the bound
                // traces visible.
                foreach (var trace in app.Display.Traces)
                {
                    if (trace.DataName == "No Data")
                    {
                        trace.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure, then rethrows it as a new Exception carrying only its message.
                this.Log.WriteLine(TraceLevel.Error, ex.Message);
                throw new Exception(ex.Message);
            }
            


        }

        /// <summary>
        /// Ranges PowerSupply1 on trace 0 and hands its final range to PowerSupply2 on trace 1.
        /// PowerSupply2 gets no auto-range or overload loop of its own.
        /// </summary>
        private void AutoRangeForPowerSupplySignalMeasurement()
        {
            app.Measurements.SelectedItem = app.Measurements["PowerSupply1"];
            // Binds trace 0 to PowerSupply1's time data; with PowerSupply1Index "1" the name is
            // "1:Main Time1".
            app.Display.Traces[0].DataName = PowerSupply1Index + ":Main Time1";
            app.Display.Traces[0].Format = TraceFormatType.SpectrumLin;
            app.Measurements["PowerSupply1"].IsContinuous = true;
            app.Measurements["PowerSupply1"].Average.Style = AverageStyle.Normal;
            // The measurement is resumed, then there is a 500 ms pause before AutoRange runs.
            // WaitForMeasurementDone returning false aborts the whole setup.
            app.Measurements["PowerSupply1"].Resume();
            Thread.Sleep(500);
            app.Measurements["PowerSupply1"].Input.Analog.AutoRange();
            if (!this.WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            // The range is set 0.2 above the largest value on trace 0, and AutoRange is then run
            // again. For example, a peak of 1.3 sets the range to 1.5.
            var max1 = app.Display.Traces[0].MeasurementData.DoubleData.Max();
            app.Measurements["PowerSupply1"].Input.Analog.Range = max1 + 0.2;
            Thread.Sleep(500);
            app.Measurements["PowerSupply1"].Input.Analog.AutoRange();
            Thread.Sleep(1000);
            // Tests the Overloaded bit of the status value.
            bool overloaded = ((app.Measurements["PowerSupply1"].Status.Value & MeasurementStatusBits.Overloaded) != 0);
            double vRange1 = app.Measurements["PowerSupply1"].Input.Analog.Range;
            // While overloaded, the requested range is raised 0.05 at a time, stopping once it
            // exceeds 5. The loop re-measures and re-reads the overload bit only when reading the
            // range back shows a change. If the instrument keeps the old range, overloaded stays
            // true, and the loop keeps stepping until the 5 limit ends it; from 1.0 that takes
            // about 80 steps.
            while (overloaded == true)
            {
                if (vRange1 > 5)
                {
                    break;
                }
                vRange1 = vRange1 + 0.05;
                double currentrange = app.Measurements["PowerSupply1"].Input.Analog.Range;
                app.Measurements["PowerSupply1"].Input.Analog.Range = vRange1;
                if (app.Measurements["PowerSupply1"].Input.Analog.Range != currentrange)
                {

                    app.Measurements["PowerSupply1"].Resume();
                    if (!this.WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }
                    overloaded = ((app.Measurements["PowerSupply1"].Status.Value & MeasurementStatusBits.Overloaded) != 0);
                }
            }
            app.Display.Traces[0].YScaleAuto();
            Thread.Sleep(2000);
            // PowerSupply2 is switched to single mode before it is configured, and it is left
            // single again at the end.
            app.Measurements["PowerSupply2"].IsContinuous = false;

            // PowerSupply2 is not ranged on its own: it takes PowerSupply1's final range, which is
            // applied after the resume.
            double vRange = app.Measurements["PowerSupply1"].Input.Analog.Range;

            app.Measurements.SelectedItem = app.Measurements["PowerSupply2"];
            app.Display.Traces[1].DataName = PowerSupply2Index + ":Main Time1";
            app.Display.Traces[1].Format = TraceFormatType.SpectrumLin;
            app.Measurements["PowerSupply2"].IsContinuous = true;
            app.Measurements["PowerSupply2"].Average.Style = AverageStyle.Normal;
            app.Measurements["PowerSupply2"].Resume();

            app.Measurements["PowerSupply2"].Input.Analog.Range = vRange;

            Thread.Sleep(500);

            app.Display.Traces[1].YScaleAuto();
            Thread.Sleep(2000);

            app.Measurements["PowerSupply2"].IsContinuous = false;
        }
        /// <summary>
        /// Ranges RF on trace 2 in the same way as PowerSupply1, with a 0.3 margin and 0.5 steps,
        /// without a second AutoRange after the margin is set, and without setting an average
        /// style.
        /// </summary>
        private void AutoRangeForRFSignalMeasurement()
        {
            app.Measurements.SelectedItem = app.Measurements["RF"];
            app.Display.Traces[2].DataName = RFIndex + ":Main Time1";
            app.Display.Traces[2].Format = TraceFormatType.SpectrumLin;
            app.Measurements["RF"].IsContinuous = true;
            app.Measurements["RF"].Resume();
            Thread.Sleep(500);
            app.Measurements["RF"].Input.Analog.AutoRange();
            if (!this.WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }
            app.Display.Traces[2].YScaleAuto();
            // For example, a peak of 0.8 on trace 2 sets the RF range to 1.1.
            var max1 = app.Display.Traces[2].MeasurementData.DoubleData.Max();
            app.Measurements["RF"].Input.Analog.Range = max1 + 0.3;
            app.Display.Traces[2].YScaleAuto();
            Thread.Sleep(500);
            bool overloaded = ((app.Measurements["RF"].Status.Value & MeasurementStatusBits.Overloaded) != 0);
            double vRange1 = app.Measurements["RF"].Input.Analog.Range;
            // Same bounded loop as for the power supply: the range rises by 0.5 per pass, the loop
            // breaks once it exceeds 5, and it re-measures only when the range actually changed.
            while (overloaded == true)
            {
                if (vRange1 > 5)
                {
                    break;
                }
                vRange1 = vRange1 + 0.5;
                double currentrange = app.Measurements["RF"].Input.Analog.Range;
                app.Measurements["RF"].Input.Analog.Range = vRange1;
                if (app.Measurements["RF"].Input.Analog.Range != currentrange)
                {

                    app.Measurements["RF"].Resume();
                    if (!this.WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }
                    overloaded = ((app.Measurements["RF"].Status.Value & MeasurementStatusBits.Overloaded) != 0);
                }
            }
            // RF is left in single mode, and trace 0 is rescaled, not trace 2.
            app.Measurements["RF"].IsContinuous = false;
            app.Display.Traces[0].YScaleAuto();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Measures the two power supply and RF simultaneousely 
        /// </summary> 
        public override void run(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> vsaMeasuerments)
        {
            // Needs Setup to have run, because it addresses measurements by name and reads traces
            // 0, 1 and 2. It captures PowerSupply1 and RF together, disconnects PowerSupply1's
            // analyzer, then captures PowerSupply2 with the other preset.
            app.Measurements.SelectedItem = app.Measurements["PowerSupply1"];
            // Arranges the traces in a medium grid with 3 and 1 as the layout arguments, and
            // removes any surplus traces.
            app.Display.Traces.ArrangeWindows(ArrangeWindowHints.MediumPlotGrid, 3, 1);
            app.Display.Traces.RemoveExtra();

            //before measurement, set the differntial connection to off on the scope
            object inputExtension = app.Measurements.SelectedItem.Input.Extensions[0];
            ((Agilent.SA.Vsa.HardwareExtensions.Infiniium.InputExtension)inputExtension).UserSCPIPreset = ":CHANnel1:DIFFerential OFF";
            // Pauses one second after the preset command is set and before the averaging settings
            // and the restart.
            Thread.Sleep(1000);

            // RF averages a single record on repeat, while PowerSupply1 uses exponential averaging
            // over 100 records, so the PowerSupply1 completion decides the wait below.
            app.Measurements["RF"].Average.Count = 1;
            app.Measurements["RF"].Average.IsRepeat = true;
            app.Measurements["RF"].IsContinuous = true;
            app.Measurements["PowerSupply1"].IsContinuous = true;
            app.Measurements["PowerSupply1"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply1"].Average.Count = 100;
            // Restarts PowerSupply1 and RF in one call, so both captures begin from the same
            // restart.
            app.Measurements.Restart(new ReadOnlyCollection<Agilent.SA.Vsa.Measurement>(new Agilent.SA.Vsa.Measurement[] { app.Measurements["PowerSupply1"], app.Measurements["RF"] }));
            
            // Polls at most 50 times, 2 s apart, which gives roughly 100 s. The done flag is read
            // before each sleep, so the loop still sleeps once more after completion is seen.
            int i = 50;
            bool flag = false;
            do
            {
                flag = app.Measurements["PowerSupply1"].IsMeasurementDone;
                i = i - 1;
                Thread.Sleep(2000);
                this.Log.WriteLine(TraceLevel.Info, "Waiting for the avaeraging of power supply signal to improve the result repeatbility");
            } while (flag == false && i > 0);

            // After the polling budget runs out, completion is checked again, and the method
            // throws if averaging is still not done.
            if (app.Measurements["PowerSupply1"].IsMeasurementDone == false)
            {
                this.Log.WriteLine(TraceLevel.Error, "waiting time is not enough");
                throw new InvalidOperationException("waiting time is not enough");
            }
            try
            {
                // A failure of the final wait, called with a 10000 timeout argument, is rethrown
                // with the read-failure message. The RF wait below is called without a timeout
                // argument.
                app.Measurements["PowerSupply1"].WaitForMeasurementDone(10000);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to read average data from vsa: " + ex.Message);
            }
            app.Measurements["RF"].WaitForMeasurementDone();
            app.Measurements["PowerSupply1"].IsContinuous = false;
            app.Measurements["RF"].IsContinuous = false;
            //Option One: measure Vcc and ID
            double[] vccData = app.Display.Traces[0].MeasurementData.DoubleData;
            // Each value of trace 0 is multiplied by 2.5 into descriptor 0's first channel; for
            // example, 0.4 becomes 1.0.
            vsaMeasuerments[0].Channels[0].rawIQData = vccData.Select(v => v * 2.5).ToArray();

            // The RF values from trace 2 are stored as read, without scaling.
            vsaMeasuerments[2].Channels[0].rawIQData = app.Display.Traces[2].MeasurementData.DoubleData;

            // Setup bound both power-supply measurements to "PAE_Scope", so this disconnects the
            // configuration PowerSupply2 is about to use.
            app.Measurements["PowerSupply1"].SelectedAnalyzer.Disconnect();
            

            //switch our to thernal current measrement
            app.Measurements.SelectedItem = app.Measurements["PowerSupply2"];
            // PowerSupply2 gets the same exponential averaging over 100 records. Its preset, set
            // next, turns the differential mode on, where PowerSupply1's preset turned it off.
            app.Measurements["PowerSupply2"].IsContinuous = true;
            app.Measurements["PowerSupply2"].Average.Style = AverageStyle.Exponential;
            app.Measurements["PowerSupply2"].Average.Count = 100;

            inputExtension = app.Measurements.SelectedItem.Input.Extensions[0];
            ((Agilent.SA.Vsa.HardwareExtensions.Infiniium.InputExtension)inputExtension).UserSCPIPreset = ":CHANnel1:DIFFerential ON";
            Thread.Sleep(1000);

            // Only PowerSupply2 is restarted, and trace 1 is rescaled on every poll while its
            // averaging builds up.
            app.Measurements["PowerSupply2"].Restart();
            app.Display.Traces[1].YScaleAuto();
            // Same budget of 50 polls 2 s apart, followed by the same completion check and wait
            // before the data is read.
            i = 50;
            do
            {
                flag = app.Measurements["PowerSupply2"].IsMeasurementDone;
                i = i - 1;
                Thread.Sleep(2000);
                app.Display.Traces[1].YScaleAuto();
                this.Log.WriteLine(TraceLevel.Info, "Waiting for the avaeraging of power supply signal to improve the result repeatbility");
            } while (flag == false && i > 0);
            if (app.Measurements["PowerSupply2"].IsMeasurementDone == false)
            {
                this.Log.WriteLine(TraceLevel.Error, "waiting time is not enough");
                throw new InvalidOperationException("waiting time is not enough");
            }
            try
            {
                app.Measurements["PowerSupply2"].WaitForMeasurementDone(10000);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to read average data from vsa: " + ex.Message);
            }
            app.Measurements["PowerSupply2"].IsContinuous = false;
            vccData = app.Display.Traces[1].MeasurementData.DoubleData;
            // Trace 1 is scaled by 2.5 into descriptor 1's first channel, in the same way as
            // PowerSupply1.
            vsaMeasuerments[1].Channels[0].rawIQData = vccData.Select(v => v * 2.5).ToArray();
        }
    }
}
