// Stand-in for the input object model of the Keysight 89600 VSA .NET API (Agilent.SA.Vsa.Input, Analog, AnalogChannel,
// Trigger and the input's hardware extensions): channel configuration, ranges, trigger. The measurement channels
// index the logical channels; logical channel 1 is the analyzer's RF input, 2 and 3 the I and Q inputs of an analyzer
// with baseband inputs (option BBA), the inputs that the stand-in acquires (other channels have no data). The trigger
// is set on the analyzer at each acquisition. A range is the peak voltage of the input: a signal above it sets the ADC
// overload bit of the status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SignalStudio;

namespace Agilent.SA.Vsa
{
    public class Input
    {
        private readonly Measurement measurement;
        private readonly HardwareExtensions.XSeries.InputExtension xSeries;
        private readonly HardwareExtensions.Infiniium.InputExtension infiniium;
        private int[] logicalChannels = { 1 };
        private int[] measurementChannels = { 0 };

        internal Input(Measurement measurement)
        {
            this.measurement = measurement;
            Analog = new Analog(measurement);
            Trigger = new Trigger(measurement);
            xSeries = new HardwareExtensions.XSeries.InputExtension(measurement);
            infiniium = new HardwareExtensions.Infiniium.InputExtension(measurement);
        }

        public Analog Analog { get; private set; }

        public Trigger Trigger { get; private set; }

        /// <summary>Gets the hardware extension of the input: the Infiniium one for an oscilloscope, otherwise the X-Series one.</summary>
        public InputExtensionCollection Extensions
        {
            get
            {
                var instrument = measurement.SelectedAnalyzer.Acquirer;
                return new InputExtensionCollection(instrument != null && instrument.IsInfiniium ? (object)infiniium : xSeries);
            }
        }

        public void ChangeLogicalChannels(int[] channels)
        {
            if (channels == null || channels.Length == 0 || channels.Any(x => x < 1))
            {
                throw new ArgumentException("Logical channels are numbered from 1.", "channels");
            }

            logicalChannels = channels.ToArray();
            measurement.Changed();
        }

        public void ChangeLogicalChannels(int channel)
        {
            ChangeLogicalChannels(new[] { channel });
        }

        /// <summary>
        /// Selects the logical channels (by index from 0) that the measurement acquires, one analog and frequency
        /// channel each; an index beyond the logical channels gives a channel without data.
        /// </summary>
        public void ChangeMeasurementChannels(int[] channels)
        {
            if (channels == null || channels.Length == 0 || channels.Any(x => x < 0))
            {
                throw new ArgumentException("Measurement channels are indexes from 0 of the logical channels.", "channels");
            }

            measurementChannels = channels.ToArray();
            Analog.Channels.Resize(channels.Length);
            measurement.Frequency.Channels.Resize(channels.Length);
            measurement.Changed();
        }

        public void ChangeMeasurementChannels(int channel)
        {
            ChangeMeasurementChannels(new[] { channel });
        }

        // the logical channel of a measurement channel; 0 when it indexes no logical channel
        internal int LogicalChannel(int measurementChannel)
        {
            var index = measurementChannels[measurementChannel];
            return index < logicalChannels.Length ? logicalChannels[index] : 0;
        }

        internal HardwareExtensions.XSeries.InputExtension XSeries
        {
            get { return xSeries; }
        }

        internal void Preset()
        {
            logicalChannels = new[] { 1 };
            measurementChannels = new[] { 0 };
            Analog.Channels.Resize(1);
            measurement.Frequency.Channels.Resize(1);
            Analog.Preset();
            Trigger.Preset();
        }
    }

    public class InputExtensionCollection
    {
        private readonly object[] items;

        internal InputExtensionCollection(params object[] extensions)
        {
            items = extensions;
        }

        public object this[int index]
        {
            get { return items[index]; }
        }
    }

    public class Analog
    {
        internal const double DefaultRange = 1.0;
        internal const double MinimumRange = 1e-3;

        private readonly Measurement measurement;

        internal Analog(Measurement measurement)
        {
            this.measurement = measurement;
            Channels = new AnalogChannelCollection(measurement);
            RefImpedance = 50;
        }

        public AnalogChannelCollection Channels { get; private set; }

        /// <summary>Gets or sets the range (peak volts) of all channels (the first channel's when read).</summary>
        public double Range
        {
            get { return Channels[0].Range; }
            set
            {
                foreach (var channel in Channels)
                {
                    channel.Range = value;
                }
            }
        }

