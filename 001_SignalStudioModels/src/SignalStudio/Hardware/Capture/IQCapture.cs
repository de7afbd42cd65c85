/*
 * Abstract capture engine holding the capture model, the complex output samples and a peak power
 * that subclasses set.
 */
namespace SignalStudio.Hardware.Capture
{
    public abstract class IQCapture : EngineBase
    {
        public CaptureModel CaptureModel { get; private set; }

        public IQCapture(CaptureModel captureModel)
        {
            CaptureModel = captureModel;
        }

        public Complex[] Output { get; set; }

        public double IQMeasurePeakPower { get; protected set; }
    }
}
