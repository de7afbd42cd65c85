using System;
using System.Globalization;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// Represents instruments using the ARB mode. The CurrentWaveform property of each instrument has to be already configured
    /// in advance.
    /// </summary>
    public class ArbSynchronizer : Synchronizer
    {
        public ArbSynchronizer()
        {
        }

        /// <summary>
        /// Synchronizes the instruments for the current application.
        /// </summary>
        /// <param name="addresses">The addresses of the instruments.</param>
        public override void Synchronize(System.Collections.Generic.IEnumerable<string> addresses)
        {
            // The caller cannot choose the application: this overload always synchronizes under
            // "ARB".
            base.Synchronize(addresses, "ARB");
        }

        /// <summary>
        /// Synchronizes the instruments for the specified application.
        /// </summary>
        /// <param name="addresses">The addresses of the instruments.</param>
        /// <param name="applicationName">The name of the application.</param>
        protected override void Synchronize(System.Collections.Generic.IEnumerable<string> addresses, string applicationName)
        {
            // applicationName is ignored and "ARB" is always passed on, so both overloads behave
            // the same.
            base.Synchronize(addresses, "ARB");
        }

        /// <summary>
        /// When overriden in a derived class, synchronizes the instruments for the current application.
        /// </summary>
        /// <param name="sgArray">The instruments.</param>
        public override void Setup(SignalGenerator[] sgArray)
        {
            var resources = Synchronizer.InitializeResources(sgArray);
            this.Check(resources);

            var esg = resources.FirstOrDefault(x => ModelNumberInfo.IsEsgPsg(x.ModelNumber));
            var mxgA = resources.FirstOrDefault(x => ModelNumberInfo.IsMxgA(x.ModelNumber));

            // An IsEsgPsg instrument can only be grouped with other IsEsgPsg instruments; any
            // mixture throws before any instrument receives a command.
            if (esg != null)
            {
                var sg = resources.FirstOrDefault(x => !ModelNumberInfo.IsEsgPsg(x.ModelNumber));
                if (sg != null)
                {
                    var message = string.Format(CultureInfo.InvariantCulture, "{0} and {1} cannot be synchronized..", esg.ModelNumber, sg.ModelNumber);
                    throw new InvalidInstrumentException(message);
                }
            }
            if (mxgA != null)
            {
                // Every instrument after the first IsMxgA one must pass IsMxg. Skip(Index + 1)
                // treats Index as the position in resources, e.g. Index 1 of 4 checks resources 2
                // and 3.
                var sg = resources.Skip(mxgA.Index + 1).FirstOrDefault(x => !ModelNumberInfo.IsMxg(x.ModelNumber));
                if (sg != null)
                {
                    var message = string.Format(CultureInfo.InvariantCulture, "{0} and {1} are not correctly connected.", mxgA.ModelNumber, sg.ModelNumber);
                    throw new InvalidInstrumentException(message);
                }
            }

            // Runs before any trigger or MBSync setting, so each instrument starts from a cleared
            // sync mode.
            ClearSyncMode(sgArray);

            foreach (var sg in sgArray)
            {
                sg.TriggerType = TriggerType.Continuous;
                sg.Continuous = Continuous.TriggerAndRun;
                // Every instrument goes through the ARB on/off cycle before master and slave roles
                // are assigned.
                ToggleArbState(sg);
            }

            var first = resources.First();
            // resources[i] and sgArray[i] must describe the same instrument, and sgArray must be
            // at least as long as resources.
            for (int i = 0; i < resources.Length; i++)
            {
                var sg = sgArray[i];
                int slaveNum = resources.Length - 1;                                      // Set num of slaves to num of resources - 1
                int syncRef = i;                                                          // Set the sync reference to the instrument "index" - similar to device address
                int port = 0;
                // port is the count of instruments from the first IsMxgA one to the end, e.g. 4
                // resources with IsMxgA at Index 1 give 3. It is set only when the first
                // instrument is IsMxgB; otherwise it stays 0.
                if (ModelNumberInfo.IsMxgB(first.ModelNumber) && mxgA != null)
                {
                    port = resources.Length - mxgA.Index;
                }

                var resource = resources[i];

                // Position 0 is always the master; every other instrument is configured as a
                // slave.
                var masterGeneratorSelected = i == 0;
                if (masterGeneratorSelected)
                {
                    if (ModelNumberInfo.IsMxg(resource.ModelNumber))        // Model number is MXG
                    {
                        //Configure Master
                        sg.Send("SOURce:RADio:ARB:MBSync MASTer");
                        sg.Send($"SOURce:RADio:ARB:MBSync:NSLaves {slaveNum}");

                        if (ModelNumberInfo.IsMxgB(first.ModelNumber))
                        {
                            sg.Send($"SOURce:RADio:ARB:MBSync:NASL {port}");
                        }
                        if (this.TriggerEnabled)
                        {
                            // SSLaves will provide trigger
                            sg.TriggerSource = TriggerSource.Bus;
                        }
                    }
                    else if (ModelNumberInfo.IsEsgPsg(resource.ModelNumber)) // Model number is ESG
                    {
                        // IsEsgPsg masters are set up only through these diagnostic writes and
                        // receive no MBSync commands.
                        sg.Send("diag:bbg:mon \"ww a6000004 30\"");
                        sg.Send("diag:bbg:mon \"ww a6000058 6000\"");
                        sg.Send("diag:bbg:mon \"ww a600005c 6001\"");
                    }
                }
                else
                {
                    // Slaves of every model listen for a positive edge on pattern trigger input 1,
                    // but only IsMxg slaves receive MBSync commands.
                    sg.TriggerSource = TriggerSource.External;
                    sg.ExternalPolarity = Polarity.Positive;
                    sg.ExternalSource = ExternalSource.PatternTriggerIn1;

                    // Configure Slaves
                    if (ModelNumberInfo.IsMxg(resource.ModelNumber))        // Model number is MXG
                    {
                        sg.ExternalDelayEnabled = false;
                        sg.Send("SOURce:RADio:ARB:MBSync SLAVe");
                        sg.Send($"SOURce:RADio:ARB:MBSync:NSLaves {slaveNum}");
                        sg.Send($"SOURce:RADio:ARB:MBSync:SREFerence {syncRef}");

                        if (ModelNumberInfo.IsMxgB(resource.ModelNumber))
                        {
                            sg.Send($"SOURce:RADio:ARB:MBSync:NASL {port}");
                        }
                        sg.Send("SOURce:RADio:ARB:MBSync:SLISten");
                        // Waits until this slave has finished entering listen mode before the next
                        // instrument is configured.
                        sg.Query("*OPC?");
                    }
                }
            }

            // Sent only after the loop, so every IsMxg slave has already been told to listen and
            // has answered *OPC?.
            if (ModelNumberInfo.IsMxg(first.ModelNumber))
            {
                sgArray[0].Send("SOURce:RADio:ARB:MBSync:SSLaves");
                sgArray[0].Query("*OPC?");
            }
        }

        /// <summary>
        /// Only IsMxg instruments are touched. ARB is switched on, waited for and switched off with
        /// the trigger source held at Bus, then the previous source is restored.
        /// </summary>
        private static void ToggleArbState(SignalGenerator sg)
        {
            // Single-instrument ARB application for MXG will timeout when processing *OPC? query, so this is a workaround.
            if (ModelNumberInfo.IsMxg(sg.HardwareResource.ModelNumber))
            {
                var tmp = sg.TriggerSource;
                bool needResumeTriggerSource = false;
                if (tmp != TriggerSource.Bus)
                {
                    sg.TriggerSource = TriggerSource.Bus;
                    needResumeTriggerSource = true;
                }

                string oldFile = sg.QuerySelectedFileName();
                // With no selected file there is no waveform to size the wait by, so the method
                // throws.
                if (string.IsNullOrEmpty(oldFile))
                {
                    throw new InvalidOperationException("No valid file is selected in the instrument.");
                }

                string rmsCommand = string.Format(CultureInfo.InvariantCulture, ":SOURce:RADio:ARB:HEADer:RMS? '{0}'", oldFile);
                string rmsString = sg.Query(rmsCommand);
                // An empty RMS reply ends the method without switching ARB on or off.
                if (string.IsNullOrEmpty(rmsString))
                {
                    return;
                }

                int originalTimeoutInMilliseconds = 6000;
                // Per the comment below, only an "UNSP" header makes the instrument calculate RMS,
                // so the wait grows by 1000 ms per whole block of points. Example: 2,000,000
                // points give 1 block (1048576 per block) → 7000 ms, or 19 blocks on IsMxgA
                // (102400 per block) → 25000 ms.
                if (rmsString == "UNSP")
                {
                    // Only MXG will do RMS calculation
                    long points = sg.QueryWaveformPoints(oldFile);
                    long pointsPerCalculation = ModelNumberInfo.IsMxgA(sg.HardwareResource.ModelNumber) ? 102400 : 1048576;

                    // Convert.ToInt32 throws OverflowException if the block count exceeds the int
                    // range.
                    int timeoutAddentum = 1000 * Convert.ToInt32(points / pointsPerCalculation);

                    originalTimeoutInMilliseconds += timeoutAddentum;
                }

                SetArbState(sg, true);
                sg.Query("*OPC?", originalTimeoutInMilliseconds);
                SetArbState(sg, false);

                if (needResumeTriggerSource)
                {
                    sg.TriggerSource = tmp;
                }
            }
        }

        /// <summary>
        /// Sets the ARB state.
        /// </summary>
        /// <param name="sgArray">The instruments.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <param name="value">A value that determines whether the application should be enabled.</param>
        public override void SetApplicationState(SignalGenerator[] sgArray, string applicationName, bool value)
        {
            for (int i = 0; i < sgArray.Length; i++)
            {
                SetArbState(sgArray[i], value);
            }
        }

        /// <summary>
        /// Sets the state for the ARB.
        /// </summary>
        /// <param name="sg">The instrument.</param>
        /// <param name="value">A value that determines whether the ARB should be enabled.</param>
        private static void SetArbState(SignalGenerator sg, bool value)
        {
            string command = "SOURce:RADio:ARB:STATe " + (value ? "ON" : "OFF");
            sg.Send(command);
        }

        /// <summary>
        /// Generates a synchronized signal.
        /// </summary>
        /// <param name="sg">The instrument.</param>
        public override void Trig(SignalGenerator sg)
        {
            // Only the master (Index 0) fires; slaves start from their external trigger input.
            if (sg.HardwareResource.Index != 0)
            {
                return;
            }

            if (ModelNumberInfo.IsEsgPsg(sg.HardwareResource.ModelNumber))
            {
                sg.Send("diag:bbg:mon \"ww a6000056 3\"");
                sg.Send("diag:bbg:mon \"ww a6000056 0\"");
            }
            else if (ModelNumberInfo.IsMxg(sg.HardwareResource.ModelNumber))
            {
                sg.Send("*TRG");
                // Blocks until the instrument has processed *TRG.
                sg.Query("*OPC?");
            }
        }
    }
}
