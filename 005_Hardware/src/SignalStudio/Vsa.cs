/*
 * Drives a vector signal analyzer application through the Agilent.SA.Vsa automation library as an
 * Instrument. Connect attaches to a running instance or starts one, then selects a hardware
 * configuration whose first instrument matches Address, creating one if none matches. Couple
 * copies visibility, new-copy and trigger settings from a VsaModel, and the property accessors
 * read and write the selected measurement. AutoRange, Capture and MeasureAcp each drive a
 * measurement run and rely on WaitForMeasurementDone to decide success. The shared app field is
 * the only live state: TryAction and TryFunc clear it on any exception, after which the getters
 * return cached fields or defaults and most calls do nothing until Connect runs again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Agilent.SA.Vsa;
using Agilent.SA.Vsa.HardwareExtensions.XSeries;
using SignalStudio.Hardware.Capture;
using InputExtension = Agilent.SA.Vsa.HardwareExtensions.XSeries.InputExtension;

namespace SignalStudio
{
    public class Vsa : Instrument
    {
        /// <summary>
        /// Null until Connect succeeds; set back to null by Disconnect or by any exception inside
        /// TryAction or TryFunc, so most members test it before touching the application.
        /// </summary>
        private Application app;
        /// <summary>
        /// Cached values returned by the getters while app is null or a call fails; the setters
        /// store the requested value first, so a later Connect-free read still reports it.
        /// </summary>
        private double frequency = 1e9;
        /// <summary>
        /// Besides serving as the getter fallback, this value is written into the measurement by
        /// AutoRange whenever the measurement's external level differs.
        /// </summary>
        private double triggerLevel = 0.8; //V
        private double sampleRate = 10e6;
        private bool isVisible = true;

        public Vsa()
            : base()
        {
        }

        public Vsa(string address)
            : base(address)
        {
        }

        public override void Connect()
        {
            // Stays false when StartNewCopy is set, so Create is then asked for a new instance;
            // otherwise it becomes true only if at least one instance is already running.
            var active = false;

            if (StartNewCopy == false)
            {
                var existings = ApplicationFactory.GetRunningInstances();
                active = (existings.Length > 0);
            }

            // Passes true when a separate copy is wanted or nothing is running, and false when an
            // existing instance should be reused.
            app = ApplicationFactory.Create(!active);
            app.IsVisible = isVisible;

            var measurement = app.Measurements.SelectedItem;

            // Configs
            if (string.IsNullOrEmpty(Address))
            {
                measurement.SetMeasurementExtension(typeof(VectorMeasurement));
                measurement.Reset();
                return;
            }

            var existed = false;
            // Both sides of every address comparison go through GetHostNameOrIP, so differently
            // written forms of the same instrument compare equal.
            var address = SignalStudio.Visa.VisaServices.GetHostNameOrIP(Address);

            // GetInstrumentAddress returns an empty string for simulated or group-less
            // configurations, which sends this path to a full search instead of a direct
            // comparison.
            var currentAddress = GetInstrumentAddress(measurement.SelectedAnalyzer);
            if (string.IsNullOrEmpty(currentAddress))
            {
                existed = FindExist(address);
            }
            else
            {
                var currentIP = SignalStudio.Visa.VisaServices.GetHostNameOrIP(currentAddress);
                if (address.Equals(currentIP, StringComparison.OrdinalIgnoreCase))
                {
                    existed = true;
                }
                else
                {
                    existed = FindExist(address);
                }
            }

            // No configuration matched, so a new one is built for Address and made the selected
            // analyzer before the extension is set.
            if (existed == false)
            {
                var configName = CreateConfiguration();
                app.Measurements.SelectedItem.SelectedAnalyzer = app.Hardware.Configurations[configName];
            }

            // The reset follows the extension change so the measurement starts from defaults under
            // the vector extension.
            measurement.SetMeasurementExtension(typeof(VectorMeasurement));
            measurement.Reset();
        }

        /// <summary>
        /// Scans non-simulated configurations in order and compares each normalised
        /// first-instrument address case-insensitively; the first match is selected as the analyzer
        /// as a side effect and true is returned, otherwise the selection is untouched.
        /// </summary>
        private bool FindExist(string hostNameOrIP)
        {
            var result = false;
            foreach (HardwareConfiguration configuration in app.Hardware.Configurations)
            {
                if (configuration.IsSimulated)
                    continue;

                var address = GetInstrumentAddress(configuration);
                var IP = SignalStudio.Visa.VisaServices.GetHostNameOrIP(address);

                if (hostNameOrIP.Equals(IP, StringComparison.OrdinalIgnoreCase))
                {
                    app.Measurements.SelectedItem.SelectedAnalyzer = configuration;
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Trace 1 is named so Capture can find the time-domain trace by its data name; this needs
        /// at least two traces in the display.
        /// </summary>
        public void SetupMainTime()
        {
            app.Measurements.SelectedItem.SetMeasurementExtension(typeof(VectorMeasurement));

            app.Display.Traces[0].DataName = "Spectrum1";
            app.Display.Traces[1].DataName = "Main Time1";

            app.Measurements.SelectedItem.Frequency.IsPointsAuto = true;
        }

        /// <summary>
        /// Builds a one-instrument configuration and returns its name. When normalisation changes
        /// Address, the VISA resource is rebuilt as a TCPIP resource from the normalised host and
        /// the configuration is named after that host; otherwise Address is used as given under the
        /// name Analyzer0.
        /// </summary>
        private string CreateConfiguration()
        {
            var address = SignalStudio.Visa.VisaServices.GetHostNameOrIP(Address);

            var visaAddress = Address;
            var analyzerName = "Analyzer0";
            if (!string.Equals(address, Address))
            {
                visaAddress = String.Format(CultureInfo.InvariantCulture, "TCPIP0::{0}::inst0::INSTR", address);
                analyzerName = String.Format(CultureInfo.InvariantCulture, "Analyzer_{0}", address);
            }

            // An existing configuration with the same name is removed first, so Create always
            // starts from an empty one.
            if (app.Hardware.Configurations[analyzerName] != null)
            {
                app.Hardware.Configurations.Remove(analyzerName);
            }

            app.Hardware.Configurations.Create(analyzerName);
            app.Hardware.Configurations[analyzerName].Groups.Create(new InstrumentId[] { new InstrumentId(InstrumentType.Analyzer, visaAddress) });
            // The group is only committed by ApplyChanges; without it the configuration would hold
            // no instrument.
            app.Hardware.Configurations[analyzerName].Groups.ApplyChanges();
            return analyzerName;
        }

        /// <summary>
        /// Returns the address of the first instrument in the first group, or an empty string for
        /// simulated configurations and configurations with no groups.
        /// </summary>
        private string GetInstrumentAddress(HardwareConfiguration hardwareConfiguration)
        {
            string address = string.Empty;
            if (!hardwareConfiguration.IsSimulated)
            {
                HardwareGroup hardwareGroup = hardwareConfiguration.Groups.FirstOrDefault();
                if (hardwareGroup != null)
                {
                    HardwareInstrument hardwareInstrument = hardwareGroup.Instruments.FirstOrDefault();
                    address = hardwareInstrument.Id.Address;
                }
            }
            return address;
        }

        /// <summary>
        /// Disconnects every hardware configuration, quits the application only when this object
        /// asked for its own copy, and drops the reference; when app is already null, nothing
        /// happens.
        /// </summary>
        public override void Disconnect()
        {
            TryAction(() => 
            {
                foreach (HardwareConfiguration configuration in app.Hardware.Configurations)
                {
                    configuration.Disconnect();
                }

                // A shared instance found at Connect time is left running for its other users.
                if (StartNewCopy)
                    app.Quit();

                app = null;
            });
        }

        /// <summary>
        /// Skips the action when app is null; any exception is logged and clears app, so one
        /// failure makes later calls behave as disconnected until Connect is called again.
        /// </summary>
        private void TryAction(Action action)
        {
            if (action == null || app == null)
                return;

            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.Error(e);
                app = null;
            }
        }

        /// <summary>
        /// Same guard as TryAction but for reads: defaultResult is returned when app is null or
        /// when func throws, and a failure also clears app.
        /// </summary>
        private T TryFunc<T>(Func<T> func, T defaultResult)
        {
            T result = defaultResult;

            if (func == null || app == null)
                return result;

            try
            {
                result = func();
            }
            catch (Exception e)
            {
                Log.Error(e);
                app = null;
            }
            return result;
        }

        /// <summary>
        /// Returns false when app is null, when the app is disposed, or when reading IsDisposed
        /// throws, which also clears app.
        /// </summary>
        public override bool IsConnected()
        {
            return TryFunc(() => app.IsDisposed == false, false);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double Frequency
        {
            get
            {
                // Reads the live centre frequency, falling back to the last value set or the
                // initial one when the application is unavailable.
                return TryFunc(() => app.Measurements.SelectedItem.Frequency.Center, frequency);
            }
            set
            {
                // The cache takes the requested value first and is then overwritten with the
                // centre the application actually accepted, which can differ if it adjusts the
                // value.
                frequency = value;

                TryAction(() => 
                {
                    app.Measurements.SelectedItem.Frequency.Center = value;
                    frequency = app.Measurements.SelectedItem.Frequency.Center;
                });
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual SATriggerSource TriggerSource
        {
            get
            {
                // Maps the trigger style to a source. Free run and IF magnitude are recognised for
                // any hardware, while external, power and line styles are recognised only when the
                // first input extension is the X-Series one; every other case reports Port.
                return TryFunc(() => 
                {
                    if (app == null)
                    {
                        return SATriggerSource.Port;
                    }

                    // The cast yields null for hardware whose first input extension is not the
                    // X-Series type.
                    var extension = app.Measurements.SelectedItem.Input.Extensions[0] as InputExtension;
                    var trigger = app.Measurements.SelectedItem.Input.Trigger;

                    if (trigger.Style == TriggerStyle.Free)
                    {
                        return SATriggerSource.FreeRun;

                    }
                    else if (trigger.Style == TriggerStyle.IFMagnitude)
                    {
                        return SATriggerSource.IF;

                    }
                    else if (extension != null)
                    {
                        if (trigger.Style == TriggerStyle.External)
                        {
                            // External triggering is split by connector location: anything other
                            // than Front is reported as the back panel.
                            if (extension.ExternalTrigLocation != TrigLocation.Front)
                                return SATriggerSource.PortBackPanel;
                            else
                                return SATriggerSource.Port;

                        }
                        else if (trigger.Style == TriggerStyle.Power)
                        {
                            return SATriggerSource.Power;

                        }
                        else if (trigger.Style == TriggerStyle.Line)
                        {
                            return SATriggerSource.ACLine;
                        }
                    }

                    return SATriggerSource.Port;
                }, SATriggerSource.Port);
            }
            set
            {
                // FreeRun is applied for any hardware. The X-Series extension then handles Port,
                // back-panel Port, Power and ACLine, and the Infiniium extension handles Port and
                // IF. A source the current hardware does not handle leaves the trigger style
                // unchanged, with no error.
                TryAction(() =>
                {
                    var trigger = app.Measurements.SelectedItem.Input.Trigger;
                    var xseriesExtension = app.Measurements.SelectedItem.Input.Extensions[0] as InputExtension;
                    var infinitumExtension = app.Measurements.SelectedItem.Input.Extensions[0] as Agilent.SA.Vsa.HardwareExtensions.Infiniium.InputExtension;

                    if (value == SATriggerSource.FreeRun)
                    {
                        trigger.Style = TriggerStyle.Free;

                    }
                    if (xseriesExtension != null)
                    {
                        if (value == SATriggerSource.Port)
                        {
                            trigger.Style = TriggerStyle.External;
                            xseriesExtension.ExternalTrigLocation = TrigLocation.Front;

                        }
                        else if (value == SATriggerSource.PortBackPanel)
                        {
                            trigger.Style = TriggerStyle.External;
                            xseriesExtension.ExternalTrigLocation = TrigLocation.Back;

                        }
                        else if (value == SATriggerSource.Power)
                        {
                            trigger.Style = TriggerStyle.Power;

                        }
                        else if (value == SATriggerSource.ACLine)
                        {
                            trigger.Style = TriggerStyle.Line;

                        }
                    }
                    if (infinitumExtension != null)
                    {
                        if (value == SATriggerSource.Port)
                        {
                            trigger.Style = TriggerStyle.External;

                        }
                        else if (value == SATriggerSource.IF)
                        {
                            trigger.Style = TriggerStyle.IFMagnitude;

                        }
                    }
                });
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerDelay
        {
            get
            {
                // Falls back to 0 rather than a cached value, since delay is not cached.
                return TryFunc(() => app.Measurements.SelectedItem.Input.Trigger.Delay, 0);
            }
            set
            {
                TryAction(() => app.Measurements.SelectedItem.Input.Trigger.Delay = value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double TriggerLevel
        {
            get
            {
                return TryFunc(() => app.Measurements.SelectedItem.Input.Trigger.ExternalLevel, triggerLevel);
            }
            set
            {
                // Cached so AutoRange can push the level into the measurement later, even if this
                // write failed.
                triggerLevel = value;
                TryAction(() =>
                {
                    app.Measurements.SelectedItem.Input.Trigger.ExternalLevel = value;
                });
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual double SampleRate
        {
            get
            {
                // Sample rate is derived from the span with a fixed factor of 1.28; for example, a
                // span of 7.8125e6 reads as a sample rate of 10e6.
                return TryFunc(() => app.Measurements.SelectedItem.Frequency.Span * 1.28, sampleRate);
            }
            set
            {
                sampleRate = value;
                TryAction(() => 
                {
                    // The inverse of the getter: setting 10e6 writes a span of 7.8125e6.
                    app.Measurements.SelectedItem.Frequency.Span = value / 1.28;
                    // Re-reads the span so the cache reflects any adjustment the application made.
                    sampleRate = app.Measurements.SelectedItem.Frequency.Span * 1.28;
                });
            }
        }

        /// <summary>
        /// Copied from the VsaModel in Couple; it decides whether Connect reuses a running instance
        /// and whether Disconnect quits the application.
        /// </summary>
        public virtual bool StartNewCopy { get; internal set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool IsVisible 
        {
            get { return TryFunc(() => app.IsVisible, isVisible); }
            set
            {
                isVisible = value;
                TryAction(() => 
                {
                    app.IsVisible = value;
                    // Re-read so the cache holds the state the application actually reports.
                    isVisible = app.IsVisible;
                });
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool IsContinuous
        {
            get
            {
                return TryFunc(() => app.Measurements.SelectedItem.IsContinuous, false);
            }
            set
            {
                TryAction(() => app.Measurements.SelectedItem.IsContinuous = value);
            }
        }

        /// <summary>
        /// Returns this instance, so every clone shares the same application connection and cached
        /// values.
        /// </summary>
        public override object Clone()
        {
            return this;
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Prepares the time trace, runs one continuous acquisition with the application's auto
        /// range, then steps the range up until the ADC overload bit clears. Does nothing when not
        /// connected and throws when a measurement does not complete.
        /// </summary>
        internal void AutoRange(double sampleRate, int numberOfSamples)
        {
            if (app == null)
                return;

            SetupMainTime();
            
            var measurement = app.Measurements.SelectedItem;
            
            measurement.IsContinuous = true;

            if (measurement.Input.Trigger.ExternalLevel != triggerLevel)
            {
                measurement.Input.Trigger.ExternalLevel = triggerLevel;
            }

            // The record is 100 samples longer than requested; for example, 1000 samples at 10e6
            // gives (1000 + 100) / 10e6 = 110e-6.
            measurement.Time.Length = (numberOfSamples + 100) / sampleRate;

            measurement.IsContinuous = true;
            measurement.Resume();
            Thread.Sleep(500);
            measurement.Input.Analog.AutoRange();

            Thread.Sleep(2000);

            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to auto range.");
            }

            // Continuous mode is turned off so each Resume in the loop below runs a single
            // measurement whose status can be checked.
            measurement.IsContinuous = false;

            var overLoad = (measurement.Status.Value & StatusBit.QuestADCOverload) != 0;
            var range = measurement.Input.Analog.Range;

            // Raises the range in steps of 0.05 while overloaded and stops once the local value
            // passes 5. If the application does not accept a new range, the step is skipped
            // without measuring and the loop keeps stepping until that cap; for example, starting
            // at 4.98 the loop tries 5.03 and then exits on the next pass.
            while (overLoad)
            {
                if (range > 5)
                    break;
                else
                    range += 0.05;

                var prevRange = measurement.Input.Analog.Range;

                measurement.Input.Analog.Range = range;
                // A measurement is repeated only when the range really changed, because
                // re-measuring at the same range would show the same overload.
                if (measurement.Input.Analog.Range != prevRange)
                {
                    measurement.Resume();

                    if (!WaitForMeasurementDone())
                    {
                        throw new InvalidOperationException("Failed to auto range.");
                    }

                    overLoad = (measurement.Status.Value & StatusBit.QuestADCOverload) != 0;
                }
            }

            app.Display.Traces[0].YScaleAuto();
            app.Display.Traces[1].YScaleAuto();
        }

        /// <summary>
        /// Returns the number of complex samples copied, which is 0 when not connected or when
        /// buffer is null. Otherwise it runs one measurement and reads the trace named by
        /// SetupMainTime, so that trace must be set up first.
        /// </summary>
        public virtual int Capture(ComplexF[] buffer)
        {
            if (app == null || buffer == null)
                return 0;

            var measurement = app.Measurements.SelectedItem;

            measurement.IsContinuous = true;
            Thread.Sleep(2000);
            measurement.Resume();
            Thread.Sleep(1000);

            if (!WaitForMeasurementDone())
            {
                throw new InvalidOperationException("Failed to capture data.");
            }

            var trace = app.Display.Traces.FirstOrDefault(x => x.DataName == "Main Time1");
            var data = trace.MeasurementData.FloatData;

            // The float data is interleaved real and imaginary pairs, so half its length is the
            // sample count, capped at the buffer size; for example, 2048 floats and an 800-element
            // buffer copy 800 samples.
            var count = Math.Min(data.Length >> 1, buffer.Length);
            for (var i = 0; i < count; i++)
            {
                buffer[i].Real = data[2 * i];
                buffer[i].Imaginary = data[2 * i + 1];
            }

            return count;
        }

        /// <summary>
        /// Repeats the library wait, passing it 12000 each time, until the measurement reports done
        /// or complete. A timeout while data is being read does not count, other timeouts do, and
        /// the third counted one ends the loop. It returns true only when completion was seen.
        /// Exceptions other than TimeoutException reach the caller.
        /// </summary>
        private bool WaitForMeasurementDone()
        {
            var measurement = app.Measurements.SelectedItem;

            var isMeasurementDone = false;
            var isComplete = false;
            var timeoutCounts = 0;

            while (!isMeasurementDone)
            {
                try
                {
                    measurement.WaitForMeasurementDone(12000);
                }
                catch (TimeoutException)
                {
                    var readData = (measurement.Status.Value & StatusBit.QuestReadingData) != 0;
                    var waitTrigger = (measurement.Status.Value & StatusBit.QuestWaitTrigDropped) != 0;
                    var overLoad = (measurement.Status.Value & StatusBit.QuestADCOverload) != 0;
                    if (readData)
                    {
                        Log.Info("Reading data.");
                    }
                    else
                    {
                        // Example: three timeouts with no data being read raise the count to 1, 2
                        // and 3, so the loop ends after the third unless the Complete bit is set.
                        timeoutCounts ++;
                        if (waitTrigger)
                        {
                            Log.Warning("Waiting for trigger.");
                        }
                        else
                        {
                            Log.Warning("Timeout.");
                        }
                    }
                    if (overLoad)
                    {
                        Log.Warning("ADC overload.");
                    }
                }

                isComplete = (measurement.Status.Value & StatusBit.Complete) != 0;
                if (timeoutCounts > 2)
                    isMeasurementDone = true;
                if (isComplete)
                    isMeasurementDone = true;

                // The measurement's own done flag is also accepted as completion, even if the
                // Complete status bit was not seen.
                if (measurement.IsMeasurementDone)
                {
                    isComplete = true;
                    isMeasurementDone = true;
                }
            }

            if (isComplete)
            {
                Log.Info("Capture complete.");
            }
            else
            {
                // On failure the measurement's error text, when present, is logged alongside the
                // warning to help diagnose the cause.
                Log.Warning("Failed to measure.");
                var err = measurement.Error;
                if (!String.IsNullOrEmpty(err))
                {
                    Log.Warning(err);
                }
            }

            return isComplete;
        }

        /// <summary>
        /// Needs three visible traces: trace 0 for the spectrum and its ACP markers, and trace 2
        /// for the ACP summary. The magnitude data is copied into result.Trace, the ACP offsets and
        /// bandwidths are applied, and then the reference power and one lower and one upper ratio
        /// are read for each requested channel. When not connected, an empty AcpResult is returned.
        /// </summary>
        public AcpResult MeasureAcp(double referenceOffset, double referenceBW, List<AdjacentChannel> adjacentChannels)
        {
            var result = new AcpResult();

            if (app == null)
                return result;

            // Missing traces are created first so that indexes 0 to 2 below exist.
            while (app.Display.Traces.Count < 3)
            {
                app.Display.Traces.Create("No Data", true, true);
            }

            var needArrangement = false;
            for (var i = 0; i < 3; i ++)
            {
                if (app.Display.Traces[i].IsVisible == false)
                {
                    app.Display.Traces[i].IsVisible = true;
                    needArrangement = true;
                }
            }

            if (needArrangement)
            {
                // Windows are tiled again only when a hidden trace had to be shown.
                app.Display.Traces.ArrangeWindows(ArrangeWindowHints.TileHorz, 2, 2);
            }

            var spectrumTrace = app.Display.Traces[0];

            //Spectrum
            spectrumTrace.DataName = "Spectrum1";
            app.Measurements.SelectedItem.Frequency.IsPointsAuto = false; //Start & End data points can not be the same with Acp Pass/Fail limit
            // The point count is fixed while the spectrum is read and switched back to automatic
            // afterwards.
            app.Measurements.SelectedItem.Frequency.Points = 3201;
            spectrumTrace.IsXScaleAuto = true;
            spectrumTrace.YScaleAuto();
            spectrumTrace.XAxisScaleAuto();
            spectrumTrace.YScaleAuto();

            var trace = spectrumTrace.FloatData(TraceDataSelect.Magnitude, false);
            result.Trace = new double[trace.Length];
            for (var i = 0; i < trace.Length; i++)
            {
                result.Trace[i] = trace[i];
            }
            app.Measurements.SelectedItem.Frequency.IsPointsAuto = true;

            //Acp
            spectrumTrace.Markers.IsAcpVisible = true;
            spectrumTrace.Markers.AcpReferenceOffsetFreq = referenceOffset;
            spectrumTrace.Markers.AcpReferenceBW = referenceBW;

            // Only as many channels as both the request and the marker set provide are configured;
            // any remaining marker channels are disabled so earlier settings do not stay active.
            var count = Math.Min(adjacentChannels.Count, spectrumTrace.Markers.AcpAdjacentChannels.Count);
            for (var i = 0; i < count; i++)
            {
                spectrumTrace.Markers.AcpAdjacentChannels[i].Enabled = true;
                spectrumTrace.Markers.AcpAdjacentChannels[i].Offset = adjacentChannels[i].Offset;
                spectrumTrace.Markers.AcpAdjacentChannels[i].BW = adjacentChannels[i].BW;
            }

            for (var i = count; i < spectrumTrace.Markers.AcpAdjacentChannels.Count; i++)
            {
                spectrumTrace.Markers.AcpAdjacentChannels[i].Enabled = false;
            }

            var summaryTrace = app.Display.Traces[2];
            summaryTrace.DataName = "Acp Summary TrcA";

            // The summary is only logged name by name while a debugger is attached.
            foreach (var name in summaryTrace.MeasurementData.SummaryNames)
            {
                if (Debugger.IsAttached)
                {
                    Log.Info("{0} = {1} {2}", name, summaryTrace.MeasurementData.Summary(name), summaryTrace.MeasurementData.SummaryUnit(name));
                }
            }

            result.ReferencePower = ToDBm(summaryTrace.MeasurementData.Summary("RefPwr"));
            result.LowerRatio.Clear();
            result.UpperRatio.Clear();
            // Summary names are numbered from 1, so channel i of the list maps to LowRatio(i+1)
            // and HiRatio(i+1).
            for (var i = 1; i < adjacentChannels.Count + 1; i++)
            {
                result.LowerRatio.Add(ToDB(summaryTrace.MeasurementData.Summary(String.Format("LowRatio{0}", i))));
                result.UpperRatio.Add(ToDB(summaryTrace.MeasurementData.Summary(String.Format("HiRatio{0}", i))));
            }

            return result;
        }

        /// <summary>
        /// Divides the value by 50, converts to decibels and adds 30; for example, 0.05 gives 10 *
        /// log10(0.001) + 30 = 0. Returns -999 when the value is text that cannot be parsed as a
        /// number.
        /// </summary>
        private static double ToDBm(object value)
        {
            try
            {
                return (10 * Math.Log10(Convert.ToDouble(value) / 50)) + 30;
            }
            catch (FormatException)
            {
                return -999;
            }
        }

        /// <summary>
        /// Plain 10 * log10 of the value; for example, 0.001 gives -30. Returns -999 under the same
        /// parse failure as ToDBm.
        /// </summary>
        private static double ToDB(object value)
        {
            try
            {
                return 10 * Math.Log10(Convert.ToDouble(value));
            }
            catch (FormatException)
            {
                return -999;
            }
        }

        /// <summary>
        /// After the base coupling, only a VsaModel is used. Its new-copy and visibility choices
        /// are copied into this instance before Connect uses them, and the allowed trigger sources
        /// are narrowed to what the connected hardware can set.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            base.Couple(model, currentSetting);

            var vsaModel = model as VsaModel;
            if (vsaModel == null)
                return;

            vsaModel.AddressSetting.DisplayName = "Acq HW Address";

            StartNewCopy = vsaModel.StartNewCopy;
            isVisible = vsaModel.IsVisible;

            var validSources = new[] { 
                SATriggerSource.Port,
                SATriggerSource.PortBackPanel, 
                SATriggerSource.Power,
                SATriggerSource.ACLine, 
                SATriggerSource.FreeRun,
            };

            var LVAValidSources = new[] { 
                SATriggerSource.Port,
                SATriggerSource.FreeRun,
            };

            try
            {
                // With no application, the full source list is offered, because the hardware
                // cannot be inspected yet.
                if (app == null)
                {
                    vsaModel.TriggerSourceSetting.ValidValues(validSources);
                }
                else
                {
                    // An Infiniium first input extension limits the choices to Port and FreeRun;
                    // any other hardware gets the full list.
                    var inputExtension = app.Measurements.SelectedItem.Input.Extensions[0] as Agilent.SA.Vsa.HardwareExtensions.Infiniium.InputExtension;
                    vsaModel.TriggerSourceSetting.ValidValues(inputExtension == null ? validSources : LVAValidSources);

                    // The model's trigger level is taken only when connected, so AutoRange applies
                    // it on the next run.
                    triggerLevel = vsaModel.TriggerLevel;
                }
            }
            catch (Exception)
            {
                // Any failure while inspecting the application marks the model as disconnected
                // instead of propagating.
                Log.Warning("89600 VSA connection error.");
                model.IsConnected = false;
            }
        }
    }
}
