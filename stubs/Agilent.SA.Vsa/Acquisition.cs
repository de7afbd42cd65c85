// Part of the stand-in for the Keysight 89600 VSA (Agilent.SA.Vsa): what the VSA's hardware layer does, one
// acquisition of a measurement. The analyzer of the selected hardware configuration is set up and read through the
// project's SignalAnalyzer driver (SignalStudio.Models), as the instrument simulator serves it: I/Q basic mode,
// center frequency, sample rate (1.28 times the span), capture time, trigger, then the I/Q of the time record in
// volts. Logical channel 1 is the analyzer's RF input; logical channels 2 and 3 are the I and Q inputs of an analyzer
// with baseband I/Q inputs (option BBA), each acquired alone as a real signal (input path I/Q, I only or Q only). An
// oscilloscope's other channels, the simulated hardware and user-defined sources have no data.
using System;
using System.Collections.Generic;
using SignalStudio;

namespace Agilent.SA.Vsa
{
    internal sealed class Acquisition
    {
        // spectra of this acquisition, by channel and number of points
        private readonly Dictionary<Tuple<int, int>, Spectrum> spectra = new Dictionary<Tuple<int, int>, Spectrum>();

        private Acquisition(int version, double sampleRate, double span, double[] centers, float[][] channels, bool overload)
        {
            Version = version;
            SampleRate = sampleRate;
            Span = span;
            Centers = centers;
            Channels = channels;
            Overload = overload;
        }

        /// <summary>Gets the settings version of the measurement that this acquisition was made with.</summary>
        public int Version { get; private set; }

        public double SampleRate { get; private set; }

        public double Span { get; private set; }

        /// <summary>Gets the center frequency of each measurement channel.</summary>
        public double[] Centers { get; private set; }

        /// <summary>Gets the I/Q (interleaved, volts) of each measurement channel; null for a channel without data.</summary>
        public float[][] Channels { get; private set; }

        /// <summary>Gets whether the signal exceeded the range of a channel.</summary>
        public bool Overload { get; private set; }

        /// <summary>Gets the peak magnitude of the I/Q of a channel; null when the channel has no data.</summary>
        public double? Peak(int channel)
        {
            var iq = Channels[channel];
            if (iq == null)
            {
                return null;
            }

            double peak = 0;
            for (int i = 0; i + 1 < iq.Length; i += 2)
            {
                peak = Math.Max(peak, iq[i] * (double)iq[i] + iq[i + 1] * (double)iq[i + 1]);
            }

            return Math.Sqrt(peak);
        }

        /// <summary>Gets the spectrum of a channel on a number of points; null when the channel has no data.</summary>
        public Spectrum SpectrumOf(int channel, int points)
        {
            if (Channels[channel] == null)
            {
                return null;
            }

            var key = Tuple.Create(channel, points);
            Spectrum spectrum;
            if (!spectra.TryGetValue(key, out spectrum))
            {
                spectrum = Spectrum.Compute(Channels[channel], SampleRate, Centers[channel], Span, points);
                spectra[key] = spectrum;
            }

            return spectrum;
        }

        /// <summary>
        /// Acquires the channels of a measurement with its present settings.
        /// </summary>
        public static Acquisition Run(Measurement measurement, int version)
        {
            var configuration = measurement.SelectedAnalyzer;
            var instrument = configuration.Acquirer;
            if (configuration.IsSimulated || instrument == null)
            {
                throw new InvalidOperationException("The measurement " + measurement.Name + " uses the simulated hardware, which gives no data in this 89600 VSA stand-in: select a configuration of an analyzer.");
            }

            var count = measurement.Input.Analog.Channels.Count;
            var centers = new double[count];
            var channels = new float[count][];
            var overload = false;
            var sampleRate = measurement.Frequency.SampleRate;
            for (int i = 0; i < count; i++)
            {
                centers[i] = measurement.Frequency.Channels[i].Center;
                var logical = measurement.Input.LogicalChannel(i);
                if (logical == 1)
                {
                    channels[i] = Capture(instrument.Driver(), measurement, centers[i], sampleRate);
                }
                else if ((logical == 2 || logical == 3) && !instrument.IsInfiniium)
                {
                    channels[i] = CaptureBaseband(instrument.Driver(), measurement, logical == 2 ? "IONL" : "QONL", centers[i], sampleRate);
                }
            }

            var acquisition = new Acquisition(version, sampleRate, measurement.Frequency.Span, centers, channels, false);
            for (int i = 0; i < count; i++)
            {
                var peak = acquisition.Peak(i);
                overload |= peak.HasValue && peak.Value > measurement.Input.Analog.Channels[i].Range;
            }

            acquisition.Overload = overload;
            return acquisition;
        }

        // one baseband input of the analyzer (option BBA) alone, as a real signal; the analyzer goes back to its RF input
        private static float[] CaptureBaseband(SignalAnalyzer analyzer, Measurement measurement, string input, double center, double sampleRate)
        {
            if (!analyzer.GetOptions().ToUpperInvariant().Contains("BBA"))
            {
                throw new InvalidOperationException("The analyzer at " + analyzer.Address + " has no baseband I/Q inputs (option BBA) for the logical channels 2 and 3.");
            }

            analyzer.Send(":SENS:FEED IQ");
            analyzer.Send(":SENS:FEED:IQ:TYPE " + input);
            try
            {
                return Capture(analyzer, measurement, center, sampleRate);
            }
            finally
            {
                analyzer.Send(":SENS:FEED RF");
            }
        }

        private static float[] Capture(SignalAnalyzer analyzer, Measurement measurement, double center, double sampleRate)
        {
            var length = measurement.Time.Length;
            var samples = Math.Max(2, (int)Math.Ceiling(length * sampleRate - 1e-6));
            if (samples % 2 != 0)
            {
                samples++;
            }

            analyzer.ConfigIQWaveform();
            analyzer.Frequency = center;
            analyzer.SendNumber("[:SENSe]:WAVeform:SRATe", sampleRate);
            analyzer.SendNumber("[:SENSe]:WAVeform:SWEep:TIME", length);

            var trigger = measurement.Input.Trigger;
            var source = trigger.AnalyzerSource();
            analyzer.TriggerSource = source;
            var node = TriggerNode(source);
            if (node != null)
            {
                if (source == SATriggerSource.External1 || source == SATriggerSource.External2)
                {
                    analyzer.SendNumber("TRIG:" + node + ":LEV", trigger.ExternalLevel);
                }

                analyzer.Send("TRIG:" + node + ":DEL:STAT ON");
                analyzer.SendNumber("TRIG:" + node + ":DEL", trigger.Delay);
            }

            var buffer = new float[2 * samples];
            var captured = analyzer.Capture(buffer);
            if (captured <= 0)
            {
                throw new InvalidOperationException("The analyzer at " + analyzer.Address + " returned no I/Q data.");
            }

            if (captured < samples)
            {
                Array.Resize(ref buffer, 2 * captured);
            }

            return buffer;
        }

        private static string TriggerNode(SATriggerSource source)
        {
            switch (source)
            {
                case SATriggerSource.External1:
                    return "EXT1";
                case SATriggerSource.External2:
                    return "EXT2";
                case SATriggerSource.RFBurst:
                    return "RFB";
                case SATriggerSource.Line:
                    return "LINE";
                case SATriggerSource.Video:
                    return "VID";
                default:
                    return null;
            }
        }
    }
}
