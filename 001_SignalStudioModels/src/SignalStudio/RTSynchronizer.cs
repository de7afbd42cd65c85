/*
 * Synchronizes several signal generators running a real-time application, named by Name, with the
 * IQ multi-box sync commands. Setup validates the instruments, rejects ESG/PSG and MXG A models,
 * clears earlier sync settings and cycles the application once on each MXG B. It then makes
 * instrument 0 the master and the others slaves listening on pattern trigger input 1, and finally
 * has the master start the slaves. Trig fires only the master.
 */
using System;
using System.Linq;
using System.Globalization;

namespace SignalStudio
{
    public class RTSynchronizer : Synchronizer
    {
        /// <summary>
        /// The name is required because it is sent as the application name in the state commands.
        /// </summary>
        public RTSynchronizer(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(nameof(name));
            }
            this.Name = name;
        }

        public override void Synchronize(System.Collections.Generic.IEnumerable<string> addresses)
        {
            // With a non-empty Name, the base method skips detecting the running application from
            // the instruments.
            base.Synchronize(addresses, this.Name);
        }

        protected override void Synchronize(System.Collections.Generic.IEnumerable<string> addresses, string applicationName)
        {
            base.Synchronize(addresses, applicationName);
        }

        public override void Setup(SignalGenerator[] sgArray)
        {
            var resources = Synchronizer.InitializeResources(sgArray);
            this.Check(resources);

            var esg = resources.FirstOrDefault(x => ModelNumberInfo.IsEsgPsg(x.ModelNumber));
            var mxgA = resources.FirstOrDefault(x => ModelNumberInfo.IsMxgA(x.ModelNumber));
            // Any ESG/PSG or MXG A in the set fails setup before any sync command is sent.
            if (esg != null || mxgA != null)
            {
                throw new InvalidInstrumentException("The instrument is not supported.");
            }

            this.ClearSyncMode(sgArray);

            foreach (var sg in sgArray)
            {
                sg.IQContinuous = Continuous.TriggerAndRun;
                ToggleRTState(sg);
            }

            var first = resources.First();
            for (int i = 0; i < resources.Length; i++)
            {
                var sg = sgArray[i];
                // With three instruments, slaveNum is 2 for each of them and the slaves get sync
                // references 1 and 2.
                int slaveNum = resources.Length - 1;        // Set num of slaves to num of resources - 1
                int syncRef = i;                            // Set the sync reference to the instrument "index" - similar to device address
                // port stays 0 in this class, so NASL is always sent as 0.
                int port = 0;

                var resource = resources[i];

                var masterGeneratorSelected = i == 0;
                if (masterGeneratorSelected)
                {
                    if (ModelNumberInfo.IsMxgB(resource.ModelNumber))        // Model number is MXG B
                    {
                        //Configure Master
                        sg.Send("SOURce:IQ:MBSync MASTer");
                        sg.Send($"SOURce:IQ:MBSync:NSLaves {slaveNum}");

                        if (ModelNumberInfo.IsMxgB(first.ModelNumber))
                        {
                            sg.Send($"SOURce:IQ:MBSync:NASL {port}");
                        }
                        // Trig later sends *TRG on the bus to start the master.
                        sg.IQTriggerSource = TriggerSource.Bus;         // SSLaves will provide trigger
                    }
                }
                else
                {
                    // Slaves are started by the master through pattern trigger input 1 with no
                    // delay.
                    sg.IQTriggerSource = TriggerSource.External;
                    sg.IQExternalPolarity = Polarity.Positive;
                    sg.IQExternalSource = ExternalSource.PatternTriggerIn1;
                    sg.IQExternalDelayTime = 0;

                    // Configure Slaves     
                    if (ModelNumberInfo.IsMxg(resource.ModelNumber))    // Model number is MXG
                    {
                        sg.Send("SOURce:IQ:MBSync SLAVe");
                        sg.Send($"SOURce:IQ:MBSync:NSLaves {slaveNum}");
                        sg.Send($"SOURce:IQ:MBSync:SREFerence {syncRef}");

                        if (ModelNumberInfo.IsMxgB(resource.ModelNumber))
                        {
                            sg.Send($"SOURce:IQ:MBSync:NASL {port}");
                        }
                        // *OPC? blocks until the slave has finished, so every slave is listening
                        // before the master sends SSLaves after the loop.
                        sg.Send("SOURce:IQ:MBSync:SLISten");
                        sg.Query("*OPC?");
                    }
                }
            }

            if (ModelNumberInfo.IsMxg(first.ModelNumber))
            {
                sgArray[0].Send("SOURce:IQ:MBSync:SSLaves");
                sgArray[0].Query("*OPC?");
            }
        }

