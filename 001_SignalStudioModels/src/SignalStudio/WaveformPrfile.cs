/*
 * Holds plain data: a waveform's rate, length, bandwidth and source power and frequency, plus ACP
 * carrier and offset tables stored as dictionaries of doubles.
 */
using SignalStudio;
using SignalStudio.Hardware.Playback;
using System.Collections.Generic;

namespace SignalStudio
{
    public class WaveformProfile
    {
        public double SampleRate { get; set; }
        public double SampleLength { get; set; }
        public double WaveformBandwidth { get; set; }
        public double SgPower { get; set; }
        public double SgFrequency { get; set; }
    }

    public class AcpParameter
    {
        public Dictionary<double, double> Carriers { get; set; }
        public Dictionary<double, double> Offsets { get; set; }   
    }
}
