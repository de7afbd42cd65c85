/*
 * A capture view model whose connection check makes one connect attempt when disconnected, waits
 * half a second, then reports the model's current connection state.
 */
using System.Threading;

namespace SignalStudio.Hardware.Capture
{
    public class VsaCaptureViewModel : SACaptureViewModel
    {
        public VsaCaptureViewModel(CaptureModel captureModel, MatlabModel matlabModel)
            : base(captureModel, matlabModel)
        {
        }

        public override bool CheckConnection()
        {
            if (Model.IsConnected == false)
            {
                DoConnect();
                Thread.Sleep(500);
            }
            return Model.IsConnected;
        }
    }
}
