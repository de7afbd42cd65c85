namespace SignalStudio.Hardware.Capture
{
	/// <summary>
	/// View model of a signal analyzer capture (the capture view of a capture model), with the MATLAB model
	/// that its captures go to.
	/// </summary>
	public class SACaptureViewModel : HardwareViewModel
	{
		public MatlabModel MatlabModel { get; private set; }

		/// <summary>
		/// The base class keeps the capture model as Model, and only this class holds the MATLAB
		/// model.
		/// </summary>
		public SACaptureViewModel(CaptureModel captureModel, MatlabModel matlabModel)
			: base(captureModel)
		{
			MatlabModel = matlabModel;
		}
	}
}
