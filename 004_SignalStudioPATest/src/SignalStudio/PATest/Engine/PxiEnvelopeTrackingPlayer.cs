/*
 * Plays an envelope-tracking test on PXI hardware through the application's playback models rather
 * than separate instrument objects. UpdateModels writes the envelope voltage and offset into the
 * model, forces an external trigger for the I/Q signal generator and caps its amplitude. Play
 * stops both playbacks, loads and starts the envelope, then downloads the I/Q waveform and plays
 * it.
 */
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
	public class PxiEnvelopeTrackingPlayer : EnvelopeTrackingPlayer
	{
		public PxiEnvelopeTrackingPlayer(PATestApplication app)
			: base(app)
		{
		}

		protected override void UpdateModels()
		{
			App.Log.WriteLine("Play the envelope waveform and I/Q waveform.");

			double voltage = 0.0;
			double voltageOffset = 0.0;

			// Unlike the other players, voltage and offset are always written back to the model,
			// so a user-defined envelope keeps the user's own values.
			if (App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
			{
				App.Log.Warning("Envelope Source is UserDefined. Voltage and voltage offset under Envelope Signal Generator block also need to be set by user.");
				voltage = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage;
				voltageOffset = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset;
			}
			else
			{
				voltage = Swing;
				voltageOffset = App.EtpsModel.Vcm;
			}

			App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = voltage;
			App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = voltageOffset;
			// The I/Q side always waits for an external trigger, whatever the trigger-master
			// setting is.
			App.SignalGeneratorModel.TriggerSource = TriggerSource.External;

			// Amplitude is capped at PA input limit plus LossIn. For example, a limit of 5 and a
			// loss of 2 cut 10 to 7.
			if (App.SignalGeneratorModel.Amplitude > App.PAModel.PAInputPowerLimit + App.PAModel.LossIn)
			{
				App.SignalGeneratorModel.Amplitude = App.PAModel.PAInputPowerLimit + App.PAModel.LossIn;
				App.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. " +
					"SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
			}

			double maxRealTimeFilterSampleRate = App.WaveformModel.SampleRate;
			App.SignalGeneratorModel.SampleClock = maxRealTimeFilterSampleRate;

			if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate = maxRealTimeFilterSampleRate * OversamplingRatio();
		}

		protected override void Play(Connection connection)
		{
			var app = App;
			float[] et = Envelope;

			app.PlaybackManager.CurrentModel.ArbEnabled = false; // Keep SG from running before DAC Output is ready
			app.EnvelopePlaybackManager.CurrentModel.Abort();

			// Delay coupling is applied before the envelope output is set up and downloaded.
			var delay = new PxiEtDelayAdjuster(app);
			delay.CoupleDelay();
			app.EnvelopePlaybackManager.CurrentModel.SetupForEtOuput();
			app.EnvelopePlaybackManager.CurrentModel.Download(et, "Envelope");

			// The envelope is triggered before the I/Q waveform is downloaded and played, so the
			// envelope side is already running when the externally triggered I/Q playback starts.
			app.EnvelopePlaybackManager.CurrentModel.Trig();

			IQDownloader.Run(connection);
			app.PlaybackManager.CurrentModel.Play(connection, 1);
		}
	}
}
