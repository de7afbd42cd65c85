using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace SignalStudio.PATest.Measurement.ACP
{
    /// <summary>
    /// Adjacent Channel Power measurement spectrum result
    /// </summary>
    public class AcpTraceResult : INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AcpTraceResult()
        {
            // ValidTrace is a plain field with no change notification. Only the TraceData setter
            // raises PropertyChanged.
            ValidTrace = false;
        }

        /// <summary>
        /// Parse measurement result
        /// </summary>
        /// <param name="saResult">SA measurement result</param>
        /// <param name="centerFreq">Center frequency</param>
        /// <param name="span">Span</param>
        public void ParseResult(string saResult, double centerFreq, double span)
        {
            string[] strResults = saResult.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (strResults != null && strResults.Length > 0)
            {
                double[] traceData = new double[strResults.Length];
                double[] freqData = new double[strResults.Length];
                double startFreq = 0;
                // Points are spaced evenly from 0. A 1 MHz span with 1000 points gives 1 kHz
                // steps, with the last point at 999 kHz. Index holds this offset, not an absolute
                // frequency.
                double interval = span / strResults.Length;
                int index = 0;
                foreach (string s in strResults)
                {
                    // Stops at the first entry that is not an invariant-culture number. That slot
                    // and every later one stay 0 in both arrays.
                    if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out traceData[index]))
                        break;
                    freqData[index] = startFreq + interval * index;
                    ++index;
                }
                // Set before TraceData, so PropertyChanged handlers already see the flag for the
                // new trace.
                ValidTrace = (index == strResults.Length);
                // This is a deferred query over the local arrays, so each enumeration builds new
                // SpectrumPoint objects. It covers every slot even when ValidTrace is false.
                TraceData = Enumerable.Range(0, traceData.Length).Select(j => new SpectrumPoint { Value = traceData[j], Index = freqData[j] });
            }
            else
            {
                ValidTrace = false;
                TraceData = null;
            }
        }

        /// <summary>
        /// Parse measurement result
        /// </summary>
        /// <param name="traceData">Spectrum Power Value</param>
        /// <param name="freqData">Spectrum Frequency Value</param>
        public void ParseResult(double[] traceData, double[] freqData)
        {
            // This overload only ever sets the flag to true. A null or empty trace leaves the
            // earlier value as it was.
            if (traceData != null && traceData.Length > 0)
            {
                ValidTrace = true;
            }
            // freqData must hold at least as many values as traceData. The query reads the
            // caller's arrays when it is enumerated, so later changes to them show up.
            TraceData = traceData == null ? null : Enumerable.Range(0, traceData.Length).Select(j => new SpectrumPoint { Value = traceData[j], Index = freqData[j] });
        }

        /// <summary>
        /// Implements INotifyPropertyChanged interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property Changed
        /// </summary>
        /// <param name="propertyName">the name of the changed property</param>
        public void OnPropertyChanged(string propertyName)
        {
            if ( PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //Flag of spectrum trace valid or not
        public bool ValidTrace;

        private IEnumerable<SpectrumPoint> traceData;

        /// <summary>
        /// Spectrum trace data
        /// </summary>
        public IEnumerable<SpectrumPoint> TraceData
        {
            get { return traceData; }
            set { traceData = value; OnPropertyChanged("TraceData"); }
        }
    }
}
