/*
 * Plays an envelope-tracking test in which a second signal generator, wrapped as an envelope
 * generator, outputs the envelope while the main signal generator plays the I/Q waveform.
 * UpdateModels derives trigger, amplitude-limit and sample-rate settings in the models. Play
 * configures both instruments concurrently, enables them, has the delay adjuster synchronize the
 * two generators and then fires the trigger. The envelope generator's I/Q modulation attenuation
 * is held at 40 during setup and set back to 0 at the very end.
 */
using System;
using System.Threading.Tasks;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
	public class MxgMxgPlayer : EnvelopeTrackingPlayer
	{
		public MxgMxgPlayer(PATestApplication app)
			: base(app)
		{
		}

		protected override void UpdateModels()
		{
			App.Log.WriteLine("Play the envelope waveform and I/Q waveform.");

			if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
			{
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = App.EtpsModel.Vcm;
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = Swing;
			}

			bool isSgMaster = App.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;
			if (isSgMaster)
			{
				App.SignalGeneratorModel.TriggerType = TriggerType.Off;
				App.SignalGeneratorModel.Continuous = Continuous.Enabled;
				App.SignalGeneratorModel.TriggerSource = TriggerSource.TriggerKey;
				App.SignalGeneratorModel.ExternalSource = ExternalSource.Probe;
				App.SignalGeneratorModel.ExternalPolarity = Polarity.Normal;
			}
			else
			{
				App.SignalGeneratorModel.TriggerType = TriggerType.Off;
				App.SignalGeneratorModel.Continuous = Continuous.Enabled;
				App.SignalGeneratorModel.TriggerSource = TriggerSource.External;
			}

			if (App.SignalGeneratorModel.Amplitude > App.PAModel.PAInputPowerLimit + App.PAModel.LossIn)
			{
				App.SignalGeneratorModel.Amplitude = App.PAModel.PAInputPowerLimit + App.PAModel.LossIn;
				App.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. " +
					"SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
			}

			double maxRealTimeFilterSampleRate = App.WaveformModel.SampleRate;
			// The envelope sample rate is this I/Q rate times OversamplingRatio(). For example,
			// 50e6 and a ratio of 4 give 200e6.
			App.SignalGeneratorModel.SampleClock = maxRealTimeFilterSampleRate;

			if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate = maxRealTimeFilterSampleRate * OversamplingRatio();

			App.SignalGeneratorModel.ExternalPolarity = Polarity.Normal;
		}

		protected override void Play(Connection connection)
		{
			float[] et = Envelope;
			var app = App;
			// This path expects DelayAdjuster.Create to return an MxgMxgDelayAdjuster and the
			// connection's Awg to be an EnvelopeSignalGenerator. With any other type, the `as`
			// casts yield null.
			var delay = DelayAdjuster.Create(App) as MxgMxgDelayAdjuster;
			delay.CoupleDelay();

			var awg = connection.Awg as EnvelopeSignalGenerator;
			var sg = connection.SG;

			// Output and ARB are disabled so that nothing plays while either instrument is being
			// reconfigured.
			sg.RFOutputEnabled = false;
			sg.ArbEnabled = false;

			Parallel.Invoke(
				() =>
				{
					awg.UpdateModelToInstrument(App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel);
					// Attenuation is fixed at 40 while the envelope waveform, markers and scaling
					// are set up, and is returned to 0 only after triggering.
					awg.SignalGenerator.IQModulationAttenuationMode = ModulationAttenuationMode.Fixed;
					awg.SignalGenerator.IQModulationAttenuation = 40;
					awg.OutputEnabled = false;
					string waveformName = "Envelope";
					awg.Download(et.ToWaveform(), waveformName);
					awg.SignalGenerator.SetMarker("WFM1:" + waveformName, 1, 1, 60);
					awg.SignalGenerator.SetMarker("WFM1:" + waveformName, 2, 1, 60);
					awg.SignalGenerator.SetMarker("WFM1:" + waveformName, 3, 1, 60);
					awg.SignalGenerator.SetMarker("WFM1:" + waveformName, 4, 1, 10);
					awg.SampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;
					// The offset is the user's value for a user-defined envelope; otherwise it is
					// the ETPS common-mode voltage.
					double voltageOffset = (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined ?
						app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset : App.EtpsModel.Vcm);
					awg.VoltageOffset = voltageOffset;

					double maxAbsoluteEnvelope;
					if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
						maxAbsoluteEnvelope = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.PeakVoltage;
					else
					{
						// Without a user-defined envelope, the peak is half of MaxAbsVRef, or 0.35
						// when MaxAbsVRef is not positive. The result is stored back into the
						// model. For example, MaxAbsVRef = 1.2 gives 0.6.
						maxAbsoluteEnvelope = MaxAbsVRef > 0 ? MaxAbsVRef / 2 : 0.35;
						app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.PeakVoltage = maxAbsoluteEnvelope;
					}

					// Runtime scaling is peak × 100 × the model's Scaling. For example, a 0.6 peak
					// and a Scaling of 1 give 60.
					awg.SignalGenerator.RuntimeScaling = maxAbsoluteEnvelope * 100 * app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling;
				},
				() =>
				{
					IQDownloader.Run(connection);
					sg.RealtimeApplicationEnabled = false;
					sg.UpdateModelToInstrument(app.SignalGeneratorModel);
				});
			awg.OutputEnabled = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.OutputEnabled;
			sg.RFOutputEnabled = app.SignalGeneratorModel.RFOutputEnabled;
			sg.ArbEnabled = true;
			// An ARB that reads back disabled is reported from the error queue, and a "+703,"
			// error gets a settings-and-licenses hint.
			if (!sg.ArbEnabled)
			{
				string err = sg.CheckErrorQueue();
				string err2 = err.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : err;
				throw new InvalidInstrumentException(err2);
			}
			if (!app.SignalGeneratorModel.AlcEnabled)
				sg.DoPowerSearchOnce();
			if (app.SignalGeneratorModel.DCCalibrationEnabled)
				sg.ExecuteDCCalibration();

			// Synchronization runs only after both generators are playing and the power search or
			// DC calibration has finished, and before any trigger is fired.
			delay.Synchronize(awg.SignalGenerator, sg);

			// The envelope generator is triggered only when it is master with an Immediate source.
			// The main generator is triggered only when it is not master and waits for an External
			// trigger.
			bool isSgMaster = app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;
			if (isSgMaster && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Immediate)
				awg.Trig();
			else if (!isSgMaster && app.SignalGeneratorModel.TriggerSource == TriggerSource.External)
				sg.Trig();
			awg.SignalGenerator.IQModulationAttenuation = 0;
		}
	}
}
