/*
 * Adapts the generator driver to the single-output 33611A and 33611B: output state and load
 * address only channel 1, tracking is pinned to Off in both the driver and the model, and IsMatch
 * accepts exactly those two hardware model numbers. Every constructor that takes a connection
 * argument sets a 6000 ms timeout; the parameterless one reaches it through the empty-address
 * constructor.
 */
namespace SignalStudio
{
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Linq;

    [Export(typeof(Instrument))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class Awg33611A : ArbitraryWaveformGenerator
    {
        #region Constructors

        public Awg33611A()
            : this(string.Empty)
        {
        }

        public Awg33611A(string address)
            : base(address)
        {
            TimeoutInMS = 6000;
        }

        public Awg33611A(HardwareResource resource)
            : base(resource)
        {
            TimeoutInMS = 6000;
        }

        public Awg33611A(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {
            TimeoutInMS = 6000;
        }

        #endregion

        #region Instrument Configuration Settings

        /// <summary>
        /// Unlike the base setter, only OUTPut1 is sent, since there is no second output to switch.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override bool OutputEnabled
        {
            get
            {
                var state = Query("OUTPut1?");
                return state == "1";
            }
            set
            {
                Send("OUTPut1 " + (value ? "1" : "0"));
            }
        }

        /// <summary>
        /// Same parsing as the base getter; the setter writes the load to channel 1 only.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double OutputLoad
        {
            get
            {
                var outputLoad = Query("OUTPut1:LOAD?");
                if (outputLoad.StartsWith("INF", StringComparison.Ordinal))
                    return double.PositiveInfinity;

                var result = outputLoad.ToDouble(50.0);
                return result;
            }
            set
            {
                if (double.IsInfinity(value))
                {
                    OutputLoadInfinity = true;
                    return;
                }

                SendNumber("OUTPut1:LOAD", value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override AwgTrack Track
        {
            // Always reports Off without querying the instrument.
            get { return AwgTrack.Off; }
            set { } //do nothing because 33611 does not have 2 channel mode available
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Matches only when the model lists "33611A" and the hardware reports exactly "33611A" or
        /// "33611B"; the comparison is case-sensitive and exact.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            var arb = model as ArbitraryWaveformGeneratorModel;
            if (arb == null)
                return false;

            var hardware = scpi.HardwareResource.ModelNumber;
            if (model.SupportedInstruments.Contains("33611A"))
            {
                if (hardware == "33611A" ||
                    hardware == "33611B")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The base clipping runs first, and Track is then forced to Off on the model, so a clipped
        /// or user-set tracking mode never reaches this instrument.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            base.Couple(model, currentSetting);

            var awg = model as ArbitraryWaveformGeneratorModel;
            if (awg != null)
                awg.Track = AwgTrack.Off; //if tracking mode is not Off, then  2 channel wont be equal
        }

        #endregion
    }
}
