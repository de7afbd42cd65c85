using SignalStudio.PATest.Measurement.ACP;

namespace SignalStudio.Measurements.ACP
{
    /// <summary>
    /// An adjacent channel power measurement: it runs with <see cref="AcpSettings"/> and holds its <see cref="Result"/>.
    /// </summary>
    public abstract class ACPMeasurement : EngineBase
    {
        /// <summary>
        /// Result starts as an empty result, so reading it before any run gives no null.
        /// </summary>
        protected ACPMeasurement()
        {
            Result = new AcpMeasurmentResult();
        }

        /// <summary>
        /// Gets or sets the settings the measurement runs with.
        /// </summary>
        public AcpMeasurmentSetting AcpSettings { get; set; }

        /// <summary>
        /// Gets the result of the last run.
        /// </summary>
        public AcpMeasurmentResult Result { get; protected set; }
    }
}
