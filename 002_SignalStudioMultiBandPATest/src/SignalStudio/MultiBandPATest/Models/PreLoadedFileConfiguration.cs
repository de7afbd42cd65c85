/*
 * Holds a waveform file's name, bandwidth, OSR and format. It also has LTE and WLAN standard
 * fields that neither constructor sets, so they keep their type defaults.
 */
using SignalStudio.Models;

namespace SignalStudio.MultiBandPATest.Models
{
    public class PreLoadedFileConfiguration
    {
        public PreLoadedFileConfiguration(string filename, double bw, WaveformFormat fmt, double osr)
        {
            FileName = filename;
            BandWidth = bw;
            this.WaveformFormat = fmt;
            OSR = osr;
        }

        /// <summary>
        /// Defaults are an empty name, a bandwidth of 1e6, an OSR of 1.0 and the Raw format.
        /// </summary>
        public PreLoadedFileConfiguration()
        {
            FileName = string.Empty;
            BandWidth = 1e6;
            OSR = 1.0;
            this.WaveformFormat = WaveformFormat.Raw;
        }

        public string FileName { get; set; }

        public double BandWidth { get; set; }

        public double OSR { get; set; }

        public WaveformFormat WaveformFormat { get; set; }

        public LtePresetRadioStd LtePresetRadioStd { get; set; }

        public WlanGuardInterval WlanGuardInterval { get; set; }

        public WlanRadioStd WlanRadioStd { get; set; }
    }
}