        /// <summary>
        /// Unlike the base version, an unconnected instrument is reconnected rather than skipped,
        /// and the active real-time application is switched off first.
        /// </summary>
        public override void ClearSyncMode(SignalGenerator[] sgArray)
        {
            if (sgArray == null)
            {
                throw new ArgumentNullException(nameof(sgArray));
            }

            foreach (var sg in sgArray)
            {
                // Skip if SG object is not used in synchronization.
                if (string.IsNullOrEmpty(sg.Address))
                {
                    continue;
                }

                if (!sg.HardwareResource.Connected)
                {
                    sg.HardwareResource.UpdateConnection(sg);
                }

                // Switch off application before clearing to sync mode, else clearing will leave the
                // app in IQ Stream Player mode and cause the syncrhonization to fail
                if (ModelNumberInfo.IsMxg(sg.HardwareResource.ModelNumber))
                {
                    // The current application name comes back in quotes, which are stripped before
                    // it is used in the state command.
                    var name = sg.Query(":SOUR:RAD:LIST:CURR?").Trim('\"');
                    if (!string.IsNullOrEmpty(name))
                    {
                        SetApplicationState(sg, name, false);
                    }
                }

                // Clear synchronization mode only for MXG B
                var resource = sg.HardwareResource;
                if (ModelNumberInfo.IsMxgB(resource.ModelNumber))
                {
                    sg.Send("SOURce:IQ:MBSync OFF");
                    sg.Send($"SOURce:IQ:MBSync:SREFerence 1");
                    if (ModelNumberInfo.IsMxgB(resource.ModelNumber))
                    {
                        sg.Send($"SOURce:IQ:MBSync:NASL 0");
                    }
                    sg.Send("SOURce:IQ:MBSync:NSLaves 1");
                }
            }
        }

        /// <summary>
        /// Runs one on/off cycle of the application under bus triggering, allows up to 120 s for
        /// *OPC?, then restores the previous IQ trigger source.
        /// </summary>
        private void ToggleRTState(SignalGenerator sg)
        {
            // MXG and ESG don't return once argument IQ wave file is selected. For MXG, a switching off on/off cycle will be a workaround.
            if (ModelNumberInfo.IsMxgB(sg.HardwareResource.ModelNumber))
            {
                TriggerSource tmp = sg.IQTriggerSource;
                sg.IQTriggerSource = TriggerSource.Bus;
                SetApplicationState(sg, this.Name, true);
                sg.Query("*OPC?", 120 * 1000);
                SetApplicationState(sg, this.Name, false);
                sg.IQTriggerSource = tmp;
            }
        }

        private void SetApplicationState(SignalGenerator sg, string applicationName, bool value)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                return;
            }

            string command = string.Format(CultureInfo.InvariantCulture, "SOURce:RADio:{0}:STATe {1}", applicationName, value ? 1 : 0);
            // Fading switches its fader mode off instead, whatever value is.
            if (applicationName.Equals("FADing", StringComparison.OrdinalIgnoreCase))
            {
                command = "[:SOURce]:FSIMulator:FADer:MODE OFF";
            }

            // The first *OPC? waits up to 5 s for pending work; the second waits for the switch
            // itself, 20 s by default and 300 s for names starting with DVB or ISDB.
            sg.Query("*OPC?", 5000);
            sg.Send(command);

            int millisecondsTimeout = 20000;
            if (applicationName.StartsWith("DVB", StringComparison.OrdinalIgnoreCase) ||
                applicationName.StartsWith("ISDB", StringComparison.OrdinalIgnoreCase))
            {
                millisecondsTimeout = 300000;
            }
            sg.Query("*OPC?", millisecondsTimeout);
        }

        public override void Trig(SignalGenerator sg)
        {
            // Index is assigned by InitializeResources, so only the instrument at position 0 sends
            // the trigger.
            if (sg.HardwareResource.Index != 0)
            {
                return;
            }

            if (ModelNumberInfo.IsMxgB(sg.HardwareResource.ModelNumber))
            {
                sg.Send("*TRG");
                sg.Query("*OPC?");
            }
        }
    }
}
