namespace SignalStudio.Tests
{
	using System;
	using System.Linq;
	using SignalStudio.PATest.Models;

	/// <summary>
	/// Signals with known properties for the engine and measurement tests, and the amplifier of the bench.
	/// I/Q are volts as the analyzer gives them: P[W] = |x|^2 / (2 * 50 ohm).
	/// </summary>
	internal static class Signals
	{
		/// <summary>
		/// A periodic OFDM-like waveform: random QPSK tones on the bins of the given part of the band around DC,
		/// delayed by a number of samples that may have a fraction.
		/// </summary>
		public static Complex[] Multitone(int length, double occupied, int seed, double delay = 0)
		{
			var random = new Random(seed);
			var x = new Complex[length];
			// The edge is truncated. For example, length 1024 and occupied 0.5 give edge 256 and
			// 513 tones, DC included.
			int edge = (int)(occupied * length / 2);
			for (int k = -edge; k <= edge; k++)
			{
				// A QPSK point, ±1 ± j.
				var a = new Complex(random.Next(2) * 2 - 1, random.Next(2) * 2 - 1);
				// A delay of d samples is a phase of -2*pi*k*d/N on bin k. That allows a
				// fractional d and keeps the waveform periodic.
				var v = a * Polar(1, -2 * Math.PI * k * delay / length);
				var step = Polar(1, 2 * Math.PI * k / length);
				// The phase is rotated by one step per sample instead of recomputing cos and sin,
				// so rounding grows with the length.
				for (int n = 0; n < length; n++, v *= step)
				{
					x[n] += v;
				}
			}

			return x;
		}

		/// <summary>
		/// The bench's amplifier (stubs/InstrumentSimulator): 20 dB gain, Rapp compression (smoothness 2) to 30 dBm out,
		/// AM/PM rising to 10 degrees at saturation, here with a memory tap after the nonlinearity.
		/// </summary>
		public static Complex[] Amplifier(Complex[] x, double memory = 0)
		{
			var z = x.Select(v => v * Gain(v.Magnitude)).ToArray();
			// The tap takes the previous sample circularly (z[N-1] for n = 0) at phase pi/4. With
			// memory 0 the result is z.
			return z.Select((v, n) => v + Polar(memory, Math.PI / 4) * z[(n + z.Length - 1) % z.Length]).ToArray();
		}

		/// <summary>
		/// The complex gain of the amplifier at an input amplitude (saturation at input amplitude 1).
		/// </summary>
		public static Complex Gain(double u)
		{
			// |G| = 10 / (1 + u^4)^(1/4), which is 10 * 2^(-1/4) ≈ 8.41 at u = 1. The phase is 10
			// degrees * u^2 / (1 + u^2): 5 degrees at u = 1, tending to 10 as u grows.
			return Polar(10 / Math.Pow(1 + Math.Pow(u, 4), 0.25), 10 * Math.PI / 180 * u * u / (1 + u * u));
		}

		public static Complex[] AtPower(Complex[] x, double dbm)
		{
			// The mean power |x|^2/100 W is made equal to 1e-3 * 10^(dbm/10) W. At 0 dBm the mean
			// |x|^2 becomes 0.1. An all-zero x divides by zero.
			double scale = Math.Sqrt(0.1 * Math.Pow(10, dbm / 10) / x.Average(v => v.MagnitudeSquared));
			return x.Select(v => v * scale).ToArray();
		}

		public static Complex[] Delayed(Complex[] x, int samples, double phase)
		{
			var rotation = Polar(1, phase);
			// This is circular: y[n] = x[n - samples]. Any samples above x.Length makes a negative
			// index.
			return x.Select((v, n) => x[(n - samples + x.Length) % x.Length] * rotation).ToArray();
		}

		/// <summary>
		/// The error of a signal against the best complex multiple of a reference, in dB.
		/// </summary>
		public static double Nmse(Complex[] reference, Complex[] signal)
		{
			Complex c = Complex.Zero;
			double power = 0;
			for (int n = 0; n < reference.Length; n++)
			{
				c += signal[n] * reference[n].Conjugate;
				power += reference[n].MagnitudeSquared;
			}

			// This is the least-squares gain <s, r> / <r, r>. An all-zero reference divides by
			// zero.
			c = new Complex(c.Real / power, c.Imaginary / power);
			double error = 0, total = 0;
			for (int n = 0; n < reference.Length; n++)
			{
				error += (signal[n] - c * reference[n]).MagnitudeSquared;
				total += signal[n].MagnitudeSquared;
			}

			// An error of 1% of the signal's power gives -20 dB.
			return 10 * Math.Log10(error / total);
		}

		public static double Papr(Complex[] x)
		{
			var p = x.Select(v => v.MagnitudeSquared).ToArray();
			// A constant-envelope tone gives 0 dB.
			return 10 * Math.Log10(p.Max() / p.Average());
		}

		public static Complex Polar(double magnitude, double phase)
		{
			return new Complex(magnitude * Math.Cos(phase), magnitude * Math.Sin(phase));
		}

		/// <summary>
		/// The PA Test application as the shell composes it, with its playback, capture and analyzer models.
		/// </summary>
		public static PATestApplication Application()
		{
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			return shell.Manager.Applications.OfType<PATestApplication>().First();
		}
	}
}
