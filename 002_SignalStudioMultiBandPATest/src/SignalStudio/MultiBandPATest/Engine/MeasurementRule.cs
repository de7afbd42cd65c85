using System.Collections.Generic;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Engine
{
    /// <summary>
    /// Base for measurements: Read runs the engine and returns Result, which subclasses set through
    /// the protected setter.
    /// </summary>
    public abstract class MeasurementRule : EngineBase
    {
        /// <summary>
        /// Gets or sets the PAPR.
        /// </summary>
        /// <value>The PAPR.</value>
        public double Papr { get; set; }
        /// <summary>
        /// Gets or sets the waveform index.
        /// </summary>
        /// <value>The waveform index.</value>
        public int WaveformIndex { get; set; }
       
        public double Limit { get; set; }
        /// <summary>
        /// Gets the multi band pA test application used by this measurement rule.
        /// </summary>
        public MultiBandPATestApplication App { get; private set; }

        /// <summary>
        /// Gets the measurement result of this measurement rule.
        /// </summary>
        public double Result { get; protected set; }

        public Dictionary<string, object> Data { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRule"/> class.
        /// </summary>
        /// <param name="app">The MultiBandPATest application.</param>
        public MeasurementRule(MultiBandPATestApplication app)
        {
            App = app;
            // Data starts empty, so it is never null unless replaced through the public setter.
            Data = new Dictionary<string, object>();
            TempGuiUpdate = false;
        }

        /// <summary>
        /// Gets or sets a value indicating whether GUI updates will be performed during the measurement.
        /// </summary>
        public bool TempGuiUpdate { get; set; }
        /// <summary>
        /// Performs the measurement.
        /// </summary>
        /// <param name="guiUpdate">If set to <c>true</c>, GUI updates will be performed during the measurement.</param>
        public virtual double Read(bool guiUpdate = false)
        {
            // The flag is stored before Run so the run sees the caller's choice; it stays set
            // after Read returns.
            TempGuiUpdate = guiUpdate;
            // If Run leaves Result unchanged, the value from the previous read is returned.
            Run();
            return Result;
        }

        /// <summary>
        /// Sets the state of the spectrum analyzer averaging mode.
        /// </summary>
        /// <param name="state"><c>true</c> to enable averaging mode; otherwise, <c>false</c>.</param>
        /// <remarks>
        /// Sub-classes can override this method to enable or disable averaging mode for measurement purposes.
        /// Note that performance can be improved by enabling averaging mode.
        /// </remarks>
        public virtual void SetAverage(bool state)
        {
        }
    }
}
