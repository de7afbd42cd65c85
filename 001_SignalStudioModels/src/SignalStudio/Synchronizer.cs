using JsonSubTypes;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// Represents the base class from which all implementations of synchronizer should derive.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), nameof(Name))]
    [JsonSubtypes.KnownSubType(typeof(ArbSynchronizer), "ARB")]
    [JsonSubtypes.KnownSubType(typeof(RTSynchronizer), "WLAN")]
    [JsonSubtypes.KnownSubType(typeof(RTSynchronizer), "FADing")]
    [JsonSubtypes.KnownSubType(typeof(RTSynchronizer), "3GPP")]
    [JsonSubtypes.KnownSubType(typeof(RTSynchronizer), "DVB")]
    [JsonSubtypes.KnownSubType(typeof(RTSynchronizer), "ISDBT")]
    public class Synchronizer
    {
        /// <summary>
        /// Gets the name of this object.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value that determines whether trigger is used.
        /// </summary>
        [DefaultValue(true)]
        public bool TriggerEnabled { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Synchronizer"/> class.
        /// </summary>
        public Synchronizer()
        {
            // [DefaultValue] does not assign the property; this line does. A new instance, or one
            // deserialized without the field, therefore triggers. Name is the JSON subtype key:
            // "ARB" maps to ArbSynchronizer, and the listed real-time names map to RTSynchronizer.
            TriggerEnabled = true;
        }

        /// <summary>
        /// When overridden in a derived clas, synchronizes the instruments for a specified application.
        /// </summary>
        /// <param name="sgArray">An array the instruments to be synchronized.</param>
        public virtual void Synchronize(params SignalGenerator[] sgArray)
        {
            // The application is switched off before Setup and back on afterwards, so
            // configuration is applied while it is stopped. Pass the same Name to both calls, or
            // the wrong application is toggled.
            SetApplicationState(sgArray, this.Name, false);
            this.Setup(sgArray);
            SetApplicationState(sgArray, this.Name, true);

            if (this.TriggerEnabled)
            {
                // Only the first instrument is triggered. An empty array throws here when the
                // trigger is enabled.
                this.Trig(sgArray[0]);
            }
        }

        /// <summary>
        /// When overriden in a derived class, synchonizes the instruments for a specified application if the application in based on dual-transfers.
        /// </summary>
        /// <param name="sgArray">An array the instruments to be synchronized.</param>
        public virtual void SynchronizeEx(params SignalGenerator[] sgArray)
        {
            // Unlike Synchronize, application state is not toggled around Setup.
            this.Setup(sgArray);

            if (this.TriggerEnabled)
            {
                this.Trig(sgArray[0]);
            }
        }

        /// <summary>
        /// When overriden in a derived class, synchronizes the instruments for the current application.
        /// </summary>
        /// <param name="addresses">The addresses of the instruments.</param>
        public virtual void Synchronize(System.Collections.Generic.IEnumerable<string> addresses)
        {
            this.Synchronize(addresses, this.Name);
        }

        /// <summary>
        /// When overriden in a derived class, synchronizes the instruments for the specified application.
        /// </summary>
        /// <param name="addresses">The addresses of the instruments.</param>
        /// <param name="applicationName">The name of the applicaiton.</param>
        protected virtual void Synchronize(System.Collections.Generic.IEnumerable<string> addresses, string applicationName)
        {
            if (addresses == null)
            {
                throw new ArgumentNullException(nameof(addresses));
            }
            // Count() enumerates the sequence. Fewer than two addresses is rejected before any
            // instrument is created.
            if (addresses.Count() < 2)
            {
                throw new ArgumentException("Two or more instrumented should be used.");
            }

            // Every generator created here is closed in the finally block, even when detection,
            // Setup or Trig throws.
            var sgArray = addresses.Select(x => new SignalGenerator(x)).ToArray();
            try
            {
                var resources = InitializeResources(sgArray);
                // True only when every instrument is an MXG-B model and lists option "660".
                bool isMxgBConnectedviaLAN = resources.All(x => ModelNumberInfo.IsMxgB(x.ModelNumber) && x.Options.Contains("660"));

                // Detection order: ARB on the first instrument wins. Otherwise a real-time
                // application is used, but only if all instruments report "1" for the connection
                // query and all list the first instrument's current application. If neither
                // applies, the name stays empty and SetApplicationState does nothing.
                if (string.IsNullOrEmpty(applicationName))
                {
                    var state = sgArray[0].Query("SOURce:RADio:ARB:STATe?");
                    if (state == "1")
                    {
                        applicationName = "ARB";
                    }
                    else if (isMxgBConnectedviaLAN)
                    {
                        bool isRT = sgArray.All(x => x.Query("DIAG:APP:CONN?") == "1");

                        if (isRT)
                        {
                            // The current-application reply is quoted, so quotes are trimmed
                            // before comparing with the other instruments' lists.
                            string current = sgArray[0].Query(":SOUR:RAD:LIST:CURR?").Trim('\"');
                            if (!string.IsNullOrEmpty(current))
                            {
                                bool isValid = sgArray.All(x => x.Query(":SOUR:RAD:LIST:ALL?").Contains(current));

                                if (isValid)
                                {
                                    applicationName = current;
                                }
                            }
                        }
                    }
                }

                SetApplicationState(sgArray, applicationName, false);
                this.Setup(sgArray);
                SetApplicationState(sgArray, applicationName, true);

                // Triggers regardless of TriggerEnabled, unlike the params overload.
                this.Trig(sgArray[0]);
            }
            finally
            {
                for (int i = 0; i < sgArray.Length; i++)
                {
                    sgArray[i].Close();
                }
            }
        }

        /// <summary>
        /// When overriden in a derived class, synchronizes the instruments for the current application.
        /// </summary>
        /// <param name="sgArray">The instruments.</param>
        public virtual void Setup(SignalGenerator[] sgArray)
        {
        }

        /// <summary>
        /// When overriden in a derived class, sets the state for the specified application on each instrument.
        /// </summary>
        /// <param name="sgArray">The instruments.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <param name="value">A value that determines whether the application should be enabled.</param>
        public virtual void SetApplicationState(SignalGenerator[] sgArray, string applicationName, bool value)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                return;
            }

            // For example, "ARB" and true give "SOURce:RADio:ARB:STATe 1".
            string command = string.Format(CultureInfo.InvariantCulture, "SOURce:RADio:{0}:STATe {1}", applicationName, value ? 1 : 0);
            for (int i = 0; i < sgArray.Length; i++)
            {
                // Instruments are handled one at a time. The short *OPC? waits for pending work
                // before the switch. The 60 s *OPC? lets the switch finish before moving to the
                // next instrument.
                sgArray[i].Query("*OPC?", 5000);
                sgArray[i].Send(command);
                sgArray[i].Query("*OPC?", 60000);
            }
        }

        /// <summary>
        /// When overriden in a derived class, synchronizes the instruments for the current application.
        /// </summary>
        /// <param name="sg">The instruments.</param>
        public virtual void Trig(SignalGenerator sg)
        {
        }

        /// <summary>
        /// Initializes the hardware resources of the instruments.
        /// </summary>
        /// <param name="sgArray">The instruments.</param>
        protected static HardwareResource[] InitializeResources(SignalGenerator[] sgArray)
        {
            // Index becomes the array position. UpdateConnection is called only for resources not
            // already connected.
            var resources = sgArray.Select(x => x.HardwareResource).ToArray();
            for (int i = 0; i < resources.Length; i++)
            {
                resources[i].Index = i;

                if (!resources[i].Connected)
                {
                    resources[i].UpdateConnection(sgArray[i]);
                }
            }
            return resources;
        }

        /// <summary>
        /// Checks whether the instruments are correctly instantiated.
        /// </summary>
        /// <param name="resources">The hardware resources.</param>
        protected virtual void Check(HardwareResource[] resources)
        {
            if (resources == null)
            {
                throw new ArgumentNullException(nameof(resources));
            }

            if (resources.Length < 2 || resources.Any(x => x == null))
            {
                throw new ArgumentException("Multiple instruments are required.", nameof(resources));
            }

            var connected = resources.Where(x => x.Connected).Count();
            // Exactly one disconnected resource and several disconnected resources throw with
            // different messages.
            if ((resources.Length - connected) == 1)
            {
                throw new InstrumentConnectionException("One instrument is not connected.");
            }
            else if ((resources.Length - connected) > 1)
            {
                throw new InstrumentConnectionException("The instruments are not connected.");
            }

            for (int i = 0; i < resources.Length; i++)
            {
                // Index is reassigned to the array position, as in InitializeResources.
                resources[i].Index = i;

                if (!ModelNumberInfo.IsSG(resources[i].ModelNumber))
                {
                    var message = string.Format(CultureInfo.InvariantCulture, "{0} is not supported.", resources[i].ModelNumber);
                    throw new InvalidInstrumentException(message);
                }
            }
        }

        /// <summary>
        /// Clears the syncrhonization mode of a specified array of <see cref="SignalGenerator"/> objects except generators not used 
        /// for synchronization.
        /// </summary>
        /// <param name="sgArray">The array of <see cref="SignalGenerator"/> objects configured to generate a signal.</param>
        public virtual void ClearSyncMode(SignalGenerator[] sgArray)
        {
            // Null elements are not checked and would throw at sg.Address.
            if (sgArray == null)
            {
                throw new ArgumentNullException(nameof(sgArray));
            }

            foreach (var sg in sgArray)
            {
                // Skip if SG object is not used in synchronization.
                if (string.IsNullOrEmpty(sg.Address) || !sg.HardwareResource.Connected)
                {
                    continue;
                }

                // Turn off the sync mode if model is MXG and ESG/PSG
                if (ModelNumberInfo.IsSG(sg.HardwareResource.ModelNumber))
                {
                    // MXG and ESG/PSG Synchronizer use "SOURce:RADio:ARB:STATe" to switch the App state at the 
                    //   beginning of synchronization, so "SOURce:RADio:ARB:STATe OFF" also needs sending before 
                    //  "luckyStop"/"stopGeneration" command in case only "*RST" command is not enough  to set SG back to default state, 
                    sg.Send("SOURce:RADio:ARB:STATe OFF");
                }

                // Turn off the synchronization if model is MXG.
                var resource = sg.HardwareResource;
                // Both MXG variants leave multi-box sync. The NASL setting is sent only to MXG-B.
                if (ModelNumberInfo.IsMxgA(resource.ModelNumber) || ModelNumberInfo.IsMxgB(resource.ModelNumber))
                {
                    sg.Send("SOURce:RADio:ARB:MBSync OFF");
                    sg.Send($"SOURce:RADio:ARB:MBSync:SREFerence 1");
                    if (ModelNumberInfo.IsMxgB(resource.ModelNumber))
                    {
                        sg.Send($"SOURce:RADio:ARB:MBSync:NASL 0");
                    }
                    sg.Send("SOURce:RADio:ARB:MBSync:NSLaves 1");
                }
            }
        }
    }
}
