/*
 * Holds the install settings for a preloaded waveform file: file name, bandwidth, format and
 * oversampling ratio, plus LTE and WLAN radio settings. The full constructor sets the first four.
 * The parameterless one uses an empty name, a bandwidth of 1e6, a ratio of 1 and the raw format.
 * Neither constructor sets the radio settings, so they keep their type defaults until assigned.
 */
using System;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// 用于定义PreLoaded waveform文件的各种安装设置，包括BW,fmt, osr.
    /// </summary>
    public class PreLoadedFileConfiguration
    {
        public PreLoadedFileConfiguration(string filename, double bw, WaveformFormat fmt, double osr)
        {
            FileName = filename;
            BandWidth = bw;
            WaveformFormat = fmt;
            OSR = osr;
        }

        public PreLoadedFileConfiguration()
        {
            FileName = System.String.Empty;
            BandWidth = 1e6;
            OSR = 1;
            WaveformFormat = WaveformFormat.Raw;
        }

        public string FileName
        { get; set; }
        public double BandWidth { get; set; }
        public double OSR { get; set; }
        public WaveformFormat WaveformFormat { get; set; }
        public LtePresetRadioStd LtePresetRadioStd { get; set; }
        public WlanGuardInterval WlanGuardInterval { get; set; }
        public WlanRadioStd WlanRadioStd { get; set; }
    }
}
