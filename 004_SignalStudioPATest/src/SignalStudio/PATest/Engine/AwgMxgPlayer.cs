/*
 * Plays an envelope-tracking test on two instruments: an arbitrary waveform generator outputs the
 * envelope and a signal generator plays the I/Q waveform. UpdateModels only edits the
 * application's models. It derives the envelope voltage, offset and sample rate, sets up the
 * signal generator's triggering and caps its amplitude. Play then pushes those models to the
 * hardware, configuring both instruments concurrently while RF and ARB output are held off.
 * Afterwards it enables the outputs, checks that the ARB really started and fires the trigger on
 * whichever instrument the trigger-master setting selects.
 */
using System;
using System.Threading.Tasks;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
	public class AwgMxgPlayer : EnvelopeTrackingPlayer
	{
		public AwgMxgPlayer(PATestApplication app)
			: base(app)
		{
		}

		protected override void UpdateModels()
		{
			App.Log.WriteLine("Play the envelope waveform and I/Q waveform.");

			// When the envelope is not user defined, the envelope generator's peak-to-peak voltage
			// and offset come from the computed Swing and the ETPS common-mode voltage,
			// overwriting any values the user typed.
			if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
			{
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = App.EtpsModel.Vcm;
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = Swing;
			}

			// When the envelope generator is the trigger master, the signal generator waits on its
			// trigger key with probe polarity Normal. Otherwise it waits on an external trigger,
			// presumably the one the envelope generator provides.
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

			// Caps the signal generator amplitude at the PA input limit plus input loss. For
			// example, with a limit of 5 and LossIn of 2, an amplitude of 10 is cut to 7 and a
			// warning is logged, while an amplitude of 6 is left as is.
			if (App.SignalGeneratorModel.Amplitude > App.PAModel.PAInputPowerLimit + App.PAModel.LossIn)
			{
				App.SignalGeneratorModel.Amplitude = App.PAModel.PAInputPowerLimit + App.PAModel.LossIn;
				App.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. " +
					"SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
			}

			// The envelope rate is the I/Q sample rate times OversamplingRatio(). For example, a
			// 100e6 waveform rate and a ratio of 4 give 400e6, so each I/Q sample spans a whole
			// number of envelope samples.
			double maxRealTimeFilterSampleRate = App.WaveformModel.SampleRate;
			App.SignalGeneratorModel.SampleClock = maxRealTimeFilterSampleRate;

			if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
				App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate = maxRealTimeFilterSampleRate * OversamplingRatio();

			// Sets polarity Normal in both trigger branches; in the external-trigger branch this
			// is the only place it is set.
			App.SignalGeneratorModel.ExternalPolarity = Polarity.Normal;
		}

		protected override void Play(Connection connection)
		{
			var app = App;
			float[] et = Envelope;
			var delay = DelayAdjuster.Create(App);
			delay.CoupleDelay();

			var awg = connection.Awg;
			var sg = connection.SG;
			bool isSgMaster = app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;

			// RF and ARB are switched off first so that neither instrument outputs while its
			// waveform and settings are being replaced; they are re-enabled only after both setup
			// actions finish.
			sg.RFOutputEnabled = false;
			sg.ArbEnabled = false;

			// Parallel.Invoke runs the AWG setup and the signal generator setup concurrently and
			// returns only when both are done. An exception thrown in either action surfaces as an
			// AggregateException.
			Parallel.Invoke(() =>
			{
				awg.UpdateModelToInstrument(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel);
				awg.OutputEnabled = false;
				awg.Abort();
				// Waits for the abort to complete before the function is changed, and treats a
				// missing *OPC? reply as a lost connection.
				if (!awg.QueryOpc(10000, 6))
					throw new InstrumentConnectionException(string.Format("*OPC? timeout for {0}.", awg.Address));
				// If the AWG is left in Amplitude function, its voltage and offset are zeroed
				// before it is switched to Arbitrary.
				if (awg.Function == AwgFunction.Amplitude)
				{
					awg.Voltage = 0;
					awg.VoltageOffset = 0;
				}
				awg.Function = AwgFunction.Arbitrary;
				awg.OutputEnabled = false;
				awg.Download(et.ToWaveform(), "Envelope");
				if (!awg.QueryOpc(10000, 6))
					throw new InstrumentConnectionException(string.Format("*OPC? timeout for {0}.", awg.Address));
				awg.SampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;
				awg.VoltageLimitState = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageLimitState;
				awg.VoltageLimitHigh = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageLimitHigh;
				awg.VoltageLimitLow = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageLimitLow;

				double voltage = 0.0;
				double voltageOffset = 0.0;

				if (app.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
				{
					app.Log.Warning("Envelope Source is UserDefined. Voltage and voltage offset under Envelope Signal Generator block also need to be set by user.");
					voltage = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage;
					voltageOffset = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset;
				}
				else
				{
					voltage = Swing;
					voltageOffset = app.EtpsModel.Vcm;
				}

				awg.Voltage = voltage;
				awg.VoltageOffset = voltageOffset;
				// Reads the settings back and compares them within 1e-3. On a mismatch, the values
				// the instrument actually accepted are copied into the model before the exception
				// is thrown, so the model shows what the hardware holds.
				if (System.Math.Abs(awg.Voltage - voltage) >= 1e-3)
				{
					app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = awg.Voltage;
					app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = awg.VoltageOffset;
					throw new InvalidInstrumentException(string.Format("The AWG Voltage can't set to {0:F3} Vpp.", voltage));
				}
				if (System.Math.Abs(awg.VoltageOffset - voltageOffset) >= 1e-3)
				{
					app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = awg.Voltage;
					app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = awg.VoltageOffset;
					throw new InvalidInstrumentException(string.Format("The AWG Offset can't set to {0:F3} mV.", voltageOffset / 1e3));
				}

				// The AWG is armed as a triggered burst with infinite cycles starting at phase 0.
				// Once triggered, it repeats the envelope continuously from the first sample.
				awg.Track = AwgTrack.Both;
				awg.BurstMode = AwgBurstMode.Triggered;
				awg.TriggerSource = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource;
				awg.TriggerDelay = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerDelay;
				awg.TriggerSlope = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSlope;

				// Trigger level is written only when the hardware reports model number 33622.
				if (awg.HardwareResource.ModelNumber == "33622")
					awg.TriggerLevel = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerLevel;
				
				awg.BurstState = true;
				awg.BurstPhase = 0;
				awg.BurstCycleInfinity();
			},
			() =>
			{
				// The I/Q waveform is downloaded before the signal generator settings are applied.
				// The sample clock is written again after the bulk model update.
				IQDownloader.Run(connection);
				sg.RealtimeApplicationEnabled = false;
				sg.UpdateModelToInstrument(app.SignalGeneratorModel);
				sg.SampleClock = app.SignalGeneratorModel.SampleClock;

				sg.TriggerType = TriggerType.Off;
				sg.Continuous = Continuous.Enabled;
				sg.TriggerSource = app.SignalGeneratorModel.TriggerSource;
				sg.ExternalSource = ExternalSource.Probe;
				sg.ExternalPolarity = app.SignalGeneratorModel.ExternalPolarity;

				sg.ExternalDelayEnabled = app.SignalGeneratorModel.ExternalDelayEnabled;
				sg.ExternalDelayTime = app.SignalGeneratorModel.ExternalDelayTime;

				sg.IQAdjustmentsEnabled = app.SignalGeneratorModel.IQAdjustmentsEnabled;
				sg.IQDelay = app.SignalGeneratorModel.IQDelay;

				sg.Frequency = app.SignalGeneratorModel.Frequency;
				sg.Amplitude = app.SignalGeneratorModel.Amplitude;
			});

			// The second argument of the settle query grows with the envelope length. For example,
			// 2.5e6 samples give (int)2.5 = 2, so factor = 1 + 4 = 5 and the call is
			// QueryOpc(1000, 50). A length of exactly 1e6 or less uses the fixed QueryOpc(8000).
			if (et.Length > 1e6)
			{
				int factor = 1 + 2 * (int)(et.Length / 1e6);
				awg.QueryOpc(1000, factor * 10);
			}
			else
				awg.QueryOpc(8000);

			// AWG output is turned on only if the model asks for it; otherwise it stays off from
			// setup.
			if (app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.OutputEnabled)
				awg.OutputEnabled = true;
			sg.RFOutputEnabled = app.SignalGeneratorModel.RFOutputEnabled;
			sg.ArbEnabled = true;
			// If ARB reads back as disabled after being enabled, the instrument's error queue
			// supplies the message. An error starting with "+703," is replaced by a hint about
			// settings and licenses.
			if (!sg.ArbEnabled)
			{
				string err = sg.CheckErrorQueue();
				string err2 = err.StartsWith("+703,", StringComparison.Ordinal) ? "Failed to play the waveform. Please check signal generator settings and licenses." : err;
				throw new InvalidInstrumentException(err2);
			}
			// Without ALC, a single power search is run so that the amplitude is set correctly.
			if (!app.SignalGeneratorModel.AlcEnabled)
				sg.DoPowerSearchOnce();
			if (app.SignalGeneratorModel.DCCalibrationEnabled)
				sg.ExecuteDCCalibration();
			sg.QueryOpc(5000);
			awg.QueryOpc(5000);

			// Exactly one trigger is fired. If the AWG is master and triggers immediately, the AWG
			// is triggered. If the signal generator expects an external trigger, the signal
			// generator is triggered. Any other combination fires no trigger here.
			if (isSgMaster && app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Immediate)
				awg.Trig();
            else if (!isSgMaster && app.SignalGeneratorModel.TriggerSource == TriggerSource.External)
				sg.Trig();
		}
	}
}
