// Stand-in for Agilent.SA.Vsa.Measurement, MeasurementCollection and VectorMeasurement of the Keysight 89600 VSA .NET
// API: a vector measurement with its frequency, time, average and input settings. Each run (Resume, Restart, or the
// running continuous measurement when its data is read after a settings change) is one acquisition of I/Q from the
// analyzer of the selected hardware configuration, through the SignalAnalyzer driver of SignalStudio.Models; the
// spectrum and ACP results are computed from it (Spectrum.cs). The acquisition is synchronous: a run is done when
// Resume returns. Average settings are kept; spectra are averaged over the segments of the one acquisition.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Agilent.SA.Vsa
{
    public class MeasurementCollection : IEnumerable<Measurement>
    {
        private readonly Application application;
        private readonly List<Measurement> items = new List<Measurement>();

        internal MeasurementCollection(Application application)
        {
            this.application = application;
            var first = new Measurement(application, "Meas1");
            items.Add(first);
            SelectedItem = first;

            // a measurement whose hardware configuration is removed goes back to the simulated hardware
            application.Hardware.Configurations.Removed += configuration =>
            {
                foreach (var measurement in items.Where(x => x.SelectedAnalyzer == configuration))
                {
                    measurement.SelectedAnalyzer = application.Hardware.Simulated;
                }
            };
        }

        public Measurement this[string name]
        {
            get
            {
                var measurement = items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
                if (measurement == null)
                {
                    throw new ArgumentException("There is no measurement " + name + ".", "name");
                }

                return measurement;
            }
        }

        public Measurement this[int index]
        {
            get { return items[index]; }
        }

        public Measurement SelectedItem { get; set; }

        /// <summary>
        /// Adds a measurement of a kind (only <see cref="VectorMeasurement"/>) on the simulated hardware.
        /// </summary>
        public Measurement Create(Type measurementExtension, string name)
        {
            if (items.Any(x => string.Equals(x.Name, name, StringComparison.Ordinal)))
            {
                throw new ArgumentException("The measurement " + name + " exists.", "name");
            }

            var measurement = new Measurement(application, name);
            measurement.SetMeasurementExtension(measurementExtension);
            items.Add(measurement);
            return measurement;
        }

        public void Remove(Measurement measurement)
        {
            if (!items.Contains(measurement))
            {
                throw new ArgumentException("The measurement is not one of this VSA.", "measurement");
            }

            if (items.Count == 1)
            {
                throw new InvalidOperationException("The VSA keeps at least one measurement.");
            }

            items.Remove(measurement);
            if (SelectedItem == measurement)
            {
                SelectedItem = items[0];
            }
        }

        /// <summary>
        /// Restarts the measurements together.
        /// </summary>
        public void Restart(ReadOnlyCollection<Measurement> measurements)
        {
            foreach (var measurement in measurements)
            {
                measurement.Restart();
            }
        }

        internal int IndexOf(Measurement measurement)
        {
            return items.IndexOf(measurement);
        }

        // enumerates a copy, so that measurements may be removed while enumerating
        public IEnumerator<Measurement> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The vector measurement: the kind of measurement that this stand-in makes (time and spectrum of I/Q data).
    /// </summary>
    public class VectorMeasurement
    {
        private VectorMeasurement()
        {
        }
    }

    public class Measurement
    {
        private readonly Application application;
        private HardwareConfiguration selectedAnalyzer;
        private bool isContinuous = true;
        private bool paused;
        private int version;
        private Acquisition data;

        internal Measurement(Application application, string name)
        {
            this.application = application;
            Name = name;
            selectedAnalyzer = application.Hardware.Simulated;
            Frequency = new Frequency(this);
            Time = new Time(this);
            Average = new Average();
            Input = new Input(this);
            Status = new MeasurementStatus(this);
            Error = string.Empty;
        }

        public string Name { get; private set; }

        public Frequency Frequency { get; private set; }

        public Time Time { get; private set; }

        public Average Average { get; private set; }

        public Input Input { get; private set; }

        public MeasurementStatus Status { get; private set; }

        /// <summary>Gets the error of the most recent acquisition; empty when it succeeded.</summary>
        public string Error { get; private set; }

        /// <summary>Gets or sets whether the measurement runs again when its settings change (otherwise it runs once per Resume or Restart).</summary>
        public bool IsContinuous
        {
            get { return isContinuous; }
            set { isContinuous = value; }
        }

        /// <summary>Gets whether the most recent acquisition succeeded with the present settings.</summary>
        public bool IsMeasurementDone
        {
            get { return data != null && data.Version == version; }
        }

        public HardwareConfiguration SelectedAnalyzer
        {
            get { return selectedAnalyzer; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                selectedAnalyzer = value;
                Changed();
            }
        }

        /// <summary>
        /// Sets the kind of the measurement; the stand-in makes vector measurements only.
        /// </summary>
        public void SetMeasurementExtension(Type measurementExtension)
        {
            if (measurementExtension != typeof(VectorMeasurement))
            {
                throw new NotSupportedException("The 89600 VSA stand-in makes vector measurements only, not " + measurementExtension + ".");
            }

            Changed();
        }

        /// <summary>
        /// Presets the measurement settings.
        /// </summary>
        public void Reset()
        {
            Frequency.Preset();
            Time.Preset();
            Input.Preset();
            Changed();
        }

        public void Resume()
        {
            paused = false;
            Acquire();
        }

        public void Restart()
        {
            paused = false;
            Acquire();
        }

        public void Pause()
        {
            paused = true;
        }

        public void WaitForMeasurementDone()
        {
            WaitForMeasurementDone(-1);
        }

        /// <summary>
        /// Returns when the measurement is done: a running continuous measurement whose settings changed acquires
        /// first. Throws a <see cref="TimeoutException"/> when there is no acquisition of the present settings.
        /// </summary>
        public void WaitForMeasurementDone(int timeoutInMS)
        {
            if (!IsMeasurementDone && isContinuous && !paused)
            {
                Acquire();
            }

            if (!IsMeasurementDone)
            {
                throw new TimeoutException(string.IsNullOrEmpty(Error) ? "The measurement " + Name + " is not running." : Error);
            }
        }

        // a setting that changes the acquired data changed: the present data is no longer done
        internal void Changed()
        {
            version++;
        }

        internal int StatusBits()
        {
            if (!IsMeasurementDone)
            {
                return 0;
            }

            return StatusValue.Done | (data.Overload ? StatusValue.Overload : 0);
        }

        // the data that traces show: a running continuous measurement acquires again after a settings change;
        // otherwise the most recent acquisition (null when there is none)
        internal Acquisition Data()
        {
            if (!IsMeasurementDone && isContinuous && !paused)
            {
                Acquire();
            }

            return data;
        }

        internal int Index
        {
            get { return application.Measurements.IndexOf(this); }
        }

        /// <summary>
        /// One acquisition with the present settings; on failure the data is cleared and <see cref="Error"/> tells why.
        /// </summary>
        internal void Acquire()
        {
            try
            {
                data = Acquisition.Run(this, version);
                Error = string.Empty;
            }
            catch (Exception e)
            {
                data = null;
                Error = e.Message;
            }
        }

        /// <summary>
        /// Sets the range of channels to fit the signal: one acquisition, then each range is the signal's peak with 1 dB headroom.
        /// </summary>
        internal void AutoRange(IEnumerable<AnalogChannel> channels)
        {
            var acquisition = Acquisition.Run(this, version);
            foreach (var channel in channels)
            {
                var peak = acquisition.Peak(Input.Analog.Channels.IndexOf(channel));
                if (peak.HasValue)
                {
                    channel.Range = Math.Max(peak.Value * Math.Pow(10, 1 / 20.0), Analog.MinimumRange);
                }
            }
        }
    }

    public class Frequency
    {
        internal const double DefaultCenter = 1e9;
        internal const double DefaultSpan = 7.8125e6;
        internal const int AutoPoints = 801;

        private readonly Measurement measurement;
        private double span;
        private bool isPointsAuto;
        private int points;

        internal Frequency(Measurement measurement)
        {
            this.measurement = measurement;
            Channels = new FrequencyChannelCollection(measurement);
            Preset();
        }

        /// <summary>Gets or sets the center frequency of all channels (the first channel's when read).</summary>
        public double Center
        {
            get { return Channels[0].Center; }
            set
            {
                foreach (var channel in Channels)
                {
                    channel.Center = value;
                }
            }
        }

        /// <summary>Gets or sets the span; the I/Q sample rate is 1.28 times the span.</summary>
        public double Span
        {
            get { return span; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", "The span must be positive.");
                }

                span = value;
                measurement.Changed();
            }
        }

        public bool IsPointsAuto
        {
            get { return isPointsAuto; }
            set { isPointsAuto = value; }
        }

        /// <summary>Gets or sets the number of frequency points of spectrum traces (801 when automatic).</summary>
        public int Points
        {
            get { return isPointsAuto ? AutoPoints : points; }
            set
            {
                if (value < 3)
                {
                    throw new ArgumentOutOfRangeException("value", "A spectrum has at least 3 points.");
                }

                points = value;
            }
        }

        public FrequencyChannelCollection Channels { get; private set; }

        internal double SampleRate
        {
            get { return span * 1.28; }
        }

        internal void Preset()
        {
            span = DefaultSpan;
            isPointsAuto = true;
            points = AutoPoints;
            foreach (var channel in Channels)
            {
                channel.Preset();
            }
        }
    }

    public class FrequencyChannelCollection : IEnumerable<FrequencyChannel>
    {
        private readonly Measurement measurement;
        private readonly List<FrequencyChannel> items = new List<FrequencyChannel>();

        internal FrequencyChannelCollection(Measurement measurement)
        {
            this.measurement = measurement;
            Resize(1);
        }

        public FrequencyChannel this[int index]
        {
            get { return items[index]; }
        }

        internal int Count
        {
            get { return items.Count; }
        }

        internal void Resize(int count)
        {
            while (items.Count < count)
            {
                items.Add(new FrequencyChannel(measurement));
            }

            while (items.Count > count)
            {
                items.RemoveAt(items.Count - 1);
            }
        }

        public IEnumerator<FrequencyChannel> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FrequencyChannel
    {
        private readonly Measurement measurement;
        private double center;

        internal FrequencyChannel(Measurement measurement)
        {
            this.measurement = measurement;
            center = Frequency.DefaultCenter;
        }

        public double Center
        {
            get { return center; }
            set
            {
                center = value;
                measurement.Changed();
            }
        }

        internal void Preset()
        {
            center = Frequency.DefaultCenter;
        }
    }

    public class Time
    {
        internal const double DefaultLength = 1e-3;

        private readonly Measurement measurement;
        private double length = DefaultLength;

        internal Time(Measurement measurement)
        {
            this.measurement = measurement;
        }

        /// <summary>Gets or sets the length in seconds of the acquired time record.</summary>
        public double Length
        {
            get { return length; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", "The time length must be positive.");
                }

                length = value;
                measurement.Changed();
            }
        }

        internal void Preset()
        {
            length = DefaultLength;
        }
    }

    public class Average
    {
        internal Average()
        {
            Count = 10;
            Style = AverageStyle.Normal;
        }

        public int Count { get; set; }

        public AverageStyle Style { get; set; }

        public bool IsRepeat { get; set; }
    }
}
