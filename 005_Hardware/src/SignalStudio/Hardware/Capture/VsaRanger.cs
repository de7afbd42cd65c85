/*
 * Auto-ranges the analyzer after pushing the model's settings to the instrument.
 */
namespace SignalStudio.Hardware.Capture
{
	using System;
	using System.Linq;

	public class VsaRanger : Ranger
	{
		public VsaRanger(CaptureModel model)
			: base(model)
		{ }

		public override void Run(Connection connection = null)
		{
			var vsa = connection.Get<Vsa>();

			CaptureModel.UpdateModelToInstrument(connection);

			// Ranging is capped, so a capture length of 1,000,000 ranges over 200000 samples.
			var length = (int)Math.Min(CaptureModel.CaptureLength, 200000);

			vsa.AutoRange(CaptureModel.SampleRate, length);
		}
	}
}