        public AnalogChannelConnection Connection
        {
            get { return Channels[0].Connection; }
            set
            {
                foreach (var channel in Channels)
                {
                    channel.Connection = value;
                }
            }
        }

        public AnalogChannelCoupling Coupling
        {
            get { return Channels[0].Coupling; }
            set
            {
                foreach (var channel in Channels)
                {
                    channel.Coupling = value;
                }
            }
        }

        public double Impedance
        {
            get { return Channels[0].Impedance; }
            set
            {
                foreach (var channel in Channels)
                {
                    channel.Impedance = value;
                }
            }
        }

        /// <summary>Gets or sets the reference impedance of power results.</summary>
        public double RefImpedance { get; set; }

        /// <summary>
        /// Sets the range of all channels to fit the signal.
        /// </summary>
        public void AutoRange()
        {
            measurement.AutoRange(Channels);
        }

        internal void Preset()
        {
            RefImpedance = 50;
            foreach (var channel in Channels)
            {
                channel.Preset();
            }
        }
    }

    public class AnalogChannelCollection : IEnumerable<AnalogChannel>
    {
        private readonly Measurement measurement;
        private readonly List<AnalogChannel> items = new List<AnalogChannel>();

        internal AnalogChannelCollection(Measurement measurement)
        {
            this.measurement = measurement;
            Resize(1);
        }

        public AnalogChannel this[int index]
        {
            get { return items[index]; }
        }

        internal int Count
        {
            get { return items.Count; }
        }

        internal int IndexOf(AnalogChannel channel)
        {
            return items.IndexOf(channel);
        }

        internal void Resize(int count)
        {
            while (items.Count < count)
            {
                items.Add(new AnalogChannel(measurement));
            }

            while (items.Count > count)
            {
                items.RemoveAt(items.Count - 1);
            }
        }

        public IEnumerator<AnalogChannel> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class AnalogChannel
    {
        private readonly Measurement measurement;
        private double range;

        internal AnalogChannel(Measurement measurement)
        {
            this.measurement = measurement;
            Preset();
        }

        /// <summary>Gets or sets the range in peak volts.</summary>
        public double Range
        {
            get { return range; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", "The range must be positive.");
                }

                range = value;
                measurement.Changed();
            }
        }

        public AnalogChannelConnection Connection { get; set; }

        public AnalogChannelCoupling Coupling { get; set; }

        public double Impedance { get; set; }

        public bool RefImpedanceIsConnection { get; set; }

        /// <summary>
        /// Sets the range of this channel to fit the signal.
        /// </summary>
        public void AutoRange()
        {
            measurement.AutoRange(new[] { this });
        }

        internal void Preset()
        {
            range = Analog.DefaultRange;
            Connection = AnalogChannelConnection.Default;
            Coupling = AnalogChannelCoupling.Dc;
            Impedance = 50;
            RefImpedanceIsConnection = true;
        }
    }

    public class Trigger
    {
        private readonly Measurement measurement;
        private TriggerStyle style;
        private double externalLevel;
        private double delay;

        internal Trigger(Measurement measurement)
        {
            this.measurement = measurement;
            Preset();
        }

        public TriggerStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                measurement.Changed();
            }
        }

        /// <summary>Gets or sets the level in volts of the external trigger.</summary>
        public double ExternalLevel
        {
            get { return externalLevel; }
            set
            {
                externalLevel = value;
                measurement.Changed();
            }
        }

        /// <summary>Gets or sets the trigger delay in seconds.</summary>
        public double Delay
        {
            get { return delay; }
            set
            {
                delay = value;
                measurement.Changed();
            }
        }

        public TimeQualificationCriteria TimeQualificationCriteria { get; set; }

        // the analyzer's trigger source for the trigger style
        internal SATriggerSource AnalyzerSource()
        {
            switch (style)
            {
                case TriggerStyle.External:
                case TriggerStyle.EdgeExternal:
                    return measurement.Input.XSeries.ExternalTrigLocation == HardwareExtensions.XSeries.TrigLocation.Back
                        ? SATriggerSource.External2
                        : SATriggerSource.External1;
                case TriggerStyle.Power:
                    return SATriggerSource.RFBurst;
                case TriggerStyle.Line:
                    return SATriggerSource.Line;
                case TriggerStyle.IFMagnitude:
                    return SATriggerSource.Video;
                default:
                    return SATriggerSource.Immediate;
            }
        }

        internal void Preset()
        {
            style = TriggerStyle.Free;
            externalLevel = 0;
            delay = 0;
            TimeQualificationCriteria = TimeQualificationCriteria.None;
        }
    }
}
