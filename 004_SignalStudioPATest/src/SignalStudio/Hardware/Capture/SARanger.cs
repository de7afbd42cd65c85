namespace SignalStudio.Hardware.Capture
{
	using System;

	/// <summary>
	/// Sets the signal analyzer's input range before an I/Q capture: from the measured peak of the signal
	/// when the reference power is automatic, from the reference power the user gives otherwise.
	/// </summary>
	public class SARanger : Ranger
	{
		public SARanger(CaptureModel model)
			: base(model)
		{ }

		public override void Run(Connection connection = null)
		{
			var sa = connection.SA;

			// The analyzer settings are sent first, so ranging uses the current frequency, sample
			// rate and trigger.
			CaptureModel.UpdateModelToInstrument(connection);

			if (CaptureModel.RefPowerMode == AutoManual.Auto)
			{
				// Auto ranging looks at no more than 200000 samples, which also keeps the int cast
				// in range. For example, a capture length of 1000000 ranges on 200000.
				var length = (int)Math.Min(CaptureModel.CaptureLength, 200000);

				sa.AutoRange(CaptureModel.SampleRate, length);
			}
			else
			{
				sa.AdjustRange(CaptureModel.RefPower);
			}
		}
	}
}
