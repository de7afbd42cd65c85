using System.Collections.Generic;

namespace SignalStudio
{
    /// <summary>
    /// A signal analyzer that captures I/Q data and measures adjacent channel power.
    /// </summary>
    public interface ISignalAnalyzer
    {
        /// <summary>
        /// Gets or sets the center frequency in Hz.
        /// </summary>
        double Frequency { get; set; }

        /// <summary>
        /// Gets or sets the trigger source of the capture.
        /// </summary>
        SATriggerSource TriggerSource { get; set; }

        /// <summary>
        /// Gets or sets the trigger delay in seconds.
        /// </summary>
        double TriggerDelay { get; set; }

        /// <summary>
        /// Gets or sets the sample rate of the capture in Hz.
        /// </summary>
        double SampleRate { get; set; }

        /// <summary>
        /// Ranges the analyzer for the signal that a capture of the given length sees.
        /// </summary>
        /// <returns>true if the analyzer is not overranged.</returns>
        bool AutoRange(double sampleRate, int numberOfSamples);

        /// <summary>
        /// Captures I/Q samples.
        /// </summary>
        Complex[] Capture(int numberOfSamples);

        /// <summary>
        /// Measures the power in channels given by their offset from the center frequency and their width.
        /// </summary>
        /// <param name="offSets">The channel widths in Hz by offset frequency in Hz.</param>
        /// <param name="span">The span used.</param>
        /// <param name="rbw">The resolution bandwidth used.</param>
        /// <param name="sweepTime">The sweep time used.</param>
        /// <param name="refPower">The reference power used.</param>
        /// <param name="Result">The channel powers by offset frequency.</param>
        /// <param name="traceData">The spectrum trace.</param>
        void CalculateACP(Dictionary<double, double> offSets, ref double span, ref double rbw, ref double sweepTime, ref double refPower, ref Dictionary<double, double> Result, ref double[] traceData);
    }
}
