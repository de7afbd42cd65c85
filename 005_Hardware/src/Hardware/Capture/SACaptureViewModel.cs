namespace SignalStudio.Hardware.Capture
{
	using System;
	using System.Threading.Tasks;

	/// <summary>
	/// View model of a signal analyzer capture (the capture view of a capture model): connects the capture model
	/// in the background.
	/// </summary>
	public class SACaptureViewModel
	{
		public CaptureModel Model { get; private set; }

		public MatlabModel MatlabModel { get; private set; }

		public bool IsConnecting { get; private set; }

		public SACaptureViewModel(CaptureModel captureModel, MatlabModel matlabModel)
		{
			Model = captureModel;
			MatlabModel = matlabModel;
		}

		/// <summary>
		/// Starts connecting when the capture model is not connected; returns whether it is connected.
		/// </summary>
		public virtual bool CheckConnection()
		{
			if (Model.IsConnected == false)
			{
				DoConnect();
			}
			return Model.IsConnected;
		}

		/// <summary>
		/// Connects the capture model in the background; its log tells a failure.
		/// </summary>
		protected virtual void DoConnect()
		{
			if (IsConnecting)
				return;

			IsConnecting = true;

			Task.Factory.StartNew(() =>
			{
				StaticMethods.UpdateCulture();

				if (Model.Connect())
				{
					Model.UpdateLocalSettings();
				}
			}).ContinueWith(task =>
			{
				if (task.Exception != null)
				{
					var application = Model.Ancestor<ApplicationBase>();
					if (application != null)
					{
						application.Log.Error(task.Exception.GetBaseException());
					}
				}

				IsConnecting = false;
			});
		}
	}
}
