/*
 * Collects one DynamicEvmPoint per EVM reading into a trace. The trace is replaced, not changed in
 * place, on every update, so the TraceData setter raises PropertyChanged each time. ClearTraceData
 * starts a new run, and AppendTraceData adds one reading paired with the input power that produced
 * it.
 */
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio.PATest.Measurement.EVM
{
    public class DynamicEvmMeasurementResult : System.ComponentModel.INotifyPropertyChanged
    {
        private IEnumerable<DynamicEvmPoint> traceData;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only TraceData raises PropertyChanged; setting these flags raises nothing.
        /// </summary>
        public bool IsResultsValid { get; set; }

        public bool IsNew { get; set; }

        public bool IsFinished { get; set; }

        public IEnumerable<DynamicEvmPoint> TraceData
        {
            get
            {
                return this.traceData;
            }
            set
            {
                this.traceData = value;
                OnPropertyChanged("TraceData");
            }
        }

        public void ClearTraceData()
        {
            this.IsResultsValid = false;
            this.IsNew = false;
            this.IsFinished = false;

            this.TraceData = new DynamicEvmPoint[0];
        }

        public void AppendTraceData(EvmMeasurementResult evm, double inputPower)
        {
            // A null trace and an empty trace both start a fresh one-element array; Count()
            // enumerates the whole sequence to decide this.
            if (this.traceData == null ||
                this.traceData.Count() == 0)
            {
                this.TraceData = new DynamicEvmPoint[] {
                new DynamicEvmPoint() 
                { 
                    RMS_EVM_Avg = evm.RMS_EVM_Avg,
                    ChannelPower = evm.Avg_Burst_Power_Avg,
                    InputPower = inputPower
                }};
            }
            else
            {
                // Concat is deferred, so the new TraceData wraps the previous sequence plus one
                // point instead of copying it into a new array.
                this.TraceData = this.TraceData.Concat(new DynamicEvmPoint[] { 
                new DynamicEvmPoint() 
                { 
                    RMS_EVM_Avg = evm.RMS_EVM_Avg,
                    ChannelPower = evm.Avg_Burst_Power_Avg,
                    InputPower = inputPower
                }});
            }

            // Set after every append and cleared again by ClearTraceData.
            this.IsResultsValid = true;
        }
    }
}
