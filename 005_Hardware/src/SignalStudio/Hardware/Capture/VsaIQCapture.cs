/*
 * Captures one I/Q record through the Vsa service using values fixed at construction. It
 * configures the analyzer and rejects a changed sample rate. Then it auto-ranges, captures
 * single-precision samples, widens them to Complex, logs power and PAPR, and can mirror the
 * spectrum.
 */
namespace SignalStudio.Hardware.Capture
{
	using System;
	using System.Windows;
	using System.ComponentModel.Composition;

	public class VsaIQCapture : WaveformCapture
	{
		public VsaIQCapture(
			IServiceProvider serviceProvider,
			double frequency,
			SATriggerSource triggerSource,
			double triggerDelay,
			double sampleRate,
			AutoManual refPowerMode,
			int refPower,
			int capturedLength,
			bool mirrorSpectrumEnabled,
			bool fastCaptureEnabled)
			: base(serviceProvider, frequency, triggerSource, triggerDelay, sampleRate, refPowerMode, refPower, capturedLength, mirrorSpectrumEnabled, fastCaptureEnabled, 0.8)
		{ }

		public override Complex[] CaptureIQWaveform(Connection connection, int numSamples)
		{
			var vsa = connection.Get<Vsa>();

			vsa.Log = Log;
			vsa.SetupMainTime();

			vsa.Frequency = Frequency;
			vsa.TriggerSource = TriggerSource;
			vsa.TriggerDelay = TriggerDelay;
			vsa.SampleRate = SampleRate;

			// The instrument may adjust the requested rate, and any difference aborts the capture,
			// reporting the rate actually set.
			if (vsa.SampleRate != SampleRate)
			{
				throw new System.InvalidOperationException($"89600 VSA sample rate is {vsa.SampleRate.To<Frequency>(-1)}.");
			}

			var iq = new ComplexF[NumberOfSamples];

			vsa.AutoRange(SampleRate, NumberOfSamples);
			vsa.Capture(iq);

			Output = new Complex[iq.Length];

			for (int i = 0; i < iq.Length; i++)
			{
				Output[i].Real = iq[i].Real;
				Output[i].Imaginary = iq[i].Imaginary;
			}

			double papr;
			double pwr;

			StaticMethods.CalculatePAPR(Output, out papr, out pwr);

			this.Log.WriteLine("Average power of I/Q data: " + pwr + " dBm");
			this.Log.WriteLine("PAPR of I/Q data: " + papr);

			// Peak is average power plus PAPR, for example -10 dBm + 8 gives -2.
			IQMeasurePeakPower = pwr + papr;

			if (MirrorSpectrumEnabled)
			{
				// Negating the imaginary part conjugates each sample, which mirrors the spectrum
				// about the centre frequency. This happens after the power calculation.
				for (int i = 0; i < Output.Length; i++)
				{
					Output[i].Imaginary = -Output[i].Imaginary;
				}
			}
			return Output;
		}
	}

}
