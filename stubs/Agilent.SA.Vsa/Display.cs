// Stand-in for the display object model of the Keysight 89600 VSA .NET API (Agilent.SA.Vsa.Display, Trace,
// MeasurementData, the trace markers and their ACP channels): traces showing a measurement's data by data name.
// Data names are "[n:]Main Time<ch>" (I/Q in volts), "[n:]Spectrum<ch>" (power per frequency point), "[n:]Acp
// Summary Trc<A..>" (the ACP results of the ACP markers of trace A, B, ...) and "No Data"; n is the measurement's
// index (the selected measurement without it), ch the measurement channel from 1. A trace's data is the most recent
// acquisition of its measurement (a running continuous one acquires again after a settings change). There is no
// window here: scaling and window arrangement leave nothing to draw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Agilent.SA.Vsa
{
    public class Display
    {
        internal Display(Application application)
        {
            Traces = new TraceCollection(application);
        }

        public TraceCollection Traces { get; private set; }
    }

    public class TraceCollection : IEnumerable<Trace>
    {
        private readonly Application application;
        private readonly List<Trace> items = new List<Trace>();

        internal TraceCollection(Application application)
        {
            this.application = application;
            Create("Spectrum1", true, true);
            Create("Main Time1", true, true);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Trace this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>
        /// Adds a trace showing a data name; the window layout is not drawn here.
        /// </summary>
        public Trace Create(string dataName, bool isVisible, bool arrangeWindows)
        {
            var trace = new Trace(application);
            trace.DataName = dataName;
            trace.IsVisible = isVisible;
            items.Add(trace);
            return trace;
        }

        /// <summary>
        /// Removes the traces that show no data.
        /// </summary>
        public void RemoveExtra()
        {
            items.RemoveAll(x => x.Source.Kind == TraceKind.NoData);
        }

        /// <summary>
        /// Arranges the trace windows in a grid; there are no windows to arrange here.
        /// </summary>
        public void ArrangeWindows(ArrangeWindowHints hints, int rows, int columns)
        {
            if (rows < 1 || columns < 1)
            {
                throw new ArgumentOutOfRangeException(rows < 1 ? "rows" : "columns");
            }
        }

        internal int IndexOf(Trace trace)
        {
            return items.IndexOf(trace);
        }

        public IEnumerator<Trace> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal enum TraceKind
    {
        NoData,
        Time,
        Spectrum,
        AcpSummary,
    }

    // what a data name names
    internal sealed class TraceSource
    {
        private static readonly Regex Pattern = new Regex(@"^(?:(?<measurement>\d+):)?(?:(?<time>Main Time)(?<channel>\d+)|(?<spectrum>Spectrum)(?<channel>\d+)|(?<acp>Acp Summary Trc)(?<trace>[A-Z]))$");

        public TraceKind Kind;
        public int Measurement;
        public int Channel;
        public int Trace;

        public static TraceSource Parse(string dataName, int selected)
        {
            if (dataName == "No Data")
            {
                return new TraceSource { Kind = TraceKind.NoData };
            }

            var match = Pattern.Match(dataName ?? string.Empty);
            if (!match.Success)
            {
                throw new ArgumentException("The 89600 VSA stand-in has no data named \"" + dataName + "\".", "dataName");
            }

            var source = new TraceSource
            {
                Measurement = match.Groups["measurement"].Success ? int.Parse(match.Groups["measurement"].Value, CultureInfo.InvariantCulture) : selected,
                Kind = match.Groups["time"].Success ? TraceKind.Time : match.Groups["spectrum"].Success ? TraceKind.Spectrum : TraceKind.AcpSummary,
            };

            if (source.Kind == TraceKind.AcpSummary)
            {
                source.Trace = match.Groups["trace"].Value[0] - 'A';
            }
            else
            {
                source.Channel = int.Parse(match.Groups["channel"].Value, CultureInfo.InvariantCulture) - 1;
                if (source.Channel < 0)
                {
                    throw new ArgumentException("Channels of data names are numbered from 1: \"" + dataName + "\".", "dataName");
                }
            }

            return source;
        }
    }

    public class Trace
    {
        private readonly Application application;
        private string dataName;

        internal Trace(Application application)
        {
            this.application = application;
            Markers = new MarkerCollection();
            Format = TraceFormatType.Log;
        }

        public string DataName
        {
            get { return dataName; }
            set
            {
                Source = TraceSource.Parse(value, application.Measurements.SelectedItem.Index);
                dataName = value;
            }
        }

        public TraceFormatType Format { get; set; }

        public bool IsVisible { get; set; }

        public bool IsXScaleAuto { get; set; }

        public MarkerCollection Markers { get; private set; }

        /// <summary>Gets the data of the trace: I/Q (interleaved) of a time trace, power (Vrms^2) per point of a spectrum, the values of a summary.</summary>
        public MeasurementData MeasurementData
        {
            get { return Evaluate(); }
        }

        internal TraceSource Source { get; private set; }

        /// <summary>
        /// Gets the trace data as log magnitude in dBm (50 ohm), as (x, y) pairs of time in seconds or frequency in Hz
        /// and magnitude, or the magnitudes alone when <paramref name="yDataOnly"/> is true.
        /// </summary>
        public float[] FloatData(TraceDataSelect select, bool yDataOnly)
        {
            var data = Evaluate();
            if (data.X == null)
            {
                throw new InvalidOperationException("The trace \"" + dataName + "\" has no x-y data.");
            }

            var magnitude = data.Magnitude;
            if (yDataOnly)
            {
                return magnitude.Select(x => (float)x).ToArray();
            }

            var pairs = new float[2 * magnitude.Length];
            for (int i = 0; i < magnitude.Length; i++)
            {
                pairs[2 * i] = (float)data.X[i];
                pairs[2 * i + 1] = (float)magnitude[i];
            }

            return pairs;
        }

        /// <summary>
        /// Scales the y axis to the data; there is no window here.
        /// </summary>
        public void YScaleAuto()
        {
            // the y scale belongs to the trace window, which the stand-in does not draw
        }

        /// <summary>
        /// Scales the x axis to the data; there is no window here.
        /// </summary>
        public void XAxisScaleAuto()
        {
            IsXScaleAuto = true;
        }

        private MeasurementData Evaluate()
        {
            var source = Source;
            if (source.Kind == TraceKind.NoData)
            {
                return MeasurementData.Empty;
            }

            if (source.Measurement >= application.Measurements.Count())
            {
                return MeasurementData.Empty;
            }

            var measurement = application.Measurements[source.Measurement];
            if (source.Kind == TraceKind.AcpSummary)
            {
                return AcpSummary(source.Trace);
            }

            var acquisition = measurement.Data();
            if (acquisition == null || source.Channel >= acquisition.Channels.Length || acquisition.Channels[source.Channel] == null)
            {
                return MeasurementData.Empty;
            }

            if (source.Kind == TraceKind.Time)
            {
                var iq = acquisition.Channels[source.Channel];
                var x = new double[iq.Length / 2];
                var magnitude = new double[iq.Length / 2];
                for (int i = 0; i < x.Length; i++)
                {
                    x[i] = i / acquisition.SampleRate;
                    magnitude[i] = ToDBm((iq[2 * i] * (double)iq[2 * i] + iq[2 * i + 1] * (double)iq[2 * i + 1]) / 2);
                }

                return new MeasurementData(iq.Select(v => (double)v).ToArray(), x, magnitude);
            }

            var spectrum = acquisition.SpectrumOf(source.Channel, measurement.Frequency.Points);
            return new MeasurementData(spectrum.Power, spectrum.Frequencies, spectrum.Power.Select(ToDBm).ToArray());
        }

        // the ACP results of the ACP markers of a spectrum trace: reference power (Vrms^2) and power ratios of each
        // enabled adjacent channel pair
        private MeasurementData AcpSummary(int traceIndex)
        {
            if (traceIndex >= application.Display.Traces.Count)
            {
                return MeasurementData.Empty;
            }

            var trace = application.Display.Traces[traceIndex];
            if (trace.Source.Kind != TraceKind.Spectrum || !trace.Markers.IsAcpVisible || trace.Source.Measurement >= application.Measurements.Count())
            {
                return MeasurementData.Empty;
            }

            var measurement = application.Measurements[trace.Source.Measurement];
            var acquisition = measurement.Data();
            if (acquisition == null || trace.Source.Channel >= acquisition.Channels.Length || acquisition.Channels[trace.Source.Channel] == null)
            {
                return MeasurementData.Empty;
            }

            var spectrum = acquisition.SpectrumOf(trace.Source.Channel, measurement.Frequency.Points);
            var markers = trace.Markers;
            var reference = spectrum.Center + markers.AcpReferenceOffsetFreq;
            var referencePower = spectrum.BandPower(reference, markers.AcpReferenceBW);

            var names = new List<string> { "RefPwr" };
            var values = new List<double> { referencePower };
            var units = new List<string> { "Vrms^2" };
            for (int i = 0; i < markers.AcpAdjacentChannels.Count; i++)
            {
                var channel = markers.AcpAdjacentChannels[i];
                if (!channel.Enabled)
                {
                    continue;
                }

                var lower = spectrum.BandPower(reference - channel.Offset, channel.BW);
                var upper = spectrum.BandPower(reference + channel.Offset, channel.BW);
                names.Add("LowRatio" + (i + 1));
                values.Add(referencePower > 0 ? lower / referencePower : 0);
                units.Add(string.Empty);
                names.Add("HiRatio" + (i + 1));
                values.Add(referencePower > 0 ? upper / referencePower : 0);
                units.Add(string.Empty);
            }

            return new MeasurementData(names.ToArray(), values.ToArray(), units.ToArray());
        }

        private static double ToDBm(double vrmsSquared)
        {
            return 10 * Math.Log10(Math.Max(vrmsSquared, 1e-30) / 50) + 30;
        }
    }

    public class MeasurementData
    {
        internal static readonly MeasurementData Empty = new MeasurementData(new double[0], null, null);

        private readonly double[] data;
        private readonly string[] summaryNames = new string[0];
        private readonly string[] summaryUnits = new string[0];

        internal MeasurementData(double[] data, double[] x, double[] magnitude)
        {
            this.data = data;
            X = x;
            Magnitude = magnitude;
        }

        internal MeasurementData(string[] summaryNames, double[] summaryValues, string[] summaryUnits)
            : this(summaryValues, null, null)
        {
            this.summaryNames = summaryNames;
            this.summaryUnits = summaryUnits;
        }

        internal double[] X { get; private set; }

        internal double[] Magnitude { get; private set; }

        public double[] DoubleData
        {
            get { return data.ToArray(); }
        }

        public float[] FloatData
        {
            get { return data.Select(x => (float)x).ToArray(); }
        }

        public IEnumerable<string> SummaryNames
        {
            get { return summaryNames; }
        }

        /// <summary>Gets a summary value (a double) by name.</summary>
        public object Summary(string name)
        {
            return data[IndexOf(name)];
        }

        public string SummaryUnit(string name)
        {
            return summaryUnits[IndexOf(name)];
        }

        private int IndexOf(string name)
        {
            var index = Array.IndexOf(summaryNames, name);
            if (index < 0)
            {
                throw new ArgumentException("The trace data has no summary value " + name + ".", "name");
            }

            return index;
        }
    }

    public class MarkerCollection
    {
        internal MarkerCollection()
        {
            AcpReferenceBW = 3.84e6;
            AcpAdjacentChannels = new AcpAdjacentChannelCollection();
        }

        public bool IsAcpVisible { get; set; }

        /// <summary>Gets or sets the offset in Hz of the ACP reference channel from the center frequency.</summary>
        public double AcpReferenceOffsetFreq { get; set; }

        /// <summary>Gets or sets the bandwidth in Hz of the ACP reference channel.</summary>
        public double AcpReferenceBW { get; set; }

        public AcpAdjacentChannelCollection AcpAdjacentChannels { get; private set; }
    }

    public class AcpAdjacentChannelCollection
    {
        private readonly AcpAdjacentChannel[] items;

        internal AcpAdjacentChannelCollection()
        {
            items = Enumerable.Range(1, 5).Select(i => new AcpAdjacentChannel { Offset = 5e6 * i, BW = 3.84e6, Enabled = i <= 2 }).ToArray();
        }

        public int Count
        {
            get { return items.Length; }
        }

        public AcpAdjacentChannel this[int index]
        {
            get { return items[index]; }
        }
    }

    /// <summary>
    /// A pair of ACP adjacent channels, below and above the reference channel at an offset.
    /// </summary>
    public class AcpAdjacentChannel
    {
        internal AcpAdjacentChannel()
        {
        }

        public bool Enabled { get; set; }

        /// <summary>Gets or sets the offset in Hz of the channels from the reference channel.</summary>
        public double Offset { get; set; }

        /// <summary>Gets or sets the bandwidth in Hz of the channels.</summary>
        public double BW { get; set; }
    }
}
