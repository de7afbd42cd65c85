/*
 * Abstract engine that only stores the capture model given at construction.
 */
namespace SignalStudio.Hardware.Capture
{
    public abstract class Ranger : EngineBase
    {
        public CaptureModel CaptureModel { get; private set; }

        public Ranger(CaptureModel captureModel)
        {
            CaptureModel = captureModel;
        }
    }
}
