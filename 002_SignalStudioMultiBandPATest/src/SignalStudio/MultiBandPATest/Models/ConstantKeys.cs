/*
 * String keys for stored settings, results and data formats: CFR traces and state, sample rate and
 * pulse marker, EVM and NMSE results, DPD tables and model parameters, file format names, and
 * version entries.
 */
using System;

namespace SignalStudio.MultiBandPATest.Models
{
    /// <summary>
    /// These are const, so their values are copied into each calling assembly at compile time, and
    /// changing one requires rebuilding the callers. The key is the string value, not the field
    /// name, so DPD_AM_LUT stores under "DPD AM LUT" with spaces.
    /// </summary>
    public class ConstantKeys
    {
        public const String TraceBeforeCfr = @"TraceBeforeCfr";
        public const String TraceAfterCfr = @"TraceAfterCfr";
        public const String CfrState = "CfrState";
        public const String SampleRate = "SampleRate";
        public const String PulseMarker = "PulseMarker";
        public const String DeltaEvm = "DeltaEvm";
        public const String NMSE = "NMSE";
        public const String DPD_AM_LUT = "DPD AM LUT";
        public const String DPD_PM_LUT = "DPD PM LUT";
        public const String DPD_MemoryPolynomial = "DPD MemoryPolynomial";
        public const string DPD_ModelType = "DPD_ModelType";
        public const string DPD_Scale = "DPD_Scale";
        public const string DPD_MemoryOrder = "DPD_MemoryOrder";
        public const string DPD_NonlinearOrder = "DPD_NonlinearOrder";
        public const string DPD_CrossTermOrder = "DPD_CrossTermOrder";
        public const string DPD_OddOrderOnly = "DPD_OddOrderOnly";
        public const String WaveformGenerator = "Waveform Generator";
        public const String WfmFormat = "WFM";
        public const String BinxFormat = "BINX";
        public const String CsvxFormat = "CSVX";
        public const String CsvFormat = "CSV";
        public const String FormatKey = "DataFormat";
        public const String PATest = "PATest";
        public const String InstrumentFrameworkVersion = "InstrumentFrameworkVersion";
        public const String InstrumentApplicationVersion = "InstrumentApplicationVersion";
    }
}
