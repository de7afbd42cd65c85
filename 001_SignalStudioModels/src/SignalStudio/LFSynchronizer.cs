using System;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// Represents a low-frequency synchronized signal generator connection, which consists of master signal generator
    /// and slave instruments.
    /// </summary>
    public class LFSynchronizer : Synchronizer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LFSynchronizer"/> class.
        /// </summary>
        public LFSynchronizer()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LFSynchronizer"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public LFSynchronizer(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // Only this constructor rejects an empty name. The parameterless one leaves Name
                // unset, and Setup treats that as ARB.
                throw new ArgumentException("name");
            }

            Name = name;
        }

        /// <summary>
        /// Setup the synchronized instruments, ensuring all instruments are reset.
        /// </summary>
        /// <param name="sgArray">The SG array.</param>
        public override void Setup(SignalGenerator[] sgArray)
        {
            var hwrArray = sgArray.Select(x => x.HardwareResource).ToArray();
            for (var i = 0; i < hwrArray.Length; i++)
            {
                // The array position becomes the index. Element 0 is the master, and the option
                // and LF commands below go to it alone.
                hwrArray[i].Index = i;
                // Unconnected resources are connected before Check and the model and option tests
                // read them.
                if (!hwrArray[i].Connected)
                {
                    hwrArray[i].UpdateConnection(sgArray[i]);
                }
            }

            this.Check(hwrArray);

            if (hwrArray.Any(x => !ModelNumberInfo.IsMxgB(x.ModelNumber)))
            {
                throw new InvalidInstrumentException("The instruments are not supported.");
            }

            // This is an ordinal substring test, so any option list containing "303" passes.
            if (hwrArray[0].Options.IndexOf("303", StringComparison.Ordinal) < 0)
            {
                throw new InvalidInstrumentException("The master instrument need option 303(LF multi-function generator).");
            }

            // ClearSyncMode does nothing if any generator has no address or is disconnected. In
            // that case earlier sync settings stay in place.
            ClearSyncMode(sgArray);

            // The offset is set only after ClearSyncMode, because ClearSyncMode resets it to 0.
            sgArray[0].Send("SOURce:LFOutput:OFFSet 3");
            // A null or empty name, or "ARB" in any case, configures the Continuous/Trigger
            // properties. Any other name configures the IQ-prefixed ones.
            var useIQ = string.IsNullOrEmpty(Name) || Name.Equals("ARB", StringComparison.OrdinalIgnoreCase);
            if (useIQ)
            {
                foreach (var sg in sgArray)
                {
                    sg.Continuous = Continuous.TriggerAndRun;
                    sg.TriggerSource = TriggerSource.External;
                    sg.ExternalSource = ExternalSource.PatternTriggerIn1;
                    sg.ExternalPolarity = Polarity.Positive;
                }
            }
            else
            {
                foreach (var sg in sgArray)
                {
                    sg.IQContinuous = Continuous.TriggerAndRun;
                    sg.IQTriggerSource = TriggerSource.External;
                    sg.IQExternalSource = ExternalSource.PatternTriggerIn1;
                    sg.IQExternalPolarity = Polarity.Positive;
                }
            }
        }

        /// <summary>
        /// Clears the SRS synchronized mode.
        /// All settings related to SRS (like continuous, trigger setting or amplitude offset) will be reset.
        /// The DC coilpling mode and the trigger delay (for IQ modulation path) will have default value and may need
        /// to be reset after this operation
        /// </summary>
        public override void ClearSyncMode(SignalGenerator[] sgArray)
        {
            // A null or empty array is a no-op.
            if (sgArray == null || sgArray.Length == 0)
            {
                return;
            }

            if (sgArray.Any(x => string.IsNullOrEmpty(x.Address) || !x.HardwareResource.Connected))
            {
                return;
            }

            base.ClearSyncMode(sgArray);

            if (ModelNumberInfo.IsMxgB(sgArray[0].HardwareResource.ModelNumber))
            {
                sgArray[0].Send("SOURce:LFOutput:STATe OFF");
                sgArray[0].Send("SOURce:LFOutput:SOURce DC");
                sgArray[0].Send("SOURce:LFOutput:OFFSet 0");
            }
        }

        /// <summary>
        /// Excecutes a sync trigger.
        /// </summary>
        /// <param name="sg">a SG with or without the Low frequency option 303.</param>
        public override void Trig(SignalGenerator sg)
        {
            // Switching the LF output on and then off produces one pulse at the offset set in
            // Setup. The generators are armed for a positive external trigger.
            sg.Send("SOURce:LFOutput:STATe ON");
            sg.Send("SOURce:LFOutput:STATe OFF");
        }
    }
}
